/*
 * Plain data record for one workflow item, readable by both XmlSerializer and data-contract
 * serializers. The XmlInclude and KnownType attributes let a list typed as this base class carry
 * the trigger and condition subclasses and read them back as their own types. It holds the item's
 * identity, the construct it runs and its agent, canvas geometry, run state and an optional
 * properties record. It has no behaviour; workflow code reads and writes the properties directly.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// One item (box) of a workflow: the construct it runs, the agent it runs on, and its place
    /// on the workflow's canvas.
    /// </summary>
    [XmlInclude(typeof(WorkFlowTriggerConstruct)), KnownType(typeof(WorkFlowTriggerConstruct))]
    [XmlInclude(typeof(WorkFlowConditionConstruct)), KnownType(typeof(WorkFlowConditionConstruct))]
    public class WorkFlowItemConstruct
    {
        #region Fields
        private string m_ID = string.Empty;
        private string m_Name = string.Empty;
        private string m_ParentID = string.Empty;
        /// <summary>
        /// Empty until set; WorkFlowConstruct.ParseWorkflow gives an item with an empty WorkflowID
        /// the ID of the workflow that lists it.
        /// </summary>
        private string m_WorkflowID = string.Empty;
        private string m_ConstructID = string.Empty;
        /// <summary>
        /// ConstructType and Type are separate fields, both starting as UNDEFINED; the trigger and
        /// condition subclasses set only ConstructType, and nothing here keeps the two in step.
        /// </summary>
        private ConstructType m_ConstructType = ConstructType.UNDEFINED;
        private ConstructType m_Type = ConstructType.UNDEFINED;
        private string m_AgentID = string.Empty;
        /// <summary>
        /// Items start enabled, and the canvas fields X, Y, Width and Height all start at 0.
        /// </summary>
        private bool m_Enabled = true;
        private string m_Path = string.Empty;
        private string m_Label = string.Empty;
        private bool m_UseLabel = false;
        private int m_X = 0;
        private int m_Y = 0;
        private int m_Width = 0;
        private int m_Height = 0;
        private string m_InstanceIDs = string.Empty;
        private WorkFlowItemExecutionStatus m_LastStatus = WorkFlowItemExecutionStatus.Unknown;
        private int m_RetryCount = 0;
        private WorkflowItemPropertiesConstruct m_Properties = null;
        #endregion

        #region Properties
        /// <summary>
        /// ParseWorkflow keys its maps by this ID, so of two items sharing an ID only the later one
        /// stays in ItemIDToItem, and the links of both are filed under that single entry.
        /// </summary>
        public string ID { get => m_ID; set => m_ID = value; }
        public string Name { get => m_Name; set => m_Name = value; }
        public string ParentID { get => m_ParentID; set => m_ParentID = value; }
        public string WorkflowID { get => m_WorkflowID; set => m_WorkflowID = value; }
        /// <summary>
        /// The task, process, trigger or workflow the item runs.
        /// </summary>
        public string ConstructID { get => m_ConstructID; set => m_ConstructID = value; }
        public ConstructType ConstructType { get => m_ConstructType; set => m_ConstructType = value; }
        public ConstructType Type { get => m_Type; set => m_Type = value; }
        /// <summary>
        /// The agent or agent group the item runs on.
        /// </summary>
        public string AgentID { get => m_AgentID; set => m_AgentID = value; }
        public bool Enabled { get => m_Enabled; set => m_Enabled = value; }
        public string Path { get => m_Path; set => m_Path = value; }
        public string Label { get => m_Label; set => m_Label = value; }
        public bool UseLabel { get => m_UseLabel; set => m_UseLabel = value; }
        public int X { get => m_X; set => m_X = value; }
        public int Y { get => m_Y; set => m_Y = value; }
        public int Width { get => m_Width; set => m_Width = value; }
        public int Height { get => m_Height; set => m_Height = value; }
        public string InstanceIDs { get => m_InstanceIDs; set => m_InstanceIDs = value; }
        public WorkFlowItemExecutionStatus LastStatus { get => m_LastStatus; set => m_LastStatus = value; }
        public int RetryCount { get => m_RetryCount; set => m_RetryCount = value; }
        /// <summary>
        /// The item's own properties; null until the engine loads the composite properties.
        /// </summary>
        public WorkflowItemPropertiesConstruct Properties { get => m_Properties; set => m_Properties = value; }
        #endregion
    }
}
