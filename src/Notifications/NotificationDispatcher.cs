/*
 * Builds and sends plain e-mail notifications through System.Net.Mail, keeping the configuration
 * and the SMTP client as state shared between calls. The calls must run in order: SetupDispatcher,
 * then Connect, then any number of Send calls. Each step throws InvalidOperationException when the
 * step before it has not run.
 */
using System;
using System.Net;
using System.Net.Mail;

using BelveNex.Constructs.v11;

namespace BelveNex.Notifications.Core
{
    /// <summary>
    /// Sends notification messages by e-mail (SMTP) through the server that the configuration
    /// names: SetupDispatcher takes the settings, Connect prepares the SMTP client, Send sends one
    /// message, Dispose lets the client go. Several To addresses are separated by ',' or ';'.
    /// </summary>
    public class NotificationDispatcher : IDisposable
    {
        #region Fields
        private ConfigurationConstruct m_Configuration = null;
        private SmtpClient m_Client = null;
        #endregion

        #region Public Methods
        public void SetupDispatcher(ConfigurationConstruct Configuration)
        {
            if (Configuration == null)
                throw new ArgumentNullException("Configuration", "No e-mail settings: the server properties name no SMTP server.");

            m_Configuration = Configuration;
        }

        public void Connect()
        {
            if (m_Configuration == null)
                throw new InvalidOperationException("SetupDispatcher must be called before Connect.");

            m_Client = new SmtpClient(m_Configuration.EmailServer, m_Configuration.EmailPort);
            m_Client.DeliveryMethod = SmtpDeliveryMethod.Network;
            // Credentials are set only when the configuration asks for authentication; otherwise
            // the client is left without any set here.
            if (m_Configuration.EmailUseAuthentication)
                m_Client.Credentials = new NetworkCredential(m_Configuration.EmailUserName, m_Configuration.EmailPassword);
        }

        public void Send(MessageConstruct Message)
        {
            if (m_Client == null)
                throw new InvalidOperationException("Connect must be called before Send.");

            using (MailMessage theMail = new MailMessage())
            {
                theMail.From = new MailAddress(Message.From);
                // MailAddressCollection.Add splits a list only on commas, so a list such as "a;b"
                // is rewritten to "a,b" and yields two recipients.
                theMail.To.Add(Message.To.Replace(';', ','));
                theMail.Subject = Message.Subject;
                theMail.Body = Message.Body;
                m_Client.Send(theMail);
            }
        }

        public void Dispose()
        {
            if (m_Client != null)
            {
                m_Client.Dispose();
                // Clearing the field makes a later Send throw until Connect runs again, and makes
                // a second Dispose do nothing.
                m_Client = null;
            }
        }
        #endregion
    }
}
