using System.Threading;

namespace kwinhelper
{
    /// <summary>
    /// The helper's local command server (khelper://kfseditor/websocket): Program's HttpListener on
    /// localhost, which takes WebSocket and plain HTTP requests (Program.requestProcess). It listens
    /// on a background thread, so Start returns and the caller's message loop keeps the process alive.
    /// </summary>
    static class WebSocket
    {
        public static void Start(WebSocketCommand command)
        {
            Thread server = new Thread(Program.startWebserver);
            server.IsBackground = true;
            server.Start();
        }
    }
}
