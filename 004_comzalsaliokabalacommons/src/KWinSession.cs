using System.Diagnostics;

namespace commons
{
    /// <summary>
    /// IPC names per logon session: the session id is appended to the port name, so each signed-in
    /// user runs their own channels ("bratevio" in session 1 is "bratevio1").
    /// </summary>
    public class KWinSession
    {
        public static string ParseSessionIpcPort(string portName)
        {
            return portName + Process.GetCurrentProcess().SessionId;
        }

        /// <summary>"ipc://X/obj" becomes "ipc://" + ParseSessionIpcPort("X") + "/obj".</summary>
        public static string ParseSessionIpcUrl(string url)
        {
            const string scheme = "ipc://";
            string rest = url.Substring(scheme.Length);
            int slash = rest.IndexOf('/');
            if (slash < 0)
                return scheme + ParseSessionIpcPort(rest);
            return scheme + ParseSessionIpcPort(rest.Substring(0, slash)) + rest.Substring(slash);
        }
    }
}
