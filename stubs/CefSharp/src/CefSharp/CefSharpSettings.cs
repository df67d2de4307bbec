// Stands in for CefSharp's CefSharpSettings (process-wide switches), not served here.
// Callers: 010_bratevio/src/Program.cs (sets LegacyJavascriptBindingEnabled, reads ShutdownOnExit).
namespace CefSharp
{
    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }

        public static bool ShutdownOnExit { get; } = true;
    }
}
