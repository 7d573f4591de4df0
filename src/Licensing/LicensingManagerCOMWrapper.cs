using BelveNex.Constructs.v11.Licensing;

namespace BelveNex.Licensing
{
    /// <summary>
    /// The server's access to the licensing component (stubs/LicensingManager.cs): reads the
    /// installed key, applies a new one and asks for a trial key, and reports the result as a
    /// LicenseKeyInfo.
    /// </summary>
    public class LicensingManagerCOMWrapper
    {
        #region Fields
        private LicensingManagerLib.LicensingManager m_Component = new LicensingManagerLib.LicensingManager();
        #endregion

        #region Public Methods
        /// <summary>
        /// The installed key and what it grants on this machine.
        /// </summary>
        public void GetLicenseKeyInfo(ref LicenseKeyInfo theLicenseKeyInfo)
        {
            theLicenseKeyInfo = new LicenseKeyInfo();
            theLicenseKeyInfo.HardwareID = m_Component.GetHardwareID();
            theLicenseKeyInfo.LicenseKey = m_Component.GetInstalledKey();
            theLicenseKeyInfo.IsKeyValid = m_Component.IsKeyValid(theLicenseKeyInfo.LicenseKey, theLicenseKeyInfo.HardwareID);
        }

        /// <summary>
        /// Offers the key to the component, then reports the key installed afterwards (the old one
        /// when the new key is refused).
        /// </summary>
        public void ApplyLicenseKey(string LicenseKey, ref LicenseKeyInfo theLicenseKeyInfo)
        {
            m_Component.InstallKey(LicenseKey);
            GetLicenseKeyInfo(ref theLicenseKeyInfo);
        }

        /// <summary>
        /// A trial key for the hardware ID, or an empty string when none is given.
        /// </summary>
        public string RequestTrialLicenseKey(string HardwareID)
        {
            return m_Component.RequestTrialKey(HardwareID);
        }
        #endregion
    }
}
