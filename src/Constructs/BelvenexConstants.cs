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

        #region Public Methods
        /// <summary>
        /// The item status a run result leaves the item in.
        /// </summary>
        public static WorkFlowItemExecutionStatus TranslateEnums(AutomationObjectRunResultType Result)
        {
            switch (Result)
            {
                case AutomationObjectRunResultType.Success:
                    return WorkFlowItemExecutionStatus.Completed;
                case AutomationObjectRunResultType.Failure:
                    return WorkFlowItemExecutionStatus.Failure;
                case AutomationObjectRunResultType.Error:
                    return WorkFlowItemExecutionStatus.Error;
                case AutomationObjectRunResultType.Stopped:
                    return WorkFlowItemExecutionStatus.Stopped;
                case AutomationObjectRunResultType.TimedOut:
                    return WorkFlowItemExecutionStatus.TimedOut;
                case AutomationObjectRunResultType.Aborted:
                    return WorkFlowItemExecutionStatus.Aborted;
                case AutomationObjectRunResultType.FAILED_TO_START:
                    return WorkFlowItemExecutionStatus.NotRun;
                case AutomationObjectRunResultType.Canceled:
                    return WorkFlowItemExecutionStatus.Cancelled;
                case AutomationObjectRunResultType.Continued:
                    return WorkFlowItemExecutionStatus.InfoButtonContinue;
                case AutomationObjectRunResultType.Running:
                    return WorkFlowItemExecutionStatus.Running;
                case AutomationObjectRunResultType.Queued:
                    return WorkFlowItemExecutionStatus.Queued;
                case AutomationObjectRunResultType.Paused:
                    return WorkFlowItemExecutionStatus.Paused;
                case AutomationObjectRunResultType.Resuming:
                    return WorkFlowItemExecutionStatus.Resuming;
                case AutomationObjectRunResultType.Breakpoint:
                    return WorkFlowItemExecutionStatus.PausedOnBreakpoint;
                case AutomationObjectRunResultType.AgentDisconnected:
                    return WorkFlowItemExecutionStatus.AgentUnavailable;
                case AutomationObjectRunResultType.WaitingOnTrigger:
                    return WorkFlowItemExecutionStatus.WaitingOnTrigger;
                case AutomationObjectRunResultType.WorkflowEnd:
                    return WorkFlowItemExecutionStatus.CompletedWorkflow;
                case AutomationObjectRunResultType.MaxIterationsReached:
                    return WorkFlowItemExecutionStatus.MaxIterationsReached;
                case AutomationObjectRunResultType.Skipped:
                    return WorkFlowItemExecutionStatus.Skipped;
                case AutomationObjectRunResultType.Warning:
                    return WorkFlowItemExecutionStatus.Warning;
                case AutomationObjectRunResultType.Brittle:
                    return WorkFlowItemExecutionStatus.Brittle;
                case AutomationObjectRunResultType.Minor:
                    return WorkFlowItemExecutionStatus.Minor;
                case AutomationObjectRunResultType.Trivial:
                    return WorkFlowItemExecutionStatus.Trivial;
                default:
                    return WorkFlowItemExecutionStatus.Unknown;
            }
        }

        /// <summary>
        /// The run result an item status stands for; the reverse of the other TranslateEnums.
        /// </summary>
        public static AutomationObjectRunResultType TranslateEnums(WorkFlowItemExecutionStatus Status)
        {
            switch (Status)
            {
                case WorkFlowItemExecutionStatus.Completed:
                    return AutomationObjectRunResultType.Success;
                case WorkFlowItemExecutionStatus.Failure:
                    return AutomationObjectRunResultType.Failure;
                case WorkFlowItemExecutionStatus.Error:
                    return AutomationObjectRunResultType.Error;
                case WorkFlowItemExecutionStatus.Stopped:
                    return AutomationObjectRunResultType.Stopped;
                case WorkFlowItemExecutionStatus.TimedOut:
                    return AutomationObjectRunResultType.TimedOut;
                case WorkFlowItemExecutionStatus.Aborted:
                    return AutomationObjectRunResultType.Aborted;
                case WorkFlowItemExecutionStatus.NotRun:
                    return AutomationObjectRunResultType.FAILED_TO_START;
                case WorkFlowItemExecutionStatus.Cancelled:
                    return AutomationObjectRunResultType.Canceled;
                case WorkFlowItemExecutionStatus.InfoButtonContinue:
                    return AutomationObjectRunResultType.Continued;
                case WorkFlowItemExecutionStatus.Running:
                    return AutomationObjectRunResultType.Running;
                case WorkFlowItemExecutionStatus.Queued:
                    return AutomationObjectRunResultType.Queued;
                case WorkFlowItemExecutionStatus.Paused:
                    return AutomationObjectRunResultType.Paused;
                case WorkFlowItemExecutionStatus.Resuming:
                    return AutomationObjectRunResultType.Resuming;
                case WorkFlowItemExecutionStatus.PausedOnBreakpoint:
                    return AutomationObjectRunResultType.Breakpoint;
                case WorkFlowItemExecutionStatus.AgentUnavailable:
                    return AutomationObjectRunResultType.AgentDisconnected;
                case WorkFlowItemExecutionStatus.WaitingOnTrigger:
                    return AutomationObjectRunResultType.WaitingOnTrigger;
                case WorkFlowItemExecutionStatus.CompletedWorkflow:
                    return AutomationObjectRunResultType.WorkflowEnd;
                case WorkFlowItemExecutionStatus.MaxIterationsReached:
                    return AutomationObjectRunResultType.MaxIterationsReached;
                case WorkFlowItemExecutionStatus.Skipped:
                    return AutomationObjectRunResultType.Skipped;
                case WorkFlowItemExecutionStatus.Warning:
                    return AutomationObjectRunResultType.Warning;
                case WorkFlowItemExecutionStatus.Brittle:
                    return AutomationObjectRunResultType.Brittle;
                case WorkFlowItemExecutionStatus.Minor:
                    return AutomationObjectRunResultType.Minor;
                case WorkFlowItemExecutionStatus.Trivial:
                    return AutomationObjectRunResultType.Trivial;
                default:
                    return AutomationObjectRunResultType.Unknown;
            }
        }
        #endregion
    }
}
