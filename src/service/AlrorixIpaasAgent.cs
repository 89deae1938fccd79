/*
 * Windows service whose worker thread connects to the iPaaS endpoint and a PACS collector, runs a
 * Broker on a long-running task, and then supervises it. StartService only starts that thread.
 * ClientWorker loops every 30 seconds, calling _ClientWorker to build the client, collector and
 * broker, and tearing them down through StopService before rebuilding whenever a health or task
 * check throws IOException. Stopping sets stopRequested and interrupts the worker, and Sleep
 * checks the flag every second so that the loop ends promptly. Console mode and OnStart/OnStop
 * share the same start and stop methods.
 */
using MelviLin.api;
using MelviLin.bridge;
using MelviLin.dal;
using log4net;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using MelviLin.ipaas.models.bridge;
using System.Security.Cryptography;
using MelviLin.models.events;
using MelviLin.workers;
using Newtonsoft.Json;
using MelviLin.enums;
using MelviLin.utils;
using MelviLin.models.ipaas;

namespace MelviLin.service
{
    class AlrorixIpaasAgent : ServiceBase, IWindowsService
    {
        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //app variables
        CancellationTokenSource collectorCancellationTokenSource;
        /// <summary>
        /// The tokens are recreated on every start. StopService cancels their sources, and a
        /// canceled source cannot be reset.
        /// </summary>
        CancellationToken collectorCancellationToken;
        CancellationTokenSource brokerCancellationTokenSource;
        CancellationToken brokerCancellationToken;

        IpaasClient ipaasClient; 
        PACSCollector collector;
        Broker broker;
        Task brokerTask;

        /// <summary>
        /// Written by the stopping thread and read by the worker. It is the only condition that
        /// ends ClientWorker's loop.
        /// </summary>
        bool stopRequested;
        /// <summary>
        /// Stays true once any start has succeeded, so later failures are treated as crashes to
        /// recover from rather than as startup errors.
        /// </summary>
        bool succesfullyStarted;
        Thread Worker;

        /// <summary>
        /// Counts consecutive failed collector health checks; a second failure in a row forces a
        /// restart.
        /// </summary>
        private int notHealthyCount = 0;

        /// <summary>
        /// Program sets these flags before StartService. Both are passed to Broker, and dontsend
        /// also turns off ClientWorker's broker task check.
        /// </summary>
        public bool dontsend;
        public bool dontlisten;

        public AlrorixIpaasAgent()
        {
            // This must equal SERVICENAME in InstallerSetup.
            this.ServiceName = "AlrorixIpaasAgent";
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            // OnStart returns as soon as the worker thread is launched, so the service reports as
            // started before any connection is attempted.
            StartService(args);
        }

        protected override void OnStop()
        {
            // The worker is joined first so that it cannot rebuild the broker while StopService is
            // tearing it down.
            StopProcessing();
            base.OnStop();
            StopService();
        }

        public void StopProcessing()
        {
            stopRequested = true;
            // Worker is assigned only in StartService, so that method must have run first.
            // Interrupt wakes the worker from a sleep, and Join waits with no timeout for the loop
            // to see stopRequested and exit.
            Worker.Interrupt();
            Worker.Join();

            if (broker != null)
            {
                broker.Stop();
            }
        }

