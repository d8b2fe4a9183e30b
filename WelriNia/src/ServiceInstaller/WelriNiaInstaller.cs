/*
 * Installs, uninstalls, starts and stops the WelriNia Windows service from inside its own
 * assembly. Install and uninstall run that assembly's installer classes, including
 * ProjectInstaller, through AssemblyInstaller; start and stop go through ServiceController. Each
 * public method first probes whether the service exists and returns early when there is nothing to
 * do. Failures are logged and reported as false rather than thrown.
 */
using WelriNia.Comms;
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace WelriNia.ServiceInstaller
{
    class WelriNiaInstaller
    {
        /// <summary>
        /// ProjectInstaller uses this as the installed service name, and every ServiceController
        /// here looks the service up by it, so the two always agree.
        /// </summary>
        public static readonly string ServiceName = "WelriNia";

        public static bool InstallService()
        {
            if(IsInstalled())
            {
                return true;
            }

            try
            {
                using (var installer = GetInstaller())
                {
                    // Install, Commit and Rollback share this dictionary, which carries what
                    // Install recorded into the later steps.
                    var state = new System.Collections.Hashtable();
                    try
                    {
                        Logger.Info("WelriNiaInstaller: Installing service");
                        installer.Install(state);
                        Logger.Info("WelriNiaInstaller: Committing service");
                        // Commit runs only after Install returned normally; a throw from either
                        // one lands in the catch below.
                        installer.Commit(state);
                        Logger.Info("WelriNiaInstaller: Installed service");
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"WelriNiaInstaller: Failed to install service. Reason={e}");
                        try
                        {
                            Logger.Error($"WelriNiaInstaller: Rolling back service.");
                            // Rollback undoes the partial install. If Rollback itself fails, that
                            // failure is only logged and does not replace the original error,
                            // which is rethrown next.
                            installer.Rollback(state);
                            Logger.Error($"WelriNiaInstaller: Rolled back service.");
                        }
                        catch(Exception rollbackException)
                        {
                            Logger.Error($"WelriNiaInstaller: Failed to rollback service. Reason={rollbackException}");
                        }
                        // Rethrowing lets the outer catch log the failure once more and turn it
                        // into a false result.
                        throw;
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                Logger.Error($"WelriNiaInstaller: InstallService failed. Reason={e}");
                return false;
            }
        }

        public static bool UninstallService()
        {
            if(!IsInstalled())
            {
                return true;
            }

            try
            {
                using (var installer = GetInstaller())
                {
                    // Uninstall has no commit or rollback step; a failure is logged, rethrown and
                    // turned into false by the outer catch.
                    var state = new System.Collections.Hashtable();
                    try
                    {
                        Logger.Info("WelriNiaInstaller: Uninstalling service");
                        installer.Uninstall(state);
                        Logger.Info("WelriNiaInstaller: Uninstalled service");
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"WelriNiaInstaller: Failed to uninstall service. Reason={e}");
                        throw;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"WelriNiaInstaller: Uninstall Service Failed. Reason={e}");
                return false;
            }
        }

        public static bool StartService()
        {
            if(!IsInstalled())
            {
                Logger.Warn("WelriNiaInstaller: Cannot start service - because it is not installed");
                return false;
            }

            if (IsRunning())
            {
                return true;
            }

            using (var serviceController = new ServiceController(ServiceName))
            {
                try
                {
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        Logger.Info("WelriNiaInstaller: Starting Service");
                        serviceController.Start();
                        // Waits at most 10 seconds. If the service is not Running by then,
                        // WaitForStatus throws and the method returns false, although the service
                        // may still finish starting later.
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error($"WelriNiaInstaller: Failed to start service. Reason={e}");
                    return false;
                }
            }
        }

        public static bool StopService()
        {
            if(!IsInstalled())
            {
                Logger.Warn("WelriNiaInstaller: Cannot stop service - because it is not installed");
                return false;
            }

            if (!IsRunning())
            {
                return true;
            }

            using (var serviceController = new ServiceController(ServiceName))
            {
                try
                {
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        Logger.Info("WelriNiaInstaller: Stopping Service");
                        serviceController.Stop();
                        // Uses the same 10-second limit as starting, so a slower stop is reported
                        // as false.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error($"WelriNiaInstaller: Failed to stop service. Reason={e}");
                    return false;
                }
            }
        }

        private static bool IsInstalled()
        {
            using (var serviceController = new ServiceController(ServiceName))
            {
                try
                {
                    // Reading Status for a service name that is not installed throws, so any throw
                    // here is taken to mean not installed.
                    var discarded = serviceController.Status;
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        private static bool IsRunning()
        {
            if (!IsInstalled())
            {
                return false;
            }

            // A fresh controller reads the current status; if the service disappears between the
            // two checks, this read throws to the caller.
            using (var serviceController = new ServiceController(ServiceName))
            {
                return serviceController.Status == ServiceControllerStatus.Running;
            }
        }

        private static AssemblyInstaller GetInstaller()
        {
            // Targets the assembly that holds the WelriNia service type and passes no command-line
            // options. UseNewContext starts a fresh install log instead of appending to an
            // existing one.
            return new AssemblyInstaller(typeof(WelriNia).Assembly, null)
            {
                UseNewContext = true
            };
        }
    }
}
