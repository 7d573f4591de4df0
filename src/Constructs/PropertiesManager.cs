using System.IO;
using System.Xml.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Hands out a workflow item's properties as XML, so they can pass through variable
    /// substitution (Repository) before the engine reads them. The properties come from
    /// OnGetWorkflowItemProperties, which the workflow manager sets; without it, or when it finds
    /// none, an item gets the default properties.
    /// </summary>
    public static class PropertiesManager
    {
        #region Delegates
        public delegate WorkflowItemPropertiesConstruct GetWorkflowItemPropertiesHandler(string WorkflowID, string WorkflowItemID);
        #endregion

        #region Fields
        public static GetWorkflowItemPropertiesHandler OnGetWorkflowItemProperties = null;
        #endregion

        #region Public Methods
        public static string GetWorkflowItemProperties(string WorkflowID, string WorkflowItemID)
        {
            WorkflowItemPropertiesConstruct Properties = null;
            GetWorkflowItemPropertiesHandler Handler = OnGetWorkflowItemProperties;
            if (Handler != null)
                Properties = Handler(WorkflowID, WorkflowItemID);
            if (Properties == null)
                Properties = new WorkflowItemPropertiesConstruct();

            using (StringWriter theWriter = new StringWriter())
            {
                new XmlSerializer(typeof(WorkflowItemPropertiesConstruct)).Serialize(theWriter, Properties);
                return theWriter.ToString();
            }
        }
        #endregion
    }
}
