/*
 * Starts the bratevio client process. Main sets up logging, parameters and language, and records
 * the process owner. It then lets CheckStartupCommand handle a one-shot first argument, which
 * either exits or sets a startup flag on KGlobal. If startup continues, Main tries to reach a
 * running instance over the session IPC URL; when that call throws, this process becomes the
 * instance by registering the IPC channel and its remoting services, taking a named mutex,
 * initialising CefSharp and showing the tray and login. Unhandled UI and domain exceptions are
 * logged, and restart relaunches the executable with the restart argument after releasing the IPC
 * channel.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Management;

using System.Threading;
using System.Windows.Forms;
using commons;
using com.zalsalio.kabala.commons;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;

namespace bratevio
{
    static class Program
    {
        /// <summary>
        /// Assigned only in Main, when this process registers as the listening instance;
        /// shutdownIPC and restart unregister it before a relaunched process tries to register the
        /// same port name.
        /// </summary>
        private static IpcChannel serverchannel = null;
        public static void shutdownIPC()
        {
            // Null while Main has not created a channel, in which case nothing is unregistered.
            if (serverchannel != null)
            {
                ChannelServices.UnregisterChannel(serverchannel);
            }
        }
        /// <summary>
        /// 启动
        /// </summary>
        private static bool CheckStartupCommand(string[] args)
        {
            // Only the first argument is examined, and no arguments give an empty command that
            // matches no branch. Returning true means the command was handled and Main must
            // return; false means Main continues startup, possibly with a KGlobal flag set.
            string pcmd = (args!=null&&args.Length>0? args[0] : "");
            // Activator.GetObject only builds a remoting proxy without connecting, so a missing
            // instance surfaces as an exception from activeWindow, not from GetObject.
            if(pcmd.Equals("openWindow", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    String ipcService = KWinSession.ParseSessionIpcUrl("ipc://bratevio/defaultService");
                    IPCDefaultService ipc = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), ipcService);
                    ipc.activeWindow();
                    KLogs.info("激活主界面");
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                    KDialogTools.message("云盘程序未启动, 请启动云盘.");
                    // Exit code 1 marks that no running instance answered the call.
                    Environment.Exit(1);
                }
                return true;
            }
            else if (pcmd.Equals("doExit", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    String ipcService = KWinSession.ParseSessionIpcUrl("ipc://bratevio/defaultService");
                    IPCDefaultService ipc = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), ipcService);
                    ipc.doExit();
                    KLogs.info("退出主程序");
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                    Environment.Exit(1);
                }
                return true;
            }
            else if (pcmd.Equals("bootstart", StringComparison.CurrentCultureIgnoreCase))
            {
                // At a boot launch with boot start switched off in the config, returning true
                // makes Main stop silently; otherwise the boot flag is set and startup goes on.
                ConfigManager config = new ConfigManager();
                if (!config.isBootstart())
                {
                    return true;
                }
                KGlobal.startupOnBoot = true;
                return false;
            }
            else if (pcmd.Equals("installcheck", StringComparison.CurrentCultureIgnoreCase))
            {
                // Reports the state of the service named dokan2 only through the exit code: 100
                // when not installed, 200 when installed but not running, 0 when running. The
                // returns after Environment.Exit are never reached.
                if (!Win32Service.IsInstalled("dokan2"))
                {
                    KLogs.info("CoreService Install Faild");
                    Environment.Exit(100);
                    return true;
                }
                else if (!Win32Service.IsRuning("dokan2"))
                {
                    KLogs.info("CoreService Is Stoped!");
                    Environment.Exit(200);
                    return true;
                }
                {
                    KLogs.info("CoreService Is Running!");
                    Environment.Exit(0);
                }
                return true;
            }
            else if (KStringTools.eq(pcmd, "restart"))
            {
                // This is the argument restart() passes to the relaunched process; with the flag
                // set, Main tries LoginControl.renewLogin before falling back to the login window.
                KGlobal.startupOnRestart = true;
                return false;
            }
            else if (KStringTools.eq(pcmd, "relogin"))
            {
                // The flag is only set here; Main then continues exactly like a normal launch.
                KGlobal.startupOnRelogin = true;
                return false;
            }
            else if (KStringTools.eq(pcmd, "regboot"))
            {
                // Registers start with the PC, stores true under /kabala/driver/bootstart in the
                // user config file, and exits without starting the client.
                Util.registerStartWithPC();
                KXmlTools.setElement(ConfigManager.getKUserPath(), "/kabala/driver/bootstart", "true");
                Environment.Exit(0);
                return true;
            }
            else if (KStringTools.eq(pcmd, "reghelper"))
            {
                try
                {
                    KLogs.info("注册注册开始");
                    RegistryAccessRule registryRule = new RegistryAccessRule(Environment.UserDomainName + "\\" + Environment.UserName, RegistryRights.FullControl, AccessControlType.Allow);
                    RegistrySecurity registrySecurity = new RegistrySecurity();
                    try {
                    registrySecurity.AddAccessRule(registryRule);
                    } catch (Exception ex) { KLogs.error(ex); } // Windows accounts only: outside Windows the name maps to no account

                    // The khelper protocol keys are written only when the default value of
                    // HKEY_CLASSES_ROOT\khelper is missing or empty, so repeated runs leave an
                    // existing registration unchanged.
                    var cobj = KRegistryTools.GetRegistryValue(Microsoft.Win32.RegistryHive.ClassesRoot, "khelper", "");
                    if (cobj == null || cobj.Length == 0)
                    {
                        // Builds an absolute helper path beside the executable and turns forward
                        // slashes into backslashes before it is quoted into the registry command
                        // strings.
                        String HelperPath = KFileTools.parsePath(KCommonTools.getExeParentPath() + "/kwinhelper/bin/kwinhelper.exe").Replace("/", "\\");
                        KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.ClassesRoot, "khelper", "", "URL:khelper Protocol");
                        KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.ClassesRoot, "khelper", "URL Protocol", "\"" + HelperPath + "\"");
                        // When the shell runs this command, %1 is replaced by the invoked khelper:
                        // link, so the helper receives the whole link as its argument.
                        KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.ClassesRoot, "khelper\\Shell\\Open\\Command", "", "\"" + HelperPath + "\" \"%1\"");
                    }
                    KLogs.info("注册助手成功");
                }
                catch (Exception e)
                {
                    KLogs.error(e, "注册助手失败");
                }
                // Exits whether registration succeeded or failed; a failure is only logged.
                Environment.Exit(0);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>

        [STAThread]
        static void Main(string[] args)
        {
            // Used only for the startup log line; CheckStartupCommand reads args again itself.
            string service = (args != null && args.Length > 0 ? args[0] : "");
            // Set before the first KLogs call below, so a logging setup that reads this variable
            // finds the logs folder beside the executable.
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");

            //设置版本信息
            string version = KFileTools.readContentUTF8(KCommonTools.getExeParentPath() + "/version.txt");
            KLogs.info("程序启动", service, KStringTools.strings2string(args, ","), version);
            //捕获线程UI异常
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            //捕获非UI异常
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // A failure in parameter, config or language setup aborts startup with a dialog before
            // any startup command is checked.
            try
            {
                KParam.initParam();
                ConfigManager.initParam();
                KLanguage.initLanguage(KParam.DefaultLanguage);

                //记录本次的启动账号和用户的SessionID;  
                Process appProcess = Process.GetCurrentProcess();
                string currentname = "";
                // Queries WMI for this process's Win32_Process entry and takes User from its
                // GetOwner result, stopping after the first match; any WMI failure records the
                // name as SYSTEM instead.
                try
                {
                    string query = "select * from Win32_Process where processID=" + appProcess.Id;
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery(query));
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        ManagementBaseObject inPar = obj.GetMethodParameters("GetOwner");

                        ManagementBaseObject mboGetOwner = obj.InvokeMethod("GetOwner", inPar, null);
                        currentname = mboGetOwner["User"].ToString();
                        break;
                    }
                }
                catch
                {
                    currentname = "SYSTEM";
                }
                KLogs.info("本次启动用户账号:" + currentname + ";桌面会话ID:" + appProcess.SessionId + ";进程ID:" + appProcess.Id);
            }
            catch (Exception e)
            {
                KLogs.error(e, "程序初始化失败");
                KDialogTools.message("程序启动失败:" + e.Message);
                return;
            }
            /*******************检查命令    *************************/
            if (CheckStartupCommand(args))
            {
                return;
            }
            /*******************启动程序或者唤醒主界面    *************************/
            try
            {
                //判断守护是否在运行,如果在运行,想云盘客户端发送消息;
                String ipcService = KWinSession.ParseSessionIpcUrl("ipc://bratevio/defaultService");
                // A running instance is detected by calling it. If doOpenYunpan succeeds, that
                // instance handles the request and this process ends. Any exception, including no
                // server listening, means this process must become the server.
                KLogs.info("云盘管道检测开始", ipcService);
                IPCDefaultService ipc = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), ipcService);
                ipc.doOpenYunpan();
                KLogs.info("云盘管道已打开激活云盘窗口, 本次启动结束");
            }
            catch (Exception e)
            {
                //正在运行的云盘程序. 进行上锁
                int maxRetry = 3;
                int retry = 0;
                bool listenflag = false;
                // Makes up to three attempts, 500 ms apart. After a failed attempt the channel is
                // unregistered before the next try, and the first success breaks out with
                // listenflag set.
                for (retry = 0; retry < maxRetry; retry++)
                {
                    try
                    {
                        string ipcName = KWinSession.ParseSessionIpcPort("bratevio");
                        KLogs.info("尝试注册云盘管道服务(" + retry + ")", ipcName);
                        serverchannel = new IpcChannel(ipcName);
                        ChannelServices.RegisterChannel(serverchannel, false);
                        // SingleCall creates a new service object for every remote call, so these
                        // services cannot keep instance state between calls.
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCDefaultService), "defaultService", WellKnownObjectMode.SingleCall);
                        // The Explorer hook's service (copy, move, delete on the drive) on the same channel.
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(winhook.HookService), "hookService", WellKnownObjectMode.SingleCall);
                        // The Explorer overlay handlers' service (002, 003, 005, 008), one name each.
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(IconService), "iconServiceUploaded", WellKnownObjectMode.SingleCall);
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(IconService), "iconServiceConflict", WellKnownObjectMode.SingleCall);
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(IconService), "iconServiceLock", WellKnownObjectMode.SingleCall);
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(IconService), "iconServiceWaiting", WellKnownObjectMode.SingleCall);
                        listenflag = true;
                        KLogs.info("云盘管道服务注册成功(" + retry + ")");
                    }
                    catch (Exception e1)
                    {
                        KLogs.error(e1, retry, "云盘管道服务注册失败(" + retry + ")");
                        Thread.Sleep(500);
                        try
                        {
                            ChannelServices.UnregisterChannel(serverchannel);
                        }
                        catch(Exception e2)
                        {
                            KLogs.error(e2);
                            continue;
                        }
                        continue;
                    }
                    break;
                }
                // Without a registered channel no other launch could reach this process, so
                // startup is abandoned.
                if (!listenflag)
                {
                    KLogs.info("云盘管道注册失败,程序无法被启动");
                    KDialogTools.message("程序启动失败");
                    KCommonTools.exit();
                    Environment.Exit(0);
                    return;
                }

                //进程间等待
                bool createdNew = false;
                // The named mutex on the assembly's full name is requested only after the channel
                // is up. A process that does not create it releases its channel and exits, so a
                // second launch that got this far still stops here.
                Mutex mutex = new Mutex(true, System.Reflection.Assembly.GetExecutingAssembly().FullName, out createdNew);
                if (!createdNew)
                {
                    KLogs.info("检查到其他进程已启动,退出程序");
                    ChannelServices.UnregisterChannel(serverchannel);
                    KCommonTools.exit();
                    Environment.Exit(0);
                    return;
                }
                
                //初始化内核
                KLogs.info("浏览器内核初始化设置");
                String userconfig_path = KCommonTools.getExeParentPath() + "/webstor/windriver";
                try
                {
                    // The web cache is cleared on every start; a failed delete is logged and
                    // startup continues.
                    KFileTools.deleteDirs(userconfig_path + "/WebCache");
                }
                catch (Exception e2)
                {
                    KLogs.error(e2);
                }

                CefSettings settings = new CefSettings();
                //禁用代理必须加, 不然会连不到服务;
                settings.CefCommandLineArgs.Add("enable-media-stream", "1");
                settings.CefCommandLineArgs.Add("no-proxy-server", "1");
                settings.Locale = "zh-CN";
                settings.UserAgent = KParam.USERAGENT_CLIENT;
                settings.UserDataPath = userconfig_path + "/UserData";
                settings.CachePath = userconfig_path + "/WebCache";
                settings.AcceptLanguageList = "zh-CN,zh;q=0.9,en;q=0.8";
                settings.PersistSessionCookies = true;
                // The subprocess executable is looked up under libraries\Cef in the application
                // base directory.
                settings.BrowserSubprocessPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "libraries\\Cef\\CefSharp.BrowserSubprocess.exe");
                settings.LogSeverity = LogSeverity.Error;
                settings.LogFile = KCommonTools.getExeParentPath() + "/webstor/windriver/web.log";
                // Cef.Initialize runs once here, before the tray and the login window are shown
                // below.
                Cef.Initialize(settings);
                Cef.EnableHighDPISupport();
                // 启用遗留的JavaScript绑定方法
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                // 设置CEF退出时是否自动卸载
                if (CefSharpSettings.ShutdownOnExit)
                {
                    // The handler is attached only when ShutdownOnExit is true, so Cef.Shutdown in
                    // Application_ApplicationExit runs only in that case.
                    Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
                }

                //初始化系统日志;
                KGlobal.InitSyslogs();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);
                Tray.initTray();
                KLogs.info("程序启动成功");
                // ShowDialog is modal, so Main blocks here until the login window closes. On a
                // restart launch, a renewed login opens the main window directly, and a failed
                // renewal falls back to the login window.
                if (!KGlobal.startupOnRestart)
                {
                    new LoginWindow().ShowDialog();
                }
                else
                {
                    //重启时,直接自动登录;
                    if (LoginControl.renewLogin())
                    {
                        LoginControl.threadOpenWindow(null);
                    }
                    else
                    {
                        new LoginWindow().ShowDialog();
                    }
                }
                KLogs.info("程序退出了...");
            }
        }
        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            KLogs.info("Application_ApplicationExit........");
            Cef.Shutdown();
        }
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Any exception escaping a UI event handler is logged, and the process is then
            // relaunched through restart.
            string str = GetExceptionMsg(e.Exception, e.ToString());
            KLogs.error(e.Exception, "系统错误-ThreadException", str);
            restart();
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            KLogs.printCallStack();
            KLogs.info("重启状态 " + e.IsTerminating);
            Exception ex = e.ExceptionObject as Exception;
            string str = GetExceptionMsg(ex, e.ToString());
            KLogs.error(e.ExceptionObject as Exception, "系统错误-UnhandledException", str, e.IsTerminating);
            // The dump is named after the exception type, so repeated crashes of one type reuse
            // one file, e.g. NullReferenceException.dmp in the executable's folder.
            string dumpFileName = String.Format("{0}.dmp", ex.GetType().Name);
            MiniDump.Write(Path.Combine(KCommonTools.getExeParentPath(), dumpFileName));
            // Relaunches only when the runtime reports it is terminating; otherwise the error is
            // only logged and dumped.
            if (e.IsTerminating)
            {
                restart();
            }
        }
        private static void restart()
        {
            KLogs.info("系统错误 重新启动程序");
            try
            {
                // Ends the kwinexplorer user process and frees the IPC port before launching
                // bratevio.exe with restart from the executable's folder; KCommonTools.exit then
                // ends this process. Any failure here is only logged.
                KCommonTools.killUserProcess("kwinexplorer");
                shutdownIPC();
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                process.StartInfo.FileName = "bratevio.exe";
                process.StartInfo.Arguments = " restart ";
                process.Start();
                KCommonTools.exit();
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// 生成自定义异常消息
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <param name="backStr">备用异常消息：当ex为null时有效</param>
        /// <returns>异常字符串文本</returns>
        private static string GetExceptionMsg(Exception ex, string backStr)
        {
            // Frames the text between two asterisk lines with the current time, then type,
            // message, stack, target method, full text and the backup string. When ex is null,
            // which happens when ExceptionObject is not an Exception, only the backup string is
            // written.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("****************************异常文本****************************");
            sb.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                sb.AppendLine("【异常类型】：" + ex.GetType().Name);
                sb.AppendLine("【异常信息】：" + ex.Message);
                sb.AppendLine("【堆栈调用】：" + ex.StackTrace);
                sb.AppendLine("【异常方法】：" + ex.TargetSite);
                sb.AppendLine("【异常错误】：" + ex.ToString());
                sb.AppendLine("【异常标记】：" + backStr);
            }
            else
            {
                sb.AppendLine("【未处理异常】：" + backStr);
            }
            sb.AppendLine("***************************************************************");
            return sb.ToString();
        }
    }
}
