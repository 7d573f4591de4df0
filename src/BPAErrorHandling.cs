/*
 * Builds failure notices and sends them by e-mail through a NotificationDispatcher set up from the
 * Configuration field. One method reports a failed workflow and the other a fatal database
 * connection fault. Each send sets up the dispatcher, connects and sends inside a try block, hands
 * exceptions to ExceptionManager instead of rethrowing them, and disposes the dispatcher in
 * finally. The workflow method then writes a copy of the message to the event log as a warning,
 * whatever the outcome of the send.
 */
using System;
using System.Text;
using BelveNex.Constructs.v11;
using BelveNex.Notifications.Core;
using BelveNex.Utilities.v11;
using BelveNex.BPAServer.Execution.ResourceStrings;

namespace BelveNex.BPAServer.Execution
{
    /// <summary>
    /// Callers set Configuration, the two address properties and Disabled before calling a send
    /// method; To and From are copied from the address properties.
    /// </summary>
    public class BPAErrorHandling
    {
        private string EMAILHEADER = ExecutionStrings.BelveNexBPAWorkFlowError;

        private string m_EmailFromAddress = null;
        private string m_EmailToAddress = null;
        private string m_EmailServer = null;
        /// <summary>
        /// Defaults to 25, the standard SMTP port, until EmailPort is set.
        /// </summary>
        private int m_EmailPort = 25;
        private bool m_EmailUseAuthentication = false;
        private string m_EmailUserName = null;
        private string m_EmailPassword = null;


        public string EmailFromAddress { get => m_EmailFromAddress; set => m_EmailFromAddress = value; }
        public string EmailToAddress { get => m_EmailToAddress; set => m_EmailToAddress = value; }
        public string EmailServer { get => m_EmailServer; set => m_EmailServer = value; }
        public int EmailPort { get => m_EmailPort; set => m_EmailPort = value; }
        public bool EmailUseAuthentication { get => m_EmailUseAuthentication; set => m_EmailUseAuthentication = value; }
        public string EmailUserName { get => m_EmailUserName; set => m_EmailUserName = value; }
        public string EmailPassword { get => m_EmailPassword; set => m_EmailPassword = value; }
        public ConfigurationConstruct Configuration = null;
        /// <summary>
        /// When true, the workflow error body gains a paragraph about the workflow being disabled
        /// on failure; neither send method uses it in any other way.
        /// </summary>
        public bool Disabled = false;

        private bool m_NotifiedOfSendFailure = false;

        /// <summary>
        /// Body order is the failure heading, a blank line, the workflow name, the failure time,
        /// the disabled notice when Disabled is set, and then the error text heading followed by
        /// ErrorDescription as given.
        /// </summary>
        public void SendNotificationAboutWorkflowError(string WorkflowName, string ErrorDescription)
        {
            MessageConstruct Message = new MessageConstruct();
            Message.To = m_EmailToAddress;
            Message.From = m_EmailFromAddress;
            Message.Subject = string.Format(ExecutionStrings.ErrorReportForBelveNexBPAWorkflow, WorkflowName);

            StringBuilder SB = new StringBuilder();
            SB.AppendLine(ExecutionStrings.AWorkflowHasFailed);
            SB.AppendLine();
            SB.AppendLine(ExecutionStrings.WorkflowName + WorkflowName);
            // DateTime.Now gives server local time, formatted by the current culture rather than
            // in UTC.
            SB.AppendLine(ExecutionStrings.DateTimeOfFailure + DateTime.Now.ToString());
            if (Disabled)
            {
                SB.AppendLine();
                SB.AppendLine(ExecutionStrings.WorkflowDisableOnFailure);
            }
            SB.AppendLine();
            SB.AppendLine(ExecutionStrings.ErrorText);
            SB.AppendLine(ErrorDescription);
            Message.Body = SB.ToString();


            NotificationDispatcher DIS = null;

            try
            {
                DIS = new NotificationDispatcher();
                DIS.SetupDispatcher(Configuration);
                DIS.Connect();
                DIS.Send(Message);
            }
            catch (Exception e)
            {
                // Matching on the full type name needs no compile-time reference to the Exchange
                // Web Services assembly. Exceptions of that type are dropped without a report, and
                // every other exception goes to ExceptionManager.
                if (e.GetType().FullName == "Microsoft.Exchange.WebServices.Data.ServiceRequestException")
                {
                }
                else
                {
                    ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
                }
            }
            finally
            {
                // DIS is still null if the NotificationDispatcher constructor threw, so the check
                // avoids a null dereference in finally.
                if (DIS != null)
                    DIS.Dispose();
            }

            // Runs after the send attempt whatever its outcome, recording To, From, Subject and
            // Body in one warning entry.
            string EventLogMessage = string.Empty;
            EventLogMessage += "Belvenex Execution Server encountered an error while processing. An email has been sent with the following contents:\n\n";
            EventLogMessage += "To: " + Message.To + "\n";
            EventLogMessage += "From: " + Message.From + "\n";
            EventLogMessage += "Subject: " + Message.Subject + "\n\n";
            EventLogMessage += "Body: " + Message.Body + "\n";
            StringManager.GuardedWriteToEventLog("Belvenex Execution Server 2022", EventLogMessage, System.Diagnostics.EventLogEntryType.Warning);
        }

        /// <summary>
        /// Uses a fixed subject and body. Unlike the workflow method, it reports every send
        /// exception and writes nothing to the event log.
        /// </summary>
        public void SendNotificationAboutDatabaseError( )
        {
            MessageConstruct Message = new MessageConstruct();
            Message.To = m_EmailToAddress;
            Message.From = m_EmailFromAddress;
            Message.Subject = string.Format("Unexpected service shutdown");

            Message.Body = "A non-recoverable database connection fault has occured. The Belvenex Execution service will shut itself down to prevent further errors.";

            NotificationDispatcher DIS = null;

            try
            {
                DIS = new NotificationDispatcher();
                DIS.SetupDispatcher(Configuration);
                DIS.Connect();
                DIS.Send(Message);
            }
            catch (Exception e)
            {
                ExceptionManager.HandleServerException("Belvenex Execution Server 2022", e);
            }
            finally
            {
                if (DIS != null)
                    DIS.Dispose();
            }
          
        }
    }
}
