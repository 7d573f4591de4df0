using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace BelveNex.BPAServer.Execution.ResourceStrings
{
    /// <summary>
    /// Strongly typed access to the localized workflow manager messages.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    internal class WorkflowManagerStrings
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal WorkflowManagerStrings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("BelveNex.BPAServer.Execution.ResourceStrings.WorkflowManagerStrings", typeof(WorkflowManagerStrings).Assembly);
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string TriggeringConditionXExclusion
        {
            get { return ResourceManager.GetString("TriggeringConditionXExclusion", resourceCulture); }
        }

        internal static string TriggeringConditionXFromAgentXExclusion
        {
            get { return ResourceManager.GetString("TriggeringConditionXFromAgentXExclusion", resourceCulture); }
        }

        internal static string TriggeringConditionXFromAgentXOnWorkflowXStaging
        {
            get { return ResourceManager.GetString("TriggeringConditionXFromAgentXOnWorkflowXStaging", resourceCulture); }
        }

        internal static string TriggeringConditionXOnWorkflowXStaging
        {
            get { return ResourceManager.GetString("TriggeringConditionXOnWorkflowXStaging", resourceCulture); }
        }

        internal static string WorkflowXCouldNotBeRunBecauseItIsDisabled
        {
            get { return ResourceManager.GetString("WorkflowXCouldNotBeRunBecauseItIsDisabled", resourceCulture); }
        }

        internal static string WorkflowXCouldNotBeRunBecauseOfInsufficientStaging
        {
            get { return ResourceManager.GetString("WorkflowXCouldNotBeRunBecauseOfInsufficientStaging", resourceCulture); }
        }

        internal static string WorkflowXExclusion
        {
            get { return ResourceManager.GetString("WorkflowXExclusion", resourceCulture); }
        }
    }
}
