/*
 * Checks whether a Windows 6.1 machine lacks hotfix KB4474419 and, if so, downloads and launches
 * its .msu installer. detectWindows7 runs the flow. It checks the OS version, queries WMI through
 * IsKbInstalled and deletes any old package beside the executable. It then asks
 * getWindowUpdatePatch for a URL and size, confirms with the user, shows a download window and
 * hands the file to wusa.exe. getWindowUpdatePatch probes the session endpoint first, then a fixed
 * public mirror. clean deletes the same package file, logging any failure instead of throwing.
 */
using com.zalsalio.kabala.commons;
using commons;
using log4net;
using System;
using System.Management;
using System.Web;
using System.Diagnostics;
using kabala.sdk.components;
using System.Windows.Forms;
using kabala.sdk;

namespace bratevio.dokan
{
    class DokanWin7sp1
    {
        public static bool IsKbInstalled(string kb)
        {
            // Backslashes and single quotes are escaped so the ID stays inside the quoted WQL
            // literal; a null kb is treated as empty.
            string safeKb = (kb ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            string wql = "select * from Win32_QuickFixEngineering where HotFixID = '" + safeKb + "'";
            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\cimv2", wql))
            {
                // Count executes the query; any matching Win32_QuickFixEngineering row counts as
                // installed.
                return managementObjectSearcher.Get().Count > 0;
            }
        }

        public static void clean()
        {
            try
            {
                String localpath = KCommonTools.getExeParentPath() + "/windows6.1-kb4474419-v3.msu";
                if (KFileTools.isFile(localpath))
                {
                    KFileTools.deleteFile(localpath);
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        public static bool isWindows7Sp1()
        {
            // Only version 6.1 passes; the service pack level is never checked despite the method
            // name.
            if (Environment.OSVersion.Version.Major == 6
                 && Environment.OSVersion.Version.Minor == 1)
            {
                return true;
            }

            return false;
        }


        public static bool detectWindows7()
        {
            KLogs.info("OSVersion " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor);

            if (!isWindows7Sp1())
            {
                return false;
            }

            bool inskb = IsKbInstalled("KB4474419");

            KLogs.info("KB4474419  Installed " + inskb);
            if (inskb)
            {
                // false means nothing needs doing, the same value returned for other OS versions,
                // a declined prompt or a cancelled download.
                return false;
            }

            string localpath = KCommonTools.getExeParentPath() + "\\windows6.1-kb4474419-v3.msu";

            if (KFileTools.isFile(localpath))
            {
                KFileTools.deleteFile(localpath);
            }

            string downloadurl = "";
            long size = DokanWin7sp1.getWindowUpdatePatch(out downloadurl);
            KLogs.info("KB4474419 " + size + " " + downloadurl);
            // A non-positive size, such as the -1 for no usable source, or an empty URL throws a
            // localized exception rather than returning false.
            if (size <= 0 || downloadurl == null || downloadurl.Length <= 0)
            {
                throw new Exception(KLanguage.getValue("e.1046"));
            }

            if (!KDialogTools.confirm(KLanguage.getValue("k.msgremind"), KLanguage.getValue("e.1047")))
            {
                return false;
            }

            //显示下载对话框，等待
            ProcessWindow frm = new ProcessWindow(localpath, downloadurl, size);
            // The window gets the target path, URL and expected size; only an OK result leads to
            // installation.
            DialogResult result = frm.ShowDialog();

            // 确认下载完成
            if (result.Equals(DialogResult.OK))
            {
                Process process = null;
                try
                {
                    process = new Process();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                    process.StartInfo.FileName = "wusa.exe";
                    process.StartInfo.Arguments = "\"" + localpath + "\"";

                    // Start does not wait for wusa, so true means the installer was launched, not
                    // that the update is applied; a launch error is only logged and still yields
                    // true.
                    process.Start();
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
                finally
                {
                    if (process != null)
                    {
                        // Close frees this Process object's resources without stopping the started
                        // installer.
                        process.Close();
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取操作系统KB4474419补丁的下载地址，优先取当前服务端，然后取公共下载地址
        /// </summary>
        /// <returns></returns>
        public static long getWindowUpdatePatch(out string downloadurl)
        {
            downloadurl = "";
            //windows6.1
            string downloadpath = "/kabalastatic/windows6.1-kb4474419-v3-x86.msu";
            // The operating system's bitness selects the x64 or x86 package name.
            if (Environment.Is64BitOperatingSystem)
            {
                downloadpath = "/kabalastatic/windows6.1-kb4474419-v3-x64.msu";
            }

            string endpoint = KabalaSession.getEndpoint();
            if (!endpoint.StartsWith("http"))
            {
                endpoint = ("http://" + endpoint);
            }
            long result = KHttpClient.doGetSize(endpoint + downloadpath);
            // A size of 10240 bytes or less counts as unavailable, e.g. 5000 bytes falls through
            // to the mirror.
            if (result > 10240)
            {
                downloadurl = endpoint + downloadpath;
                return result;
            }
            endpoint = "https://www.patchmirror.example";
            result = KHttpClient.doGetSize(endpoint + downloadpath);
            if (result > 10240)
            {
                downloadurl = endpoint + downloadpath;
                return result;
            }
            return -1;
        }
    }
}
