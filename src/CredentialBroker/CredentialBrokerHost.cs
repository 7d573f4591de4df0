using System;
using System.ServiceModel;

using BelveNex.BPAServer.DataManager.v11;
using BelveNex.Constructs.v11;
using BelveNex.Utilities.v11;

namespace BelveNex.Communications.CredentialBroker
{
    /// <summary>
    /// The credential broker's settings: whether the server runs it, its TCP port, and the seconds
    /// a call to it may take.
    /// </summary>
    public class CredentialBrokerPropertiesConstruct
    {
        #region Fields
        private bool m_Enabled = false;
        private int m_Port = 9720;
        private int m_ClientTimeout = 60;
        #endregion

        #region Properties
        public bool Enabled { get => m_Enabled; set => m_Enabled = value; }
        public int Port { get => m_Port; set => m_Port = value; }
        [System.Xml.Serialization.XmlIgnore]
        public int ClientTimeout { get => m_ClientTimeout; set => m_ClientTimeout = value; }
        #endregion
    }

    /// <summary>
    /// What the credential broker serves: the stored credential records.
    /// </summary>
    [ServiceContract(Namespace = "http://www.contracts.example")]
    public interface ICredentialBrokerService
    {
        [OperationContract]
        ConstructCollection GetCredentials();
    }

    /// <summary>
    /// Hosts the credential broker (ICredentialBrokerService over TCP at
    /// net.tcp://host:Port/CredentialBroker), which hands the credential records of the data manager
    /// to the clients that ask. Init decides from the settings whether it can run; Open and Close
    /// open and close the endpoint.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CredentialBrokerHost : ICredentialBrokerService
    {
        #region Constants
        public const string SERVICE_PATH = "CredentialBroker";
        #endregion

        #region Fields
        private IBPAServerDataManager m_DataManager = null;
        private LoggingManager m_LoggingManager = null;
        private CredentialBrokerPropertiesConstruct m_Properties = null;
        private ServiceHost m_Host = null;
        #endregion

        #region Properties
        public IBPAServerDataManager DataManager { get => m_DataManager; set => m_DataManager = value; }
        public LoggingManager LoggingManager { get => m_LoggingManager; set => m_LoggingManager = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// True when the broker can run with the settings (given, enabled, with a valid port). When
        /// it cannot, ErrorMessage (when given) is written to the event log with the reason.
        /// </summary>
        public bool Init(CredentialBrokerPropertiesConstruct Properties, string ErrorMessage)
        {
            string theReason = null;
            if (Properties == null)
                theReason = "no credential broker settings";
            else if (!Properties.Enabled)
                theReason = "the credential broker is disabled";
            else if (Properties.Port <= 0 || Properties.Port > 65535)
                theReason = "the credential broker port is not valid: " + Properties.Port;

            if (theReason != null)
            {
                if (!string.IsNullOrEmpty(ErrorMessage))
                    StringManager.GuardedWriteToEventLog(ExceptionManager.DEFAULT_EVENT_LOG_SOURCE, ErrorMessage + " (" + theReason + ")", System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }

            m_Properties = Properties;
            return true;
        }

        public void Open()
        {
            m_Host = new ServiceHost(this, new Uri("net.tcp://localhost:" + m_Properties.Port + "/" + SERVICE_PATH));
            NetTcpBinding theBinding = new NetTcpBinding(SecurityMode.None);
            theBinding.SendTimeout = theBinding.ReceiveTimeout = TimeSpan.FromSeconds(m_Properties.ClientTimeout);
            m_Host.AddServiceEndpoint(typeof(ICredentialBrokerService), theBinding, "");
            BelveNex.Communications.Server.BPAExecutionServerWCFServer.OpenHost(m_Host);
        }

        public void Close()
        {
            if (m_Host == null)
                return;

            try
            {
                m_Host.Close();
            }
            catch (Exception)
            {
                m_Host.Abort();
            }
            m_Host = null;
        }
        #endregion

        #region ICredentialBrokerService
        public ConstructCollection GetCredentials()
        {
            return m_DataManager.GetAllCredentialConstructs();
        }
        #endregion
    }
}
