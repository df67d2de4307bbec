using com.zalsalio.kabala.commons;

namespace bratevio.driversystem.hook
{
    /// <summary>
    /// The local server that Explorer's context menu on the drive talks to (its commands are
    /// DokanContextMenu's Invoke*Command).
    /// </summary>
    class DokanHookSocket
    {
        /// <summary>
        /// Called by DokanCtrl.DokanInit once the drive is mounted. The server itself comes with
        /// the context-menu commands (issue 9); until then the start only records that no
        /// command server listens.
        /// </summary>
        public static void StartServer()
        {
            KLogs.info("虚拟盘右键菜单服务未启动(issue 9)");
        }
    }
}
