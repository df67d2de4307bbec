/*
 * Launches and surfaces desktop applications for files on the mounted drive. NewProcess calls
 * Win32 CreateProcess, and OpenWord and createdNotepad start Word or Notepad through
 * System.Diagnostics.Process. FindFileName enumerates top-level windows by title and can bring a
 * match to the front, and SwitchFileNameWindow retries that once per second. Win11NotepadInCache
 * ties these together: when the encrypted cache is on, it ends a Notepad process, starts a new one
 * on the same path, and moves its window forward from a background thread.
 */
using com.zalsalio.kabala.commons;
using bratevio.driversystem.hook;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace bratevio.dokan
{
    /// <summary>
    /// 打开文件的帮忙工具类
    /// </summary>
    public class DokanShell
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Output of CreateProcess: process and thread handles and ids.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public UInt32 dwProcessId;
            public UInt32 dwThreadId;
        }

        /// <summary>
        /// Unicode P/Invoke binding, so string arguments are marshalled as UTF-16 to
        /// CreateProcessW.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Field order follows the Win32 STARTUPINFO layout, which sequential layout preserves for
        /// marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }


        /// <summary>
        /// Serializes NewProcess calls.
        /// </summary>
        private static object mylock = new object();
        public static bool NewProcess(string applicationName, string cmdLine, out int pid)
        {
            lock (mylock)
            {
                PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
                STARTUPINFO startInfo = new STARTUPINFO();
                // No handle inheritance, creation flags 0, the parent's environment and current
                // directory, and an all-zero STARTUPINFO.
                bool created = CreateProcess(applicationName, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                    0, IntPtr.Zero, null, ref startInfo, out pi);
                // pid is read even when created is false. In that case pi keeps its zeroed default
                // and pid is 0.
                pid = (int)pi.dwProcessId;
                return created;
            }
        }



        public static string GetWordPath()
        {
            // Reads the "Path" value of Word's App Paths registry key and appends the exe name. A
            // missing key makes the chained OpenSubKey calls throw.
            return Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion").OpenSubKey("App Paths").OpenSubKey("Winword.exe").GetValue("Path").ToString() + "WINWORD.EXE";
        }

        private static object obj = new object();

        /// <summary>
        /// Ids of Notepad processes Win11NotepadInCache has already handled. Entries are never
        /// removed, so each id is handled at most once.
        /// </summary>
        private static Dictionary<int, string> notepads = new Dictionary<int, string>();

        public static int OpenWord(string WordPath, out string wordApplication)
        {
            wordApplication = "";
            try
            {
                // The loop runs at most once: it takes the executable path of the first running
                // WINWORD process. If reading MainModule throws, the exception is logged and
                // wordApplication stays empty.
                Process[] pWinWord = Process.GetProcessesByName("WINWORD");
                int numWinWord = 0;
                while (numWinWord < pWinWord.Length)
                {
                    Process p2 = pWinWord[numWinWord];
                    wordApplication = p2.MainModule.FileName;
                    break;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }

            DokanCtrl.kinfo("OpenWord Application =" + wordApplication);
            Process pProcess = new Process();
            // With a running Word found, that exe is started directly with the quoted path and "
            // /W". Each forward slash in parseDriverPath's result becomes two backslashes.
            if (wordApplication != null && wordApplication.Length > 0)
            {
                pProcess.StartInfo.FileName = wordApplication;
                pProcess.StartInfo.UseShellExecute = false;
                string pathArguments = "\"" + KFileTools.parseDriverPath(WordPath).Replace("/", "\\\\") + "\"";
                pProcess.StartInfo.Arguments = pathArguments + " /W";
                pProcess.StartInfo.RedirectStandardOutput = true;
            }
            else
            {
                // With no running Word, the file itself is opened through the shell, which picks
                // the associated application.
                pProcess.StartInfo.FileName = "\"" + WordPath + "\"";
                pProcess.StartInfo.UseShellExecute = true;
            }
            pProcess.Start();
            DokanCtrl.kinfo("OpenWord Application Start For " + pProcess.Id);
            // Id of the process just started, which may be a different process from the one that
            // finally shows the document.
            return pProcess.Id;
        }

        #region 判断是否打开了指定的窗体

        /// <summary>
        /// Win32 EnumWindows calls the callback for each top-level window until the callback
        /// returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpString, int nMaxCount);

        [DllImport("user32")]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);


        /// <summary>
        /// Callback signature passed to EnumWindows. Returning true continues the enumeration.
        /// </summary>
        private delegate bool WNDENUMPROC(IntPtr hWnd, Int32 lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);



        /// <summary>
        /// 按标题查找进程(textcontains)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool FindFileName(string filename)
        {
            // Only searches. It never brings a window to the front.
            return FindFileName(filename, false, -1);
        }

        /// <summary>
        /// 按标题查找进程
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>是否找到</returns>
        public static bool FindFileName(string filename, bool frontWindow, int windowProcess)
        {

            try
            {
                bool find = false;
                EnumWindows((hWnd, lParam) =>
                {

                    StringBuilder sb = new StringBuilder(256);
                    // The title is read into a 256-character buffer, so longer titles are
                    // truncated before matching.
                    GetWindowTextW(hWnd, sb, sb.Capacity);

                    // Case-insensitive substring match. A title "Report.txt - Notepad" matches
                    // filename "report".
                    if (sb.ToString().ToLower().IndexOf(filename.ToLower()) >= 0)
                    {
                        int pid = 0;
                        GetWindowThreadProcessId(hWnd, out pid);
                        KLogs.info("窗体名称:" + sb + ";窗体进程:" + pid + ";进程名称:" + DokanProcess.GetProcessName(pid));
                        find = true;
                        if (frontWindow)
                        {
                            bool canBringfront = false;
                            // With windowProcess > 0, only a window owned by that pid is brought
                            // forward. With 0 or below, any match is.
                            if (windowProcess > 0)
                            {
                                if (pid == windowProcess)
                                {
                                    canBringfront = true;
                                }
                            }
                            else
                            {
                                canBringfront = true;
                            }

                            if (canBringfront)
                            {
                                KLogs.info("[" + KParam.Customer + "][" + pid + "] 置顶窗口 " + filename);
                                ProcessUtil.BringHandleToFront(hWnd, true);
                            }                           
                        }

                        // Stops at the first matching title. find is already true even when the
                        // window's pid did not match windowProcess and it was not brought forward.
                        return false;
                    }
                    return true;
                }, 0);
                return find;
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                return false;
            }
        }

        public static bool SwitchFileNameWindow(string title, int times, int pid)
        {
            bool findResult = false;
            // Up to times attempts with a one-second sleep after each miss. A value of 30 waits
            // about 30 seconds.
            for (int i = 0; i < times; i++)
            {
                if (FindFileName(title, true, pid))
                {
                    findResult = true;
                    break;
                }
                Thread.Sleep(1000);
            }
            return findResult;
        }

        #endregion

        public static int createdNotepad(string localpath)
        {
            Process pProcess = new Process();

            // Starts Notepad directly, maximized, on the quoted path, converted as in OpenWord.
            pProcess.StartInfo.FileName = "notepad.exe";
            pProcess.StartInfo.UseShellExecute = false;
            string pathArguments = "\"" + KFileTools.parseDriverPath(localpath).Replace("/", "\\\\") + "\"";
            pProcess.StartInfo.Arguments = pathArguments;
            pProcess.StartInfo.RedirectStandardOutput = true;
            pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            pProcess.Start();
            return pProcess.Id;
        }

        /// <summary>
        /// 缓存加密以后，Win11系统原生notepad无法自动杀死重启，强制杀死
        /// </summary>
        /// <returns></returns>
        public static int Win11NotepadInCache(string processName, int killId, string localpath)
        {
            // Returns 0, meaning nothing was restarted, unless the encrypted cache is on and the
            // process is notepad. The version test needs Major ≥ 6 and Minor ≥ 2 as reported by
            // Environment.OSVersion.
            if (!KParam.encryptcache)
            {
                return 0;
            }

            //原生notepad与Win11后才需要
            if (Environment.OSVersion.Version.Major < 6)
            {
                return 0;
            }

            if (Environment.OSVersion.Version.Minor < 2)
            {
                return 0;
            }

            if (!KStringTools.eq(processName, "notepad"))
            {
                return 0;
            }

            // The lock makes the check-and-add on notepads atomic across threads. The id is
            // recorded before the WMI work, so a failed restart is not retried.
            lock (notepads)
            {
                if (notepads.ContainsKey(killId))
                {
                    return 0;
                }
                notepads[killId] = "";

                int resutlPid = 0;
                // WMI lookup of the process by id. With no row, the loop body never runs and 0 is
                // returned.
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessId = " + killId);
                foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    String executablePath = managementObject["ExecutablePath"].ToString();
                    // The process is killed by id and then terminated again through WMI's
                    // Terminate method.
                    KCommonTools.killProcessById(killId);
                    String methodName = "Terminate";
                    Object[] methodParameters = { "0" };
                    managementObject.InvokeMethod(methodName, methodParameters);
                    // A new Notepad is opened on the same file. On a non-positive id the loop
                    // stops and that value is returned.
                    resutlPid = DokanShell.createdNotepad(localpath);
                    if (resutlPid <= 0)
                    {
                        break;
                    }

                    // A background thread searches for a window whose title contains the file name
                    // without its extension and that belongs to the new pid, for up to 30 seconds.
                    // The method returns without waiting for it.
                    Thread threadNotepad = new Thread(new ThreadStart(() =>
                    {
                        DokanShell.SwitchFileNameWindow(KFileTools.getPureName(localpath), 30, resutlPid);
                    }));
                    threadNotepad.Start();
                    return resutlPid;
                }
                return resutlPid;
            }
        }

    }
}
