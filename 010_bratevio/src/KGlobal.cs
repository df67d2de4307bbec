/*
 * Holds process-wide static state for the client: loggers, the session login id, window
 * references, startup and explorer flags, the driver cache directory and offline mode. InitSyslogs
 * fills five loggers unconditionally and five more only when KParam.HasLog names them. kinfo and
 * kerror do nothing for a null logger, so the optional loggers can be passed in whether or not
 * they were enabled. The remaining helpers turn a numeric consumer-type string into a file flag or
 * a localized label, and test local paths against name, extension and attribute rules.
 */
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using bratevio.filesync;
using System;

namespace bratevio {
    class KGlobal {
        /// <summary>
        /// These stay null until InitSyslogs runs; the optional ones can stay null for the whole
        /// run.
        /// </summary>
        public static KLogger synclogs = null;
        public static KLogger watchlogs = null;
        public static KLogger corelogs = null;
        public static KLogger rfslogs = null;
        public static KLogger datalogs = null;
        public static KLogger kernlogs = null;
        public static KLogger writelogs = null;
        public static KLogger dokanlogs = null;
        public static KLogger streamlogs = null;
        public static KLogger bufferlogs = null;
        public static String sessionLoginId = "";
        public static LoginWindow loginWindow = null;
        public static MainWindow mainWindow = null;
        public static Boolean startupOnBoot = false;
        public static Boolean startupOnRestart = false;
        public static Boolean startupOnRelogin = false;
        public static String DriverCacheDir = "";
        public static Boolean enableExplorer = true;
        public static String LoginAterOp_OpenExplorer = "0";
        public static String LoginAterOp_OpenWeb = "1";
        public static String LoginAterOp_DoNothing = "2";
        public static bool OfflineMode = false;
        /// <summary>
        /// Call this before logging through these fields, or kinfo and kerror find null loggers and
        /// log nothing.
        /// </summary>
        public static void InitSyslogs() {
            synclogs = KLogger.getLogger("synclogs");
            watchlogs = KLogger.getLogger("watchlogs");
            corelogs = KLogger.getLogger("corelogs");
            streamlogs = KLogger.getLogger("streamlogs");
            writelogs = KLogger.getLogger("writelogs");
            // Each optional logger is created only when KParam.HasLog reports its name, and each
            // creation is announced through KLogs.info.
            if (KParam.HasLog("rfslogs")) {
                rfslogs = KLogger.getLogger("rfslogs");
                KLogs.info("init rfslogs");
            }
            if (KParam.HasLog("datalogs")) {
                datalogs = KLogger.getLogger("datalogs");
                KLogs.info("init datalogs");
            }
            if (KParam.HasLog("kernlogs")) {
                kernlogs = KLogger.getLogger("kernlogs");
                KLogs.info("init kernlogs");
            }
            if (KParam.HasLog("dokanlogs")) {
                dokanlogs = KLogger.getLogger("dokanlogs");
                KLogs.info("init dokanlogs");
            }
            if (KParam.HasLog("bufferlogs")) {
                bufferlogs = KLogger.getLogger("bufferlogs");
                KLogs.info("init bufferlogs");
            }

        }



        /// <summary>
        /// A null logger makes this a no-op, so callers need no enabled-check of their own.
        /// </summary>
        public static void kinfo(KLogger logger, String title, params Object[] infos) {
            if (logger == null) {
                return;
            }
            logger.kinfo(title, infos);
        }

        public static void kerror(KLogger logger, Exception e, params Object[] errors) {
            if (logger == null) {
                return;
            }
            logger.kerror(e, errors);
        }

        /// <summary>
        /// The result is the text "true" or "false", not a bool. Only CreateDir and RenameDir give
        /// "false"; every other consumer type gives "true".
        /// </summary>
        public static string isFile(String type) {
            var consumerType = (ConsumerType)KStringTools.toInt(type);
            if (consumerType == ConsumerType.CreateDir || consumerType == ConsumerType.RenameDir) {
                return "false";
            }
            return "true";
        }



        /// <summary>
        /// Download and upload each have a plain and an "Only" variant that share one label; any
        /// type not listed here yields an empty string.
        /// </summary>
        public static string parseConsumerType(String type) {
            var consumerType = (ConsumerType)KStringTools.toInt(type);
            if (consumerType == ConsumerType.RenameFile) {
                return KLanguage.getValue("k.type.renamefile");
            }
            else if (consumerType == ConsumerType.RenameDir) {
                return KLanguage.getValue("k.type.renamedir");
            }
            else if (consumerType == ConsumerType.MoveFile) {
                return KLanguage.getValue("k.type.movefile");
            }
            else if (consumerType == ConsumerType.CreateDir) {
                return KLanguage.getValue("k.type.createdir");
            }
            else if (consumerType == ConsumerType.DownloadFile || consumerType == ConsumerType.OnlyDownloadFile) {
                return KLanguage.getValue("k.type.download");
            }
            else if (consumerType == ConsumerType.UploadFile || consumerType == ConsumerType.OnlyUploadFile) {
                return KLanguage.getValue("k.type.upload");
            }

            return "";
        }


        public static bool IsProgramFile(String localPath) {
            // A path that is null or empty after ParsePath counts as a match and returns true.
            localPath = KStringTools.ParsePath(localPath);
            if (localPath == null || localPath.Length == 0) {
                return true;
            }
            // Extension and name are lowercased before every comparison below.
            var fileExt = KFileTools.getFileExt(localPath).ToLower();
            var fileName = KFileTools.getName(localPath).ToLower();

            // These two suffixes match before the session ignore list is consulted.
            if (fileName.EndsWith(".kdownload") || fileName.EndsWith(".kabala")) {
                return true;
            }
            // The session setting is a comma-separated extension list. The entry "kabalanull"
            // stands for files with no extension: with "tmp,kabalanull", both "a.tmp" and "README"
            // return true here.
            var ignoreTypes = KabalaSession.getAccessExt("ignoretypes");
            if (ignoreTypes != null) {
                var strIgnoreTypes = ignoreTypes.ToString();
                if (strIgnoreTypes.Length > 0) {
                    var arryTypes = strIgnoreTypes.Split(",".ToCharArray());
                    if (KStringTools.stringExit(arryTypes, fileExt)) {
                        return true;
                    }
                    if (fileExt.Length == 0 && KStringTools.stringExit(arryTypes, "kabalanull")) {
                        return true;
                    }
                }

            }

            // Names starting with "~" match only when their extension is one of these listed
            // types.
            if (fileName.StartsWith("~") && KStringTools.stringExit(new String[] { "doc", "docx", "ppt", "pptx", "xls", "xlsx", "tmp","TMP" }, fileExt)) {
                return true;
            }
            // Hidden or system file attributes also count as a match; anything that passes every
            // test returns false.
            if (KFileTools.isHidden(localPath) || KFileTools.isSystem(localPath)) {
                return true;
            }
            return false;
        }
    }
}
