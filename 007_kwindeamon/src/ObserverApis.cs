/*
 * Keeps two processes watching each other over .NET Remoting IPC. The daemon hosts ObserverService
 * under the observer name, and the main process hosts it under the process name. Each side's watch
 * thread calls Keeplive on the other side's service, and that call blocks for as long as the peer
 * lives, so its exception is the sign the peer may be gone. The watcher then probes IsRuning for
 * about ten seconds. If that fails and no process of that name exists, it starts the peer and
 * polls up to thirty seconds for an answer. MainProcessCancelWatchObserver is shared between
 * CommandObserverQuit and the main process's watch loop, so a requested quit is not answered with
 * a restart.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;


namespace kwindeamon
{
    public static class ObserverApis
    {
        private static String ChannelObserver = "observer";
        private static String ChannelProcess = "process";

        /// <summary>
        /// Registered in SingleCall mode, so each remote call runs on a fresh instance and no state
        /// is kept between calls.
        /// </summary>
        public class ObserverService : MarshalByRefObject
        {

            public Boolean IsRuning()
            {
                return true;
            }
            public void Keeplive()
            {
                // Sleeps forever, so the remote caller's Keeplive call never returns normally. It
                // ends only when the channel or the hosting process breaks.
                while (true)
                {
                    Thread.Sleep(Int32.MaxValue);
                }
            }
            public void Quit()
            {
                // Runs KCommonTools.exit in the process that hosts this service, not in the
                // process that made the call.
                KCommonTools.exit();
            }

        }
        /// <summary>
        /// Creates the server IPC channel through which this process's registered service is
        /// reached. The authorizedGroup entry limits connecting clients to the account running this
        /// process. Program calls this once, after finding that no daemon answers.
        /// </summary>
        public static void ObserverRegister()
        {
            /**
             * 守护进程
             * */
            //注册通道IPC
            String portName = commons.KWinSession.ParseSessionIpcPort("kwindeamon");
            KLogs.info("注册IPC通信 " + portName + " 开始");
            Hashtable props = new Hashtable();
            props["portName"] = portName;
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                props["authorizedGroup"] = current.Name;
            }
            ChannelServices.RegisterChannel(new IpcChannel(props, null, null), false);
            KLogs.info("注册IPC通信 " + portName + " 结束");
        }
        public static Boolean ObserverIsRuning()
        {
            try
            {

                // Activator.GetObject only builds a proxy. The IsRuning call is what contacts the
                // daemon, so when nothing listens it throws, and this method logs the error and
                // returns false.
                String surl = commons.KWinSession.ParseSessionIpcUrl("ipc://kwindeamon/" + ChannelObserver);
                ObserverService osrv = (ObserverService)Activator.GetObject(typeof(ObserverService), surl);
                return osrv.IsRuning();
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                return false;
            }
        }
        /// <summary>
        /// Set true by CommandObserverQuit before it asks the daemon to quit, and read by the watch
        /// loop in KeepliveObserverOnProcess. This makes the broken Keeplive that follows a
        /// requested quit end the loop instead of restarting the daemon.
        /// </summary>
        private static Boolean MainProcessCancelWatchObserver = false;
        public static void CommandObserverQuit()
        {
            try
            {
                MainProcessCancelWatchObserver = true;
                KLogs.info("主进程发送退出监控进程开始");
                String surl = commons.KWinSession.ParseSessionIpcUrl("ipc://kwindeamon/" + ChannelObserver);
                ObserverService osrv = (ObserverService)Activator.GetObject(typeof(ObserverService), surl);
                osrv.Quit();
                KLogs.info("主进程发送退出监控进程结束");
            }
            catch (Exception e)
            {
                // If the quit request cannot be delivered, the method falls back to
                // KCommonTools.killUserProcess with the kwindeamon name, and the flag stays true.
                KCommonTools.killUserProcess("kwindeamon");
            }
        }

        /// <summary>
        /// Runs in the daemon. ipcport names the main process's channel, and exename is the
        /// executable started from the program folder when that process is gone. The work runs on a
        /// background thread, so this thread alone does not keep the daemon alive.
        /// </summary>
        public static void KeepliveMainProcessOnObserver(String ipcport, String exename, String args)
        {
            Thread t = new Thread(() =>
            {
                // Registering the observer service here is what lets ObserverIsRuning and
                // CommandObserverQuit in other processes reach this daemon.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(ObserverService), ChannelObserver, WellKnownObjectMode.SingleCall);
                while (true)
                {
                    String surl = commons.KWinSession.ParseSessionIpcUrl("ipc://" + ipcport + "/" + ChannelProcess);
                    ObserverService osrv = (ObserverService)Activator.GetObject(typeof(ObserverService), surl);
                    try
                    {
                        KLogs.info("主进程保持心跳开始");
                        // Blocks while the main process lives. The next line is reached only if
                        // Keeplive returns, which the service never does by itself.
                        osrv.Keeplive();
                        KLogs.info("主进程保持心跳结束");
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Exception ec = null;
                            // Makes up to ten probes one second apart. A successful probe clears
                            // ec and ends the loop, so ec is non-null only when all ten fail,
                            // after about ten seconds.
                            for (int i = 0; i < 10; i++)
                            {
                                ec = null;
                                try
                                {
                                    osrv.IsRuning();
                                    KLogs.info("主进程依然在运行");
                                    break;
                                }
                                catch (Exception ed)
                                {
                                    ec = ed;
                                    Thread.Sleep(1000);
                                }
                            }
                            // Restarts only when every probe failed and no process by that name is
                            // found. If the process exists but does not answer, nothing is
                            // started, and the outer loop calls Keeplive again.
                            if (ec != null && KCommonTools.getPidByName(exename).Count <= 0)
                            {
                                throw ec;
                            }

                        }
                        catch (Exception ee)
                        {
                            try
                            {
                                KLogs.info("主进程无法保持连接,重启主进程");
                                Process p = new Process();
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                p.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                                // Full path: Mono looks a relative name up in the current folder, not in WorkingDirectory.
                                p.StartInfo.FileName = System.IO.Path.Combine(KCommonTools.getExeParentPath(), exename);
                                if (args != null && args.Length > 0)
                                {
                                    // The value gets a leading space, so the " restart" passed by
                                    // Program becomes two spaces followed by restart.
                                    p.StartInfo.Arguments = " " + args;
                                }

                                p.Start();
                            }
                            catch (Exception e1)
                            {
                                KLogs.error(e1);
                            }
                            // Waits up to thirty seconds for the new process to answer. Whether it
                            // answers or not, the outer loop then builds a fresh proxy and calls
                            // Keeplive again.
                            for (int i = 0; i < 30; i++)
                            {
                                try
                                {
                                    osrv.IsRuning();
                                    KLogs.info("主进程启动成功");
                                    break;
                                }
                                catch (Exception ef)
                                {
                                    Thread.Sleep(1000);
                                }
                            }

                        }


                    }
                }
            })
            {
                IsBackground = true,

            };
            t.Start();
        }
        public static void KeepliveObserverOnProcess()
        {
            Thread t = new Thread(() =>
            {
                // Runs in the main process and registers the service that the daemon's Keeplive
                // call targets. CommandObserverQuit then asks any running daemon to quit, or falls
                // back to killing it, before the watching begins.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(ObserverService), ChannelProcess, WellKnownObjectMode.SingleCall);

                CommandObserverQuit();

                // CommandObserverQuit has just set the flag true, so it must be reset here or the
                // loop would never run.
                MainProcessCancelWatchObserver = false;
                while (!MainProcessCancelWatchObserver)
                {
                    String surl = commons.KWinSession.ParseSessionIpcUrl("ipc://kwindeamon/" + ChannelObserver);
                    ObserverService osrv = (ObserverService)Activator.GetObject(typeof(ObserverService), surl);
                    try
                    {
                        KLogs.info("与守护进程心跳开始");
                        osrv.Keeplive();
                        KLogs.info("与守护进程心跳结束");
                    }
                    catch (Exception e)
                    {
                        // A quit requested through CommandObserverQuit after the loop started ends
                        // the watching here instead of restarting the daemon.
                        if (MainProcessCancelWatchObserver)
                        {
                            break;
                        }
                        try
                        {
                            Exception ec = null;
                            for (int i = 0; i < 10; i++)
                            {
                                ec = null;
                                try
                                {
                                    osrv.IsRuning();
                                    KLogs.info("守护进程依然在运行");
                                    break;
                                }
                                catch (Exception ed)
                                {
                                    ec = ed;
                                    Thread.Sleep(1000);
                                }
                            }
                            // Same rule as in the daemon's loop: the restart below runs only when
                            // all ten probes failed and no kwindeamon.exe process is found.
                            if (ec != null && KCommonTools.getPidByName("kwindeamon.exe").Count <= 0)
                            {
                                throw ec;
                            }

                        }
                        catch (Exception ee)
                        {
                            try
                            {

                                Process p = new Process
                                {
                                    StartInfo =
                                    {
                                        CreateNoWindow=true,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        WorkingDirectory = KCommonTools.getExeParentPath(),
                                        // Full path: Mono looks a relative name up in the current folder, not in WorkingDirectory.
                                        FileName=System.IO.Path.Combine(KCommonTools.getExeParentPath(), "kwindeamon.exe")
                                    }
                                };
                                p.Start();
                                KLogs.info("守护进程被启动");
                            }
                            catch (Exception e1)
                            {
                                KLogs.error(e1);
                            }
                            for (int i = 0; i < 30; i++)
                            {
                                try
                                {
                                    osrv.IsRuning();
                                    KLogs.info("守护进程启动成功");
                                    break;
                                }
                                catch (Exception ef)
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }
                // Reached only when the flag ends the loop, after which the thread finishes.
                KLogs.info("对守护进程的监控结束");
            })
            {
                IsBackground = true,
            };
            t.Start();
        }
    }



}
