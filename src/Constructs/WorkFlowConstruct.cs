using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A workflow: its items, its trigger items, the links between them and its variables.
    /// ParseWorkflow builds the lookup maps the engine reads (items and trigger items by ID, and
    /// each one's outbound and inbound links); they are not stored and are rebuilt on each parse.
    /// </summary>
    [KnownType(typeof(VariableConstruct))]
    public class WorkFlowConstruct : IWorkFlowItemConstruct
    {
        #region Fields
        private List<WorkFlowItemConstruct> m_Items = new List<WorkFlowItemConstruct>();
        private List<WorkFlowTriggerConstruct> m_Triggers = new List<WorkFlowTriggerConstruct>();
        private List<WorkFlowLinkConstruct> m_Links = new List<WorkFlowLinkConstruct>();
        private ArrayList m_Variables = new ArrayList();
        private int m_RetryCount = 0;

        private Dictionary<string, WorkFlowItemConstruct> m_ItemIDToItem = null;
        private Dictionary<string, WorkFlowTriggerConstruct> m_TriggerItemIDToTriggerItem = null;
        private Dictionary<string, List<WorkFlowLinkConstruct>> m_ItemIDToOutboundLinks = null;
        private Dictionary<string, List<WorkFlowLinkConstruct>> m_ItemIDToInboundLinks = null;
        private Dictionary<string, List<WorkFlowLinkConstruct>> m_TriggerItemIDToOutboundLinks = null;
        private Dictionary<string, List<WorkFlowLinkConstruct>> m_TriggerItemIDToInboundLinks = null;
        #endregion

        #region Constructors
        public WorkFlowConstruct()
        {
            Type = ConstructType.Workflow;
        }
        #endregion

        #region Properties
        public List<WorkFlowItemConstruct> Items { get => m_Items; set => m_Items = value; }
        public List<WorkFlowTriggerConstruct> Triggers { get => m_Triggers; set => m_Triggers = value; }
        public List<WorkFlowLinkConstruct> Links { get => m_Links; set => m_Links = value; }
        /// <summary>
        /// The workflow's variables (VariableConstruct); the engine adds the server's own at run time.
        /// </summary>
        [XmlArrayItem(typeof(VariableConstruct))]
        public ArrayList Variables { get => m_Variables; set => m_Variables = value; }
        /// <summary>
        /// How often the workflow was restarted after a failure in the current run.
        /// </summary>
        public int RetryCount { get => m_RetryCount; set => m_RetryCount = value; }

        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, WorkFlowItemConstruct> ItemIDToItem { get => m_ItemIDToItem; }
        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, WorkFlowTriggerConstruct> TriggerItemIDToTriggerItem { get => m_TriggerItemIDToTriggerItem; }
        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, List<WorkFlowLinkConstruct>> ItemIDToOutboundLinks { get => m_ItemIDToOutboundLinks; }
        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, List<WorkFlowLinkConstruct>> ItemIDToInboundLinks { get => m_ItemIDToInboundLinks; }
        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, List<WorkFlowLinkConstruct>> TriggerItemIDToOutboundLinks { get => m_TriggerItemIDToOutboundLinks; }
        [XmlIgnore, IgnoreDataMember]
        public Dictionary<string, List<WorkFlowLinkConstruct>> TriggerItemIDToInboundLinks { get => m_TriggerItemIDToInboundLinks; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds the maps from Items, Triggers and Links. Every item and trigger item gets an entry
        /// in its outbound and inbound link maps, empty when no link touches it. A link is filed
        /// under its source and its destination in whichever maps hold them; a link with no
        /// destination is filed under its source only. Items without a workflow ID are given this
        /// workflow's ID.
        /// </summary>
        public void ParseWorkflow()
        {
            Dictionary<string, WorkFlowItemConstruct> ItemIDToItem = new Dictionary<string, WorkFlowItemConstruct>();
            Dictionary<string, WorkFlowTriggerConstruct> TriggerItemIDToTriggerItem = new Dictionary<string, WorkFlowTriggerConstruct>();
            Dictionary<string, List<WorkFlowLinkConstruct>> ItemIDToOutboundLinks = new Dictionary<string, List<WorkFlowLinkConstruct>>();
            Dictionary<string, List<WorkFlowLinkConstruct>> ItemIDToInboundLinks = new Dictionary<string, List<WorkFlowLinkConstruct>>();
            Dictionary<string, List<WorkFlowLinkConstruct>> TriggerItemIDToOutboundLinks = new Dictionary<string, List<WorkFlowLinkConstruct>>();
            Dictionary<string, List<WorkFlowLinkConstruct>> TriggerItemIDToInboundLinks = new Dictionary<string, List<WorkFlowLinkConstruct>>();

            foreach (WorkFlowItemConstruct Item in m_Items)
            {
                if (string.IsNullOrEmpty(Item.WorkflowID))
                    Item.WorkflowID = ID;
                ItemIDToItem[Item.ID] = Item;
                ItemIDToOutboundLinks[Item.ID] = new List<WorkFlowLinkConstruct>();
                ItemIDToInboundLinks[Item.ID] = new List<WorkFlowLinkConstruct>();
            }

            foreach (WorkFlowTriggerConstruct TriggerItem in m_Triggers)
            {
                if (string.IsNullOrEmpty(TriggerItem.WorkflowID))
                    TriggerItem.WorkflowID = ID;
                TriggerItemIDToTriggerItem[TriggerItem.ID] = TriggerItem;
                TriggerItemIDToOutboundLinks[TriggerItem.ID] = new List<WorkFlowLinkConstruct>();
                TriggerItemIDToInboundLinks[TriggerItem.ID] = new List<WorkFlowLinkConstruct>();
            }

            foreach (WorkFlowLinkConstruct Link in m_Links)
            {
                if (!string.IsNullOrEmpty(Link.SourceID))
                {
                    if (ItemIDToOutboundLinks.ContainsKey(Link.SourceID))
                        ItemIDToOutboundLinks[Link.SourceID].Add(Link);
                    if (TriggerItemIDToOutboundLinks.ContainsKey(Link.SourceID))
                        TriggerItemIDToOutboundLinks[Link.SourceID].Add(Link);
                }

                if (!string.IsNullOrEmpty(Link.DestinationID))
                {
                    if (ItemIDToInboundLinks.ContainsKey(Link.DestinationID))
                        ItemIDToInboundLinks[Link.DestinationID].Add(Link);
                    if (TriggerItemIDToInboundLinks.ContainsKey(Link.DestinationID))
                        TriggerItemIDToInboundLinks[Link.DestinationID].Add(Link);
                }
            }

            m_ItemIDToItem = ItemIDToItem;
            m_TriggerItemIDToTriggerItem = TriggerItemIDToTriggerItem;
            m_ItemIDToOutboundLinks = ItemIDToOutboundLinks;
            m_ItemIDToInboundLinks = ItemIDToInboundLinks;
            m_TriggerItemIDToOutboundLinks = TriggerItemIDToOutboundLinks;
            m_TriggerItemIDToInboundLinks = TriggerItemIDToInboundLinks;
        }
        #endregion
    }
}
