using MelviLin.models.events;
using MelviLin.models.ipaas;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using log4net;
using MelviLin.utils;


namespace MelviLin.api
{
    /// <summary>
    /// REST client for the integration platform. Sends return true only on HTTP 200.
    /// </summary>
    public class IpaasClient
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private RestClient client;
        private string apiKey = "";

        //  Use URL path to API endpoint
        private static string AccessEventsUri = "ipaas/v1/ingestion/safety";
        /// <summary>
        /// Paths are relative to the base URL given to the constructor. The configuration path has
        /// no ipaas prefix.
        /// </summary>
        private static string ItsmEventsUri = "ipaas/v1/ingestion/itsm";
        private static string heartbeatUri = "ipaas/v1/agent/heartbeat";
        private static string configUri = "v1/agent/configuration";
        private static string closeItsmUri = "ipaas/v1/ingestion/itsm/close";

        private static string readersUri = "ipaas/v1/ingestion/safety/readers";
        private static string deleteReadersUri = "ipaas/v1/ingestion/safety/readersmapping";

        /**         
         * the constructor for the iPaas client, set up the base URL and the template API
         */
        public IpaasClient(string baseUrl, string apiKey, bool allowNonSecureConnections, bool forceValidation)
        {
            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            // This is a process-wide setting. It raises the per-host connection limit to 50 for
            // every client in the process.
            ServicePointManager.DefaultConnectionLimit = 50;
            if (allowNonSecureConnections)
            {
                // For local testing only
                log.Warn("Running in mode that allows unsigned SSL certificates");
                ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            }

            client = new RestClient(baseUrl);
            // The proxy is used only when proxyUrl is present and not blank. The proxy password is
            // read encrypted from app settings and decrypted here.
            if (appSettings.Get("proxyUrl") != null && !appSettings.Get("proxyUrl").Trim().Equals(""))
            {
                log.Info("Enabling proxy");
                client.Proxy = new WebProxy(appSettings.Get("proxyUrl"));
                client.Proxy.Credentials = new NetworkCredential(appSettings.Get("proxyUsername"), Secure.DecryptString(appSettings.Get("proxyPassword")), appSettings.Get("proxyDomain"));
            }

            // The key arrives encrypted. It is decrypted once, and the plain value is sent as the
            // Authentication header on every request.
            this.apiKey = Secure.DecryptString(apiKey);

            // Replaces the process-wide protocol setting, so every connection in the process
            // offers only TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Validation runs when the agent is started from a console, or when it is forced. It
            // never throws, so construction succeeds even with a bad URL or key.
            if(Environment.UserInteractive || forceValidation)
            {
                selfValidation();
            }
        }

