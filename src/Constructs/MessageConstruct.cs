/*
 * Holds one e-mail message as four strings, each empty rather than null until set. The class
 * neither checks nor formats addresses.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A notification message (e-mail).
    /// </summary>
    public class MessageConstruct
    {
        #region Fields
        private string m_From = string.Empty;
        /// <summary>
        /// To is a single string; this class does not split or parse it into separate recipients.
        /// </summary>
        private string m_To = string.Empty;
        private string m_Subject = string.Empty;
        private string m_Body = string.Empty;
        #endregion

        #region Properties
        public string From { get => m_From; set => m_From = value; }
        public string To { get => m_To; set => m_To = value; }
        public string Subject { get => m_Subject; set => m_Subject = value; }
        public string Body { get => m_Body; set => m_Body = value; }
        #endregion
    }
}
