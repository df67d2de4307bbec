/*
 * Connects the Outlook add-in to the cloud drive: it loads a login saved by the desktop client,
 * inserts drive files into mails as links or attachments, and uploads mails or attachments to a
 * drive folder. Every user-facing entry point in MailControl first calls loadConfig, which builds
 * the session once and records that in the static isInitKabala flag. Each transfer stages data in
 * its own folder under TEMP/kabalaoutlook, named by a time stamp, and moves it through a
 * ProcessWindow or KabalaUploader. After an upload it asks the desktop client over IPC to refresh
 * its drive cache, and only logs a failure there.
 */
using System;
using System.Collections.Generic;
using bratevio;
using System.Diagnostics;
using System.Windows.Forms;
using kabala.sdk;
using kabala.sdk.components;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using commons;

namespace kabalaoutlook
{
    /// <summary>
    /// Collection of the add-in's form regions; the FormRegion property picks the region whose
    /// runtime type is exactly FormRegion, so a subclass of it is not matched, and it returns null
    /// when none is present.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        internal FormRegion FormRegion
        {
            get
            {
                foreach (Microsoft.Office.Tools.Outlook.IFormRegion formRegion in this)
                {
                    if ((formRegion.GetType() == typeof(FormRegion)))
                    {
                        return ((FormRegion)(formRegion));
                    }
                }
                return null;
            }
        }

        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) :
                base(list)
        {
        }
    }



    /// <summary>
    /// Static helpers that the ribbon and form-region code call; apart from getIPCService and
    /// clear, each public method returns without doing anything when loadConfig fails.
    /// </summary>
    class MailControl
    {
        /// <summary>
        /// Set only after a session has passed testSession, so later loadConfig calls return at
        /// once without reading the registry or user.xml again.
        /// </summary>
        public static bool isInitKabala = false;

        public static IPCDefaultService getIPCService()
        {
            // Activator.GetObject only creates a remoting proxy and does not contact the client
            // here, so a missing client shows up on the first call; every caller wraps
            // RefershDriverCache in try/catch for that reason.
            IPCDefaultService ipc = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), KWinSession.ParseSessionIpcUrl("ipc://bratevio/defaultService"));
            return ipc;
        }

        public static void clear()
        {
            try
            {
                // Removes the whole staging tree that the transfer methods fill; any failure, such
                // as a file still held open, is ignored.
                KFileTools.deleteDirs(Environment.GetEnvironmentVariable("TEMP") + "/kabalaoutlook");
            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Returns true if a session is usable, trying in order: the cached flag, the session
        /// already held, then a rebuild from the client's saved login. A message box is shown only
        /// on the false paths.
        /// </summary>
        public static bool loadConfig()
        {
            if (isInitKabala)
            {
                return true;
            }
            try
            {
                // A session built earlier, or set up by other code, is reused when it still
                // answers; an exception here just falls through to rebuilding it.
                KabalaSession.testSession();
                return true;
            }
            catch (Exception e)
            {
            }

            // The registry value gives the client executable; its folder is the base for logs,
            // per-user data, parameters and language files.
            string ExecFile = KRegistryTools.GetRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\\\bratevio", "ProcPath");
            if (!KFileTools.isFile(ExecFile))
            {
                KDialogTools.message("未正确安装云盘客户端程序：" + ExecFile);
                return false;
            }
            // Sets the log folder for log4net through an environment variable, before the session
            // calls below run.
            Environment.SetEnvironmentVariable("log4net.homedir", KFileTools.parsePath(KFileTools.getParentPath(ExecFile) + "/outlooklogs"));
            string BasePath = KFileTools.getParentPath(ExecFile);
            string userFile = BasePath + "/datas/" + Environment.UserName + "/savedir/config/user.xml";
            string access = KCodeTools.desbase64Decrypt(KXmlTools.getElement(userFile, "/kabala/login/access"));
            // No saved login, or one the client has signed out of (its access emptied).
            if (!KFileTools.isFile(userFile) || access.Length == 0)
            {
                KDialogTools.message("请使用云盘客户端登录后使用");
                return false;
            }
            string proto = KCodeTools.desbase64Decrypt(KXmlTools.getElement(userFile, "/kabala/login/protocol"));
            string server = KCodeTools.desbase64Decrypt(KXmlTools.getElement(userFile, "/kabala/login/server"));
            string fullserver = "";
            if (server.StartsWith("https://") || server.StartsWith("http://"))
            {
                fullserver = server;
            }
            else
            {
                fullserver = proto + server;
            }
            KabalaSession.session(fullserver, KJsonTools.JsonToObject<Session>(access));
            try
            {
                // The rebuilt session is tested before the flag is set, so a stale access token
                // leads to the re-login message instead of a cached failure.
                KabalaSession.testSession();
                isInitKabala = true;
                try
                {
                    // Parameter and language loading errors are ignored, so the session stays
                    // usable with default texts.
                    KParam.initParam(BasePath);
                    KLanguage.initLanguage(BasePath, KParam.DefaultLanguage);
                }
                catch (Exception ec)
                {
                }
                return true;
            }
            catch (Exception ex2)
            {
                KDialogTools.message("身份认证已失效,请使用云盘客户端登录后使用");
                return false;
            }
        }

        /// <summary>
        /// Lets the user pick drive files; with insertlink each becomes a download link appended to
        /// the HTML body, otherwise each is downloaded and added as a real attachment.
        /// </summary>
        public static void insertSpaceFile(Microsoft.Office.Interop.Outlook.MailItem mailItem, bool insertlink)
        {
            if (!loadConfig())
            {
                return;
            }
            var dialog = new KabalaBrowserDialog(true, true);
            dialog.ShowDialog();
            string[] files = dialog.SelectPaths();
            if (files == null || files.Length == 0)
            {
                return;
            }
            for (var i = 0; i < files.Length; i++)
            {
                String selectpath = files[i];
                Spacenode spacenode = KabalaSpace.getnode(selectpath);
                // A selection that is missing or is a folder ends the method, and selections after
                // it are not processed.
                if (spacenode == null || !spacenode.isfile)
                {
                    return;
                }
                // The expiry argument is passed as the string "604800", seven days counted in
                // seconds.
                string downloadUrl = KabalaSpace.askdownload(selectpath, spacenode.datahash, "", "", "" + 7 * 24 * 3600, "").url;
                if (insertlink)
                {
                    mailItem.HTMLBody = mailItem.HTMLBody + "<br> 附件:<a href=\"" + downloadUrl + "\">" + KFileTools.getName(selectpath) + "</a>";
                    continue;
                }
                string timeid = KTimeTools.getTimeString("HHmmssffff");
                // The time-stamped folder keeps two files with the same name from overwriting each
                // other in TEMP; the file keeps its drive name so the attachment shows that name.
                String localpath = Environment.GetEnvironmentVariable("TEMP") + "/kabalaoutlook/" + timeid + "/" + KFileTools.getName(selectpath);
                KFileTools.createDirs(KFileTools.getParentPath(localpath));
                ProcessWindow progressUI = new ProcessWindow(localpath, downloadUrl, spacenode.datasize, false);
                // The file is attached only when the download window reports OK; a cancelled or
                // failed download leaves the mail unchanged.
                if (progressUI.ShowDialog() == DialogResult.OK)
                {
                    mailItem.Attachments.Add(localpath, Type.Missing, Type.Missing, Type.Missing);
                }
            }
        }

        /// <summary>
        /// Saves each mail as a .doc when type is "doc" and as an Outlook .msg otherwise, then
        /// uploads it into the chosen drive folder under a name built from its subject.
        /// </summary>
        public static void SaveEamilToSpace(List<Microsoft.Office.Interop.Outlook.MailItem> mailItems, string type)
        {
            if (mailItems == null || mailItems.Count <= 0) return;
            if (!loadConfig())
            {
                return;
            }
            var dialog = new KabalaBrowserDialog(false, false);
            dialog.ShowDialog();
            String path = dialog.SelectPath();
            if (path == null || path.Length <= 0)
            {
                return;
            }
            var progressUI = new ProcessWindow();
            progressUI.Show();
            progressUI.setTitle("正在加载邮件");
            foreach (Microsoft.Office.Interop.Outlook.MailItem item in mailItems)
            {
                var filepath = path + "/" + KStringTools.parseNameString(item.Subject);
                // With a single mail the user may rename it; cancelling, entering an empty name or
                // a name with invalid characters closes the progress window and uploads nothing.
                if (mailItems.Count == 1)
                {
                    String filename = KStringTools.parseNameString(mailItems[0].Subject);
                    MyInputDialog input = new MyInputDialog("请输入保存名称", "", filename);
                    input.ShowDialog();
                    filename = input.Value;
                    if (filename == null || filename.Length == 0)
                    {
                        progressUI.Hide();
                        progressUI.Close();
                        return;
                    }
                    if (!KStringTools.isNameString(filename))
                    {
                        KDialogTools.message("该文件名称包含特殊字符!");
                        progressUI.Hide();
                        progressUI.Close();
                        return;
                    }
                    filepath = path + "/" + filename;
                }
                // Adds the extension unless the name already ends with it in any case: "Report"
                // with type "doc" becomes "Report.doc", while "Report.DOC" is kept.
                if (!filepath.ToLower().EndsWith("." + type))
                {
                    filepath = filepath + "." + type;
                }

                string timeid = KTimeTools.getTimeString("HHmmssffff");
                // A random local name avoids subjects that are not valid file names; the drive
                // name is taken from filepath instead.
                String localpath = Environment.GetEnvironmentVariable("TEMP") + "/kabalaoutlook/" + timeid + "/" + KStringTools.randomId();
                KFileTools.createDirs(KFileTools.getParentPath(localpath));

                if(type.Equals("doc")) item.SaveAs(localpath, Microsoft.Office.Interop.Outlook.OlSaveAsType.olDoc);
                else item.SaveAs(localpath, Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSG);


                // Turns byte counts into a percentage, e.g. 512 of 2048 bytes read gives 25; if
                // computing or setting it throws, the bar is reset to 0.
                KabalaUploader.ProgressEventReportDelegate pm = delegate(Object obj, ProgressEventArgs args)
                 {
                     long ad = args.dataread;
                     long dt = args.datasize;
                     try
                     {
                         double f = ((double)ad) / ((double)dt) * 100;
                         progressUI.setProgress((int)f);
                     }
                     catch (Exception ex)
                     {
                         progressUI.setProgress(0);
                     }
                 };
                KabalaUploader k = new KabalaUploader();
                k.upload(localpath, "", filepath, pm);

                // The staging folder is removed right after its upload, so only one mail at a time
                // occupies TEMP.
                KFileTools.deleteDirs(KFileTools.getParentPath(localpath));

                try
                {
                    getIPCService().RefershDriverCache(filepath);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            progressUI.Hide();
            progressUI.Close();
            KDialogTools.Info("邮件归档成功", "提示");
        }


        /// <summary>
        /// Uploads every non-embedded attachment of the given mails into one chosen drive folder,
        /// keeping each attachment's file name.
        /// </summary>
        public static void SaveAsAttachmentToSpace(List<Microsoft.Office.Interop.Outlook.MailItem> mailItems)
        {
            if (mailItems == null || mailItems.Count <= 0) return;
            if (!loadConfig()) return;
            var dialog = new KabalaBrowserDialog(false, false);
            dialog.ShowDialog();
            String path = dialog.SelectPath();
            if (path == null || path.Length <= 0)
            {
                return;
            }
            var progressUI = new ProcessWindow();
            progressUI.Show();
            foreach (Microsoft.Office.Interop.Outlook.MailItem item in mailItems)
            {

                foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in item.Attachments)
                {
                    // Embedded Outlook items are skipped because they are not plain files that can
                    // be saved to disk.
                    if (attachment.Type != Microsoft.Office.Interop.Outlook.OlAttachmentType.olEmbeddeditem)
                    {
                        KabalaUploader.ProgressEventReportDelegate p = delegate(Object obj, ProgressEventArgs args)
                        {
                            long ad = args.dataread;
                            long dt = args.datasize;
                            try
                            {
                                double f = ((double)ad) / ((double)dt) * 100;
                                progressUI.setProgress((int)f);
                            }
                            catch (Exception ex)
                            {
                                progressUI.setProgress(0);
                            }
                        };
                        progressUI.setTitle("正在加载  " + attachment.FileName);
                        string timeid = KTimeTools.getTimeString("HHmmssffff");
                        // GetFileName strips any directory part from the attachment name, so the
                        // staged file stays inside its time-stamped folder.
                        String localpath = Environment.GetEnvironmentVariable("TEMP") + "/kabalaoutlook/" + timeid + "/" + System.IO.Path.GetFileName(attachment.FileName);
                        KFileTools.createDirs(KFileTools.getParentPath(localpath));
                        attachment.SaveAsFile(localpath);
                        KabalaUploader k = new KabalaUploader();
                        k.upload(localpath, "", path + "/" + attachment.FileName, p);
                        KFileTools.deleteDirs(KFileTools.getParentPath(localpath));
                    }
                }

            }
            progressUI.Hide();
            progressUI.Close();
            KDialogTools.Info("附件归档成功", "提示");
            try
            {
                // One cache refresh for the whole target folder follows all uploads; it happens
                // after the success message, so an IPC failure there is only logged.
                getIPCService().RefershDriverCache(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Same upload flow as the mail-based overload, but for attachments the caller already
        /// selected, with no filtering of embedded items.
        /// </summary>
        public static void SaveAsAttachmentToSpace(List<Microsoft.Office.Interop.Outlook.Attachment> attachments)
        {
            if (attachments == null || attachments.Count <= 0) return;
            if (!loadConfig())
            {
                return;
            }
            var dialog = new KabalaBrowserDialog(false, false);
            dialog.ShowDialog();
            var path = dialog.SelectPath();
            if (path == null || path.Length <= 0)
            {
                return;
            }
            var progressUI = new ProcessWindow();
            progressUI.Show();
            foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in attachments)
            {
                KabalaUploader.ProgressEventReportDelegate p = delegate(Object obj, ProgressEventArgs args)
                   {
                       long ad = args.dataread;
                       long dt = args.datasize;
                       try
                       {
                           double f = ((double)ad) / ((double)dt) * 100;
                           progressUI.setProgress((int)f);
                       }
                       catch (Exception ex)
                       {
                           progressUI.setProgress(0);
                       }
                   };
                progressUI.setTitle("正在加载  " + attachment.FileName);
                string timeid = KTimeTools.getTimeString("HHmmssffff");
                String localpath = Environment.GetEnvironmentVariable("TEMP") + "/kabalaoutlook/" + timeid + "/" + System.IO.Path.GetFileName(attachment.FileName);
                KFileTools.createDirs(KFileTools.getParentPath(localpath));
                attachment.SaveAsFile(localpath);
                
                KabalaUploader k = new KabalaUploader();
                k.upload(localpath, "", path + "/" + attachment.FileName, p);
                
                KFileTools.deleteDirs(KFileTools.getParentPath(localpath));
            }
            progressUI.Hide();
            progressUI.Close();
            KDialogTools.Info("附件归档成功", "提示");
            try
            {
                getIPCService().RefershDriverCache(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Opens the email form bound to the mail; the form is non-modal, so this method returns
        /// while the form is still open.
        /// </summary>
        public static void insertmailuser(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            if (!loadConfig())
            {
                return;
            }
            email emailform = new email();
            emailform.setMailItem(mailItem);
            emailform.Show();


        }
    }
}