        public void StartService(string[] args)
        {
            log.Info(@"
***********************************************************************
********************** STARTING MELVILIN **********************
***********************************************************************
");
            // Worker thread does all of the real work
            Worker = new Thread(new ParameterizedThreadStart(ClientWorker));
            Worker.Start();
        }

        private void ClientWorker(object arg)
        {
            // While false, the next pass builds, or rebuilds, all the components.
            bool started = false;
            while (!stopRequested)
            {
                try
                {
                    //State 1: Intial start
                    if (!started)
                    {
                        //State 1b: Recovering from crash
                        if (succesfullyStarted)
                        {
                            // The count is reset so that the rebuilt collector starts with a clean
                            // record.
                            notHealthyCount = 0;
                            log.Warn("Attempting to recover service");
                            // Cancels the old broker and its token sources before _ClientWorker
                            // replaces them.
                            StopService();
                        }

                        _ClientWorker(arg);
                        succesfullyStarted = true;
                        started = true;
                    }

                    //State 2: Running -- not healthy
                    if (!collector.IsHealthy())
                    {
                        log.Warn("The data collector is not receiving data!");
                        // Example: checks at 0 s and 30 s both report unhealthy, the count reaches
                        // 2, IOException is thrown, and the components are rebuilt on a later
                        // pass.
                        if (++notHealthyCount >= 2)
                        {
                            throw new IOException("Attempting to recover unhealthy state...");
                        }
                    }
                    else
                    {
                        // Only unhealthy checks in a row count.
                        notHealthyCount = 0;
                    }

                    //State 2b: Running -- Check for collector errors
                    if (!stopRequested && !dontsend)
                    {
                        //Check if tasks are still running ok
                        if (brokerTask.IsFaulted || brokerTask.IsCanceled)
                        {
                            // With dontsend set, this check is skipped, so a broker task that has
                            // ended does not trigger a restart.
                            throw new IOException("Collector or Broker is not in a valid state!");
                        }
                    }

                    //State 2a: Running -- sleep
                    Sleep(30);
                }
                catch (ArgumentNullException e)
                {
                    // If this exception came from _ClientWorker, started is still false, so the
                    // start is retried after the 60-second pause.
                    log.Error("Could not load configuration data. Will retry, but unlikely to resolve without configuration changes!");
                    log.Error(e.Message);
                    Sleep(60); //let configuration be resolved
                }
                catch (ThreadInterruptedException e)
                {
                    // This happens when the interrupt lands outside Sleep, which swallows it. The
                    // loop condition then sees stopRequested.
                    log.Warn("Stop request recevied");
                    started = false;
                }
                catch (IOException e)
                {
                    log.Warn("An error occured: " + e.Message);
                    // started=false makes the next pass call StopService, if a start ever
                    // succeeded, and then rebuild everything.
                    started = false;
                    Sleep(30);
                }
                catch (Exception e)
                {
                    if (!succesfullyStarted)
                    {
                        log.Error("There was an error in starting the process: ", e);
                    }
                    else if (stopRequested)
                    {
                        log.Info("Shutting down agent");
                    }
                    else
                    {
                        log.Error("There was an error in processing: ", e);
                    }

                    started = false;
                    Sleep(30);
                }
            }

            if (!stopRequested)
            {
                log.Error("An unexpected error occured");
                if (!succesfullyStarted)
                {
                    log.Info("Could not start the service. Check configuration, IPAAS and integration connections.");
                }
                ExitCode = 1;
                Environment.Exit(1); //Service shutdown external
            }

            log.Info("Exiting service");
        }

        /// <summary>
        /// Sleeps in one-second steps so that a stop is noticed within about a second. For example,
        /// Sleep(30) with a stop arriving after 12 s returns after 12 to 13 s.
        /// </summary>
        public void Sleep(int secs)
        {
            //break sleep loop if stop has been requested
            for (int i = 0; i < secs; i++)
            {
                // The stop's interrupt ends the pause here: the worker's catch blocks sleep too,
                // and an exception thrown from one of them would end the process.
                try
                {
                    Thread.Sleep(1000);
                }
                catch (ThreadInterruptedException)
                {
                }
                if (stopRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Throws IOException when the iPaaS config (in service mode only) or the PACS server
        /// status is unavailable. ClientWorker treats that as retryable.
        /// </summary>
        public void _ClientWorker(object arg)
        {
            log.Info("Initializing the service");
            WriteVersions();

            collectorCancellationTokenSource = new System.Threading.CancellationTokenSource();
            collectorCancellationToken = collectorCancellationTokenSource.Token;
            collectorCancellationTokenSource.Token.ThrowIfCancellationRequested();

            brokerCancellationTokenSource = new System.Threading.CancellationTokenSource();
            brokerCancellationToken = brokerCancellationTokenSource.Token;
            brokerCancellationTokenSource.Token.ThrowIfCancellationRequested();

            // Re-reads appSettings from disk, so values rewritten by a reinstall take effect on
            // the next rebuild without restarting the process.
            ConfigurationManager.RefreshSection("appSettings");
            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            // Only the exact lowercase string true turns a flag on; True, or a missing key, means
            // false.
            bool allowNonSecureConnections = "true".Equals(appSettings.Get("allowNonSecureConnections"));
            bool forceValidation = "true".Equals(appSettings.Get("forceValidation"));

            int pacsConnectionTimeout = -1; //Timeout in seconds, -1 uses default value
            if (int.TryParse(appSettings.Get("pacsConnectionTimeout"), out int pacsConnectionTimeoutTemp))
            {
                // Zero, negative or unparsable values fall back to the default. For example,
                // pacsConnectionTimeout=0 gives -1, the library default, and
                // pacsAccessPollInterval=-5 gives 30.
                pacsConnectionTimeout = pacsConnectionTimeoutTemp > 0 ? pacsConnectionTimeoutTemp : -1;
            }
            //Polling interval to check for access events on PACS server
            int pacsAccessPollInterval = 30; //Default 30s
            if (int.TryParse(appSettings.Get("pacsAccessPollInterval"), out int pacsAccessPollIntervalTemp))
            {
                pacsAccessPollInterval = pacsAccessPollIntervalTemp > 0 ? pacsAccessPollIntervalTemp : 30;
            }
            //Polling interval to check for security events on PACS server
            int pacsSecurityPollInterval = 5; //Default 5s
            if (int.TryParse(appSettings.Get("pacsSecurityPollInterval"), out int pacsSecurityPollIntervalTemp))
            {
                pacsSecurityPollInterval = pacsSecurityPollIntervalTemp > 0 ? pacsSecurityPollIntervalTemp : 5;
            }

            log.Info("PACS Access polling interval (in seconds): " + pacsAccessPollInterval.ToString());
            log.Info("PACS Access security interval (in seconds): " + pacsSecurityPollInterval.ToString());
            log.Info("PACS connection timeout (in seconds): " + (pacsConnectionTimeout < 0 ? "Default" : pacsConnectionTimeout.ToString()));

            ipaasClient = new IpaasClient(
                appSettings.Get("baseUrl"), 
                appSettings.Get("apiKey"), 
                allowNonSecureConnections,
                forceValidation);

            AgentStatus configStatus = new AgentStatus("RUNNING", false);
            configStatus.AddError("General", "Unknown Status", "Startup phase");
            // A null config fails the start only when running as a service. In an interactive
            // session, startup carries on without the connection.
            if(ipaasClient.GetConfig() == null)
            {
                if(Environment.UserInteractive)
                {
                    log.Warn("Could not connect to Alrorix -- Interactive mode allows non-connectivity but service mode would terminate on start");
                } else
                {
                    throw new IOException("Could not connect to Alrorix!");
                }
            }

            PACSCollectorBridge pacsCollectorBridge = new PACSCollectorBridge(
                appSettings.Get("pacsConnectorServerName"),
                allowNonSecureConnections,
                pacsConnectionTimeout);
            collector = new PACSCollector(pacsCollectorBridge, allowNonSecureConnections, forceValidation);

            ServerStatus pacsServerStatus = pacsCollectorBridge.GetServerStatus();
            // Any status other than exactly Online aborts the start, so ClientWorker retries 30
            // seconds later. A null status is reported as UNDEFINED.
            if(pacsServerStatus == null || pacsServerStatus.status != "Online")
            {
                string status = pacsServerStatus != null ? pacsServerStatus.status : "UNDEFINED";
                log.Error("Could not retrieve PACS data; PACS source status: " + status);
                if("UNDEFINED".Equals(status))
                {
                    log.Error("Unable to connect to PACS exporter. Check connections and configuration values!");
                }
                else
                {
                    log.Info("Connected to PACS Exporter but unable to retrieve PACS data.");
                }
                throw new IOException("PACS data is not available.");
            }

            // The broker receives the same bridge and collector whose status was just checked,
            // along with the poll intervals in seconds.
            broker = new Broker(ipaasClient, 
                pacsCollectorBridge, 
                collector, 
                dontsend,
                dontlisten,
                pacsAccessPollInterval,
                pacsSecurityPollInterval);

            // Worker thread does all of the real work
            brokerTask = Task.Factory.StartNew(broker.Run, brokerCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            log.Info("IPAAS connection started");
        }

        private void WriteVersions()
        {
            string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            log.Info("Assembly Version: " + assemblyVersion);
            log.Info("File Version: " + fileVersion);
            log.Info("Product Version: " + productVersion);
        }

        /// <summary>
        /// Each member is null-checked, so this can run before the first successful start. The
        /// fields are not cleared, so a later call cancels the same sources again, which has no
        /// further effect.
        /// </summary>
        public void StopService()
        {
            log.Debug("Attempting to stop the service");
            if (broker != null) {
                // Destroy runs before the token cancellation.
                broker.Destroy();
            }
            if (collectorCancellationTokenSource != null)
            {
                log.Debug("Canceled Collection thread.");
                collectorCancellationTokenSource.Cancel();
            }
            if (brokerCancellationTokenSource != null)
            {
                log.Debug("Canceled SendData thread.");
                brokerCancellationTokenSource.Cancel();
            }
            
            log.Info("Stopped service");
        }

    }
}
