using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;

using log4net;

namespace MelviLin.tasks
{
    /// <summary>
    /// Runs the action once on Start and then on every tick, until Destroy is called or the action
    /// throws.
    /// </summary>
    public class RecurringTask
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private System.Timers.Timer timer;
        private Action action;
        private CancellationTokenSource tokenSource;
        private string name = "";
        private bool active = true;

        public RecurringTask(string name, Action action, CancellationTokenSource tokenSource, int frequencyInSeconds = 60)
        {
            this.name = name;
            // Seconds are converted to milliseconds for the timer, so 60 gives 60000.
            this.timer = new System.Timers.Timer(frequencyInSeconds * 1000);
            // Hook up the Elapsed event for the timer. 
            timer.Elapsed += Timer_Elapsed;
            this.tokenSource = tokenSource;
            this.action = action;
        }

        ~RecurringTask()
        {
            // The finalizer stops the timer and detaches the handler, so the timer no longer
            // references this instance.
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
            }
        }

        // Start the timer
        public void Start()
        {
            log.Debug(name + " -> Execute Action Upon Start at " + DateTime.Now.ToString("h:mm:ss tt"));
            _exec();
            // A task destroyed during its first run stays stopped.
            if (active)
            {
                timer.Start();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Once the token is cancelled, a tick that was already queued stops here without
            // running the action.
            tokenSource.Token.ThrowIfCancellationRequested();
            // This function acts like a catch statement, it will catch all exceptions from action.
            log.Debug(name + " -> Execute Action Upon Timer Elapsed at " + DateTime.Now.ToString("h:mm:ss tt"));
            _exec();
        }

        private void _exec()
        {
            // Any exception from the action destroys the task, and it does not run again.
            try
            {
                action();
            }
            catch (Exception err)
            {
                log.Error("Critical error on " + name + " task", err);
                Destroy();
            }
        }

        public bool isActive()
        {
            return this.active;
        }

        public void Destroy()
        {
            // The token is cancelled before the timer stops, so ticks already in flight stop at
            // the check in Timer_Elapsed.
            tokenSource.Cancel();
            timer.Stop();
            this.active = false;
        }
    }
}
