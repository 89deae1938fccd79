/*
 * Wraps the PACS bridge for the broker. The poll methods fetch current access events and, when the
 * security feed is on, hardware (security) events from the bridge. They insert each event into the
 * local event store through EventDataAdapter, where Broker's sender tasks pick it up. Broker sets
 * the two enabled flags from its configuration, and the enabled flag also gates the health check
 * and the reader lookups. selfValidation logs a pass over each bridge call, and two WMI helpers
 * classify OnGuard events.
 */
using MelviLin.models.events;
using MelviLin.models.ipaas;

using log4net;
using System.Reflection;
using System.Management;
using System.Collections.Generic;
using MelviLin.dal;
using bridgeModels = MelviLin.ipaas.models.bridge;

using System;
using System.Linq;
using MelviLin.bridge;
using MelviLin.enums;

namespace MelviLin.workers
{
    /**
     * A PACS interface for request information about access event and readers.
     */
    public class PACSCollector
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only through SetEnabled and SetEnabledSecurityFeed and both false at first. Until a
        /// config is applied, the collector counts as unhealthy, returns no readers and skips
        /// security polling.
        /// </summary>
        private bool enabled;
        private bool enabledSecurityFeed;
        


        /// <summary>
        /// Static, so every collector instance uses the bridge from the last constructor call.
        /// </summary>
        static PACSCollectorBridge bridgeClient = null;

        /// <summary>
        /// Gate checked by both pollers; the constructor sets it true and nothing here changes it.
        /// </summary>
        public bool isActive;


        /// <summary>
        /// Runs selfValidation during construction only in an interactive session or when
        /// forceValidation is set.
        /// </summary>
        public PACSCollector(PACSCollectorBridge _bridgeClient, bool allowNonSecureConnections, bool forceValidation)
        {
            bridgeClient = _bridgeClient;

            isActive = true;

            // if we are in a windows service, selfValidation is never called.
            // We could automatically call self-validation after registration with the .net service
            // But it also should be called from the register command.
            if (Environment.UserInteractive || forceValidation)
            {
                selfValidation();
            }


        }


        /// <summary>
        /// Logs the flags, health, server status, bridge config, current event counts and reader
        /// counts, in that order. Any exception, including the ones thrown for a null status or
        /// config, is caught and logged as a failed validation. The remaining steps are skipped,
        /// but the caller carries on.
        /// </summary>
        public void selfValidation()
        {
            try
            {
                log.Info("\n*** STARTING PACS VALIDATION ***\n\n");

                log.Info("-- Enabled?: " + GetEnabled());
                log.Info("-- Security Feed Enabled?: " + GetEnabledSecurityFeed());

                log.Info("-- Healthy?: " + IsHealthy());

                log.Info("\n- Validating PACS Client Connection ...");
                log.Info("-- Validating Status ...");
                bridgeModels.ServerStatus serverStatus = bridgeClient.GetServerStatus();
                log.Info("-- serverStatus OK?:" + (serverStatus != null));

                if (serverStatus == null)
                {
                    throw new Exception("Could not load status call!");
                }

                log.Info("-- lastEventTime:" + serverStatus.lastAccessEventTime);
                log.Info("-- lastHardwareEventTime:" + serverStatus.lastHardwareEventTime);
                log.Info("-- pacsType:" + serverStatus.pacsType);
                log.Info("-- status:" + serverStatus.status);
                log.Info("-- lastAccessEventTime:" + serverStatus.lastAccessEventTime);

                log.Info("\n- Validating Config ...");
                var config = bridgeClient.GetConfig();

                if (config == null)
                {
                    throw new Exception("Could not load config call!");
                }

                log.Info("-- Card Holder Field: " + config.cardholderIdField);
                log.Info("-- Excluded Filter: " + (config.eventsExcluded == null ? "<UNDEFINED>" : string.Join(",", config.eventsExcluded)));
                log.Info("-- Include Filter: " + (config.eventsIncluded == null ? "<UNDEFINED>" : string.Join(",", config.eventsIncluded)));


                
                log.Info("\n- Validating Events ...");
                List<AccessEvent> accessEvents = bridgeClient.GetCurrentAccessEvents(-1, DateTime.Now);
                log.Info("-- Access Events: " + accessEvents.Count);


                List<SecurityEvent> securityEvents = bridgeClient.GetCurrentHardwareEvents(-1, DateTime.Now);
                log.Info("-- Security Events: " + securityEvents.Count);



                log.Info("\n- Validating Readers ...");
                List<Reader> readers = bridgeClient.GetReaders();
                log.Info("-- Reader Count:" + readers.Count);

                List<Reader> deletedReaders = bridgeClient.GetDeletedReaders();
                log.Info("-- Deleted Readers Count:" + deletedReaders.Count);


                log.Info("\n*** PACS VALIDATION DONE ***\n\n");
            }
            catch (Exception e)
            {
                log.Error("Validation Failed: " + e.Message);
            }
        }


