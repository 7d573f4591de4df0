namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Replaces references to registered variables in a text with their values for one workflow
    /// item. The substitution is done by OnResolveString, which the variable engine side sets;
    /// without it a text has no registered variables and comes back as it is.
    /// </summary>
    public static class Repository
    {
        #region Delegates
        /// <summary>
        /// IsXml: the text is XML, so values are inserted XML-escaped.
        /// </summary>
        public delegate string ResolveStringHandler(string Text, string WorkflowID, string WorkflowItemID, bool IsXml);
        #endregion

        #region Fields
        public static ResolveStringHandler OnResolveString = null;
        #endregion

        #region Public Methods
        public static string ResolveStringWithRegisteredVariables(string Text, string WorkflowID, string WorkflowItemID, bool IsXml)
        {
            ResolveStringHandler Handler = OnResolveString;
            if (Handler == null)
                return Text;
            return Handler(Text, WorkflowID, WorkflowItemID, IsXml);
        }
        #endregion
    }
}
