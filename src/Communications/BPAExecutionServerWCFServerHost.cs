using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace BelveNex.Communications.Server
{
    /// <summary>
    /// Builds the service hosts of the agents' WCF service: TCP (NetTcpBinding), HTTP
    /// (BasicHttpBinding) and REST (WebHttpBinding), each on its port on all of the machine's
    /// addresses. With UseSecurity the TCP and HTTP endpoints use transport security with the
    /// certificate found by CertStoreLocation / CertStoreName / CertSearchType / CertSearchValue.
    /// Init only builds them; BPAExecutionServerWCFServer opens and closes them.
    /// </summary>
    public class BPAExecutionServerWCFServerHost
    {
        #region Constants
        public const string SERVICE_PATH = "BPAExecutionServer";
        #endregion

        #region Private Fields
        private readonly BPAExecutionServerWCFServer m_Server;
        #endregion

        #region Public Constructor
        public BPAExecutionServerWCFServerHost(BPAExecutionServerWCFServer theServer)
        {
            m_Server = theServer;
        }
        #endregion

        #region Public Properties
        public int TCPServicePort { get; set; }
        public int HTTPServicePort { get; set; }
        public int RESTServicePort { get; set; }
        public bool UseSecurity { get; set; }
        public StoreLocation CertStoreLocation { get; set; }
        public StoreName CertStoreName { get; set; }
        public X509FindType CertSearchType { get; set; }
        public string CertSearchValue { get; set; }

        public ServiceHost TCPServiceHost { get; private set; }
        public ServiceHost HTTPServiceHost { get; private set; }
        public ServiceHost RESTServiceHost { get; private set; }
        #endregion

        #region Init
        public void Init()
        {
            NetTcpBinding theTCPBinding = new NetTcpBinding(UseSecurity ? SecurityMode.Transport : SecurityMode.None);
            BasicHttpBinding theHTTPBinding = new BasicHttpBinding(UseSecurity ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            WebHttpBinding theRESTBinding = new WebHttpBinding();

            // Agents send and fetch large messages (variable data, 1 MB upgrade file fragments).
            theTCPBinding.MaxReceivedMessageSize = theHTTPBinding.MaxReceivedMessageSize = theRESTBinding.MaxReceivedMessageSize = int.MaxValue;
            theTCPBinding.ReaderQuotas = theHTTPBinding.ReaderQuotas = theRESTBinding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;

            TCPServiceHost = CreateServiceHost("net.tcp", TCPServicePort, theTCPBinding);
            HTTPServiceHost = CreateServiceHost(UseSecurity ? "https" : "http", HTTPServicePort, theHTTPBinding);
            RESTServiceHost = CreateServiceHost("http", RESTServicePort, theRESTBinding);
            RESTServiceHost.Description.Endpoints[0].Behaviors.Add(new WebHttpBehavior());

            if (UseSecurity)
            {
                foreach (ServiceHost theHost in new[] { TCPServiceHost, HTTPServiceHost })
                {
                    theHost.Credentials.ServiceCertificate.SetCertificate(CertStoreLocation, CertStoreName, CertSearchType, CertSearchValue);
                }
            }
        }

        private ServiceHost CreateServiceHost(string Scheme, int Port, Binding theBinding)
        {
            ServiceHost theHost = new ServiceHost(m_Server, new Uri(Scheme + "://localhost:" + Port + "/" + SERVICE_PATH));
            theHost.AddServiceEndpoint(typeof(IBPAExecutionServerWCFService), theBinding, "");
            return theHost;
        }
        #endregion
    }
}