        public void SetEnabled(bool enabled)
        {
            log.Info("The PACSCollector is now " + (enabled ? "enabled" : "disabled"));
            this.enabled = enabled;
        }

        public bool GetEnabled()
        {
            return this.enabled;
        }

        public void SetEnabledSecurityFeed(bool enabledSecurityFeed)
        {
            this.enabledSecurityFeed = enabledSecurityFeed;
        }

        public bool GetEnabledSecurityFeed()
        {
            return this.enabledSecurityFeed;
        }

        /// <summary>
        /// Healthy means enabled and a bridge status exactly equal to Online, compared ordinally
        /// and case-sensitively. Disabled, a null status or any other text gives false.
        /// </summary>
        public bool IsHealthy()
        {
            if (!this.enabled)
            {
                log.Warn("The PACSCollector is not enabled");
                return false;
            }

            
            bridgeModels.ServerStatus serverStatus = bridgeClient.GetServerStatus();

            if (serverStatus == null || serverStatus.status == null)
            {
                log.Warn("*** Collector client did not return server status. Unhealthy connection!");
                return false;
            }

    
            log.Debug("Collector status response: " + serverStatus.status);
            log.Debug("lastAccessEventTime: " + serverStatus.lastAccessEventTime);
            log.Debug("lastHardwareEventTime: " + serverStatus.lastHardwareEventTime);
        

            return string.Equals("Online", serverStatus.status);
        }

        /// <summary>
        /// Ignored when the collector is disabled or the WMI class is a video or intercom event.
        /// </summary>
        private bool IsAnIgnoredEvent(ManagementBaseObject wmiEvent)
        {
            return (
                this.enabled == false
                || wmiEvent.SystemProperties["__Class"].Value.ToString() == "Lnl_VideoEvent"
                || wmiEvent.SystemProperties["__Class"].Value.ToString() == "Lnl_IntercomEvent"
            );
        }

        // This logic is functionally coupled to OnGuard.
        private bool CanProcessAccessEventAsSecurityEvent(ManagementBaseObject wmiEvent)
        {
            // Duress and AccessResult are parsed from the text of their WMI property values, and
            // an unparsable value counts as false or 0. Only a true duress flag or the
            // activation-error result code qualifies.
            var duress = wmiEvent.GetPropertyValue("Duress").ToString();
            int resultCode = 0;
            int.TryParse(wmiEvent.GetPropertyValue("AccessResult").ToString(), out resultCode);
            bool isDuress = false;
            bool.TryParse(duress, out isDuress);
            return isDuress || resultCode == (int)AccessResults.LNL_AR_ACTIVATION_ERROR;
        }



        /// <summary>
        /// Inserts each fetched event through its own EventDataAdapter. It checks isActive but not
        /// enabled, so access events are stored even while the collector is disabled. A null result
        /// is skipped without logging.
        /// </summary>
        public void PollAccessEvents()
        {

            if (isActive)
            {
                List<AccessEvent> accessEvents = bridgeClient.GetCurrentAccessEvents(-1, DateTime.Now);
                
                log.Debug("Polling access events");
                if (accessEvents != null)
                {
                    log.Debug("Collector received " + accessEvents.Count + " access events");
                    if (accessEvents.Count > 0)
                    {
                        accessEvents.ForEach(accessEvent =>
                        {
                            using (var dal = new EventDataAdapter())
                            {
                                dal.Insert(accessEvent);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Works like PollAccessEvents, but also requires the security feed flag.
        /// </summary>
        public void PollSecurityEvents()
        {
            if (isActive && this.enabledSecurityFeed)
            {

                log.Debug("Polling security events");


                var securityEvents  = bridgeClient.GetCurrentHardwareEvents(-1,DateTime.Now);

                if (securityEvents != null)
                {
                    log.Debug("Collector received " + securityEvents.Count + " security events");
                    if (securityEvents.Count > 0)
                    {
                        securityEvents.ForEach(securityEvent =>
                        {
                            using (var dal = new EventDataAdapter())
                            {
                                dal.Insert(securityEvent);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Event detail keys that Broker compares against its filter list.
        /// </summary>
        public List<string> getEventFilterFields()
        {
            return new List<string>()
            {
                "Description"
            };
        }

        /// <summary>
        /// Returns an empty list when disabled, which Broker treats as nothing to send. A null from
        /// the bridge passes through, and Broker logs it as a failure.
        /// </summary>
        public List<Reader> GetReaders()
        {
            if (!this.enabled)
            {
                // nothing to do, processing is disabled.
                return new List<Reader>();
            }

            
            return bridgeClient.GetReaders();
        }

        public List<Reader> GetDeletedReaders()
        {
            if (!this.enabled)
            {
                // nothing to do, processing is disabled.
                return new List<Reader>();
            }

            return bridgeClient.GetDeletedReaders();
            
        }
    }
}
