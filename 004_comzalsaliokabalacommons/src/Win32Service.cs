/*
 * Queries, starts and removes Windows services by name through ServiceController and sc.exe. Each
 * method catches its exceptions and logs them with the name, so callers see failures only as
 * false, and StartService and UnInstallService report nothing at all.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Windows services (the drive's driver service). Where services cannot be read, none is installed.</summary>
    public class Win32Service
    {
        public static bool IsInstalled(string name)
        {
            try
            {
                // Both ordinary services and driver services (GetDevices) are searched, with the
                // name compared without case. Display names are not matched.
                return ServiceController.GetServices().Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    || ServiceController.GetDevices().Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                KLogs.error(e, name);
                return false;
            }
        }

        public static bool IsRuning(string name)
        {
            try
            {
                // For an unknown service, reading Status throws, which is logged and read as not
                // running. Any state other than Running, StartPending included, gives false.
                using (var service = new ServiceController(name))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception e)
            {
                KLogs.error(e, name);
                return false;
            }
        }

        public static void StartService(string name)
        {
            try
            {
                using (var service = new ServiceController(name))
                {
                    // Start throws when the service is already running, and the wait throws when
                    // 30 s pass without Running. Both are only logged.
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, name);
            }
        }

        public static void UnInstallService(string name)
        {
            try
            {
                // This waits for sc.exe to end but ignores its exit code, so a refused delete is
                // not reported. Only a failure to launch sc.exe reaches the log.
                using (Process sc = Process.Start(new ProcessStartInfo("sc.exe", "delete " + name) { UseShellExecute = false, CreateNoWindow = true }))
                    sc.WaitForExit();
            }
            catch (Exception e)
            {
                KLogs.error(e, name);
            }
        }
    }
}
