/*
 * Pairs requests with responses for applying a license key, reading the installed keys'
 * information and getting a trial key.
 */
using System.Collections.Generic;

using BelveNex.Communications.Server;

namespace BelveNex.Constructs.v11.Licensing
{
    #region Licence Key Messages
    public class ApplyLicenseKeyRequestMessage : MessageBase
    {
        public string LicenseKey { get; set; }
    }

    public class ApplyLicenseKeyResponseMessage : MessageBase
    {
        /// <summary>
        /// Starts as an empty list, so a response with no keys carries an empty list rather than
        /// null.
        /// </summary>
        public List<LicenseKeyInfo> LicenseKeyInfos { get; set; } = new List<LicenseKeyInfo>();
        public bool ResponseResult { get; set; }
        public string ResponseErrorText { get; set; }
    }

    /// <summary>
    /// Carries only the MessageBase fields; the request needs no data of its own.
    /// </summary>
    public class GetLicenseKeyInfoRequestMessage : MessageBase
    {
    }

    public class GetLicenseKeyInfoResponseMessage : MessageBase
    {
        public List<LicenseKeyInfo> LicenseKeyInfos { get; set; } = new List<LicenseKeyInfo>();
    }

    public class GetTrialLicenseKeyRequestMessage : MessageBase
    {
    }

    public class GetTrialLicenseKeyResponseMessage : MessageBase
    {
        public string TrialLicenseKey { get; set; }
    }
    #endregion
}
