/*
 * Holds the program's settings as static fields, filled by initParam from an XML file with a
 * default for each. The static constructor runs initParam before the first use of any member, and
 * a later initParam call re-reads every field from another base folder. Each typed get reads the
 * element text through the string get and parses it; an empty text keeps the default.
 */
using System;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Program parameters, read by initParam from the install folder's config/param.xml (one element
    /// per option, named as its field; comma lists for the lists); a missing file or element keeps the
    /// default. The programs then overwrite some from the user's settings (user.xml).
    /// </summary>
    public class KParam
    {
        public static string USERAGENT_HTTP;
        public static string USERAGENT_CLIENT;
        public static int Http_ConnectionTimeout;
        public static int Http_ReadTimeout;
        public static bool UseProxy;
        public static string ProxyUrl;
        public static string ProxyUsername;
        public static string ProxyPassword;
        public static string DefaultLanguage;
        public static string DefaultProtocol;
        public static string DefaultServer;
        /// <summary>After sign-in: "0" open the drive, "1" the web client, "2" nothing.</summary>
        public static string LoginAfter;
        public static bool CloseOperationMsg;
        public static bool showendpoint;
        public static bool enableSync;
        public static bool enableOffline;
        public static bool enableWebdriver;
        public static bool encryptcache;
        public static bool downencrypt;
        public static bool compatibleEncryptOffice;
        public static bool IsLocalHook;
        public static bool DriverNativeBuffMode;
        public static bool DriverSingleThread;
        public static bool Driver_ForbidOnMoveFolder;
        public static bool Driver_IgnoreLocalChangeOnOpen;
        public static bool Driver_UploadDetectionConflict;
        public static bool Driver_UploadedClean;
        /// <summary>Comma lists of process names.</summary>
        public static string Driver_DelayUpload;
        public static string Driver_IgnoreLocalProcessName;
        public static string Driver_IgnoreProcessListDir;
        public static string Driver_IgnoreSeverProcessName;
        public static string Driver_ZipProcess;
        public static string[] Driver_ImSofts;
        public static string[] Driver_OpenRedirectProcess;
        public static string[] Driver_PdfStrictWrite;
        public static string[] editorLocalProcess;
        /// <summary>File types never uploaded.</summary>
        public static string[] upskipfiletypes;
        public static int JobThreadCount;
        /// <summary>Files of at least this many MB get a tray notice; 0 = off.</summary>
        public static int MaxFilembNotify;
        /// <summary>Minutes between two folder-sync compares.</summary>
        public static int SyncInterval;
        /// <summary>Bytes of cached writes that trigger a memory clean; 0 = off.</summary>
        public static long triggerMemoryCleanSize;
        public static string Title;
        public static string Customer;
        /// <summary>The optional logs that are written (names such as "dokanlogs").</summary>
        private static string[] Logs;

        /// <summary>
        /// An explicit static constructor makes the runtime run it before the first access to any
        /// static member, so a field is never read before it is loaded. A value that fails to parse
        /// here surfaces as a TypeInitializationException and leaves the type unusable.
        /// </summary>
        static KParam()
        {
            initParam();
        }

        public static void initParam()
        {
            initParam(KCommonTools.getExeParentPath());
        }

        /// <summary>
        /// Every field is overwritten on each call, so values the programs set later from user
        /// settings are lost when this runs again.
        /// </summary>
        public static void initParam(string basePath)
        {
            string file = basePath + "/config/param.xml";
            USERAGENT_HTTP = get(file, "USERAGENT_HTTP", "Mozilla/5.0 (Windows NT 10.0; Win64; x64) KabalaDriver/1.0");
            USERAGENT_CLIENT = get(file, "USERAGENT_CLIENT", "Mozilla/5.0 (Windows NT 10.0; Win64; x64) KabalaClient/1.0");
            // The timeouts must be written as plain whole numbers; int.Parse throws on text such
            // as "10.5" or a number with a unit after it.
            Http_ConnectionTimeout = get(file, "Http_ConnectionTimeout", 10000);
            Http_ReadTimeout = get(file, "Http_ReadTimeout", 60000);
            UseProxy = get(file, "UseProxy", false);
            ProxyUrl = get(file, "ProxyUrl", "");
            ProxyUsername = get(file, "ProxyUsername", "");
            ProxyPassword = get(file, "ProxyPassword", "");
            DefaultLanguage = get(file, "DefaultLanguage", "zh-CN");
            DefaultProtocol = get(file, "DefaultProtocol", "http://");
            DefaultServer = get(file, "DefaultServer", "");
            LoginAfter = get(file, "LoginAfter", "0");
            CloseOperationMsg = get(file, "CloseOperationMsg", false);
            showendpoint = get(file, "showendpoint", false);
            enableSync = get(file, "enableSync", false);
            enableOffline = get(file, "enableOffline", false);
            enableWebdriver = get(file, "enableWebdriver", false);
            encryptcache = get(file, "encryptcache", false);
            downencrypt = get(file, "downencrypt", false);
            compatibleEncryptOffice = get(file, "compatibleEncryptOffice", false);
            IsLocalHook = get(file, "IsLocalHook", false);
            DriverNativeBuffMode = get(file, "DriverNativeBuffMode", false);
            DriverSingleThread = get(file, "DriverSingleThread", false);
            Driver_ForbidOnMoveFolder = get(file, "Driver_ForbidOnMoveFolder", false);
            Driver_IgnoreLocalChangeOnOpen = get(file, "Driver_IgnoreLocalChangeOnOpen", false);
            Driver_UploadDetectionConflict = get(file, "Driver_UploadDetectionConflict", false);
            Driver_UploadedClean = get(file, "Driver_UploadedClean", false);
            Driver_DelayUpload = get(file, "Driver_DelayUpload", "");
            Driver_IgnoreLocalProcessName = get(file, "Driver_IgnoreLocalProcessName", "");
            Driver_IgnoreProcessListDir = get(file, "Driver_IgnoreProcessListDir", "");
            Driver_IgnoreSeverProcessName = get(file, "Driver_IgnoreSeverProcessName", "");
            Driver_ZipProcess = get(file, "Driver_ZipProcess", "");
            // The list options default to an empty array, never null, so callers can loop over
            // them without a check.
            Driver_ImSofts = get(file, "Driver_ImSofts", new string[0]);
            Driver_OpenRedirectProcess = get(file, "Driver_OpenRedirectProcess", new string[0]);
            Driver_PdfStrictWrite = get(file, "Driver_PdfStrictWrite", new string[0]);
            editorLocalProcess = get(file, "editorLocalProcess", new string[0]);
            upskipfiletypes = get(file, "upskipfiletypes", new string[0]);
            JobThreadCount = get(file, "JobThreadCount", 3);
            MaxFilembNotify = get(file, "MaxFilembNotify", 0);
            SyncInterval = get(file, "SyncInterval", 5);
            // The L suffix picks the long overload, so values beyond the int range parse; a plain
            // 0 would bind to the int overload and throw on them.
            triggerMemoryCleanSize = get(file, "triggerMemoryCleanSize", 0L);
            Title = get(file, "Title", "Kabala");
            Customer = get(file, "Customer", "");
            // Logs is private and is read only through HasLog.
            Logs = get(file, "Logs", new string[0]);
        }

        /// <summary>The option's element in the settings file (config/param.xml), else the default.</summary>
        private static string get(string file, string name, string def)
        {
            // The option is looked up as the element path "/param/" plus its name; an empty
            // result, including an empty element, falls back to def.
            string value = KXmlTools.getElement(file, "/param/" + name);
            return value.Length > 0 ? value : def;
        }

        private static bool get(string file, string name, bool def)
        {
            // def.ToString() gives "True" or "False", which bool.Parse reads back. File text must
            // also be true or false in any letter case, or this throws.
            return bool.Parse(get(file, name, def.ToString()));
        }

        private static int get(string file, string name, int def)
        {
            // Numbers follow the same parse-or-throw rule: "3" gives 3, while "" cannot reach here
            // because the string get has already swapped it for def.
            return int.Parse(get(file, name, def.ToString()));
        }

        private static long get(string file, string name, long def)
        {
            return long.Parse(get(file, name, def.ToString()));
        }

        /// <summary>A comma list.</summary>
        private static string[] get(string file, string name, string[] def)
        {
            // Passing "" as the default lets an empty element fall through to def below. Example:
            // " a, b ,,c " splits to {"a", "b", "", "c"}, so empty entries, including the one
            // after a trailing comma, are kept.
            string value = get(file, name, "");
            return value.Length > 0 ? Array.ConvertAll(value.Split(','), v => v.Trim()) : def;
        }

        public static bool HasLog(string logName)
        {
            // Exact, case-sensitive match against the Logs list; with no Logs element the list is
            // empty and every name gives false.
            return Array.IndexOf(Logs, logName) >= 0;
        }
    }
}
