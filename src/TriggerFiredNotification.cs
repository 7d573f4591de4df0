/*
 * A plain data record of one trigger firing: trigger ID, triggering agent, time and named string
 * parameters.
 */
using System;
using System.Collections.Generic;

namespace BelveNex.BPAServer.Execution
{
    public class TriggerFiredNotification
    {
        public string TriggerID;
        public string TriggeringAgentID;
        public DateTime Timestamp;
        public Dictionary<string, string> TriggerParameters;
    }
}
