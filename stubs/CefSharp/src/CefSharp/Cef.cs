// Stands in for CefSharp's Cef (the browser engine's start and end), not served here: there is no engine,
// so it only takes the settings. Callers: 010_bratevio/src/Program.cs (Initialize, EnableHighDPISupport, Shutdown).
namespace CefSharp
{
    public static class Cef
    {
        public static bool Initialize(CefSharp.WinForms.CefSettings settings)
        {
            return true;
        }

        public static void EnableHighDPISupport()
        {
        }

        public static void Shutdown()
        {
        }
    }
}
