using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace BelveNex.BPAServer.Execution.ResourceStrings
{
    /// <summary>
    /// Strongly typed access to the localized running workflow instance messages.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    internal class RunningWorkflowInstanceStrings
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal RunningWorkflowInstanceStrings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("BelveNex.BPAServer.Execution.ResourceStrings.RunningWorkflowInstanceStrings", typeof(RunningWorkflowInstanceStrings).Assembly);
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string AllInstancesFailed
        {
            get { return ResourceManager.GetString("AllInstancesFailed", resourceCulture); }
        }

        internal static string ConditionEvaluationStopped
        {
            get { return ResourceManager.GetString("ConditionEvaluationStopped", resourceCulture); }
        }

        internal static string ConditionEvaluationTimedOut
        {
            get { return ResourceManager.GetString("ConditionEvaluationTimedOut", resourceCulture); }
        }

        internal static string ExecutionAborted
        {
            get { return ResourceManager.GetString("ExecutionAborted", resourceCulture); }
        }

        internal static string ExecutionFailed
        {
            get { return ResourceManager.GetString("ExecutionFailed", resourceCulture); }
        }

        internal static string ExecutionStopped
        {
            get { return ResourceManager.GetString("ExecutionStopped", resourceCulture); }
        }

        internal static string ExecutionTimedOut
        {
            get { return ResourceManager.GetString("ExecutionTimedOut", resourceCulture); }
        }

        internal static string FatalEngineError
        {
            get { return ResourceManager.GetString("FatalEngineError", resourceCulture); }
        }

        internal static string InvalidVariableNameOrExpression
        {
            get { return ResourceManager.GetString("InvalidVariableNameOrExpression", resourceCulture); }
        }

        internal static string MissingOrAmbiguousStartingPoint
        {
            get { return ResourceManager.GetString("MissingOrAmbiguousStartingPoint", resourceCulture); }
        }

        internal static string ProblemInitializingTheVariableEngine
        {
            get { return ResourceManager.GetString("ProblemInitializingTheVariableEngine", resourceCulture); }
        }

        internal static string VariableEngineFailure
        {
            get { return ResourceManager.GetString("VariableEngineFailure", resourceCulture); }
        }

        internal static string WaitFinishedWithAFailure
        {
            get { return ResourceManager.GetString("WaitFinishedWithAFailure", resourceCulture); }
        }

        internal static string WorkflowItemTimedOut
        {
            get { return ResourceManager.GetString("WorkflowItemTimedOut", resourceCulture); }
        }

        internal static string WorkflowTimedOut
        {
            get { return ResourceManager.GetString("WorkflowTimedOut", resourceCulture); }
        }
    }
}
