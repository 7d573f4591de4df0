namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Replaces references to registered variables in a text with their values for one workflow
    /// item. Nothing in this server registers variables with the repository, so a text comes back
    /// as it is.
    /// </summary>
    public static class Repository
    {
        #region Public Methods
        /// <summary>
        /// IsXml: the text is XML.
        /// </summary>
        public static string ResolveStringWithRegisteredVariables(string Text, string WorkflowID, string WorkflowItemID, bool IsXml)
        {
            return Text;
        }
        #endregion
    }
}
