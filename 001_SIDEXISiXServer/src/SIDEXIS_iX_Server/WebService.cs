/*
 * Hosts SidexisService as a REST endpoint over HTTPS on localhost at the given port. The
 * constructor reads simulation and tracing settings; Start builds a WebServiceHost with Basic
 * transport credentials, the accept-all validator, one authorization manager attached to every
 * operation, optional message inspection and exception detail in faults, then opens it. Stop
 * closes that host and aborts it if closing throws, so Start must run before Stop.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using Common.NET;

namespace SIDEXIS_iX_Server
{
    #region Web Service
    public class WebService
    {
        /// <summary>
        /// Maximal size of data transfer
        /// </summary>
        private const long _maxBufSize = 1024 * 1024 * 1024;
        private ServiceHost _sh;
        private Reporter _Reporter;

        private string _downloadURL = "";

        /// <summary>
        /// Static, so they are readable throughout the process; each new WebService resets
        /// IsSimulationMode before reading the configuration again.
        /// </summary>
        public static bool IsSimulationMode;
        public static string SimulationVolumeData;
        public static string SimulationVolumeHeader;
        private bool _fieldTracing;

        public WebService()
        {
            _Reporter = Reporter.getInstance();

            IsSimulationMode = false;
            _fieldTracing = false;

            ReadConfiguration();
        }

        public bool Start(string strIPPort)
        {
            return RobustOpenandCloseWeb(strIPPort);
        }

        /// <summary>
        /// Always returns true, even when closing failed and the host had to be aborted.
        /// </summary>
        public bool Stop()
        {
            bool isClosed = false; // so that we know if close is successful

            try
            {
                _sh.Close();
                isClosed = true;

                _Reporter.Information("Service closed.");
            }
            catch (System.Exception ex)
            {
                _Reporter.Information("ServiceHost failed to close " + ex.ToString());
                // hopefully we recover
            }
            finally
            {
                // Abort releases the host when a graceful close threw.
                if (!isClosed)
                    _sh.Abort();
            }
            return true;
        }

        private static void sh_Faulted(object sender, EventArgs e)
        {
            // Fatal error encountered wih our service

        }

        /// <summary>
        /// Start the WCF host
        /// The initializer may be called multiple times if there is an exception thrown earlier
        /// So that you may see multiple host opens and closes
        /// </summary>
        /// <param name="strIPPort">IP port to listen at</param>
        protected bool RobustOpenandCloseWeb(string strIPPort)
        {
            // Every call creates a new host and replaces _sh without closing an earlier one.
            _sh = new WebServiceHost(typeof(SidexisService));

            // build URL
            string strBaseUrl = "https://localhost:" + strIPPort;

            // configure the binding
            WebHttpBinding webBind = new WebHttpBinding(WebHttpSecurityMode.Transport);
            // Basic credentials travel inside TLS and are checked by the custom validator set
            // below.
            webBind.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            webBind.MaxReceivedMessageSize = _maxBufSize;
            webBind.MaxBufferSize = (int)_maxBufSize;

            // create service end point
            ServiceEndpoint endpoint = _sh.AddServiceEndpoint(typeof(SidexisService), webBind, strBaseUrl);
            // Only when FieldTracing is true in the configuration.
            if (_fieldTracing)
            {
                // add the message inspector to enable field level tracing
                _Reporter.Diagnose("Extended tracing enabled.");
                _sh.Description.Behaviors.Add(new MessageInspectorBehaviour());
            }

            // The same manager instance is registered on the host and on every operation of the
            // endpoint contract.
            _sh.Authorization.ServiceAuthorizationManager = new RESTServiceAuthorizationManager();
            foreach (OperationDescription operation in endpoint.Contract.Operations)
                operation.Behaviors.Add(new AuthorizationBehavior(_sh.Authorization.ServiceAuthorizationManager));

            _sh.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new RESTUsernamePasswordValidator();
            // Custom mode is what makes WCF call RESTUsernamePasswordValidator instead of Windows
            // account checks.
            _sh.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;

            // retrieve service debug
            ServiceDebugBehavior debugBehavior = _sh.Description.Behaviors.Find<ServiceDebugBehavior>();
            // Reuses an existing debug behavior so the host never holds two of them.
            if (debugBehavior == null)
            {
                debugBehavior = new ServiceDebugBehavior();
                _sh.Description.Behaviors.Add(debugBehavior);
            }

            // force using of exceptions on serveror client side
            debugBehavior.IncludeExceptionDetailInFaults = true;

            // #############################
            // Event Handler and Open
            _sh.Faulted += new EventHandler(sh_Faulted);

            // Set only after Open returns, so the finally block aborts the host whenever Open
            // threw.
            bool isOpened = false;
            try
            {
                // ####################################################
                // actual open with exception handling
                _sh.Open();
                // After an abort the state is no longer Opened, so the check below returns false.
                isOpened = true;
            }
            catch (System.Exception ex)
            {
                _Reporter.Information("ServiceHost failed to open :" + ex.ToString());
                // hopefully we recover
            }
            finally
            {
                if (!isOpened)
                    _sh.Abort();
            }

            // ####################################################
            // Check if the server is online

            if (_sh.State == CommunicationState.Opened)
            {
                // Only reached when the host reports Opened.
                _Reporter.Information("Service is running at " + strBaseUrl);
                return true;
            }
            else
            {
                _Reporter.Information("Service failed to open");
                return false;
            }
        }

        private void ReadConfiguration()
        {
            try
            {
                // A missing key gives false, but a value that is not a boolean throws and skips
                // the settings after it.
                IsSimulationMode = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("Simulation"));
                _fieldTracing = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("FieldTracing"));
                SimulationVolumeData = System.Configuration.ConfigurationManager.AppSettings.Get("SimulationVolumeData");
                SimulationVolumeHeader = System.Configuration.ConfigurationManager.AppSettings.Get("SimulationVolumeHeader");
            }
            catch (Exception e)
            {
                _Reporter.Exception(e);
            }
        }
    }
    #endregion
}
