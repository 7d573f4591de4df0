using System.IO;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    public static class BelvenexConstants
    {
        #region Properties
        /// <summary>
        /// The file in the server database folder that may hold the administrator account to set up
        /// at start; it is deleted once applied.
        /// </summary>
        public static string ServerConfigFilename
        {
            get { return Path.Combine(InfoManager.ServerDatabaseFolder, "ServerConfig.xml"); }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Each run result with the item status it leaves the item in; the two TranslateEnums read
        /// these pairs one way and the other.
        /// </summary>
        private static readonly (AutomationObjectRunResultType Result, WorkFlowItemExecutionStatus Status)[] ResultStatusPairs =
        {
            (AutomationObjectRunResultType.Success, WorkFlowItemExecutionStatus.Completed),
            (AutomationObjectRunResultType.Failure, WorkFlowItemExecutionStatus.Failure),
            (AutomationObjectRunResultType.Error, WorkFlowItemExecutionStatus.Error),
            (AutomationObjectRunResultType.Stopped, WorkFlowItemExecutionStatus.Stopped),
            (AutomationObjectRunResultType.TimedOut, WorkFlowItemExecutionStatus.TimedOut),
            (AutomationObjectRunResultType.Aborted, WorkFlowItemExecutionStatus.Aborted),
            (AutomationObjectRunResultType.FAILED_TO_START, WorkFlowItemExecutionStatus.NotRun),
            (AutomationObjectRunResultType.Canceled, WorkFlowItemExecutionStatus.Cancelled),
            (AutomationObjectRunResultType.Continued, WorkFlowItemExecutionStatus.InfoButtonContinue),
            (AutomationObjectRunResultType.Running, WorkFlowItemExecutionStatus.Running),
            (AutomationObjectRunResultType.Queued, WorkFlowItemExecutionStatus.Queued),
            (AutomationObjectRunResultType.Paused, WorkFlowItemExecutionStatus.Paused),
            (AutomationObjectRunResultType.Resuming, WorkFlowItemExecutionStatus.Resuming),
            (AutomationObjectRunResultType.Breakpoint, WorkFlowItemExecutionStatus.PausedOnBreakpoint),
            (AutomationObjectRunResultType.AgentDisconnected, WorkFlowItemExecutionStatus.AgentUnavailable),
            (AutomationObjectRunResultType.WaitingOnTrigger, WorkFlowItemExecutionStatus.WaitingOnTrigger),
            (AutomationObjectRunResultType.WorkflowEnd, WorkFlowItemExecutionStatus.CompletedWorkflow),
            (AutomationObjectRunResultType.MaxIterationsReached, WorkFlowItemExecutionStatus.MaxIterationsReached),
            (AutomationObjectRunResultType.Skipped, WorkFlowItemExecutionStatus.Skipped),
            (AutomationObjectRunResultType.Warning, WorkFlowItemExecutionStatus.Warning),
            (AutomationObjectRunResultType.Brittle, WorkFlowItemExecutionStatus.Brittle),
            (AutomationObjectRunResultType.Minor, WorkFlowItemExecutionStatus.Minor),
            (AutomationObjectRunResultType.Trivial, WorkFlowItemExecutionStatus.Trivial)
        };
        #endregion

        #region Public Methods
        /// <summary>
        /// The item status a run result leaves the item in.
        /// </summary>
        public static WorkFlowItemExecutionStatus TranslateEnums(AutomationObjectRunResultType Result)
        {
            foreach (var thePair in ResultStatusPairs)
            {
                if (thePair.Result == Result)
                    return thePair.Status;
            }
            return WorkFlowItemExecutionStatus.Unknown;
        }

        /// <summary>
        /// The run result an item status stands for; the reverse of the other TranslateEnums.
        /// </summary>
        public static AutomationObjectRunResultType TranslateEnums(WorkFlowItemExecutionStatus Status)
        {
            foreach (var thePair in ResultStatusPairs)
            {
                if (thePair.Status == Status)
                    return thePair.Result;
            }
            return AutomationObjectRunResultType.Unknown;
        }
        #endregion
    }
}
