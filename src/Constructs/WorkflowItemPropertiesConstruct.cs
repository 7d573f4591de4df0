/*
 * Holds one flat set of run settings for a workflow item. Regions split it into timeout, error
 * causes, on-error handling, agent distribution and the flags that mark which of those groups are
 * set. Every property is a plain get/set over its field with no checks, so ranges such as 0 to 100
 * for ErrorsPercentage are not enforced here. The constructor only tags the construct type, so a
 * new record carries the field defaults below until a caller or a deserializer overwrites them.
 */
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// How a workflow item runs: its timeout, which start and run failures stop it (true) or are
    /// ignored (false), what happens on failure, and how it picks agents from an agent group. The
    /// *PropertiesSpecified flags mark which groups of settings a record sets; the others come from
    /// the record it inherits from (see the composite properties).
    /// </summary>
    public class WorkflowItemPropertiesConstruct : AutomationConstruct
    {
        #region Fields
        /// <summary>
        /// The timeout starts off, with a value of 0 counted in Minutes.
        /// </summary>
        private bool m_TimeoutEnabled = false;
        private int m_Timeout = 0;
        private TimeMeasure m_TimeoutUnit = TimeMeasure.Minutes;

        /// <summary>
        /// All twenty-five error-cause flags start true: seven task, six trigger, five agent, two
        /// agent-group and five subset-agent causes. So a fresh record lets every listed cause stop
        /// the item until that cause is set to false.
        /// </summary>
        private bool m_TaskDisabled = true;
        private bool m_TaskUnbuilt = true;
        private bool m_TaskExcluded = true;
        private bool m_TaskRuntimeFailure = true;
        private bool m_TaskAborted = true;
        private bool m_TaskStopped = true;
        private bool m_TaskTimedOut = true;
        /// <summary>
        /// The trigger group has Unlicensed and EvaluationFailure where the task group has
        /// Excluded, RuntimeFailure and Aborted; the other three names (Disabled, Unbuilt, Stopped
        /// and TimedOut minus one pair) line up as Disabled, Unbuilt, Stopped and TimedOut in both
        /// groups.
        /// </summary>
        private bool m_TriggerDisabled = true;
        private bool m_TriggerUnbuilt = true;
        private bool m_TriggerUnlicensed = true;
        private bool m_TriggerEvaluationFailure = true;
        private bool m_TriggerStopped = true;
        private bool m_TriggerTimedOut = true;
        private bool m_AgentDisabled = true;
        private bool m_AgentExcluded = true;
        private bool m_AgentIncompatible = true;
        private bool m_AgentStaging = true;
        private bool m_AgentUnavailable = true;
        private bool m_AgentGroupDisabled = true;
        private bool m_AgentGroupEmpty = true;
        /// <summary>
        /// The Subset flags repeat the five single-agent causes, Disabled, Excluded, Incompatible,
        /// Staging and Unavailable, as separate settings with their own values.
        /// </summary>
        private bool m_SubsetAgentDisabled = true;
        private bool m_SubsetAgentExcluded = true;
        private bool m_SubsetAgentIncompatible = true;
        private bool m_SubsetAgentStaging = true;
        private bool m_SubsetAgentUnavailable = true;

        /// <summary>
        /// Both start false, so a new record neither raises an unhandled-failure error nor fails
        /// the whole workflow.
        /// </summary>
        private bool m_ErrorOnUnhandledFailure = false;
        private bool m_FailWorkflow = false;
        /// <summary>
        /// Both use the OnErrorActions enum but have different defaults: STOP_TASK for
        /// OnErrorAction and IGNORE_TASK for OnBeforeErrorAction.
        /// </summary>
        private OnErrorActions m_OnErrorAction = OnErrorActions.STOP_TASK;
        private OnErrorActions m_OnBeforeErrorAction = OnErrorActions.IGNORE_TASK;
        /// <summary>
        /// Both start at 0, and neither property checks its range.
        /// </summary>
        private int m_BeforeRetryCount = 0;
        private int m_BeforeRetryDelay = 0;

        /// <summary>
        /// Distribution starts as AllAgents, with subset errors judged as SubsetHasErrors and both
        /// error thresholds at 0.
        /// </summary>
        private AgentDistributionTypes m_DistributionType = AgentDistributionTypes.AllAgents;
        private SubsetErrorCauses m_AgentGroupSubsetErrors = SubsetErrorCauses.SubsetHasErrors;
        private int m_ErrorsCount = 0;
        /// <summary>
        /// A percent, not a fraction: with 8 agents a value of 25 is reached when 2 of them fail,
        /// whereas 0.25 would mean a quarter of one percent.
        /// </summary>
        private float m_ErrorsPercentage = 0;
        /// <summary>
        /// Empty by default, meaning no condition is set for a CompositeAgent distribution.
        /// </summary>
        private string m_ConditionID = string.Empty;
        /// <summary>
        /// Holds a single agent ID and starts empty, so on a new record no agent counts as the last
        /// one picked.
        /// </summary>
        private string m_LastRoundRobinAgentID = string.Empty;

        /// <summary>
        /// All three start false, and setting a value in a group never sets its flag, so the flag
        /// must be set separately.
        /// </summary>
        private bool m_OnErrorPropertiesSpecified = false;
        private bool m_ErrorCausesPropertiesSpecified = false;
        private bool m_DistributionPropertiesSpecified = false;
        #endregion

        #region Constructors
        public WorkflowItemPropertiesConstruct()
        {
            // Tags the record as WorkflowItemProperties; every other value keeps its field
            // default.
            Type = ConstructType.WorkflowItemProperties;
        }
        #endregion

        #region Timeout
        public bool TimeoutEnabled { get => m_TimeoutEnabled; set => m_TimeoutEnabled = value; }
        public int Timeout { get => m_Timeout; set => m_Timeout = value; }
        public TimeMeasure TimeoutUnit { get => m_TimeoutUnit; set => m_TimeoutUnit = value; }
        #endregion

        #region Error Causes
        public bool TaskDisabled { get => m_TaskDisabled; set => m_TaskDisabled = value; }
        public bool TaskUnbuilt { get => m_TaskUnbuilt; set => m_TaskUnbuilt = value; }
        public bool TaskExcluded { get => m_TaskExcluded; set => m_TaskExcluded = value; }
        public bool TaskRuntimeFailure { get => m_TaskRuntimeFailure; set => m_TaskRuntimeFailure = value; }
        public bool TaskAborted { get => m_TaskAborted; set => m_TaskAborted = value; }
        public bool TaskStopped { get => m_TaskStopped; set => m_TaskStopped = value; }
        public bool TaskTimedOut { get => m_TaskTimedOut; set => m_TaskTimedOut = value; }
        public bool TriggerDisabled { get => m_TriggerDisabled; set => m_TriggerDisabled = value; }
        public bool TriggerUnbuilt { get => m_TriggerUnbuilt; set => m_TriggerUnbuilt = value; }
        public bool TriggerUnlicensed { get => m_TriggerUnlicensed; set => m_TriggerUnlicensed = value; }
        public bool TriggerEvaluationFailure { get => m_TriggerEvaluationFailure; set => m_TriggerEvaluationFailure = value; }
        public bool TriggerStopped { get => m_TriggerStopped; set => m_TriggerStopped = value; }
        public bool TriggerTimedOut { get => m_TriggerTimedOut; set => m_TriggerTimedOut = value; }
        public bool AgentDisabled { get => m_AgentDisabled; set => m_AgentDisabled = value; }
        public bool AgentExcluded { get => m_AgentExcluded; set => m_AgentExcluded = value; }
        public bool AgentIncompatible { get => m_AgentIncompatible; set => m_AgentIncompatible = value; }
        public bool AgentStaging { get => m_AgentStaging; set => m_AgentStaging = value; }
        public bool AgentUnavailable { get => m_AgentUnavailable; set => m_AgentUnavailable = value; }
        public bool AgentGroupDisabled { get => m_AgentGroupDisabled; set => m_AgentGroupDisabled = value; }
        public bool AgentGroupEmpty { get => m_AgentGroupEmpty; set => m_AgentGroupEmpty = value; }
        public bool SubsetAgentDisabled { get => m_SubsetAgentDisabled; set => m_SubsetAgentDisabled = value; }
        public bool SubsetAgentExcluded { get => m_SubsetAgentExcluded; set => m_SubsetAgentExcluded = value; }
        public bool SubsetAgentIncompatible { get => m_SubsetAgentIncompatible; set => m_SubsetAgentIncompatible = value; }
        public bool SubsetAgentStaging { get => m_SubsetAgentStaging; set => m_SubsetAgentStaging = value; }
        public bool SubsetAgentUnavailable { get => m_SubsetAgentUnavailable; set => m_SubsetAgentUnavailable = value; }
        #endregion

        #region On Error
        /// <summary>
        /// When set, a failure is handled only if no link of the item handles it.
        /// </summary>
        public bool ErrorOnUnhandledFailure { get => m_ErrorOnUnhandledFailure; set => m_ErrorOnUnhandledFailure = value; }
        public bool FailWorkflow { get => m_FailWorkflow; set => m_FailWorkflow = value; }
        public OnErrorActions OnErrorAction { get => m_OnErrorAction; set => m_OnErrorAction = value; }
        public OnErrorActions OnBeforeErrorAction { get => m_OnBeforeErrorAction; set => m_OnBeforeErrorAction = value; }
        public int BeforeRetryCount { get => m_BeforeRetryCount; set => m_BeforeRetryCount = value; }
        /// <summary>
        /// Seconds to wait before a retry.
        /// </summary>
        public int BeforeRetryDelay { get => m_BeforeRetryDelay; set => m_BeforeRetryDelay = value; }
        #endregion

        #region Distribution
        public AgentDistributionTypes DistributionType { get => m_DistributionType; set => m_DistributionType = value; }
        public SubsetErrorCauses AgentGroupSubsetErrors { get => m_AgentGroupSubsetErrors; set => m_AgentGroupSubsetErrors = value; }
        public int ErrorsCount { get => m_ErrorsCount; set => m_ErrorsCount = value; }
        /// <summary>
        /// Percent (0 to 100) of failed agents at which the item fails.
        /// </summary>
        public float ErrorsPercentage { get => m_ErrorsPercentage; set => m_ErrorsPercentage = value; }
        /// <summary>
        /// The condition (trigger) each agent of a CompositeAgent distribution is tested with.
        /// </summary>
        public string ConditionID { get => m_ConditionID; set => m_ConditionID = value; }
        public string LastRoundRobinAgentID { get => m_LastRoundRobinAgentID; set => m_LastRoundRobinAgentID = value; }
        #endregion

        #region Specified Flags
        public bool OnErrorPropertiesSpecified { get => m_OnErrorPropertiesSpecified; set => m_OnErrorPropertiesSpecified = value; }
        public bool ErrorCausesPropertiesSpecified { get => m_ErrorCausesPropertiesSpecified; set => m_ErrorCausesPropertiesSpecified = value; }
        public bool DistributionPropertiesSpecified { get => m_DistributionPropertiesSpecified; set => m_DistributionPropertiesSpecified = value; }
        #endregion
    }
}