        /// <summary>
        /// This method is attempting to validate that we have a valid configuration.  It will perform the call to get the configurations
        /// and then attempt a send heartbeat service call.  If either of those items do not complete successfully this method will fail.
        /// </summary>
        public void selfValidation()
        {
            // A null config, meaning a non-200 response, is turned into an exception so that it
            // reaches the single catch below.
            try
            {
                Console.WriteLine("\n\n*** STARTING IPAAS VALIDATION ***\n");
                Console.WriteLine("\n- Validating config... ");
                AgentConfig conf = this.GetConfig();
                Console.WriteLine("-- Config: " + conf);
                if(conf != null)
                { 
                    log.Info("-- badge_id_field_name: " + conf.badge_id_field_name);
                    log.Info("-- config_request_frequency: " + conf.config_request_frequency);
                    log.Info("-- enabled: " + conf.enabled);
                    log.Info("-- excludeEvents: " + String.Join(",", conf.excludeEvents));
                    log.Info("-- filterEvents: " + String.Join(",", conf.filterEvents));
                    log.Info("-- heart_beat_frequency: " + conf.heart_beat_frequency);
                    log.Info("-- submit_frequency: " + conf.submit_frequency);

                    log.Info("- Validating status... ");
                    log.Info("-- Trying to send status... ");

                    // The validation heartbeat reports the target connection as unhealthy and
                    // includes a labelled test entry, so it can be told apart from a real report.
                    AgentStatus status = new AgentStatus("RUNNING", false);
                    status.AddError(new AgentError("Test", "Test", "Not an error. Running validation"));
                    if (!this.SendHeartbeat(status))
                    {
                        throw new Exception("Failed to send the validation heartbeat.");
                    }
                    log.Info("-- Status OK");

                    log.Info("\n*** IPAAS VALIDATION DONE ***\n\n");
                }
                else
                {
                    throw new Exception("Failed to complete validation. Check URL and API key or internet access!");
                }
            }
            catch (Exception e)
            {
                // Failure is only logged, and the caller gets no signal.
                log.Info("Validation Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Central execute method to add standard headers.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private IRestResponse Execute(RestRequest request)
        {
            // Every request sent through here gets both headers. GetConfig sets them itself
            // because it needs the typed Execute call.
            request.AddHeader("Authentication", this.apiKey);
            request.AddHeader("Content-Type", "application/json");
            return client.Execute(request);
        }
        
        /**
         * This method is posting the jsonString to the correct URI with the Authentication header.
         * 
         * @params String uri: the destination URI
         *          String json: the post content in string format
         *          
         *          return whether the post was successful.
         */
        private bool SendJson(String uri, String json)
        {
            // The JSON string is sent as the body unchanged. Any status other than 200, including
            // 201 or 204, counts as failure.
            RestRequest request = new RestRequest(uri, Method.POST);
            request.RequestFormat = DataFormat.Json;            
            request.AddParameter("application/json; charset=utf-8", json, ParameterType.RequestBody);
            IRestResponse response = Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                log.Error("Failed: "+uri);
                log.Error("Error Code: " + response.StatusCode);
                log.Error("Error Description: " + response.StatusDescription);
            }

            return response.StatusCode == HttpStatusCode.OK;
        }

        /**
         * This method is sending the jsonString as a DELETE request to the correct URI with the Authentication header.
         * 
         * @params String uri: the destination URI
         *          String json: the request content in string format
         *          
         *          return whether the delete was successful.
         */
        private bool DeleteJson(String uri, String json)
        {
            // DELETE with a JSON body. The same 200-only rule applies.
            RestRequest request = new RestRequest(uri, Method.DELETE);
            request.RequestFormat = DataFormat.Json;
            request.AddParameter("application/json; charset=utf-8", json, ParameterType.RequestBody);
            IRestResponse response = Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                log.Error("Failed: " + uri);
                log.Error("Error Code: " + response.StatusCode);
                log.Error("Error Description: " + response.StatusDescription);
            }

            return response.StatusCode == HttpStatusCode.OK;
        }

        /**
         * This method is sending Reader mapping data to the ipaas server. 
         * 
         * @params ReaderMessage message: it contains the header and the list of readers information.
         *          return the send message status. 
         */
        public bool SendReaders(ReaderMessage message)
        {
            return SendJson(readersUri, JsonConvert.SerializeObject(message));
        }

        /**
         * This method is sending the Delete Reader Mapping to the ipaas server. 
         * 
         * @params ReaderMessage message: it contains the header and the list of readers information.
         *          return the send message status. 
         */
        public bool DeleteReaders(ReaderMessage message)
        {
            return DeleteJson(deleteReadersUri, JsonConvert.SerializeObject(message));
        }

        /**
         * This method is sending the access events in a batch base from the enqueue.
         * 
         */
        public bool SendAccessEvents(SafetyMessage message)
        {
            return SendJson(AccessEventsUri, JsonConvert.SerializeObject(message));
        }

        /**
         * This method is pulumping an itsm security event to the ipaas server. 
         * 
         * @params ItsmMessage message: it contains the header and the incident information.
         */
        public bool SendSecurityEvent(ItsmMessage message)
        {
            return SendJson(ItsmEventsUri, JsonConvert.SerializeObject(message));
        }

        /**
         * This method is sending a close message to the ipaas server. 
         * 
         * @params ItsmMessage message: it contains the header and the incident information.
         */
        public bool SendCloseSecurityEvent(ItsmMessage message)
        {
            return SendJson(closeItsmUri, JsonConvert.SerializeObject(message));
        }

        /**
         * This method is send a heartbeat message to iPaaS platform
         */
        public bool SendHeartbeat()
        {
            // A default status has no state, the target connection flag set to false, and an empty
            // errors list.
            return this.SendHeartbeat(new AgentStatus());
        }

        /**
         * This method is pulsing a heartbeat message to iPaaS with current agent status
         */
        public bool SendHeartbeat(AgentStatus status)
        {
            return SendJson(heartbeatUri, JsonConvert.SerializeObject(status));
        }

        /**
         * This method is retrieving the agent configuration from the iPaaS platform.
         */
        public AgentConfig GetConfig()
        {
            // Returns null on any non-200 status, so callers must check for null before reading
            // fields.
            RestRequest request = new RestRequest(configUri, Method.GET);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Authentication", this.apiKey);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse<AgentConfig> response = client.Execute<AgentConfig>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                log.Error("Get Config: " + response.StatusCode);
                log.Error("Get Config: " + response.StatusDescription);
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            return response.Data;
        }
    }
}
