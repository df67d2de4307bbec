using System;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Program parameters with their defaults. initParam sets them back to these; the programs then
    /// overwrite some from the user's settings (user.xml).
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

        static KParam()
        {
            initParam();
        }

        public static void initParam()
        {
            initParam(KCommonTools.getExeParentPath());
        }

        public static void initParam(string basePath)
        {
            USERAGENT_HTTP = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) KabalaDriver/1.0";
            USERAGENT_CLIENT = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) KabalaClient/1.0";
            Http_ConnectionTimeout = 10000;
            Http_ReadTimeout = 60000;
            UseProxy = false;
            ProxyUrl = "";
            ProxyUsername = "";
            ProxyPassword = "";
            DefaultLanguage = "zh-CN";
            DefaultProtocol = "http://";
            DefaultServer = "";
            LoginAfter = "0";
            CloseOperationMsg = false;
            showendpoint = false;
            enableSync = false;
            enableOffline = false;
            enableWebdriver = false;
            encryptcache = false;
            downencrypt = false;
            compatibleEncryptOffice = false;
            IsLocalHook = false;
            DriverNativeBuffMode = false;
            DriverSingleThread = false;
            Driver_ForbidOnMoveFolder = false;
            Driver_IgnoreLocalChangeOnOpen = false;
            Driver_UploadDetectionConflict = false;
            Driver_UploadedClean = false;
            Driver_DelayUpload = "";
            Driver_IgnoreLocalProcessName = "";
            Driver_IgnoreProcessListDir = "";
            Driver_IgnoreSeverProcessName = "";
            Driver_ZipProcess = "";
            Driver_ImSofts = new string[0];
            Driver_OpenRedirectProcess = new string[0];
            Driver_PdfStrictWrite = new string[0];
            editorLocalProcess = new string[0];
            upskipfiletypes = new string[0];
            JobThreadCount = 3;
            MaxFilembNotify = 0;
            SyncInterval = 5;
            triggerMemoryCleanSize = 0;
            Title = "Kabala";
            Customer = "";
            Logs = new string[0];
        }

        public static bool HasLog(string logName)
        {
            return Array.IndexOf(Logs, logName) >= 0;
        }
    }
}
