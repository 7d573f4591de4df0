using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace BelveNex.BPAServer.Execution.ResourceStrings
{
    /// <summary>
    /// Strongly typed access to the localized process manager messages.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    internal class ProcessManagerStrings
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal ProcessManagerStrings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("BelveNex.BPAServer.Execution.ResourceStrings.ProcessManagerStrings", typeof(ProcessManagerStrings).Assembly);
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string RunTaskRequestResult_AddedToQueue
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_AddedToQueue", resourceCulture); }
        }

        internal static string RunTaskRequestResult_CannotVerifyProcessID
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_CannotVerifyProcessID", resourceCulture); }
        }

        internal static string RunTaskRequestResult_CantLogOn
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_CantLogOn", resourceCulture); }
        }

        internal static string RunTaskRequestResult_CantUnlock
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_CantUnlock", resourceCulture); }
        }

        internal static string RunTaskRequestResult_NoAMEM
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_NoAMEM", resourceCulture); }
        }

        internal static string RunTaskRequestResult_OK
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_OK", resourceCulture); }
        }

        internal static string RunTaskRequestResult_PriorityAborted
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_PriorityAborted", resourceCulture); }
        }

        internal static string RunTaskRequestResult_TaskFileNotFound
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_TaskFileNotFound", resourceCulture); }
        }

        internal static string RunTaskRequestResult_Unknown
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_Unknown", resourceCulture); }
        }

        internal static string RunTaskRequestResult_WorkstationLocked
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_WorkstationLocked", resourceCulture); }
        }

        internal static string RunTaskRequestResult_WorkstationLoggedOff
        {
            get { return ResourceManager.GetString("RunTaskRequestResult_WorkstationLoggedOff", resourceCulture); }
        }

        internal static string RunTaskResult_Aborted
        {
            get { return ResourceManager.GetString("RunTaskResult_Aborted", resourceCulture); }
        }

        internal static string RunTaskResult_Error
        {
            get { return ResourceManager.GetString("RunTaskResult_Error", resourceCulture); }
        }

        internal static string RunTaskResult_Stopped
        {
            get { return ResourceManager.GetString("RunTaskResult_Stopped", resourceCulture); }
        }

        internal static string RunTaskResult_Success
        {
            get { return ResourceManager.GetString("RunTaskResult_Success", resourceCulture); }
        }

        internal static string RunTaskResult_Unknown
        {
            get { return ResourceManager.GetString("RunTaskResult_Unknown", resourceCulture); }
        }
    }
}
