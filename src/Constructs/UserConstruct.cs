using System.Runtime.Serialization;
using System.Xml.Serialization;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A user of the product. The password is kept ciphered (StringManager's password cipher).
    /// </summary>
    public class UserConstruct : AutomationConstruct
    {
        #region Fields
        private string m_CipherPassword = string.Empty;
        #endregion

        #region Constructors
        public UserConstruct()
        {
            Type = ConstructType.User;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The logon name; the same value as Name.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public string Username { get => Name; set => Name = value; }
        /// <summary>
        /// The stored password: ciphered, or plain text when it was stored before encryption.
        /// </summary>
        public string CipherPassword { get => m_CipherPassword; set => m_CipherPassword = value; }
        /// <summary>
        /// Sets the password from plain text or from an older cipher text; it is stored ciphered
        /// under the most advanced scheme.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public string Password { set => m_CipherPassword = StringManager.EncryptPassword(StringManager.DecryptPassword(value)); }
        #endregion

        #region Public Methods
        public bool ValidatePassword(string Password)
        {
            return StringManager.ValidatePassword(m_CipherPassword, Password);
        }
        #endregion
    }
}
