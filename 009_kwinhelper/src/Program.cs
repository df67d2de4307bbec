/*
 * Entry point of a desktop helper started through a custom URL protocol: Main checks the first
 * argument and sends editor-protocol launches to Main_BOS and every other launch to Main_KABALA.
 * Main_KABALA decodes a Base64 session address from that argument, fetches the session and helper
 * settings into Constant.helper, runs checkUpgrade, then fetches a token whose "op" field selects
 * one action: web view, read-only open, edit, download, mail download, diff or upload. Most of
 * these actions end by exiting the process. Main_BOS either starts a resident WebSocket command
 * server or runs one editor command and then exits after a pause. startWebserver and
 * requestProcess serve a local HTTP/WebSocket listener that accepts similar ops from a browser and
 * runs them on background STA threads, with shared state held in Constant.helper,
 * Constant.callbackuri and the static httpListener.
 */
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.ui;
using kwinhelper;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using com.zalsalio.kabala.commons;
using Microsoft.Office.Interop.Outlook;
using System.Text.RegularExpressions;
using System.Net.WebSockets;
using System.Web;
using Exception = System.Exception;

namespace kwinhelper
{
    static class Program
    {
        /// <summary>
        /// Shared listener that is only configured and started inside startWebserver, so
        /// requestProcess depends on that call having run first.
        /// </summary>
        private static HttpListener httpListener = new HttpListener();

