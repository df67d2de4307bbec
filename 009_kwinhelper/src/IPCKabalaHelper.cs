/*
 * Derives from MarshalByRefObject so that callers in another application domain reach it by
 * reference to request exit, read the watch flag or report a daemon exit.
 */
using com.zalsalio.kabala.commons;
using System;

namespace kwinhelper
{
    class IPCKabalaHelper
    : MarshalByRefObject
    {
        /// <summary>
        /// 注册退出
        /// </summary>
        public void doExit()
        {
            KLogs.info("退出程序");
            KCommonTools.exit();
            System.Environment.Exit(0);
        }

        public bool IsRuning()
        {
            return Constant.EditWatchRuning;
        }

        public void daemonExit(int pid)
        {
            // The pid is only logged.
            Constant.EditDaemon = false;
            KLogs.info("当前守护线程被结果,结果进程为 " + pid);
        }
    }
}
