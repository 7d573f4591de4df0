namespace BelveNex.Triggers.Stock.Binders
{
    // The binders of the stock trigger kinds; each binds its kind's settings as GenericBinder does.

    public class ScheduleBinder : GenericBinder
    {
    }

    public class DatabaseBinder : GenericBinder
    {
    }

    public class EventLogBinder : GenericBinder
    {
    }

    public class FileBinder : GenericBinder
    {
    }

    public class IdleBinder : GenericBinder
    {
    }

    public class KeyEventBinder : GenericBinder
    {
    }

    public class PerformanceBinder : GenericBinder
    {
    }

    public class ProcessBinder : GenericBinder
    {
    }

    public class ServiceBinder : GenericBinder
    {
    }

    public class SNMPBinder : GenericBinder
    {
    }

    public class StartupBinder : GenericBinder
    {
    }

    public class WindowBinder : GenericBinder
    {
    }

    public class WMIBinder : GenericBinder
    {
    }

    public class SharePointBinder : GenericBinder
    {
    }
}

namespace BelveNex.Triggers.Email.Binders
{
    /// <summary>
    /// The binder of the e-mail trigger; it binds as GenericBinder does.
    /// </summary>
    public class EmailBinder : GenericBinder
    {
    }
}
