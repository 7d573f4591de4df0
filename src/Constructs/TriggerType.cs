namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kind of a trigger (condition).
    /// </summary>
    public enum TriggerType
    {
        Schedule = 0,
        Database,
        Email,
        EventLog,
        File,
        Idle,
        KeyEvent,
        Performance,
        Process,
        Service,
        SharePoint,
        SNMP,
        Startup,
        Window,
        WMI
    }
}
