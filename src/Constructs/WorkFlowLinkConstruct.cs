namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A link from one workflow item to the next, and when it is followed.
    /// </summary>
    public class WorkFlowLinkConstruct
    {
        #region Fields
        private string m_SourceID = string.Empty;
        private string m_DestinationID = string.Empty;
        private LinkType m_LinkType = LinkType.Success;
        private ResultType m_ResultType = ResultType.Boolean;
        private string m_Value = string.Empty;
        #endregion

        #region Properties
        public string SourceID { get => m_SourceID; set => m_SourceID = value; }
        public string DestinationID { get => m_DestinationID; set => m_DestinationID = value; }
        public LinkType LinkType { get => m_LinkType; set => m_LinkType = value; }
        public ResultType ResultType { get => m_ResultType; set => m_ResultType = value; }
        /// <summary>
        /// The answer or result data an Answer or OnResultData link compares with.
        /// </summary>
        public string Value { get => m_Value; set => m_Value = value; }
        #endregion
    }
}
