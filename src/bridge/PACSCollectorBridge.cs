/*
 * Wraps the REST API of a connector server that exposes readers, access events, hardware events,
 * configuration and status, and converts its responses into the program's own models. The
 * constructor changes process-wide ServicePointManager settings, creates one RestClient for the
 * given base address and loads the username and password from app settings. Every request is built
 * by CreateRestRequest, which attaches those credentials. The reader and event fetches return an
 * empty list on 404 and null after logging on any other failure, so callers must tell "no data"
 * apart from "error".
 */
using System;
using System.Collections.Generic;
using MelviLin.models.ipaas;
using MelviLin.ipaas.models.bridge;
using RestSharp;
using Newtonsoft.Json;
using MelviLin.models.events;
using System.Configuration;
using System.Text;
using System.Net;
using MelviLin.utils;
using System.Reflection;
using System.Linq;

namespace MelviLin.bridge
{
    public class PACSCollectorBridge
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Relative paths, appended to the base address passed to the constructor; includeAll=true
        /// makes the server list deleted readers as well.
        /// </summary>
        private static String getReadersUri = "/api/Reader?includeAll=true";
        private static String getAccessEventsUri = "/api/AccessEvents";
        private static String getHardwareEventsUri = "/api/HardwareEvents";
        private static String pacsConfigUri = "/api/PacsConfig";
        private static String heartbeatUri = "/api/Status";

        private RestClient client;

        private string userName, userPassword, systemName;

        public PACSCollectorBridge(String pacsConnectorServerName, bool allowNonSecureConnections, int pacsTimeout)
        {
            // ServicePointManager settings apply to the whole process, so this limit of 50
            // connections per host also affects other HTTP clients in it.
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            if (allowNonSecureConnections)
            {
                log.Warn("Running in mode that allows unsigned SSL certificates");
                System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => { return true; };
            }
            var appSettings = ConfigurationManager.AppSettings;

            client = new RestClient(pacsConnectorServerName);
            // The timeout is given in seconds and converted to milliseconds, so 30 becomes 30000;
            // a negative value leaves the RestClient default.
            if (pacsTimeout >= 0)
            {
              client.Timeout = pacsTimeout * 1000;
            }
            userName = appSettings.Get("pacsConnectorUsername");
            // The password is stored encrypted under pacsConnectorPassword, decrypted once here,
            // and reused for every request.
            userPassword = Secure.DecryptString(appSettings.Get("pacsConnectorPassword"));
            // Forces TLS 1.2 for the whole process, replacing any earlier SecurityProtocol value;
            // no request has been sent yet at this point.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public void setSystemName(string systemName) {
            this.systemName = systemName;
        }

        public List<Reader> GetReaders()
        {
            return GetReaders(false);
        }

        public List<Reader> GetDeletedReaders() {
            return GetReaders(true);
        }

        /// <summary>
        /// One call with includeAll=true lists every reader; the status "Deleted" tells the two
        /// lists apart.
        /// </summary>
        private List<Reader> GetReaders(bool deleted)
        {
            RestRequest request = CreateRestRequest(getReadersUri, Method.GET);

            IRestResponse<ReaderList> response = client.Execute<ReaderList>(request);

            // 404 is checked before the data check so that it yields an empty list, not null and
            // an error log.
            if(response.StatusCode == HttpStatusCode.NotFound)
            {
                return Enumerable.Empty<Reader>().ToList();
            }          

            if(response.Data == null || response.StatusCode != HttpStatusCode.OK)
            {
                HandleError("Get Readers", response);
                return null;
            }

            // Status must equal "Deleted" exactly (case-sensitive); with deleted false, readers
            // whose status is null or anything else are kept. deviceUid becomes the Reader id.
            return response.Data.readerList.FindAll(reader => (reader.status == "Deleted") == deleted)
              .Select(reader => new Reader{
                  id = reader.deviceUid,
                  description = reader.description
                }).ToList();
        }

        public PacsConfig GetConfig()
        {
            RestRequest request = CreateRestRequest(pacsConfigUri, Method.GET);

            IRestResponse<PacsConfig> response = client.Execute<PacsConfig>(request);

            // Unlike the list fetches there is no 404 case here, so 404 is logged and returns
            // null.
            if (response.Data == null || response.StatusCode != HttpStatusCode.OK)
            {
                HandleError("Get Config", response);
                return null;
            }
          
            return response.Data;
        }

