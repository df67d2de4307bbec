/*
 * Starts the daemon process. With admininstalldrv as the first argument, it only shows the driver
 * repair window and then exits with code 200. Otherwise it quits when another daemon already
 * answers; if none does, it registers the IPC channel, starts watching bratevio.exe and runs a
 * message loop with no form to keep the process alive. Unhandled exceptions on the UI thread, and
 * terminating ones on other threads, lead to restart, which starts a fresh kwindeamon.exe and
 * exits.
 */
using com.zalsalio.kabala.commons;

using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace kwindeamon
{
    internal class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Must be set before any window is created, which is why it runs first in Main.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            //记录日志的路径
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs/daemonlogs");
            if (args != null && args.Length != 0 && args[0].Equals("admininstalldrv"))
            {

                new WindowInstall
                {
                    TopMost = true,
                    TopLevel=true,
                }.ShowDialog();
                // Exits with code 200 once the dialog closes, whatever DialogResult it returned.
                Environment.Exit(200);
                return;
            }

            if (ObserverApis.ObserverIsRuning())
            {
                KLogs.info("守护进程启动存活本次退出");
                return;
            }
            ObserverApis.ObserverRegister();
            //监控客户端进程
            ObserverApis.KeepliveMainProcessOnObserver("bratevio", "bratevio.exe", " restart");

            // Application.Run with no form keeps the main thread pumping messages. The watcher
            // thread is a background thread and would not keep the process alive on its own.
            Application.Run();
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            String emsg = GetExceptionMsg(e.Exception, e.ToString());
            KLogs.error(e.Exception, "系统错误-ThreadException", emsg);
            restart();
        }

        /// <summary>
        /// Exceptions from any thread arrive here. The process is restarted only when the runtime
        /// is terminating it; other reports are only logged.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

            KLogs.printCallStack();
            KLogs.info("重启状态 " + e.IsTerminating);
            // ExceptionObject need not be an Exception. In that case the cast yields null, and
            // GetExceptionMsg falls back to the event args text.
            String emsg = GetExceptionMsg(e.ExceptionObject as Exception, e.ToString());
            KLogs.error(e.ExceptionObject as Exception, "系统错误-UnhandledException", emsg, e.IsTerminating);
            if (e.IsTerminating)
            {
                restart();
            }
        }

        /// <summary>
        /// Kills any other kwindeamon.exe, starts a new one from the program folder, then exits this
        /// process. A failure is only logged, and the method returns without exiting.
        /// </summary>
        private static void restart()
        {
            KLogs.info("系统错误 重新启动程序");
            try
            {
                // Not this process: it starts the new one, then exits by itself.
                foreach (int pid in KCommonTools.getPidByName("kwindeamon.exe"))
                {
                    if (pid != Process.GetCurrentProcess().Id) KCommonTools.killProcessById(pid);
                }

                Process p = new Process
                {
                    StartInfo =
                    {
                        CreateNoWindow=true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = KCommonTools.getExeParentPath(),
                        FileName=System.IO.Path.Combine(KCommonTools.getExeParentPath(), "kwindeamon.exe")
                    }
                };
                p.Start();
                KCommonTools.exit();
            }
            catch (Exception e1)
            {
                KLogs.error(e1);
            }
        }

        /// <summary>
        /// 格式化异常信息
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="backStr"></param>
        /// <returns></returns>
        private static String GetExceptionMsg(Exception ex, String backStr)
        {

            System.Text.StringBuilder sb = new System.Text.StringBuilder().AppendLine("****************************异常文本****************************")
                .AppendLine("【出现时间】：" + DateTime.Now.ToString());
            // When ex is null, as with a non-Exception object from
            // CurrentDomain_UnhandledException, the fallback text replaces the type, message,
            // stack and method lines.
            if (ex != null)
            {
                sb.AppendLine("【异常类型】：" + ex.GetType().Name)
                    .AppendLine("【异常信息】：" + ex.Message)
                    .AppendLine("【堆栈调用】：" + ex.StackTrace)
                    .AppendLine("【异常方法】：" + ex.TargetSite);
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
