using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using bratevio.dokan;
using com.zalsalio.kabala.commons;

namespace bratevio.driversystem.hook
{
    /// <summary>
    /// The local server that Explorer's context menu on the drive talks to (its commands are
    /// DokanContextMenu's Invoke*Command). A TCP server on 127.0.0.1:Port; one request per
    /// connection, one UTF-8 line: the command and its Explorer paths separated by '|' (a
    /// character no Windows path holds), e.g. "filelock|K:\My files\a.txt". The command is the
    /// name between Invoke and Command, in any case: upload, download, refersh, preview,
    /// filelock, fileunlock, clearcache, copy, move, downloadtolocal; the commands that take one
    /// path run once per path. The answer, one line once the command returns: "ok", or
    /// "error " and the message.
    /// </summary>
    class DokanHookSocket
    {
        public const int Port = 31213;

        private static TcpListener listener = null;

        /// <summary>Called by DokanCtrl.DokanInit once the drive is mounted; a second call does nothing.</summary>
        public static void StartServer()
        {
            if (listener != null)
            {
                return;
            }
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            catch (Exception e)
            {
                KLogs.error(e, "虚拟盘右键菜单服务启动失败", Port);
                listener = null;
                return;
            }
            KLogs.info("虚拟盘右键菜单服务", "127.0.0.1:" + Port);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Each request on its own thread: a command may wait for the user in a dialog.
                    Thread t = new Thread(() => Serve(client)) { IsBackground = true };
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                string answer = "ok";
                try
                {
                    NetworkStream stream = client.GetStream();
                    string line = new StreamReader(stream, new UTF8Encoding(false)).ReadLine();
                    KLogs.info("虚拟盘右键菜单命令", line);
                    string[] parts = (line ?? "").Split('|');
                    string[] paths = new string[parts.Length - 1];
                    Array.Copy(parts, 1, paths, 0, paths.Length);
                    if (!Invoke(parts[0].Trim().ToLower(), paths))
                    {
                        answer = "error unknown command " + parts[0];
                    }
                    byte[] bytes = new UTF8Encoding(false).GetBytes(answer + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    KLogs.error(e, "虚拟盘右键菜单命令失败");
                    try
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes("error " + e.Message.Replace("\n", " ") + "\n");
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception) { }
                }
            }
        }

        private static bool Invoke(string command, string[] paths)
        {
            switch (command)
            {
                case "upload": DokanContextMenu.InvokeUploadCommand(paths); return true;
                case "download": DokanContextMenu.InvokeDownloadCommand(paths); return true;
                case "clearcache": DokanContextMenu.InvokeClearCacheCommand(paths); return true;
                case "copy": DokanContextMenu.InvokeCopyCommand(paths); return true;
                case "move": DokanContextMenu.InvokeMoveCommand(paths); return true;
                case "downloadtolocal": DokanContextMenu.InvokeDownloadToLocalCommand(paths); return true;
            }
            Action<string> each = null;
            switch (command)
            {
                case "refersh": each = DokanContextMenu.InvokeRefershCommand; break;
                case "preview": each = DokanContextMenu.InvokePreviewCommand; break;
                case "filelock": each = DokanContextMenu.InvokeFileLockCommand; break;
                case "fileunlock": each = DokanContextMenu.InvokeFileUnLockCommand; break;
                default: return false;
            }
            foreach (string path in paths)
            {
                each(path);
            }
            return true;
        }
    }
}
