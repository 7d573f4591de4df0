namespace BelveNex.Messages.WCF
{
    /// <summary>
    /// The kind of client on the other end of a session or of the communication bridge.
    /// Agents open their sessions as ExecutionAgent, which the server also calls Agent; the
    /// management console is named AdminConsole, ManagementConsole and Management.
    /// </summary>
    public enum ClientType
    {
        ExecutionAgent,
        ProcessAgent,
        ManagementConsole,
        BPADesigner,
        BPADesignerAgent,
        BPAAgentConfigurationUtility,
        Monitor,
        VirtualDesktopAutomationTask,
        WindowComponent,

        #region Other names of the same clients
        Agent = ExecutionAgent,
        AdminConsole = ManagementConsole,
        Management = ManagementConsole
        #endregion
    }
}