        /// <summary>
        /// Asks the control server in Constant.helper.ctrlsrv whether a newer build exists for the
        /// local version and, after the user confirms, downloads and runs the installer and then
        /// exits. Optional and forced upgrades take the same path and differ only in the prompt
        /// key; declining either one returns and lets the caller continue. Constant.helper must
        /// already be set, which Main_KABALA does before calling this; every failure is logged and
        /// swallowed.
        /// </summary>
        private static void checkUpgrade()
        {
            try
            {
                String appCode = "kabalahelper";
                String lcVersion = Util.getKabalaVersion();
                KLogs.info("助手当前版本 " + lcVersion);
                // The returned model is compared against UpgradeModel_Optional and
                // UpgradeModel_Force; any other value means no upgrade is offered and the method
                // falls through to its end.
                int ugModel = KUpgrade.checkUpgrade(Constant.helper.ctrlsrv, appCode, lcVersion);
                KLogs.info("版本升级检测 " + ugModel);
                if (KUpgrade.UpgradeModel_Optional == ugModel)
                {
                    try
                    {
                        if (KDialogTools.confirm(KLanguage.getValue("k.kabalahelperremind"), KLanguage.getValue("k.1021")))
                        {
                            KLogs.info("准备下载安装包...");
                            //当前系统有新版本，执行升级操作
                            String setup = KUpgrade.doUpgrade(Constant.helper.ctrlsrv, appCode, lcVersion);
                            // doUpgrade returns a path, and the installer starts only when that
                            // path names an existing file; otherwise the download counts as failed
                            // and the helper keeps running on the current version.
                            if (KFileTools.isFile(setup))
                            {
                                KLogs.info("安装包下载完毕,开始安装...");
                                // The install target is the parent of the executable's folder, so
                                // the installer writes into the tree that contains this program's
                                // directory.
                                KUpgrade.startUpgradeForInnosetup(setup, KFileTools.getParentPath(KCommonTools.getExeParentPath()));
                                KLogs.info("安装完毕.");
                                // KCommonTools.exit is called first and Environment.Exit(0) then
                                // ends the process, so control never returns to Main_KABALA after
                                // a successful install.
                                KCommonTools.exit();
                                Environment.Exit(0);
                            }
                            else
                            {
                                KLogs.info("安装包下载失败...");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }
                else if (KUpgrade.UpgradeModel_Force == ugModel)
                {
                    //强制升级
                    try
                    {
                        // The forced case uses the same confirm dialog with a different message
                        // key, and declining it still lets the helper continue on the old version.
                        if (KDialogTools.confirm(KLanguage.getValue("k.kabalahelperremind"), KLanguage.getValue("k.1022")))
                        {
                            KLogs.info("准备下载安装包...");
                            //当前系统有新版本，执行升级操作
                            String setup = KUpgrade.doUpgrade(Constant.helper.ctrlsrv, appCode, lcVersion);
                            if (KFileTools.isFile(setup))
                            {
                                KLogs.info("安装包下载完毕,开始安装...");
                                KUpgrade.startUpgradeForInnosetup(setup, KFileTools.getParentPath(KCommonTools.getExeParentPath()));
                                KLogs.info("安装完毕.");
                                KCommonTools.exit();
                                Environment.Exit(0);
                            }
                            else
                            {
                                KLogs.info("安装包下载失败...");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }
            }
            catch (Exception e)
            {
                // The outer catch covers the version lookup and the server check, so a failure
                // there is logged and treated the same as no upgrade being offered.
                KLogs.error(e);
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            // Arguments that start with Constant.KfsEditorProtocol go to Main_BOS. Everything else
            // goes to Main_KABALA, including the case of no arguments, and that method returns at
            // once when the first argument is missing or empty.
            if (args != null && args.Length > 0 && args[0].StartsWith(Constant.KfsEditorProtocol))
            {
                Main_BOS(args);
            }
            else
            {
                Main_KABALA(args);
            }
        }

        /// <summary>
        /// Handles editor-protocol launches. It points the log, data and per-account store homes at
        /// folders beside the executable through environment variables, then loads parameters and
        /// language. After that it either stays resident as a WebSocket command server or performs
        /// a single editor command. Setup errors are ignored so the launch still goes ahead.
        /// </summary>
        private static void Main_BOS(String[] args)
        {
            try
            {
                Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
                //初始化数据目录
                KUserProfile.SetRunDataHome(KCommonTools.getExeParentPath() + "/datas");
                // These homes are read after SetRunDataHome, so their values depend on that call
                // having already set the data folder beside the executable.
                Environment.SetEnvironmentVariable("leveldb.data.home", KUserProfile.GetAccountLevelDbHome());
                Environment.SetEnvironmentVariable("sqlite.data.home", KUserProfile.GetAccountSQLiteHome());
                Environment.SetEnvironmentVariable("filedb.data.home", KUserProfile.GetAccountFileDbHome());
                KParam.initParam();
                KLanguage.initLanguage(KParam.DefaultLanguage);
            }
            catch (Exception) { }
            // Main only calls this method when args[0] exists and starts with the editor protocol,
            // so the repeated check below always holds on that path.
            KLogs.info("文件助手启动", args[0]);
            if (args != null && args.Length > 0 && args[0].StartsWith(Constant.KfsEditorProtocol))
            {
                // An argument equal to the whole Constant.WebSocketProtocol string selects the
                // resident server mode. Any other editor-protocol argument carries a Base64
                // payload after the prefix.
                if (KStringTools.eq(args[0], Constant.WebSocketProtocol))
                {
                    try
                    {
                        Tray.initTray();
                        //WebSocket服务端接收命令模式
                        WebSocket.Start(new WebSocketCommand());
                        // Application.Run with no form keeps this STA thread in a message loop, so
                        // the tray icon and the server stay alive until something ends the
                        // process.
                        System.Windows.Forms.Application.Run();//防止程序立即退出
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                        // If the tray or the server fails to start, the helper exits instead of
                        // lingering without a message loop.
                        KCommonTools.exit();
                    }
                }
                else
                {
                    try
                    {
                        KLogs.info("KFS编辑参数", args[0].Substring(Constant.KfsEditorProtocol.Length));
                        Tray.initTray();
                        // The text after the protocol prefix is Base64-decoded, and the decoded
                        // text is handed unchanged to WebSocketCommand.doKfsEditor.
                        String p = KCodeTools.DecodeBase64(args[0].Substring(Constant.KfsEditorProtocol.Length));
                        KLogs.info("启动KFS编辑", p);
                        WebSocketCommand.doKfsEditor(p);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                    //WebSocket编辑模式
                    Thread.Sleep(10000);
                    // KCommonTools.exit runs only after a fixed 10-second sleep, whether or not
                    // doKfsEditor threw.
                    KCommonTools.exit();
                }
            }
        }

        /// <summary>
        /// Handles every other launch. It resolves a session from the protocol argument, upgrades
        /// if needed, then fetches a token that describes one operation and dispatches on its op.
        /// Unlike Main_BOS it sets only the log home and no data-home variables. A missing or empty
        /// first argument returns at once, and Main then ends.
        /// </summary>
        private static void Main_KABALA(String[] args)
        {
            try
            {
                Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
                KParam.initParam();
                KLanguage.initLanguage(KParam.DefaultLanguage);
            }
            catch (Exception) { }

            if (args == null || args.Length == 0
                || args[0] == null || args[0].Length == 0)
            {
                return;
            }
            try
            {
                KLogs.info("文件助手启动", args[0]);
                String sessionuri = "";
                Boolean mail = false;
                //邮箱会话
                if (args[0].StartsWith(Constant.MailProtocol))
                {
                    // The mail flag only changes the download op: files go to a temporary folder
                    // and are attached to a new Outlook mail instead of a folder the user picks.
                    sessionuri = KCodeTools.DecodeBase64(args[0].Substring(Constant.MailProtocol.Length));
                    mail = true;
                }
                else
                {
                    // Any non-mail argument is assumed to start with Constant.Protocol; that
                    // prefix's length is stripped and the rest is Base64-decoded into the session
                    // URL fetched next.
                    sessionuri = KCodeTools.DecodeBase64(args[0].Substring(Constant.Protocol.Length));
                }
                KLogs.info("文件助手会话连接", args[0], args[0].Substring(Constant.Protocol.Length), sessionuri);
                kabala.sdk.Session ses = null;
                // The decoded URI is fetched with a GET, and the same response body is
                // deserialized twice: once as the SDK Session and once as the KabalaHelper
                // settings stored in Constant.helper.
                String sessionPack = KHttpSignture.DoGet(sessionuri, null, false, 5);
                if (sessionPack != null && sessionPack.Length > 0)
                {
                    ses = ResponseJSON.toData<kabala.sdk.Session>(sessionPack);
                    Constant.helper = ResponseJSON.toData<KabalaHelper>(sessionPack);
                    //设置正确的回调地址
                    if (Constant.helper.callback != null && Constant.helper.callback.Length > 0)
                    {
                        Constant.callbackuri = Constant.helper.callback;
                    }
                }
                // Without a session nothing further can run, so the process ends with exit code 0.
                if (null == ses)
                {
                    KLogs.info("助手会话获取失败", sessionuri);
                    //端口占用问题
                    Environment.Exit(0);
                    return;
                }
                //设置操作生成者
                KabalaSession.session(Constant.helper.ctrlsrv, ses);
                // The session is registered before the tray, the upgrade check and the token
                // request below, and that request goes to the same control server.
                Tray.initTray();
                KLogs.info("助手初始化完成,升级检查....");
                checkUpgrade();
                KLogs.info("升级检查完毕");

                // The token URL is ctrlsrv followed directly by tokensrv with no separator added,
                // so any slash between them has to come from one of those two values.
                String tokenuri = Constant.helper.ctrlsrv + Constant.helper.tokensrv;
                KLogs.info("助手令牌地址", tokenuri);
                String ret = KHttpSignture.DoGet(tokenuri, null, true);
                KLogs.info("助手令牌反馈", ret);
                // The reply is unwrapped by ResponseJSON.toDataString and parsed into a map. Its
                // "op" selects the branch, and its "data" entry holds a nested JSON string that
                // each branch parses again.
                Dictionary<String, Object> ot = KJsonTools.Json2Map(ResponseJSON.toDataString(ret));
                String op = "";
                // A reply with no map or no op is reported on the tray as error e.400, and the
                // process ends.
                if (ot != null && ot.ContainsKey("op"))
                {
                    op = ot["op"].ToString();
                }
                else
                {
                    KLogs.info("助手参数非法,退出编辑");
                    Tray.ShowErrorInfo("", KLanguage.getValue("e.400"));
                    //端口占用问题
                    Environment.Exit(0);
                    return;
                }
                // Op names are matched case-sensitively with String.Equals, so only the exact
                // lowercase names below are recognised.
                if (op.Equals("webie"))
                {
                    //网页操作
                    try
                    {
                        KLogs.info("助手启动WEBIE开始");
                        Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());
                        String title = KJsonTools.getValue(map, "title");
                        String url = KJsonTools.getValue(map, "url");
                        String copyable = KJsonTools.getValue(map, "copyable");
                        KLogs.info("助手WebSocket执行参数 title:" + title, url, copyable);
                        // paras joins the non-empty key=value pairs with the separator "&_&". For
                        // example, title A and url B with no copyable give "title=A&_&url=B". The
                        // values are written as they are, without escaping.
                        String paras = "";
                        if (title != null && title.Length > 0)
                        {
                            if (paras.Length > 0) paras += "&_&";
                            paras += ("title=" + title);
                        }
                        if (url != null && url.Length > 0)
                        {
                            if (paras.Length > 0) paras += "&_&";
                            paras += ("url=" + url);
                        }
                        if (copyable != null && copyable.Length > 0)
                        {
                            if (paras.Length > 0) paras += "&_&";
                            paras += ("copyable=" + copyable);
                        }
                        String pdir = KCommonTools.getExeParentPath();
                        // The parameters go into a file with a random name in the executable
                        // folder, and only that file's path is passed to webie as its argument.
                        String pf = pdir + "/" + KStringTools.randomId();
                        KFileTools.writeContent(pf, paras, Encoding.UTF8);

                        Process cmd = new Process();
                        cmd.StartInfo.WorkingDirectory = pdir;
                        cmd.StartInfo.FileName = "webie";
                        cmd.StartInfo.Arguments = pf;
                        cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        cmd.Start();
                        KLogs.info("助手启动WEBIE结束");
                    }
                    catch (Exception e)
                    {
                        // Any failure is shown to the user in a dialog rather than only logged,
                        // and the process still waits and exits below.
                        KDialogTools.message("加载失败:" + e.Message);
                    }

                    // After the fixed 10-second wait the helper exits whether or not webie
                    // started.
                    Thread.Sleep(10000);
                    Environment.Exit(0);
                }
                else if (op.Equals("open"))
                {
                    KLogs.info("助手只读打开处理开始");
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());
                    // A read-only open needs datadownload, spacepath, datasize and datahash in
                    // data. A missing key throws, and the outer catch then exits the process.
                    String url = map["datadownload"].ToString();
                    String filename = KFileTools.getName(map["spacepath"].ToString());
                    String size = map["datasize"].ToString();
                    String md5 = map["datahash"].ToString();

                    // doOpen returns only after its download dialog closes or the cached copy is
                    // opened; the 10-second sleep then comes before the exit.
                    doOpen(url, filename, size, md5);
                    KLogs.info("助手只读打开处理结束");
                    Thread.Sleep(10000);
                    Environment.Exit(0);
                }
                else if (op.Equals("modify"))
                {
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());
                    // Editing passes only the space path. Unlike the other ops, this branch does
                    // not exit here: doEditor decides whether to call KCommonTools.exit based on
                    // write access.
                    doEditor(map["spacepath"].ToString());
                }
                else if (!mail && op.Equals("download"))
                {
                    KLogs.info("助手下载处理开始");
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());

                    // paths is a JSON array string of remote paths, converted to a string array
                    // for LanuchDownload.
                    String[] downpaths = KJsonTools.Json2Array(map["paths"].ToString());
                    LocalBrowserDialog ld = new LocalBrowserDialog();
                    ld.ShowDialog();

                    if (ld.IsDialogResultOk())
                    {
                        String ldir = ld.SelectPath();
                        // An empty folder choice or an empty path list disposes the dialog and
                        // ends the process at once.
                        if (ldir == null || ldir.Length == 0
                            || downpaths == null || downpaths.Length == 0)
                        {
                            ld.Dispose();
                            KCommonTools.exit();
                            Environment.Exit(0);
                            return;
                        }
                        KabalaUI.LanuchDownload(ldir, downpaths);
                    }
                    ld.Dispose();

                    KLogs.info("助手下载处理结束");
                    // Cancelling the folder dialog skips the download but still reaches the same
                    // logging, 3-second sleep and exit.
                    Thread.Sleep(3000);
                    KCommonTools.exit();
                    Environment.Exit(0);
                }
                else if (mail && op.Equals("download"))
                {
                    KLogs.info("助手下载发送邮件处理开始");
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());

                    String[] downpaths = KJsonTools.Json2Array(map["paths"].ToString());

                    // Each mail download gets its own randomly named subfolder of the user work
                    // temp directory, so addAttachmentsToMail, which attaches every entry the
                    // listing returns, does not pick up files from earlier runs.
                    String workDir = KUserProfile.GetUserWorkTemp() + "/" + KStringTools.randomId();

                    if (!KFileTools.isDir(workDir))
                    {
                        KFileTools.createDirs(workDir);
                    }

                    if (downpaths == null || downpaths.Length == 0)
                    {
                        KCommonTools.exit();
                        Environment.Exit(0);
                        return;
                    }
                    KabalaUI.LanuchDownload(workDir, downpaths);

                    // Attaching happens after LanuchDownload returns, and the files in workDir at
                    // that moment are the ones attached.
                    addAttachmentsToMail(workDir);

                    KLogs.info("助手下载发送邮件处理结束");
                    Thread.Sleep(3000);
                    KCommonTools.exit();
                    Environment.Exit(0);
                }
                else if (op.Equals("diff"))
                {
                    KLogs.info("助手对比处理开始");
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());
                    // diff reads file1 and file2 as nested JSON strings inside data. The shown
                    // file name comes from file1's spacepath only, while each side contributes its
                    // own download URL and size to Util.diffFile.
                    Dictionary<String, Object> file1 = KJsonTools.Json2Map(map["file1"].ToString());
                    Dictionary<String, Object> file2 = KJsonTools.Json2Map(map["file2"].ToString());
                    String filename = KFileTools.getName(file1["spacepath"].ToString());
                    String url1 = file1["datadownload"].ToString();
                    String size1 = file1["datasize"].ToString();
                    String url2 = file2["datadownload"].ToString();
                    String size2 = file2["datasize"].ToString();
                    Util.diffFile(filename, url1, size1, url2, size2);
                    KLogs.info("助手对比处理结束");
                    Thread.Sleep(3000);
                    KCommonTools.exit();
                    Environment.Exit(0);
                }
                else if (op.Equals("upload"))
                {
                    KLogs.info("助手上传处理开始");
                    Dictionary<String, Object> map = KJsonTools.Json2Map(ot["data"].ToString());
                    //上传目录
                    String updir = map["dirpath"].ToString();
                    //选择文件
                    if ("true".Equals(map["isfile"].ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The file dialog is built with true, and the names it returns are
                        // uploaded to updir as an array of local paths.
                        LocalFileBrowserDialog ld = new LocalFileBrowserDialog(true);
                        ld.ShowDialog();
                        //选择操作
                        if (ld.IsDialogResultOk())
                        {
                            String[] names = ld.SelectFileNames();
                            // Confirming the dialog with no files selected shows a prompt and ends
                            // the process.
                            if (names == null || names.Length == 0)
                            {
                                KDialogTools.message(KLanguage.getValue("k.pleaseselectfile"));
                                ld.Dispose();
                                KCommonTools.exit();
                                Environment.Exit(0);
                                return;
                            }
                            for (Int32 nn = 0; nn < names.Length; nn++)
                            {
                                KLogs.info("local[" + nn + "] " + names[nn]);
                            }
                            KabalaUI.LanuchUpload(updir, names);
                        }
                        ld.Dispose();
                    }
                    else
                    {
                        LocalBrowserDialog ld = new LocalBrowserDialog();
                        ld.ShowDialog();
                        //选择操作
                        if (ld.IsDialogResultOk())
                        {
                            String ldir = ld.SelectPath();
                            if (ldir == null || ldir.Length == 0)
                            {
                                KDialogTools.message(KLanguage.getValue("k.pleaseselectdir"));
                                ld.Dispose();
                                KCommonTools.exit();
                                Environment.Exit(0);
                                return;
                            }
                            // A chosen folder is wrapped in a one-element array, so LanuchUpload
                            // gets the same shape as in the file case.
                            KabalaUI.LanuchUpload(updir, new String[] { ldir });
                        }
                        ld.Dispose();
                    }
                    KLogs.info("助手上传处理结束");
                    Thread.Sleep(3000);
                    KCommonTools.exit();
                    Environment.Exit(0);
                }
                else
                {
                    // An unknown op only shows a message; the method then returns and Main ends.
                    KDialogTools.message("不支持的操作:" + op);
                }
            }
            catch (Exception e)
            {
                // Any exception in the dispatch, such as a missing key in data or a null
                // ot["data"], is logged and the process exits.
                KLogs.error(e);
                KCommonTools.exit();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Registers the listener prefix, allows anonymous access, starts listening and hands the
        /// listener to requestProcess. requestProcess runs on the calling thread until one of its
        /// awaited calls yields, and its GetContext call blocks while it waits for a request.
        /// </summary>
        internal static void startWebserver()
        {
            httpListener.Prefixes.Add("http://localhost:31211/");//卡巴驱动网址
            httpListener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            httpListener.Start();
            KLogs.info("助手WEB服务启动成功");
            requestProcess(httpListener);
        }

        /// <summary>
        /// Extracts the raw value of key from an &amp;-separated string with a regular expression.
        /// Group 2 is the text between key= and the next &amp; or the end of the string; for
        /// example, key api in "op=x&amp;api=abc&amp;paths=y" returns "abc". Returns "" when the
        /// key is absent, and does not URL-decode the value, unlike the HttpUtility path below.
        /// </summary>
        private static String getParam(String key, String body)
        {

            Regex reg = new Regex("(^|&)" + key + "=([^&]*)(&|$)");
            Match m = reg.Match(body);
            if (m.Success)
            {
                return m.Groups[2].Value;
            }
            return "";
        }

        /// <summary>
        /// Serves one request per loop pass, forever. A WebSocket request is read as a single
        /// message of up to 40960 bytes, parsed as JSON, dispatched by op to a background STA
        /// thread, answered with "ok" and disposed. A plain HTTP request has its body and query
        /// string merged into one &amp;-joined string, may start an anonymous download, and gets a
        /// reply of jsonpcb applied to true. Each reply is sent without waiting for the background
        /// work to finish.
        /// </summary>
        private static async void requestProcess(HttpListener httpListenner)
        {
            while (true)
            {
                //异步接收客户端请求信息
                HttpListenerContext context = httpListenner.GetContext();
                if (context.Request.IsWebSocketRequest)
                {
                    KLogs.info("IsWebSocketRequest...");
                    //响应websocket请求
                    HttpListenerWebSocketContext webSocketContext;
                    try
                    {
                        // A failed WebSocket handshake is answered with status 500, and the loop
                        // moves on to the next request.
                        webSocketContext = await context.AcceptWebSocketAsync(null);
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                        continue;
                    }

                    System.Net.WebSockets.WebSocket webSocket = webSocketContext.WebSocket;
                    byte[] buffer = new byte[40960];

                    // Only the first ReceiveAsync is read, so a message longer than the buffer or
                    // split over several frames is cut at result.Count bytes.
                    WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    String request = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    KLogs.info("助手WebSocket请求 ", request);
                    //系统操作
                    Dictionary<String, Object> datas = KJsonTools.Json2Map(request);
                    String op = KJsonTools.getValue(datas, "op");
                    KLogs.info("助手WebSocket请求操作:" + op);
                    // Each recognised op runs on its own background STA thread: dialogs get an STA
                    // apartment, and the thread never keeps the process alive on its own.
                    // Unrecognised ops start nothing but are still answered with "ok".
                    if (KStringTools.eq("anonymousdownload", op))
                    {
                        KLogs.info("助手WebSocket执行:" + op);
                        Thread thr = new Thread((ThreadStart)delegate ()
                        {
                            try
                            {
                                String api = KJsonTools.getValue(datas, "api");
                                KLogs.info("助手WebSocket执行参数 API=" + api);
                                // paths arrives as a JSON string inside the message and is
                                // deserialized into a list, which is passed on as an array.
                                List<String> paths = KJsonTools.JsonToObject<List<String>>(KJsonTools.getValue(datas, "paths"));
                                KLogs.info("助手WebSocket执行参数 PATHS= " + KStringTools.strings2string(paths.ToArray(), ","));
                                doAnonymousdownload(api, paths.ToArray());
                            }
                            catch (Exception e)
                            {
                                KLogs.error(e);
                            }
                        });
                        thr.SetApartmentState(ApartmentState.STA);
                        thr.IsBackground = true;
                        thr.Start();
                    }
                    else if (KStringTools.eq("startclient", op))
                    {
                        KLogs.info("助手WebSocket执行:" + op);
                        Thread thr = new Thread((ThreadStart)delegate ()
                        {
                            try
                            {
                                String param = KJsonTools.getValue(datas, "param");
                                KLogs.info("助手WebSocket执行参数 param:" + param);
                                // startclient starts this same executable again, hidden, with
                                // param as its command line, so the request re-enters Main in a
                                // new process.
                                String pdir = KCommonTools.getExeParentPath();
                                String pexe = KFileTools.getName(KCommonTools.getExePath());
                                Process cmd = new Process();
                                cmd.StartInfo.WorkingDirectory = pdir;
                                cmd.StartInfo.FileName = pexe;
                                cmd.StartInfo.Arguments = param;
                                cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                cmd.Start();

                            }
                            catch (Exception e)
                            {
                                KLogs.error(e);
                            }
                        });
                        thr.SetApartmentState(ApartmentState.STA);
                        thr.IsBackground = true;
                        thr.Start();
                    }
                    else if (KStringTools.eq("webie", op))
                    {
                        KLogs.info("助手WebSocket执行:" + op);
                        Thread thr = new Thread((ThreadStart)delegate ()
                        {
                            try
                            {
                                String title = KJsonTools.getValue(datas, "title");
                                String url = KJsonTools.getValue(datas, "url");
                                String copyable = KJsonTools.getValue(datas, "copyable");
                                KLogs.info("助手WebSocket执行参数 title:" + title, url, copyable);
                                // Uses the same parameter-file format and webie launch as the
                                // webie branch in Main_KABALA, but without the wait and exit,
                                // because this process keeps serving.
                                String paras = "";
                                if (title != null && title.Length > 0)
                                {
                                    if (paras.Length > 0) paras += "&_&";
                                    paras += ("title=" + title);
                                }
                                if (url != null && url.Length > 0)
                                {
                                    if (paras.Length > 0) paras += "&_&";
                                    paras += ("url=" + url);
                                }
                                if (copyable != null && copyable.Length > 0)
                                {
                                    if (paras.Length > 0) paras += "&_&";
                                    paras += ("copyable=" + copyable);
                                }
                                String pdir = KCommonTools.getExeParentPath();
                                String pf = pdir + "/" + KStringTools.randomId();
                                KFileTools.writeContent(pf, paras, Encoding.UTF8);

                                Process cmd = new Process();
                                cmd.StartInfo.WorkingDirectory = pdir;
                                cmd.StartInfo.FileName = "webie";
                                cmd.StartInfo.Arguments = pf;
                                cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                cmd.Start();
                            }
                            catch (Exception e)
                            {
                                KLogs.error(e);
                            }
                        });
                        thr.SetApartmentState(ApartmentState.STA);
                        thr.IsBackground = true;
                        thr.Start();
                    }
                    // "ok" is sent as soon as the thread is started, not when the operation
                    // completes, and the socket is then disposed.
                    byte[] reBuffer = Encoding.UTF8.GetBytes("ok");
                    ArraySegment<byte> segment = new ArraySegment<byte>(reBuffer);
                    //发送消息  
                    await webSocket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
                    webSocket.Dispose();
                }
                else
                {
                    KLogs.info("IsWebHttpRequest...");
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;
                    // Preflight OPTIONS requests only get an Allow header and are closed before
                    // any op handling.
                    if (request.HttpMethod.Equals("OPTIONS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        response.AddHeader("Allow", "OPTIONS,POST");
                        response.Close();
                        continue;
                    }
                    StringBuilder sb = new StringBuilder();
                    if (request.HasEntityBody)
                    {
                        StreamReader bodyReader = new StreamReader(request.InputStream);
                        sb.Append(bodyReader.ReadToEnd());
                    }
                    // Query pairs are appended after the body with "&" so that both can be parsed
                    // together; a body "op=a" and a query api=b give "op=a&api=b". Query values
                    // are appended as HttpListener has already decoded them.
                    if (request.QueryString != null && request.QueryString.Count > 0)
                    {
                        foreach (var tmp in request.QueryString)
                        {
                            if (sb != null && sb.Length > 0)
                            {
                                sb.Append("&");
                            }
                            sb.Append(tmp + "=" + request.QueryString[tmp.ToString()]);
                        }
                    }
                    KLogs.info("WebHttpRequest Query " + sb);

                    NameValueCollection datas = HttpUtility.ParseQueryString(sb.ToString());

                    KLogs.info("助手Web请求 " + sb);
                    // ParseQueryString already decodes values, and each value read here is decoded
                    // once more by UrlDecode.
                    String op = HttpUtility.UrlDecode(datas["op"]);
                    String jsonpcb = HttpUtility.UrlDecode(datas["jsonpcb"]);
                    String api = HttpUtility.UrlDecode(datas["api"]);
                    String paths = HttpUtility.UrlDecode(datas["paths"]);

                    KLogs.info("助手Web请求 op " + op, jsonpcb);
                    KLogs.info("助手Web请求 api " + api, paths);

                    // The download thread re-reads api and paths with getParam from the raw merged
                    // text rather than using the decoded values logged above.
                    if (KStringTools.eq("anonymousdownload", op))
                    {
                        Thread thr = new Thread((ThreadStart)delegate ()
                        {
                            doAnonymousdownload(getParam("api", sb.ToString()), KJsonTools.Json2Array(getParam("paths", sb.ToString())));
                        });
                        thr.SetApartmentState(ApartmentState.STA);
                        thr.IsBackground = true;
                        thr.Start();
                    }
                    // These headers let a page from any origin read the reply with the listed
                    // methods and a Content-Type header.
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    // The body is jsonpcb followed by "(true)". For example, jsonpcb cb gives
                    // "cb(true)"; without jsonpcb it is just "(true)", because concatenating a
                    // null string adds nothing. Every op, known or not, gets this same reply.
                    byte[] retbytes = Encoding.UTF8.GetBytes(jsonpcb + "(true)");
                    //写数据
                    response.OutputStream.Write(retbytes, 0, retbytes.Length);
                    response.OutputStream.Flush();
                    try { response.StatusCode = 200; } catch (Exception e) { KLogs.error(e); } // Mono refuses a status after the body is sent (200 is already sent)
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Asks the user for a local folder and, when a folder is chosen and there is at least one
        /// path, shows the download UI with an AnonymousDownloadJobImpl built from api, that folder
        /// and the paths. Cancelling or an empty choice disposes the dialog and returns. This
        /// method runs on threads started by requestProcess and, unlike the protocol branches,
        /// never exits the process.
        /// </summary>
        private static void doAnonymousdownload(String api, String[] downpaths)
        {
            KLogs.info("助手匿名下载处理开始");
            LocalBrowserDialog ld = new LocalBrowserDialog();
            ld.ShowDialog();

            if (ld.IsDialogResultOk())
            {
                String ldir = ld.SelectPath();
                if (ldir == null || ldir.Length == 0
                    || downpaths == null || downpaths.Length == 0)
                {
                    ld.Dispose();
                    return;
                }
                KabalaUI.ShowUI(new AnonymousDownloadJobImpl(api, ldir, downpaths));
            }
            ld.Dispose();

            KLogs.info("助手匿名下载处理结束");
        }

        /// <summary>
        /// Downloads a file into a cache folder keyed by its hash and opens it read-only. The path
        /// is the weekly account temp folder, then kabalahelper, then md5, then filename. An
        /// existing file there is reused when its length equals size; otherwise it is deleted and
        /// fetched again through ProcessWindow, and the reuse test compares length only.
        /// </summary>
        private static void doOpen(String downloadurl, String filename, String size, String md5)
        {
            // An empty size string is rejected with message e.1030 before any folder is created.
            if (size.Length == 0)
            {
                KDialogTools.message(KLanguage.getValue("e.1030"));
                return;
            }
            String folder = KUserProfile.GetAccountTempWeek() + "/kabalahelper/" + md5;
            if (!KFileTools.isDir(folder))
            {
                KFileTools.createDirs(folder);
            }
            String writepath = folder + "/" + filename;
            KLogs.info("Open File " + writepath + " / " + size);
            if (KFileTools.isFile(writepath))
            {
                Int64 fsize = KFileTools.getFileSize(writepath);
                KLogs.info("local File " + writepath + " / " + fsize);
                // With size "1024", a 1024-byte local file is opened directly, while a 1000-byte
                // file is deleted and downloaded again. A failed delete is only logged, and the
                // download still proceeds.
                if (fsize == KStringTools.toLong(size))
                {
                    //本地文件一致，则直接打开拉
                    KLogs.info("相同文件已存在,直接打开");
                    KCommonTools.openfile(writepath);
                    return;
                }
                else
                {
                    try
                    {
                        KFileTools.deleteFile(writepath);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }
            }
            //ProcessBar驱动器文件下载进度提示
            ProcessWindow window = new ProcessWindow(writepath, downloadurl, KStringTools.toLong(size), false);
            // ProcessWindow gets the target path, the URL and the expected length as a number, and
            // its dialog result decides the outcome below.
            var result = window.ShowDialog();

            // Cancel and Abort are only logged. OK marks the file read-only, shows a tray notice
            // and opens it. Any other result is reported to the user as a download error along
            // with the URL.
            if (result == System.Windows.Forms.DialogResult.Cancel)
            {
                KLogs.info("用户取消本次打开行为");
            }
            else if (result == System.Windows.Forms.DialogResult.Abort)
            {
                KLogs.info("文件下载被终止");
            }
            else if (result == System.Windows.Forms.DialogResult.OK)
            {
                Util.setFileOnlyRead(writepath);
                Tray.ShowSuccessInfo(KLanguage.getValue("k.drivername") + KLanguage.getValue("k.onlinepreview"),
                    KLanguage.getValue("k.1023", filename));
                //启动阅读
                Util.openFile(writepath);
            }
            else
            {
                KDialogTools.message(KLanguage.getValue("e.downloaderr") + ": " + downloadurl);
                KLogs.info("文件传输不完整", writepath, downloadurl);
            }
        }

        /// <summary>
        /// Loads the space node for spacepath and asks Editor whether it can be opened, receiving
        /// the write and lock permissions through out parameters. Only when the file is writable is
        /// the process id from Open passed to editor.Watch. Read-only opens, a refused Ready and
        /// any exception all call KCommonTools.exit instead.
        /// </summary>
        private static void doEditor(String spacepath)
        {
            try
            {
                kabala.sdk.bean.Spacenode node = KabalaSpace.getnode(spacepath, true);

                Editor editor = new Editor(node);
                Boolean lockable = false;
                Boolean writeable = false;
                if (editor.Ready(out writeable, out lockable))
                {
                    KLogs.info("writeable=" + writeable, spacepath);
                    KLogs.info("lockable=" + lockable, spacepath);
                    // Open takes lockable before writeable, the reverse of the order in which
                    // Ready reports them.
                    Int32 pid = editor.Open(lockable, writeable);
                    //在写权限时才需要跟踪进程
                    if (writeable)
                    {
                        editor.Watch(pid);
                    }
                    else
                    {
                        KCommonTools.exit();
                    }
                }
                else
                {
                    KCommonTools.exit();
                }
            }
            catch (Exception e)
            {
                KCommonTools.exit();
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Reports whether md5 matches, ignoring case, the datahash of any version after the first
        /// in node.versions. The first entry is never checked, and a node with one version or none
        /// returns false. For example, hashes [a, b, c] with md5 "B" return true, and md5 "a"
        /// returns false.
        /// </summary>
        internal static Boolean isHistoryDatahash(String md5, Spacenode node)
        {
            if (node.versions.Count <= 1)
            {
                return false;
            }
            for (Int32 tn = 1; tn < node.versions.Count; tn++)
            {
                if (node.versions[tn].datahash.Equals(md5, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists dir and, if it has entries, creates a new Outlook mail through COM interop,
        /// attaches each listed entry, and shows the mail. Errors, including a failure to create
        /// the Outlook Application, are logged and ignored, so the caller still goes on to its
        /// sleep and exit.
        /// </summary>
        private static void addAttachmentsToMail(String dir)
        {
            try
            {
                String[][] flist = KFileTools.getDirList(dir, false, true);
                if (flist == null || flist.Length == 0)
                {
                    return;
                }
                Application objApp = new Application();
                MailItem mailBody = (MailItem)objApp.CreateItem(OlItemType.olMailItem);
                foreach (String[] ff in flist)
                {
                    // ff[0] is taken as the entry name relative to dir, and the three Type.Missing
                    // arguments leave the attachment type, position and display name at Outlook's
                    // defaults.
                    mailBody.Attachments.Add(KFileTools.parsePath(dir + "/" + ff[0]), Type.Missing, Type.Missing, Type.Missing);
                }
                // Display(true) shows the mail modally, so this call waits until the user closes
                // the mail window before the caller moves on to its sleep and exit.
                mailBody.Display(true);
                mailBody = null;
                objApp = null;
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
    }
}
