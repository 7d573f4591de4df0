namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The kind of a trigger (condition). StartySchedule is the schedule trigger that starts a
    /// workflow, i.e. Schedule.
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
        WMI,

        StartySchedule = Schedule
    }
}
