 /*
  * Starts named background jobs that rerun an action on a timer through RecurringTask, and keeps
  * one live job per name in a static registry shared by all instances. Starting a name that is
  * already registered destroys the old job before the new one is added. Exceptions from the action
  * are logged here and swallowed, so they never reach RecurringTask's handler, which would stop
  * the job.
  */
 using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using log4net;

namespace MelviLin.tasks
{
    public class IpaasTask
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Dictionary<string, RecurringTask> registeredTasks = new Dictionary<string, RecurringTask>();
        private static readonly object registerLock = new object();
        RecurringTask recurringTask;
        private string name = "";


        public IpaasTask(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The frequency is in seconds and becomes the timer interval. The first run starts right
        /// away on a long-running task, before the first interval has passed.
        /// </summary>
        public void Start(Action action, int frequency = 60)
        {
            log.Info("Starting " + name + "; interval: " + frequency + " seconds");
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            lock(registerLock)
            {
                    recurringTask = new RecurringTask(name, () =>
                    {
                        ExecuteProcess(action);
                    }, tokenSource, frequency);


                // Destroying the old job while holding the lock keeps two timers for the same name
                // from running together.
                if(registeredTasks.ContainsKey(name))
                {
                    registeredTasks[name].Destroy();
                    registeredTasks.Remove(name);
                }
                registeredTasks.Add(name, recurringTask); 
                Task.Factory.StartNew(() =>
                {
                    recurringTask.Start();
                }, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        private void ExecuteProcess(Action runIt)
        {
            // Executed every CLR timer interval.
            try
            {
                runIt();
            }
            catch (Exception e)
            {
                log.Error("Error on " + name + " task", e);
            }
        }

        public bool isActive()
        {
            return recurringTask != null && recurringTask.isActive();
        }

        /// <summary>
        /// Stops only this instance's current job and leaves its registry entry in place;
        /// DestroyAll is what clears the registry.
        /// </summary>
        public void Destroy()
        {
            recurringTask?.Destroy();
        }

        public static void DestroyAll()
        {
            lock (registerLock)
            {
                foreach (var entry in registeredTasks)
                {
                    entry.Value.Destroy();
                }
                registeredTasks.Clear();
            }
        }
    }
}
