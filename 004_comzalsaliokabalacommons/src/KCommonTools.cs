using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Process and program helpers.</summary>
    public class KCommonTools
    {
        /// <summary>The folder of the running program, without a trailing separator.</summary>
        public static string getExeParentPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        }

        public static string getExePath()
        {
            return Application.ExecutablePath;
        }

        public static void exit()
        {
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>Opens a file or folder with the program the system has for it.</summary>
        public static void openfile(string path)
        {
            try
            {
                Process.Start(path);
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
            }
        }

        /// <summary>The process name, "" when no such process runs.</summary>
        public static string getPidName(int pid)
        {
            try
            {
                return Process.GetProcessById(pid).ProcessName;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string processName(string exeName)
        {
            return exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exeName.Substring(0, exeName.Length - 4) : exeName;
        }

        public static List<int> getPidByName(string exeName)
        {
            return Process.GetProcessesByName(processName(exeName)).Select(p => p.Id).ToList();
        }

        public static void killProcessById(int pid)
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception e)
            {
                KLogs.error(e, pid);
            }
        }

        /// <summary>Kills the processes of that name in this user's session (name with or without ".exe").</summary>
        public static void killUserProcess(string name)
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Process p in Process.GetProcessesByName(processName(name)))
            {
                if (p.SessionId == session) killProcessById(p.Id);
            }
        }

        /// <summary>The hardware addresses of the machine's network cards, as "00-1A-2B-3C-4D-5E".</summary>
        public static string[] GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length > 0)
                .Select(b => BitConverter.ToString(b))
                .ToArray();
        }
    }
}
