/*
 * Describes a program for an agent to start, using three plain strings. The constructor sets the
 * inherited Type to Process.
 */
namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A process: a program an agent starts.
    /// </summary>
    public class ProcessConstruct : IWorkFlowItemConstruct
    {
        #region Fields
        /// <summary>
        /// All three values start empty. The class does not parse the command line or the
        /// environment variables string; they are stored exactly as given.
        /// </summary>
        private string m_CommandLine = string.Empty;
        private string m_WorkingDirectory = string.Empty;
        private string m_EnvironmentVariables = string.Empty;
        #endregion

        #region Constructors
        public ProcessConstruct()
        {
            Type = ConstructType.Process;
        }
        #endregion

        #region Properties
        public string CommandLine { get => m_CommandLine; set => m_CommandLine = value; }
        public string WorkingDirectory { get => m_WorkingDirectory; set => m_WorkingDirectory = value; }
        public string EnvironmentVariables { get => m_EnvironmentVariables; set => m_EnvironmentVariables = value; }
        #endregion
    }
}
