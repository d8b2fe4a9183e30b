/*
 * Windows service entry point. On start it clears the stop flag, writes the icon overlay registry
 * entries and starts the comms component with itself; on stop it only raises the shared flag.
 */
using WelriNia.Comms;
using System.ServiceProcess;

namespace WelriNia
{
    public partial class WelriNia : ServiceBase
    {
        /// <summary>
        /// Guards _stopService so that reads and writes from different threads go through one lock.
        /// </summary>
        private static object lockObject = new object();
        private static bool _stopService = false;
        public static bool StopService
        {
            get
            {
                lock (lockObject)
                {
                    return _stopService;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _stopService = value;
                }
            }
        }

        public WelriNia()
        {
            this.InitializeComponent();
            // AutoLog makes ServiceBase record start, stop, pause and continue events in the
            // Application event log on its own.
            this.AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Info($"WelriNia: starting");
            // The flag is static and survives a stop in the same process, so each start resets it.
            StopService = false;
            IconOverlays.UpdateRegistry();
            WelriNiaComms.Start(this);
        }

        protected override void OnStop()
        {
            Logger.Info($"WelriNia: stopping");
            StopService = true;
        }
    }
}
