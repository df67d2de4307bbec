/*
 * Maps the server's WebDAV share to a drive letter through net.exe and sets its icon and label in
 * Explorer through per-user registry entries. Mount reads the letter from the machine registry,
 * removes any old mapping and tells the server to unmount. It then asks the server to mount and
 * return a DAV URL, clears stale MountPoints2 keys for that host, and runs net use. It writes a
 * drive icon and a label under each name form built from the endpoint, then polls for the drive
 * root. UnMount repeats only the teardown step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using com.zalsalio.kabala.commons;
using Microsoft.Win32;
using log4net.Repository.Hierarchy;
using System.Diagnostics;
using System.Windows.Forms;
using kabala.sdk;
using commons;

namespace bratevio
{
    class WebdvaUtils
    {
        /// <summary>
        /// Holds the URL returned by the server's last mount call; Mount overwrites it each time.
        /// </summary>
        private static string _davurl = "";


        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventID, UInt32 flags, IntPtr item1, IntPtr item2);
        //
        // 摘要:
        //     Notifies the system of an event that an application has performed. An application
        //     should use this function if it performs an action that may affect the Windows
        //     Shell.
        //
        // 参数:
        //   eventID:
        //     Value that identifies the event that has occurred. For
        //     a list of possible values see Change Notification Events;
        //
        //   flags:
        //     If uFlags is either SHCNF_DWORD or SHCNF_IDLIST, the
        //     dwItem1 and dwItem2 parameters are DWORD values.
        //
        //   item1:
        //     First event-dependent value.
        //
        //   item2:
        //     Second event-dependent value.
        public static void refershWindow()
        {
            // Sends a shell change notification with no items, so that Explorer refreshes its
            // view.
            SHChangeNotify(0x8000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        private static void api_unmount()
        {
            Dictionary<string, object> postData = new Dictionary<string, object>();
            postData.Add("op", "unmount");
            // Sends a signed POST with op=unmount to the endpoint's /windavapi; the reply is
            // ignored.
            KHttpSignture.DoPost(KabalaSession.getEndpoint() + "/windavapi", postData, true);
        }

        private static string api_mount()
        {
            Dictionary<string, object> postData = new Dictionary<string, object>();
            postData.Add("op", "mount");
            // Returns null on an empty reply; otherwise the data part of the JSON response is the
            // DAV URL that Mount uses.
            string datastr = KHttpSignture.DoPost(KabalaSession.getEndpoint() + "/windavapi", postData, true);
            if (datastr == null || datastr.Length == 0) {
                return null;
            }
            return ResponseJSON.toDataString(datastr);
        }

        public static void Mount()
        {
            // A stored letter longer than one character loses its first character before use.
            string DriverLetter = KRegistryTools.GetRegistryValue(RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "DriverLetter") as string;
            if (DriverLetter.Length > 1) { 
                DriverLetter= DriverLetter.Substring(1);
            }
            
            // Any existing mapping on the letter is removed and the server is told to unmount
            // before a new mount is requested.
            UnRegisterFotNetDriver(DriverLetter);

            _davurl = api_mount();
            deleteWebdavWindowsRegistrys(_davurl);
            Uri uri = new Uri(_davurl);
            // davkey is the URL path without its leading slash and with each '/' turned into '#';
            // for example, path '/dav/u1' becomes 'dav#u1'.
            string davkey = uri.PathAndQuery;
            if (davkey.StartsWith("/"))
            {
                davkey = davkey.Substring(1);
            }
            davkey = davkey.Replace("/", "#");
            RegisterFotNetDriver(_davurl, DriverLetter);

            RegisterForDriverIcon(DriverLetter);

            Uri endpoint =new  Uri(KabalaSession.getEndpoint());
            string host = endpoint.Host;
            // An https endpoint adds @SSL to the host. Host h on port 8443 then yields the labels
            // '##h@SSL@8443#DavWWWRoot#dav#u1' and '##h@SSL@8443#dav#u1'.
            if (endpoint.Scheme.StartsWith("https") || endpoint.Scheme.Equals("https"))
            {
                host += "@SSL";
            }
            RegisterForDriverLabel("##"+ host + "@"+ endpoint.Port.ToString() + "#DavWWWRoot#" + davkey);
            RegisterForDriverLabel("##"+ host + "@"+ endpoint.Port.ToString() + "#"+ davkey);

            // On ports 80 and 443 the same two names are also labelled without the port part.
            if (endpoint.Port == 443 || endpoint.Port == 80)
            {
                RegisterForDriverLabel("##" + host + "#DavWWWRoot#" + davkey);
                RegisterForDriverLabel("##" + host + "#" + davkey);
            }

            if (endpoint.Port == 443 || endpoint.Port == 80)
            {
                // The raw DAV URL is labelled in every case; on ports 80 and 443 a further name
                // built from the endpoint's scheme, host and path is added.
                RegisterForDriverLabel(_davurl);
                RegisterForDriverLabel(endpoint.Scheme + "://" + endpoint.Host + "/" + endpoint.PathAndQuery);
            }
            else
            {
                RegisterForDriverLabel(_davurl);
            }

            //确认驱动器是否加载成功
            for (int i = 0; i < 10; i++) {
                if (KFileTools.isDir(DriverLetter + ":\\")) {
                    return;
                }
                System.Threading.Thread.Sleep(300);
            }

            if (!KFileTools.isDir(DriverLetter + ":\\"))
            {
                throw new Exception("云盘注册失败");
            }
            refershWindow();
        }

        /// <summary>
        /// Strips double quotes and line breaks, so a value cannot close its quoted argument or add
        /// lines to the net command; null becomes an empty string.
        /// </summary>
        private static string cmdSafe(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("\"", "").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// 注册后不会自动进行联通必须自动操作
        /// 否则在当前盘符下无法访问
        /// </summary>
        private static bool RegisterFotNetDriver(string davurl, string DriverLetter)
        {
            
            // Builds a non-persistent 'use' argument from the letter, DAV URL, user and password;
            // the logged copy masks the password with asterisks.
            string user = ConfigManager.getLastUsername();
            string password = KCodeTools.desbase64Encrypt(ConfigManager.getLastPassword());
            password = ConfigManager.getLastPassword();


            string docline = "use " + DriverLetter + ": \"" + cmdSafe(davurl) + "\" /user:\"" + cmdSafe(user) + "\" \"" + cmdSafe(password) + "\" /persistent:no";
            string logline = "net use " + DriverLetter + ": \"" + cmdSafe(davurl) + "\" /user:\"" + cmdSafe(user) + "\" \"******\" /persistent:no";

            KLogs.info("docline =" + logline);
            string msg = NetCMD(docline);

            KLogs.info("msg=" + msg);

            
            // The result comes from KFileTools.isFile on the bare letter; Mount does not use it.
            return KFileTools.isFile(DriverLetter);
            
        }

        /// <summary>
        /// Deletes the letter's mapping, with /y answering any prompt, then posts unmount to the
        /// server. Any exception is logged and yields false.
        /// </summary>
        private static bool UnRegisterFotNetDriver(string DriverLetter)
        {
            try
            {
                Uri endpoint = new Uri(KabalaSession.getEndpoint());
                NetCMD("use " + DriverLetter + ": /del /y");
                KFileTools.isFile(DriverLetter);
                api_unmount();
                return true;
            }
            catch (Exception ex) {
                KLogs.error(ex);
                return false;
            }


            
        }

        /// <summary>
        /// 删除webdav隐藏注册表
        /// </summary>
        private static void deleteWebdavWindowsRegistrys(string davurl) {
            // Deletes each MountPoints2 subkey of the current user whose name contains the DAV
            // host after its first character, so labels from earlier mounts of that host are
            // cleared before new ones are written. The registry view follows the OS bitness.
            Uri url = new Uri(davurl);
            using (RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {

                var baseKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\";
                using (RegistryKey reg = basekey.OpenSubKey(baseKeyPath))
                {
                    var subNames = reg.GetSubKeyNames();
                    if (subNames != null && subNames.Length > 0)
                    {
                        foreach (var subName in subNames)
                        {
                            if (subName.IndexOf(url.Host) > 0)
                            {
                                basekey.DeleteSubKeyTree(baseKeyPath + subName, false);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Runs net.exe with the given arguments and returns what it wrote to standard error. Stdin
        /// is closed at once, and stdout is read asynchronously, so filling one pipe cannot stall
        /// the synchronous read of the other.
        /// </summary>
        private static string NetCMD(string arguments)
        {
            string result = "";
            try
            {
                using (Process netp = new Process())
                {
                    netp.StartInfo.FileName = "net.exe";
                    netp.StartInfo.Arguments = arguments;
                    netp.StartInfo.UseShellExecute = false;
                    netp.StartInfo.RedirectStandardInput = true;
                    netp.StartInfo.RedirectStandardOutput = true;
                    netp.StartInfo.RedirectStandardError = true;
                    netp.StartInfo.CreateNoWindow = true;
                    netp.Start();
                    netp.StandardInput.Close();
                    var output = netp.StandardOutput.ReadToEndAsync();
                    result = netp.StandardError.ReadToEnd();
                    netp.WaitForExit();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return result;
        }

        /// <summary>
        /// Feeds one command followed by 'exit' to cmd.exe, waits in one-second steps until the
        /// process ends, and returns its standard error; errors are logged, and the finally block
        /// releases the process.
        /// </summary>
        private static string  WebdavCMD (string cmd) {
            Process cmdp = new Process();
            string result = "";
            try
            {
                cmdp.StartInfo.FileName = "cmd.exe";
                cmdp.StartInfo.UseShellExecute = false;
                cmdp.StartInfo.RedirectStandardInput = true;
                cmdp.StartInfo.RedirectStandardOutput = true;
                cmdp.StartInfo.RedirectStandardError = true;
                cmdp.StartInfo.CreateNoWindow = true;
                cmdp.Start();
                cmdp.StandardInput.WriteLine(cmd);
                cmdp.StandardInput.WriteLine("exit");
                while (!cmdp.HasExited) {
                    cmdp.WaitForExit(1000);
                }

                result = cmdp.StandardError.ReadToEnd();
                cmdp.StandardError.Close();
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            finally
            {
                try
                {
                    cmdp.Close();
                    cmdp.Dispose();
                }
                catch { }
            }

            return result;
        }

        private static bool isWindows7() {
            // Major version 6 selects the Windows 7 style icon; any other version gets the win10
            // icon.
            if (Environment.OSVersion.Version.Major == 6)
            {
                return true;
            }
            return false;
        } 

        /// <summary>
        /// Points the per-user Explorer default icon for this drive letter at the bundled .ico,
        /// creating the key when absent, through an explicitly opened 64-bit registry view.
        /// </summary>
        private static void RegisterForDriverIcon(string DriverLetter)
        {
            string img = KCommonTools.getExeParentPath() + "/page/pan/win10.ico";
            if (isWindows7()) {
                img = KCommonTools.getExeParentPath() + "/page/pan/win7.ico";
            }
            img = KFileTools.parsePath(img);
            using (RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey volatileRegistry = basekey.OpenSubKey(@"SOFTWARE\Classes\Applications\explorer.exe\drives\" + DriverLetter + @"\defaulticon", true))
                {
                    if (volatileRegistry == null)
                    {
                        using (RegistryKey newRegistry = basekey.CreateSubKey(@"SOFTWARE\Classes\Applications\explorer.exe\drives\" + DriverLetter + @"\defaulticon", true))
                        {
                            newRegistry.SetValue("", img, RegistryValueKind.String);
                        }
                    }
                    else { 
                        volatileRegistry.SetValue("", img, RegistryValueKind.String);
                    }
                }
            }
        }



        /// <summary>
        /// Writes the localized drive name as _LabelFromReg under the MountPoints2 subkey named by
        /// the given path, creating the key if needed; Mount calls this once per name form.
        /// </summary>
        private static void RegisterForDriverLabel(string MountDavPath)
        {
            //driverLabel  “网盘”label
            var driverLabel = KLanguage.getValue("k.drivername");
            using (RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey volatileRegistry = basekey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\" + MountDavPath, true))
                {
                    if (volatileRegistry == null)
                    {
                        using (RegistryKey newRegistry = basekey.CreateSubKey(@"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\MountPoints2\" + MountDavPath, true))
                        {
                            newRegistry.SetValue("_LabelFromReg", driverLabel, RegistryValueKind.String);
                        }
                    }
                    else
                    {
                        volatileRegistry.SetValue("_LabelFromReg", driverLabel, RegistryValueKind.String);
                    }
                }
            }
        }


        /// <summary>
        /// Only removes the drive mapping and notifies the server; the icon and label keys that
        /// Mount wrote stay in the registry.
        /// </summary>
        public static void UnMount() {
            string DriverLetter = KRegistryTools.GetRegistryValue(RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "DriverLetter") as string;
            if (DriverLetter.Length > 1)
            {
                DriverLetter = DriverLetter.Substring(1);
            }
            //删除资源
            UnRegisterFotNetDriver(DriverLetter);
        }
    }
}
