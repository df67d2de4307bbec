// Stands in for Explorer's icon-overlay host (explorer.exe loading a shell icon-overlay handler), not
// available here: a short program that loads the handler dll named first on its command line, creates its
// handler class (the class implementing IShellIconOverlayIdentifier, which each dll declares itself), asks
// it once for its icon (GetOverlayInfo, with a MAX_PATH buffer as Explorer gives) and its priority
// (GetPriority), then calls IsMemberOf for every path given after it, with the path's attributes, and
// prints each answer ("overlay" for S_OK, else "no overlay" and the code).
// It also plays Explorer's context menu on the drive: `menu` sends the command chosen on the paths given
// to the drive's context-menu server (bratevio's DokanHookSocket, 127.0.0.1 port 31213: one line
// "command|path|path...", answered by one line "ok" or "error ...") and prints the answer.
//
//   explorer.exe <handler.dll> path...
//   explorer.exe menu <command> path...
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace explorerhost
{
    static class Program
    {
        const int MAX_PATH = 260;

        static int Main(string[] args)
        {
            if (args.Length < 1 || (args[0] == "menu" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: explorer.exe <handler.dll> path...\n       explorer.exe menu <command> path...");
                return 2;
            }
            if (args[0] == "menu")
            {
                return Menu(args);
            }
            Assembly dll = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type type = Array.Find(dll.GetTypes(), t => t.IsClass && t.GetInterface("IShellIconOverlayIdentifier") != null);
            object handler = Activator.CreateInstance(type);

            IntPtr buffer = Marshal.AllocHGlobal(MAX_PATH * 2);
            Marshal.Copy(new byte[MAX_PATH * 2], 0, buffer, MAX_PATH * 2);
            object[] info = { buffer, MAX_PATH, 0, 0u };
            int hr = (int)type.GetMethod("GetOverlayInfo").Invoke(handler, info);
            Console.WriteLine("{0} GetOverlayInfo: hr=0x{1:X8} icon={2} index={3} flags={4}", type.FullName, hr, Marshal.PtrToStringUni(buffer), info[2], info[3]);
            Marshal.FreeHGlobal(buffer);

            object[] priority = { 0 };
            hr = (int)type.GetMethod("GetPriority").Invoke(handler, priority);
            Console.WriteLine("{0} GetPriority: hr=0x{1:X8} priority={2}", type.FullName, hr, priority[0]);

            for (int i = 1; i < args.Length; i++)
            {
                uint attributes = File.Exists(args[i]) || Directory.Exists(args[i]) ? (uint)File.GetAttributes(args[i]) : 0;
                int ret = (int)type.GetMethod("IsMemberOf").Invoke(handler, new object[] { args[i], attributes });
                Console.WriteLine("{0} IsMemberOf {1}: {2}", type.FullName, args[i], ret == 0 ? "overlay" : "no overlay (" + ret + ")");
            }
            return 0;
        }

        /// <summary>Sends "command|path|..." to the context-menu server and prints its answer; 0 when it is "ok".</summary>
        static int Menu(string[] args)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 31213))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = new UTF8Encoding(false).GetBytes(string.Join("|", args, 1, args.Length - 1) + "\n");
                stream.Write(request, 0, request.Length);
                string answer = new StreamReader(stream, new UTF8Encoding(false)).ReadLine();
                Console.WriteLine("menu " + string.Join(" ", args, 1, args.Length - 1) + ": " + answer);
                return answer == "ok" ? 0 : 1;
            }
        }
    }
}
