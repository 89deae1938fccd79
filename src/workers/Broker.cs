/*
 * Relays PACS data to iPaaS. Run starts a configuration monitor. On each tick it detects the PACS
 * system name and fetches the agent configuration. Whenever that configuration changes, it pushes
 * a filter config to the bridge and starts periodic tasks for readers, safety (access) events,
 * ITSM (security) events, the heartbeat and two collector pollers. The pollers store events
 * through EventDataAdapter, and the safety and ITSM tasks read them back in batches, filter them,
 * send them through IpaasClient and delete what they have handled. Run then blocks, checking every
 * 10 seconds that the main tasks are alive, until Stop is called. Clients, config, system name and
 * task handles are static, so every Broker instance shares them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MelviLin.bridge;
using log4net;
using System.Reflection;
using MelviLin.api;
using MelviLin.models.events;


using MelviLin.tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using MelviLin.dal;
using MelviLin.models.ipaas;

namespace MelviLin.workers
{
    public class Broker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled in by the monitor task from the PACS type the bridge reports. It stays null until
        /// detection succeeds, so detection is tried again on every monitor run until then, and any
        /// message built before that carries a null name.
        /// </summary>
        private static string systemName = null;
        /// <summary>
        /// Static locks that keep two runs of the ITSM sender, or two runs of the safety sender,
        /// from working on the same cached batch at once, even across Broker instances.
        /// </summary>
        private static Object itsmSenderLock = new Object();
        private static Object safetySenderLock = new Object();
        /// <summary>
        /// Assigned in each constructor call, so the last Broker constructed decides which clients
        /// and collector every instance uses.
        /// </summary>
        private static IpaasClient client = null;
        private static PACSCollectorBridge bridgeClient = null;
        /// <summary>
        /// Last configuration accepted by the monitor, null until the first successful fetch. Every
        /// task other than the monitor is started only after it is set, which is why those tasks
        /// read it without a null check.
        /// </summary>
        private static AgentConfig config = null;
        private static PACSCollector collector = null;

        /// <summary>
        /// runner and heartbeat are created once per Run call. The reader, event and poller tasks
        /// are created anew each time a changed configuration is accepted, and are null before
        /// that.
        /// </summary>
        private static IpaasTask runner = null;
        private static IpaasTask heartbeat = null;
        private static IpaasTask readers = null;
        private static IpaasTask itsmEvents = null;
        private static IpaasTask safetyEvents = null;
        private static IpaasTask locationPoller = null;
        private static IpaasTask hardwarePoller = null;
        /// <summary>
        /// dontListen keeps configuration changes from switching the collector's enabled flags.
        /// dontSend makes the reader, safety and ITSM tasks return without sending or deleting
        /// anything.
        /// </summary>
        private bool dontListen = false;
        private bool dontSend = false;

        /// <summary>
        /// Broker state reported in each heartbeat; Run moves it from INITIALIZING to RUNNING.
        /// </summary>
        private const string INITIALIZING = "INITIALIZING";
        private const string RUNNING = "RUNNING";

        /// <summary>
        /// Kinds and sources passed to AgentStatus.AddError when the heartbeat reports a problem.
        /// </summary>
        private const string AGENT_TYPE = "AGENT";
        private const string TARGET_TYPE = "TARGET";

        private const string BROKER = "BROKER";
        private const string SAFETY = "SAFETY";
        private const string ITSM = "ITSM";
        private const string READERS = "READERS";

        private string currentState;
        private bool stopped = false;

        /// <summary>
        /// Poll intervals for the access and security event pollers, passed straight to
        /// IpaasTask.Start; the constructor always overwrites these defaults.
        /// </summary>
        private int accessInterval = 30;
        private int securityInterval = 5;


        /// <summary>
        /// Stores the clients and flags, marks the broker INITIALIZING and raises the thread pool
        /// minimums for worker and completion port threads.
        /// </summary>
        public Broker(IpaasClient ipaasClient, PACSCollectorBridge _bridgeClient, PACSCollector _collector, bool dontSend, bool dontListen, int accessInterval, int securityInterval)
        {
            this.accessInterval = accessInterval;
            this.securityInterval = securityInterval;
            client = ipaasClient;
            bridgeClient = _bridgeClient;
            config = null;
            this.dontListen = dontListen;
            this.dontSend = dontSend;
            currentState = INITIALIZING;
            collector = _collector;

            int maxWorkerThreads, maxCompletionPortThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);
            // Each minimum is 10 unless the pool maximum is lower. For example, maxima of 32767
            // and 1000 give minimums of 10 and 10, and a maximum of 8 would give a minimum of 8.
            ThreadPool.SetMinThreads(Math.Min(10, maxWorkerThreads), Math.Min(10, maxCompletionPortThreads));
        }

        /// <summary>
        /// Tears the broker down as Stop does: its loop ends and its tasks are destroyed. Safe to
        /// call more than once.
        /// </summary>
        public void Destroy()
        {
            Stop();
        }


        /// <summary>
        /// Starts the configuration monitor with interval 60 and then blocks the calling thread
        /// until Stop sets stopped. It leaves with an IOException if a watched task stops being
        /// active.
        /// </summary>
        public void Run()
        {
            heartbeat = new IpaasTask("Heartbeat");
            runner = new IpaasTask("Configuration Monitor");
            currentState = RUNNING;

            // The monitor body runs on every tick. A failed config fetch returns early and is
            // retried on the next tick, and an unchanged config does nothing.
            runner.Start(() =>
            {
                // needs to be done after the PAC start and bridge is initialized
                if (systemName == null)
                {
                    // Any failure while detecting leaves systemName null, so the next tick tries
                    // again instead of the monitor stopping.
                    try
                    {
                        String newSystemName = bridgeClient.GetServerStatus().pacsType;
                        // Maps bridge PACS type names to the names sent to iPaaS: OpenAccess
                        // becomes OnGuard, Ccure9000 becomes CCure9000, and any other name passes
                        // through unchanged.
                        if (newSystemName == "OpenAccess")
                        {
                            systemName = "OnGuard";
                        }
                        else if (newSystemName == "Ccure9000")
                        {
                            systemName = "CCure9000";
                        }
                        else
                        {
                            systemName = newSystemName;
                        }
                        log.Info("System detected as: " + systemName);
                        bridgeClient.setSystemName(systemName);
                    }
                    catch (Exception)
                    {
                        log.Error("Failed to detect system type.");
                    }
                }

                var latestConfig = client.GetConfig();
                if (latestConfig == null)
                {
                    log.Error("Unable to Get config from iPaas. Check your settings, firewall, and availability of iPaaS.");
                    return;
                }

                // A config is applied only when AgentConfig.Equals says it differs from the stored
                // one, so identical fetches do not restart the tasks.
                if (config == null || !config.Equals(latestConfig))
                {
                    if (config != null)
                    {
                        log.Info("New configuration detected");
                    }
                    config = latestConfig;

                    log.Debug("Is enabled: " + config.enabled);
                    log.Debug("Is security feed enabled: " + config.security_feed_enabled);
                    log.Debug("Badge field: " + config.badge_id_field_name);
                    log.Debug("Submit frequency: " + config.submit_frequency);


                    // The bridge config takes the badge field as its cardholder id field, and one
                    // of its two event list properties is set to null depending on excludeEvents.
                    var pacsConfig = new ipaas.models.bridge.PacsConfig();
                    pacsConfig.cardholderIdField = config.badge_id_field_name;
                    if (config.excludeEvents)
                    {
                        pacsConfig.eventsExcluded = null;
                    }
                    else
                    {

                        pacsConfig.eventsIncluded = null;
                    }

                    log.Info("Updating PACS configuration...");
                    bridgeClient.SetConfig(pacsConfig);
                    log.Info("Updating PACS configuration complete.");


                    // With dontListen the collector keeps whatever enabled flags it already has,
                    // so iPaaS config does not switch its pollers, health or reader lookups.
                    if (!dontListen)
                    {
                        collector.SetEnabled(config.enabled);
                        collector.SetEnabledSecurityFeed(config.security_feed_enabled);
                    }

                    // Reader Polling Task
                    int readersEvery = 60 * 60; // every 1 hour
                    // A heartbeat or submit frequency of zero or less falls back to 60. For
                    // example, heart_beat_frequency 0 gives 60, while 120 is kept.
                    int hbEvery = latestConfig.heart_beat_frequency > 0 ? latestConfig.heart_beat_frequency : 60;
                    int submitEvery = latestConfig.submit_frequency > 0 ? latestConfig.submit_frequency : 60;

                    // The safety task's lambda captures this config's badge field name, so it
                    // keeps that value until a newer config starts a new task.
                    readers = new IpaasTask("Readers");
                    readers.Start(ProcessReaders, readersEvery);
                    safetyEvents = new IpaasTask("ProcessSafetyEvents");
                    safetyEvents.Start(() => ProcessSafetyEvents(latestConfig.badge_id_field_name), submitEvery);
                    itsmEvents = new IpaasTask("ProcessItsmEvents");
                    itsmEvents.Start(ProcessItsmEvents, submitEvery);
                    heartbeat.Start(ProcessHeartbeat, hbEvery);
                    locationPoller = new IpaasTask("Locations Events");
                    // The pollers use the constructor intervals rather than config, and they are
                    // not part of the liveness check below.
                    locationPoller.Start(collector.PollAccessEvents, accessInterval);
                    hardwarePoller = new IpaasTask("Security Events");
                    hardwarePoller.Start(collector.PollSecurityEvents, securityInterval);
                }

            }, 60);
            // Each pass sleeps 10 seconds and then checks that the monitor, heartbeat, ITSM,
            // safety and reader tasks are still active.
            while (!stopped)
            {
                try
                {
                    Thread.Sleep(10000);

                    // ensure threads are still running
                    if (!stopped && (
                        !runner.isActive()
                        || !heartbeat.isActive()
                        || !itsmEvents.isActive()
                        || !safetyEvents.isActive()
                        || !readers.isActive()
                        ))
                    {
                        // If any watched task is inactive, every IpaasTask is destroyed and the
                        // IOException leaves Run. The !stopped test keeps the tasks destroyed by
                        // Stop from being reported as a failure.
                        IpaasTask.DestroyAll();
                        throw new IOException("An IPAAS task has failed!");
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupted sleep just loops back and tests stopped again.
                    continue;
                }
            }
        }


        /// <summary>
        /// Sets the flag that Run polls and destroys all IpaasTask instances. Run then returns
        /// after its current sleep; Stop does not wait for that.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            IpaasTask.DestroyAll();
        }


        /// <summary>
        /// Builds an AgentStatus from collector health and from whether the monitor, reader, safety
        /// and ITSM tasks are active, then sends it to iPaaS. A disabled config reports only the
        /// health result. An enabled one adds one error per inactive task, with the ITSM error only
        /// when the security feed is on.
        /// </summary>
        private void ProcessHeartbeat()
        {

            log.Info("Sending Heartbeat: " + DateTime.Now.ToString("h:mm:ss tt"));
            // this is the agent being "enabled" refers to the checkbox in config
            var healthy = collector.IsHealthy();

            // these updates refers to individual tasks
            var configUpdatedRecently = runner.isActive();
            var readersUpdatedRecently = readers.isActive();
            var safetyEventsUpdatedRecently = safetyEvents.isActive();
            var itsmEventsUpdatedRecently = itsmEvents.isActive();
            var enableSecurityFeed = config.security_feed_enabled;

            if (!config.enabled)
            {
                // Purpose of heartbeat is to inform Alrorix of agents living existence
                // and the living existence of the integration with the SRC system.
                // The heartbeat is verifing that this agent is running, with connectivity to Alrorix.
                // Not to monitor tasks
                log.Debug("Processing is currently disabled. All events are ignored.");
            }

            AgentStatus status = new AgentStatus(currentState, healthy);
            if (!healthy)
            {
                status.AddError(AGENT_TYPE, "General", "Client is not healthy");
            }

            if (!config.enabled)
            {
                // Purpose of heartbeat is to inform Alrorix of agents living existence
                // and the living existence of the integration with the SRC system.
                // The heartbeat is verifing that this agent is running, with connectivity to Alrorix.
                // Not to monitor tasks
                log.Info("Processing is currently disabled. All events are ignored.");
            }
            else
            {
                if (!configUpdatedRecently)
                {
                    status.AddError(AGENT_TYPE, BROKER, "Not running tasks.");
                }
                if (!readersUpdatedRecently)
                {
                    status.AddError(TARGET_TYPE, READERS, "Not getting readers.");
                }
                if (!safetyEventsUpdatedRecently)
                {
                    status.AddError(AGENT_TYPE, SAFETY, "Not getting saftey events.");
                }
                if (enableSecurityFeed && !itsmEventsUpdatedRecently)
                {
                    status.AddError(AGENT_TYPE, ITSM, "Not getting ITSM events.");
                }
            }
            // The send result is only logged; the next heartbeat comes at the next interval either
            // way.
            bool ok = client.SendHeartbeat(status);
            log.Debug("Heartbeat Result is OK: " + ok);
        }

        /// <summary>
        /// Sends the collector's current readers and then its deleted readers as ReaderMessages
        /// tagged with systemName. A null list means the collector call failed, and an empty list
        /// just skips that send.
        /// </summary>
        private void ProcessReaders()
        {
            if (!config.enabled || dontSend)
            {
                // nothing to do, processing is disabled.
                return;
            }
            log.Debug("Sending Readers: " + DateTime.Now.ToString("h:mm:ss tt"));
            var readers = collector.GetReaders();
            // A null reader list returns here, so deleted readers are not checked on that run.
            if (readers == null)
            {
                log.Error("Failed to send readers.");
                return;
            }
            if (readers.Count > 0)
            {
                log.Debug("Number of Readers to send: " + readers.Count);
                bool success = client.SendReaders(new ReaderMessage(systemName, readers));
                if (success)
                {
                    log.Info("Sent " + readers.Count + " reader(s)");
                }
                else
                {
                    log.Error("Failed to send readers.");
                }
            }

            // Reached even when the reader send itself failed; only a null reader list skips this
            // step.
            var deletedReaders = collector.GetDeletedReaders();
            if (deletedReaders == null)
            {
                log.Error("Failed to delete readers.");
                return;
            }
            if (deletedReaders.Count > 0)
            {
                log.Debug("Number of Readers to Delete: " + deletedReaders.Count);
                bool success = client.DeleteReaders(new ReaderMessage(systemName, deletedReaders));
                if (success)
                {
                    log.Info("Deleted " + deletedReaders.Count + " reader(s)");
                }
                else
                {
                    log.Error("Failed to deleted readers.");
                }
            }
        }

        /// <summary>
        /// True when the AckStatus detail parses to 1 or 2. A missing or non-numeric value leaves
        /// ackStatus at 0, so the event takes the normal send path instead of the close call.
        /// </summary>
        private bool ShouldCallClose(SecurityEvent securityEvent)
        {
            int ackStatus = 0;
            if (securityEvent.details.ContainsKey("AckStatus"))
            {
                int.TryParse(securityEvent.details["AckStatus"], out ackStatus);
            }

            return 1 == ackStatus || 2 == ackStatus;
        }

        /**
         * Decides whether an event is left out, based on the configured filter list and include / exclude logic.
         */
        private bool ShouldIgnoreEvent(SecurityEvent securityEvent)
        {
            // there is no filter, so every event is ignored when including and none when excluding.
            if (config.filterEvents == null || config.filterEvents.Count == 0)
            {
                return !config.excludeEvents;
            }

            // Map event fields to list of fields to compare
            var eventFieldNames = collector.getEventFilterFields();
            IEnumerable<string> filterAgainstList = eventFieldNames.Select(fieldName =>
            {
                if (!securityEvent.details.ContainsKey(fieldName))
                {
                    return null;
                }
                return securityEvent.details[fieldName];
            }).Where(mappedField => mappedField != null);

            // Determine found-ness independent of include / exclude logic
            bool foundInList = config.filterEvents.Any(filteredName =>
            {
                filteredName = filteredName.ToLower();
                return filterAgainstList.Any(filterAgainst =>
                {
                    filterAgainst = filterAgainst.ToLower();
                    if (filteredName.Equals("*"))
                    {
                        return true;
                    }
                    if (String.IsNullOrWhiteSpace(filterAgainst) || String.IsNullOrWhiteSpace(filteredName))
                    {
                        return false;
                    }
                    if (filteredName.StartsWith("*") && filteredName.EndsWith("*"))
                    {
                        return filterAgainst.Contains(filteredName.Substring(1, filteredName.Length - 2));
                    }
                    if (filteredName.StartsWith("*"))
                    {
                        return filterAgainst.Contains(filteredName.Substring(1));
                    }
                    if (filteredName.EndsWith("*"))
                    {
                        return filterAgainst.Contains(filteredName.Substring(0, filteredName.Length - 1));
                    }
                    else
                    {
                        return filteredName.Equals(filterAgainst);
                    }
                });
            });

            // Should the event be excluded?
            if (config.excludeEvents)
            {
                return foundInList;
            }
            else
            {
                // Include logic: events not in the list are ignored.
                return !foundInList;
            }
        }

        /// <summary>
        /// Strips a leading star, a trailing star or both, giving the same core text the filter
        /// matcher compares. For example, '*door*', '*door' and 'door*' all give 'door', and a name
        /// without stars comes back unchanged.
        /// </summary>
        private string GetParsedEventNameToCompare(string eventName)
        {

            if (eventName.StartsWith("*") && eventName.EndsWith("*"))
            {
                return eventName.Substring(1, eventName.Length - 2);
            }
            if (eventName.StartsWith("*"))
            {
                return eventName.Substring(1);
            }

            if (eventName.EndsWith("*"))
            {
                return eventName.Substring(0, eventName.Length - 1);

            }

            return eventName;
        }

        /// <summary>
        /// Sends cached security events in batches of 1000 until a batch comes back short or
        /// removes none.
        /// </summary>
        private void ProcessItsmEvents()
        {
            // Security events are sent only when the config and its security feed are enabled and
            // dontSend is off; otherwise they stay cached.
            if (!config.enabled || !config.security_feed_enabled || dontSend)
            {
                // nothing to do, processing is disabled.
                return;
            }

            lock (itsmSenderLock)
            {
                using (var dal = new EventDataAdapter())
                {

                    List<SecurityEvent> securityEvents = dal.GetSecurityEvents(1000);

                    while (securityEvents != null && securityEvents.Count > 0)
                    {
                        // records is taken before expired events are removed, so they count toward
                        // the full-batch test at the end. For example, 1000 read with 700 sent and
                        // 300 failed fetches another batch. 640 read ends the loop, since fewer
                        // than 1000 means the cache was drained.
                        var records = securityEvents.Count;
                        List<SecurityEvent> eventsToRemove = new List<SecurityEvent>();

                        // only valid events should be sent
                        var expiredEvents = getExpiredEvents(securityEvents);
                        // Expired events leave the send list but join eventsToRemove, so they are
                        // deleted without being sent.
                        securityEvents.RemoveAll(e => expiredEvents.Contains(e));
                        eventsToRemove.AddRange(expiredEvents);

                        log.Debug("Number of ITSM events to send: " + securityEvents.Count);
                        if (securityEvents.Count > 0)
                        {
                            var syncDataObject = new object();
                            int ignoredCount = 0;
                            int sentCount = 0;
                            var sw = Stopwatch.StartNew();
                            var myTasks = new List<Task>();
                            // Each event gets its own task. Ignored events and successful sends go
                            // into eventsToRemove under syncDataObject, because the tasks update
                            // the shared list and counters concurrently. A failed send adds
                            // nothing, so that event stays cached for a later run.
                            securityEvents.ForEach(
                                securityEvent =>
                                {
                                    // Each event can now be handled in it's own thread asynchronously.
                                    myTasks.Add(Task.Factory.StartNew(() =>
                                        {

                                            if (ShouldIgnoreEvent(securityEvent))
                                            {
                                                lock (syncDataObject)
                                                {
                                                    eventsToRemove.Add(securityEvent);
                                                    ignoredCount++;
                                                }
                                                return;
                                            }

                                            // Call Security Close
                                            if (ShouldCallClose(securityEvent))
                                            {
                                                bool success = client.SendCloseSecurityEvent(
                                                    new ItsmMessage(systemName, securityEvent));
                                                if (success)
                                                {
                                                    log.Debug("Sent Close ITSM Event.");
                                                    lock (syncDataObject)
                                                    {
                                                        eventsToRemove.Add(securityEvent);
                                                        sentCount++;
                                                    }
                                                    return;
                                                }
                                                else
                                                {
                                                    log.Error("Failed to send Close ITSM event.");
                                                    return;
                                                }
                                            }

                                            // Normal Security Event Sending
                                            if (client.SendSecurityEvent(new ItsmMessage(systemName, securityEvent)))
                                            {
                                                log.Debug("Sent ITSM Event.");
                                                lock (syncDataObject)
                                                {
                                                    eventsToRemove.Add(securityEvent);
                                                    sentCount++;
                                                }
                                                return;
                                            }
                                            log.Error("Failed to send ITSM events.");
                                        }, TaskCreationOptions.LongRunning))
                                        ;
                                });

                            // Deletion waits for every task, so eventsToRemove holds all outcomes
                            // of the batch before it is written back.
                            Task.WaitAll(myTasks.ToArray());
                            sw.Stop();
                            dal.Delete(eventsToRemove);
                            log.Info("Sent " + sentCount + " ITSM event(s)");
                            log.Info("Ignored " + ignoredCount + " ITSM event(s)");
                            log.Debug("Deleted " + eventsToRemove.Count + " ITSM event(s)");
                            log.Debug("Time to process events: " + sw.ElapsedMilliseconds);
                        }
                        else
                        {
                            log.Debug("Deleted " + eventsToRemove.Count + " ITSM event(s)");
                            dal.Delete(eventsToRemove);
                            log.Debug("There were no ITSM events to send.");
                        }

                        // keep pulling events until there are no events left in the cache, or until a
                        // batch removes none (every send failed), which the next run retries.
                        securityEvents = records >= 1000 && eventsToRemove.Count > 0 ? dal.GetSecurityEvents(1000) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Sends cached access events as safety messages. It first drops repeated badge swipes
        /// among up to 50000 cached events, then sends batches of 1000 in one call each. A batch is
        /// deleted only after its send succeeds or when it held nothing sendable.
        /// </summary>
        private void ProcessSafetyEvents(String badge_id_field_name)
        {
            if (!config.enabled || dontSend)
            {
                // nothing to do, processing is disabled.
                return;
            }


            lock (safetySenderLock)
            {

                using (var dal = new EventDataAdapter())
                {
                    // Duplicates are looked for in a window of up to 50000 events, so repeats that
                    // would fall into different 1000-event batches are also caught.
                    List<AccessEvent> accessEvents = dal.GetAccessEvents(50000);
                    List<AccessEvent> eventsToRemove = getDuplicateEventsToRemove(accessEvents);

                    // remove duplicates
                    dal.Delete(eventsToRemove);


                    // Read again after the delete so that the removed duplicates are not sent.
                    accessEvents = dal.GetAccessEvents(1000);

                    while (accessEvents != null && accessEvents.Count > 0)
                    {
                        // records counts the batch before filtering; a full batch of 1000 means
                        // more may be waiting, so another is read at the end.
                        var records = accessEvents.Count;
                        List<AccessEvent> eventsToRemoveExpired = new List<AccessEvent>();
                        // Copied before filtering, so a successful send deletes the sent events
                        // together with the expired or invalid ones from the same batch.
                        eventsToRemoveExpired.AddRange(accessEvents);

                        // filter events that are not expired or invalid
                        var expiredEvents = getExpiredOrInvalidEvents(accessEvents);
                        accessEvents.RemoveAll(e => expiredEvents.Contains(e));

                        log.Debug("Number of Safety events to send: " + accessEvents.Count);
                        if (accessEvents.Count > 0)
                        {
                            // The whole remaining batch goes in one SafetyMessage, so a single
                            // result either clears it or keeps all of it.
                            if (client.SendAccessEvents(new SafetyMessage(systemName, accessEvents)))
                            {
                                log.Info("Sent " + accessEvents.Count + " Safety Event(s)");
                                // Very important we are careful to delete
                                // exactly the events of this batch.
                                dal.Delete(eventsToRemoveExpired);
                                log.Debug("Deleted Safety Events from DB");
                            }
                            else
                            {
                                log.Error("Failed to send Safety events.");
                                // The same batch would be read again at once: the next run retries it.
                                break;
                            }
                        }
                        else
                        {
                            dal.Delete(eventsToRemoveExpired);
                            log.Debug("There were no Safety events to send.");
                        }

                        // keep pulling events until there are no events left in the cache.
                        accessEvents = records >= 1000 ? dal.GetAccessEvents(1000) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns each event whose badgeId already appeared earlier in the list, keeping the first
        /// occurrence of each badge. For example, badges A, B, A, A return the last two A events,
        /// so which swipe survives depends on the order the data adapter returns them in.
        /// </summary>
        private List<AccessEvent> getDuplicateEventsToRemove(List<AccessEvent> events)
        {
            var ids = new List<string>();
            var duplicates = new List<AccessEvent>();
            foreach (var evt in events)
            {
                if (ids.Contains(evt.badgeId))
                {
                    duplicates.Add(evt);
                }
                else
                {
                    ids.Add(evt.badgeId);
                }
            }
            if (duplicates.Count > 0)
            {
                log.Info("" + duplicates.Count + " of " + events.Count
                         + " safety event(s) are duplicate swipes; dropping older swipes.");
            }

            return duplicates;
        }

        /// <summary>
        /// Flags events that arrived more than 12 hours before now, in local time, or that have a
        /// null or blank badgeId. For example, at 14:00 the cutoff is 02:00, so 01:30 is flagged
        /// and 02:30 is kept. DateTime.Parse throws on an arrivalTime it cannot read.
        /// </summary>
        private List<AccessEvent> getExpiredOrInvalidEvents(List<AccessEvent> events)
        {
            DateTime now = DateTime.Now;
            DateTime hoursAgo = now.AddHours(-12);
            var invalidEvents = events.Where(e => DateTime.Parse(e.arrivalTime) < hoursAgo
                                                  || e.badgeId == null || e.badgeId.Trim().Length == 0).ToList();
            if (invalidEvents.Count > 0)
            {
                log.Info("" + invalidEvents.Count + " of " + events.Count + " safety event(s) are expired or invalid.");
            }

            return invalidEvents;
        }

        /// <summary>
        /// Uses the same 12-hour local-time cutoff for security events, without the badge check.
        /// </summary>
        private List<SecurityEvent> getExpiredEvents(List<SecurityEvent> events)
        {
            DateTime now = DateTime.Now;
            DateTime hoursAgo = now.AddHours(-12);
            var expiredEvents = events.Where(e => DateTime.Parse(e.arrivalTime) < hoursAgo).ToList();
            if (expiredEvents.Count > 0)
            {
                log.Info("" + expiredEvents.Count + " of " + events.Count + " security event(s) are expired.");
            }

            return expiredEvents;
        }
    }
}