        public void SetConfig(PacsConfig config)
        {
            // Null lists are replaced with empty ones on the caller's object, so the posted JSON
            // carries [] rather than null.
            if(config.eventsExcluded == null)
            {
                config.eventsExcluded = new List<string>();
            }

            if (config.eventsIncluded == null)
            {
                config.eventsIncluded = new List<string>();
            }

            RestRequest request = CreateRestRequest(pacsConfigUri, Method.POST);

            var json = JsonConvert.SerializeObject(config);
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);

          
            // Failure is only logged: no exception is thrown and nothing is returned, so the
            // caller cannot detect it.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                HandleError("Set Config", response);                
            }
        }

        public List<AccessEvent> GetCurrentAccessEvents(int sinceId, DateTime sinceDate)
        {
            RestRequest request = CreateRestRequest(getAccessEventsUri, Method.GET);
            
            IRestResponse<Locations> response = client.Execute<Locations>(request);

            if(response.StatusCode == HttpStatusCode.NotFound)
            {
                return Enumerable.Empty<AccessEvent>().ToList();
            }

            if(response.Data == null || response.StatusCode != HttpStatusCode.OK)
            {
                HandleError("Get Access Events", response);
                return null;
            }

            // A non-empty cardholderId takes priority over badgeId; for example, cardholderId ""
            // with badgeId "123" gives badgeId "123".
            return response.Data.locations.Select(location => new AccessEvent {
                badgeId = (location.cardholderId != null && location.cardholderId != "")
                            ? location.cardholderId : location.badgeId,
                readerId = location.deviceUid,
                arrivalTime = location.arrivalTime,
                type = location.type
            }).ToList();
        }

        public List<SecurityEvent> GetCurrentHardwareEvents(int sinceId, DateTime sinceDate)
        {
            RestRequest request = CreateRestRequest(getHardwareEventsUri, Method.GET);

            IRestResponse<Events> response = client.Execute<Events>(request);

            if(response.StatusCode == HttpStatusCode.NotFound)
            {
                return Enumerable.Empty<SecurityEvent>().ToList();
            }

            if(response.Data == null || response.StatusCode != HttpStatusCode.OK)
            {
                HandleError("Get Hardware Events", response);
                return null;
            }

            // Each hardware event's detail map is rebuilt by processEventDetails, which adds the
            // description, reader id and a unique id.
            return response.Data.events.Select(hardwareEvent => new SecurityEvent{
                arrivalTime = hardwareEvent.arrivalTime,
                type = hardwareEvent.type,
                props = hardwareEvent.props,
                details = processEventDetails(hardwareEvent)
            }).ToList();
        }

        public ServerStatus GetServerStatus()
        {
            RestRequest request = CreateRestRequest(heartbeatUri, Method.GET);

            IRestResponse<ServerStatus> response = client.Execute<ServerStatus>(request);

            if (response.Data == null || response.StatusCode != HttpStatusCode.OK)
            {
                // Bypasses HandleError so the error message and exception are logged too, plus an
                // extra line for 401 since the heartbeat depends on valid credentials.
                log.Error(String.Format("Response Code: [{0}] Response Error: [{1}]", response.StatusCode, response.ErrorMessage), response.ErrorException);
                if (response.StatusCode == HttpStatusCode.Unauthorized) {
                    log.Error("*** Invalid credentials. Collector could not retrieve server status for heartbeat");
                }
                return null;
            }

            return response.Data;
        }

        private RestRequest CreateRestRequest(string uri, Method method){
            RestRequest request = new RestRequest(uri, method);
            request.RequestFormat = DataFormat.Json;

            // The pair is sent two ways: a preemptive Basic header built from "user:password"
            // encoded with Encoding.Default then Base64, and a NetworkCredential used if the
            // server issues a challenge.
            String credentials = userName + ":" + userPassword;
            credentials = System.Convert.ToBase64String(
                        System.Text.Encoding.Default.GetBytes(credentials));

            request.Credentials = new NetworkCredential(userName, userPassword);
            // Set on every request, GETs included.
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Basic " + credentials);

            return request;
        }

        private void HandleError(String component, IRestResponse response)
        {
            // Produces messages such as "Failed on Get Config: Not Found [NotFound]"; a status
            // code of 0, as when no HTTP response arrived, omits the bracketed part.
            log.Error("Failed on " + component + ": " + 
                         (response.StatusDescription != null ? response.StatusDescription : "NO RESPONSE") +
                         ((int) response.StatusCode > 0 ? 
                                 " [" + response.StatusCode.ToString() + "]"
                                : ""));
        }

        private Dictionary<string, string> processEventDetails(HardwareEvent e)
        {
            Dictionary<string, string> details = new Dictionary<string, string>();
            // Server details are copied first so that the three keys written below overwrite any
            // same-named entries.
            foreach (KeyValuePair<string, string> detail in e.details)
            {
                details.Add(detail.Key, detail.Value);
            }

            details["Description"] = e.eventText;
            details["iPaaSReaderID"] = e.deviceUid;

            // With a SerialNumber detail the id is serial plus "_" plus deviceUid, e.g. "S1" and
            // "R7" give "S1_R7"; otherwise a fresh random GUID is used, so the same event fetched
            // twice gets different ids.
            var uniqueID = e.details.ContainsKey("SerialNumber") ?
                           e.details["SerialNumber"] + "_" + e.deviceUid : Guid.NewGuid().ToString();
            details["UniqueID"] = uniqueID;

            return details;
        }       
    }
}
