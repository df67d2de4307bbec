// Stands in for CefSharp's LogSeverity (the browser log level), not served here.
// Caller: 010_bratevio/src/Program.cs (settings.LogSeverity = LogSeverity.Error).
namespace CefSharp
{
    public enum LogSeverity
    {
        Error
    }
}
