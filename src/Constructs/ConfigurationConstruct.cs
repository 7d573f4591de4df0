/*
 * Holds the mail server settings and the sender and recipient addresses for the server's
 * notification e-mails as plain properties with defaults.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The server's notification (e-mail) settings, which the error notifications are sent with,
    /// and the sender and recipient of the server's own notices.
    /// </summary>
    public class ConfigurationConstruct
    {
        #region Fields
        /// <summary>
        /// Defaults point at the local machine on port 25, the standard SMTP port.
        /// </summary>
        private string m_EmailServer = "127.0.0.1";
        private int m_EmailPort = 25;
        /// <summary>
        /// Starts false, so the user name and password start empty as well.
        /// </summary>
        private bool m_EmailUseAuthentication = false;
        private string m_EmailUserName = string.Empty;
        private string m_EmailPassword = string.Empty;
        private string m_EmailFromAddress = string.Empty;
        private string m_EmailToAddress = string.Empty;
        #endregion

        #region Properties
        public string EmailServer { get => m_EmailServer; set => m_EmailServer = value; }
        public int EmailPort { get => m_EmailPort; set => m_EmailPort = value; }
        public bool EmailUseAuthentication { get => m_EmailUseAuthentication; set => m_EmailUseAuthentication = value; }
        public string EmailUserName { get => m_EmailUserName; set => m_EmailUserName = value; }
        public string EmailPassword { get => m_EmailPassword; set => m_EmailPassword = value; }
        public string EmailFromAddress { get => m_EmailFromAddress; set => m_EmailFromAddress = value; }
        public string EmailToAddress { get => m_EmailToAddress; set => m_EmailToAddress = value; }
        #endregion
    }
}
