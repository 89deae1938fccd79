/*
 * Entry point that runs the agent either in a console or under the Service Control Manager. With a
 * debugger attached or the -c argument, it starts the same worker the service uses, waits for
 * Enter, and then stops it. -dontsend and -dontlisten set flags that are passed on to the broker.
 * Otherwise ServiceBase.Run hands control to OnStart and OnStop.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using MelviLin.service;
using System.ServiceProcess;

// log4net reads its settings from the log4net section of MelviLin.exe.config.
[assembly: log4net.Config.XmlConfigurator]

namespace MelviLin
{
    class Program
    {
        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static void Main(string[] args)
        {
            if (Debugger.IsAttached || args.Contains("-c"))
            {
                Console.WriteLine("Hit Enter to stop service.");

                AlrorixIpaasAgent service = new AlrorixIpaasAgent();
                if (args.Contains("-dontsend"))
                {
                    service.dontsend = true;
                }
                if (args.Contains("-dontlisten"))
                {
                    service.dontlisten = true;
                }

                service.StartService(args);
                Console.ReadLine();
                log.Debug("Stopping service");
                // This is the same order OnStop uses: the worker thread is joined before
                // StopService cancels the broker and tokens.
                service.StopProcessing();
                service.StopService();
            }
            // Otherwise run as a service
            else
            {
                ServiceBase.Run(new AlrorixIpaasAgent());
            }
        }
    }
}
