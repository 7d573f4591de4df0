/*
 * Defines one subclass of TriggerConstruct for each TriggerType except Schedule, fourteen in all.
 * Each constructor runs after the base constructor has set the construct type to Trigger. It then
 * replaces the inherited TriggerType default of Schedule with its own kind, so a plain
 * TriggerConstruct is the only one that starts as Schedule. The subclasses add no fields or
 * behaviour of their own.
 */
using BelveNex.Constructs.v11;

namespace BelveNex.Triggers
{
    // The trigger kinds an agent evaluates. Each sets its TriggerType; EvaluateTriggerExpressions copies
    // a trigger into a new instance of its own kind so that XML serialization keeps the kind.

    public class DatabaseTriggerConstruct : TriggerConstruct
    {
        /// <summary>
        /// The base constructor runs first, so this assignment wins over the base field default; a
        /// serializer that sets TriggerType afterwards can still replace it.
        /// </summary>
        public DatabaseTriggerConstruct()
        {
            TriggerType = TriggerType.Database;
        }
    }

    public class EmailTriggerConstruct : TriggerConstruct
    {
        public EmailTriggerConstruct()
        {
            TriggerType = TriggerType.Email;
        }
    }

    public class EventLogTriggerConstruct : TriggerConstruct
    {
        public EventLogTriggerConstruct()
        {
            TriggerType = TriggerType.EventLog;
        }
    }

    public class FileTriggerConstruct : TriggerConstruct
    {
        public FileTriggerConstruct()
        {
            TriggerType = TriggerType.File;
        }
    }

    public class IdleTriggerConstruct : TriggerConstruct
    {
        public IdleTriggerConstruct()
        {
            TriggerType = TriggerType.Idle;
        }
    }

    public class KeyTriggerConstruct : TriggerConstruct
    {
        /// <summary>
        /// The class is named Key, but the kind it sets is TriggerType.KeyEvent.
        /// </summary>
        public KeyTriggerConstruct()
        {
            TriggerType = TriggerType.KeyEvent;
        }
    }

    public class PerformanceTriggerConstruct : TriggerConstruct
    {
        public PerformanceTriggerConstruct()
        {
            TriggerType = TriggerType.Performance;
        }
    }

    public class ProcessTriggerConstruct : TriggerConstruct
    {
        public ProcessTriggerConstruct()
        {
            TriggerType = TriggerType.Process;
        }
    }

    public class ServiceTriggerConstruct : TriggerConstruct
    {
        public ServiceTriggerConstruct()
        {
            TriggerType = TriggerType.Service;
        }
    }

    public class SharePointTriggerConstruct : TriggerConstruct
    {
        public SharePointTriggerConstruct()
        {
            TriggerType = TriggerType.SharePoint;
        }
    }

    public class SNMPTriggerConstruct : TriggerConstruct
    {
        public SNMPTriggerConstruct()
        {
            TriggerType = TriggerType.SNMP;
        }
    }

    public class StartupTriggerConstruct : TriggerConstruct
    {
        public StartupTriggerConstruct()
        {
            TriggerType = TriggerType.Startup;
        }
    }

    public class WindowTriggerConstruct : TriggerConstruct
    {
        public WindowTriggerConstruct()
        {
            TriggerType = TriggerType.Window;
        }
    }

    public class WMITriggerConstruct : TriggerConstruct
    {
        public WMITriggerConstruct()
        {
            TriggerType = TriggerType.WMI;
        }
    }
}
