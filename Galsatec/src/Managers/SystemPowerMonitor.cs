/*
 * Keeps a process-wide record of whether the machine is suspended, fed by Windows power-mode
 * events once Start has subscribed. A suspend stores the local start time and sets SystemSleeping;
 * a resume logs the time slept and clears the flag.
 */
using System;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Models;
using Microsoft.Win32;

namespace Galsatec.Managers.Power
{
    class SystemPowerMonitor
    {
        public static bool SystemSleeping { get; private set; }
        public static DateTime TimeSleepStarted { get; private set; }

        /// <summary>
        /// Time elapsed since the last suspend while SystemSleeping is set, otherwise zero; it uses
        /// local DateTime.Now.
        /// </summary>
        public static TimeSpan SleepTime
        {
            get
            {
                if (SystemSleeping)
                {
                    return DateTime.Now.Subtract(TimeSleepStarted);
                }

                return TimeSpan.Zero;
            }
        }

        // -------------  Methods  -------------
        //

        public static void Start()
        {
            Logger.i($"System[POWER] Monitor started");

            // Each call adds another handler, so calling Start twice logs every event twice.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    TimeSleepStarted = DateTime.Now;
                    SystemSleeping = true;
                    Logger.i($"System[POWER] @@@   S L E E P   @@@");
                    break;

                case PowerModes.Resume:
                    // SleepTime is read before SystemSleeping is cleared on the next line; in the
                    // other order the log would always show zero seconds.
                    Logger.i($"System[POWER] @@@   W A K E   @@@ (slept for {SleepTime.TotalSeconds} seconds)");
                    SystemSleeping = false;
                    break;

                case PowerModes.StatusChange:
                    Logger.i($"System[POWER] Power/battery status change");
                    break;

                default:
                    Logger.w($"System[POWER] Unknown mode '{e.Mode}'");
                    break;
            }
        }
    }
}
