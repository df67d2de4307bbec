// Stands in for CefSharp's CefSharp.WinForms.CefSettings (the engine's start settings), not served here.
// Caller: 010_bratevio/src/Program.cs (command line args, locale, user agent, data/cache paths, languages,
// cookies, subprocess path, log level and file). There is no engine: the settings are only kept.
using System.Collections.Generic;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public string Locale { get; set; }

        public string UserAgent { get; set; }

        public string UserDataPath { get; set; }

        public string CachePath { get; set; }

        public string AcceptLanguageList { get; set; }

        public bool PersistSessionCookies { get; set; }

        public string BrowserSubprocessPath { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public string LogFile { get; set; }
    }
}
