/*
 * Persists the signed-in user's login details, driver preferences, first-run language and proxy
 * settings in a per-user XML file, and keeps folder-sync entries through FileSyncDatabase. Every
 * XML accessor first calls getKUserPath and then reads or writes one element path under /kabala.
 * Login values and the proxy password pass through KCodeTools.desbase64Encrypt on write and
 * desbase64Decrypt on read, so the reader and the writer of an element must agree on whether it is
 * encoded. Several instance methods return JSON strings built from dictionaries, while initParam
 * copies stored values into KParam and KGlobal for later code. Sync entries are checked against
 * each other before they are inserted or updated, and the outcome is returned as JSON carrying a
 * code plus either msg or data.
 */
using commons;
using com.zalsalio.kabala.commons;
using Microsoft.Win32;
using kabala.sdk;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using bratevio.filesync;

namespace bratevio {
    public class ConfigManager {
        /// <summary>
        /// Puts user.xml in a config folder under KUserProfile.GetUserWorkSaved and creates that
        /// folder when it is missing, so callers can write without checking first; the file itself
        /// is not created here.
        /// </summary>
        public static string getKUserPath() {
            var UserPath = KUserProfile.GetUserWorkSaved() + "/config/user.xml";
            var parentPath = KFileTools.getParentPath(UserPath);
            if (!KFileTools.isDir(parentPath)) {
                KFileTools.createDirs(parentPath);
            }
            return UserPath;
        }

        #region 用户登录

        /// <summary>
        /// Writes protocol, server, username, userid, password fields and access under
        /// /kabala/login, each encoded, so the getLast* readers and getLoginData must decode them.
        /// </summary>
        public static void saveLoginData(String protocol, String server, String username, String password, String logintype, String access) {
            var path = getKUserPath();

            KXmlTools.setElement(path, "/kabala/login/protocol", KCodeTools.desbase64Encrypt(protocol));
            KXmlTools.setElement(path, "/kabala/login/server", KCodeTools.desbase64Encrypt(server));
            KXmlTools.setElement(path, "/kabala/login/username", KCodeTools.desbase64Encrypt(username));
            // The userid is read out of the access JSON parsed as a Session; when parsing gives
            // null, an empty userid is stored.
            var session = JsonConvert.DeserializeObject<Session>(access);
            var userid = "";
            if (session != null)
                userid = session.userid;
            KXmlTools.setElement(path, "/kabala/login/userid", KCodeTools.desbase64Encrypt(userid));
            //扫码登录不记录密码
            if (KStringTools.eq(LoginControl.LoginWithType.Scancode.ToString(), logintype)) {
                // Only the password element is blanked; lastpassword keeps its earlier value, so
                // getLastPassword still returns the last password typed.
                KXmlTools.setElement(path, "/kabala/login/password", "");
            }
            else {
                KXmlTools.setElement(path, "/kabala/login/password", KCodeTools.desbase64Encrypt(password));
                // lastpassword is written for every non-scan login whatever recordpwd says; only
                // the password element is governed by the check below.
                KXmlTools.setElement(path, "/kabala/login/lastpassword", KCodeTools.desbase64Encrypt(password));
            }
            // This runs after the writes above, so a false recordpwd erases a password that was
            // just stored. The true argument matches getLoginData, which treats an empty recordpwd
            // as "true".
            if (!KStringTools.toBool(KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/recordpwd")), true)) {
                KXmlTools.setElement(path, "/kabala/login/password", "");
            }

            // The full session JSON is written last; getLastSession decodes and parses this
            // element, and destoryLogin blanks it.
            KXmlTools.setElement(path, "/kabala/login/access", KCodeTools.desbase64Encrypt(access));
        }

        public static void destoryLogin() {
            var path = getKUserPath();
            // Only access is cleared, so username, server and lastpassword stay available for
            // prefilling the login form.
            KXmlTools.setElement(path, "/kabala/login/access", "");
        }

        public static String GetLoginPassword() {
            var path = getKUserPath();
            return KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/password"));
        }

        public static string GetLoginUsername() {
            var path = getKUserPath();
            return KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/username"));
        }

        /// <summary>
        /// Builds the login page JSON from decoded values. An empty protocol or server is replaced
        /// by KParam.DefaultProtocol or KParam.DefaultServer, and an empty recordpwd or autologin
        /// becomes "true".
        /// </summary>
        public String getLoginData() {
            var path = getKUserPath();

            var protocol =KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/protocol"));
            var server = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/server"));
            var username = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/username"));
            var password = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/password"));
            var recordpwd = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/recordpwd"));
            if (recordpwd == null || recordpwd.Length <= 0)
                recordpwd = "true";
            var autologin = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/autologin"));
            if (autologin == null || autologin.Length <= 0)
                autologin = "true";

            var rt = new Dictionary<String, Object>();
            if (protocol != null && protocol.Length > 0) {
                rt.Add("protocol", protocol);
            }
            else {
                rt.Add("protocol", KParam.DefaultProtocol);
            }

            if (server != null && server.Length > 0) {
                rt.Add("server", server);
            }
            else {
                rt.Add("server", KParam.DefaultServer);
            }
            var version = getKabalaVersion();
            var relaseDate = getReleaseDate();
            // Example: version.xml gives "3.2" and version.txt holds "build7", so version becomes
            // "3.2(build7)"; with no version.txt it stays "3.2".
            if(relaseDate != null && relaseDate.Length > 0) {
                version = version + "(" + relaseDate + ")";
            }
            rt.Add("version", version);
            rt.Add("username", username);
            rt.Add("password", password);
            rt.Add("autologin", autologin);
            rt.Add("recordpwd", recordpwd);
            // Nests the first-run language, endpoint and proxy settings, with the proxy password
            // decoded, inside the login data.
            rt.Add("beforeConfig", getFirstConfig());
            rt.Add("drivername", KLanguage.getValue("k.drivername"));
            rt.Add("showendpoint", KParam.showendpoint);
            rt.Add("relogin", KGlobal.startupOnRelogin);
            rt.Add("enablesync", KParam.enableSync);
            return KJsonTools.Map2Json(rt);
        }

        /// <summary>
        /// The key is appended to /kabala/login/ as given and the value is always encoded. For
        /// example, setLoginProp("autologin", "false") stores an encoded "false" that getLoginData
        /// decodes back.
        /// </summary>
        public void setLoginProp(String key, String val) {
            var path = getKUserPath();
            KXmlTools.setElement(path, "/kabala/login/" + key, KCodeTools.desbase64Encrypt(val));
        }
        #endregion

        #region 配置管理
        public void log(String info) {
            // Writes a message from the web page to the log with a fixed prefix.
            KLogs.info("[网页端日志记录]" + info);
        }
        /// <summary>
        /// Takes five keys from the JSON and stores them unencoded under /kabala/driver, then
        /// applies the close-message flag at once; it always returns an empty string.
        /// </summary>
        public string saveConfig(string json) {
            var data = KJsonTools.Json2Map(json);
            var path = getKUserPath();
            var loginafter = KJsonTools.getValue(data, "loginafter");
            var openexplorer = KJsonTools.getValue(data, "openexplorer");
            var bootstart = KJsonTools.getValue(data, "bootstart");
            var cachedir = KJsonTools.getValue(data, "cachedir");
            var closeoperationmsg = KJsonTools.getValue(data, "closeoperationmsg");

            KXmlTools.setElement(path, "/kabala/driver/loginafter", loginafter);
            KXmlTools.setElement(path, "/kabala/driver/openexplorer", openexplorer);
            KXmlTools.setElement(path, "/kabala/driver/bootstart", bootstart);
            KXmlTools.setElement(path, "/kabala/driver/cachedir", cachedir);
            KXmlTools.setElement(path, "/kabala/driver/closeoperationmsg", closeoperationmsg);
            // A true bootstart registers start-with-PC; a false value makes no call here.
            if (KStringTools.toBool(bootstart)) {
                Util.registerStartWithPC();
            }

            KParam.CloseOperationMsg = KStringTools.toBool(closeoperationmsg);
            // The flag is also written under HKCU\SOFTWARE\bratevio and read back for the log. A
            // registry failure is only logged, so the XML write and KParam update still stand.
            try {
                KRegistryTools.SetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\bratevio", "CloseOperationMsg", closeoperationmsg);
                KLogs.info("关闭提示写入注册表", KRegistryTools.GetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\bratevio", "CloseOperationMsg"));
            }catch(Exception e) {
                KLogs.error(e);
            }
            return "";
        }

        /// <summary>
        /// Stores the path unencoded in the same element that saveConfig writes and that
        /// getCacheDir and initParam read.
        /// </summary>
        public static void saveCacheDir(string cacheDir) {
            var path = getKUserPath();
            KXmlTools.setElement(path, "/kabala/driver/cachedir", cacheDir);
        }

        public static string getCacheDir() {
            var path = getKUserPath();
            return KXmlTools.getElement(path, "/kabala/driver/cachedir");
        }

        /// <summary>
        /// Stores first-run settings: language and showendpoint at the /kabala root, proxy values
        /// under /kabala/proxy. Only the proxy password is encoded in the file, while
        /// KParam.ProxyPassword receives the plain text; initParam decodes to the same value.
        /// </summary>
        public string saveFirstConfig(String json) {
            KLogs.info("saveFirstConfig");
            var data = KJsonTools.Json2Map(json);
            var path = getKUserPath();
            var language = KJsonTools.getValue(data, "language");
            var showendpoint = KJsonTools.getValue(data, "showendpoint");
            var useproxy = KJsonTools.getValue(data, "useproxy");
            var address = KJsonTools.getValue(data, "address");
            var username = KJsonTools.getValue(data, "username");
            var password = KJsonTools.getValue(data, "password");
           
            KXmlTools.setElement(path, "/kabala/language", language);
            KXmlTools.setElement(path, "/kabala/showendpoint", showendpoint);
            KXmlTools.setElement(path, "/kabala/proxy/useproxy", useproxy);
            KXmlTools.setElement(path, "/kabala/proxy/address", address);
            KXmlTools.setElement(path, "/kabala/proxy/username", username);
            KXmlTools.setElement(path, "/kabala/proxy/password", KCodeTools.desbase64Encrypt(password));

            // A non-empty language takes effect immediately in both KParam and KLanguage.
            if (language.Length > 0) {
                KParam.DefaultLanguage = language;
                KLanguage.setCurrentLanage(language);
            }
            // The comparison ignores case, so "True" turns the proxy on; any other value turns it
            // off.
            if (useproxy.Equals("true", StringComparison.CurrentCultureIgnoreCase)) {
                KParam.UseProxy = true;
                KParam.ProxyUrl = address;
                KParam.ProxyUsername = username;
                KParam.ProxyPassword = password;
            }
            else {
                KParam.UseProxy = false;
            }

            return "";
        }
        /// <summary>
        /// Language comes from KLanguage's current setting rather than the file. An empty
        /// showendpoint falls back to KParam.showendpoint lowercased, so True becomes "true",
        /// matching the stored form.
        /// </summary>
        public Dictionary<String, Object> getFirstConfig() {
            var config = new Dictionary<String, Object>();
            var path = getKUserPath();
            config.Add("language", KLanguage.getCurrentLanage());
            var showendpoint = KXmlTools.getElement(path, "/kabala/showendpoint");
            if (showendpoint == null || showendpoint.Length == 0) {
                showendpoint = KParam.showendpoint.ToString().ToLower();
            }
            config.Add("showendpoint", showendpoint);
            
            config.Add("useproxy", KXmlTools.getElement(path, "/kabala/proxy/useproxy"));
            config.Add("address", KXmlTools.getElement(path, "/kabala/proxy/address"));
            config.Add("username", KXmlTools.getElement(path, "/kabala/proxy/username"));
            config.Add("password", KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/proxy/password")));
            return config;
        }

        /// <summary>
        /// Same fallback as getFirstConfig, but returns a bool; a stored value wins over
        /// KParam.showendpoint.
        /// </summary>
        public static Boolean IsShowEndpoint() {
            var path = getKUserPath();
            var showendpoint = KXmlTools.getElement(path, "/kabala/showendpoint");
            if (showendpoint == null || showendpoint.Length == 0) {
                return KParam.showendpoint;
            }
            return KStringTools.toBool(showendpoint);
        }

        /// <summary>
        /// Loads stored settings into globals at startup. The cache dir is copied even when empty,
        /// and openexplorer defaults to true. Login-after, language and the close-message flag
        /// overwrite KParam only when non-empty, so built-in defaults otherwise remain.
        /// </summary>
        public static void initParam() {
            var path = getKUserPath();
            var loginafter = KXmlTools.getElement(path, "/kabala/driver/loginafter");
            var cachedir = KXmlTools.getElement(path, "/kabala/driver/cachedir");
            var openexplorer = KXmlTools.getElement(path, "/kabala/driver/openexplorer");
            var closeoperationmsg = KXmlTools.getElement(path, "/kabala/driver/closeoperationmsg");

            KGlobal.DriverCacheDir = cachedir;
            KGlobal.enableExplorer = KStringTools.toBool(openexplorer, true);
            if (loginafter != null && loginafter.Length > 0) {
                KParam.LoginAfter = loginafter;
            }
            
            var language = KXmlTools.getElement(path, "/kabala/language");
            if (language != null && language.Length > 0) {
                KParam.DefaultLanguage = language;
            }
            if(closeoperationmsg != null && closeoperationmsg.Length > 0) {
                KParam.CloseOperationMsg = KStringTools.toBool(closeoperationmsg);
            }
            // Proxy settings are applied only for a case-insensitive "true"; otherwise
            // KParam.UseProxy is left as it was, unlike saveFirstConfig, which sets it false.
            var useproxy = KXmlTools.getElement(path, "/kabala/proxy/useproxy");
            if (useproxy.Equals("true", StringComparison.CurrentCultureIgnoreCase)) {
                var address = KXmlTools.getElement(path, "/kabala/proxy/address");
                var username = KXmlTools.getElement(path, "/kabala/proxy/username");
                var password = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/proxy/password"));
                KParam.UseProxy = true;
                KParam.ProxyUrl = address;
                KParam.ProxyUsername = username;
                KParam.ProxyPassword = password;
            }
        }

        /// <summary>
        /// Builds settings page JSON from /kabala/driver plus the user id and name of the live
        /// KabalaSession, not the stored login.
        /// </summary>
        public String getConfig() {

            var rt = new Dictionary<String, Object>();
            var path = getKUserPath();
            var loginafter = KXmlTools.getElement(path, "/kabala/driver/loginafter");
            var openexplorer = KXmlTools.getElement(path, "/kabala/driver/openexplorer");
            var cachedir = KXmlTools.getElement(path, "/kabala/driver/cachedir");
            var bootstart = KXmlTools.getElement(path, "/kabala/driver/bootstart");
            var closeoperationmsg = KXmlTools.getElement(path, "/kabala/driver/closeoperationmsg");
            // The Equals check is case-sensitive, so anything other than exactly "false",
            // including "" or "False", is reported as "true".
            if (!openexplorer.Equals("false")) {
                openexplorer = "true";
            }
            // An empty loginafter falls back to KParam.LoginAfter, as in initParam.
            if (loginafter.Length == 0) {
                loginafter = KParam.LoginAfter;
            }

            rt.Add("userId", KabalaSession.session().userid);
            rt.Add("username", KabalaSession.session().username);
            rt.Add("loginafter", loginafter);
            rt.Add("openexplorer", openexplorer);
            rt.Add("bootstart", bootstart);
            rt.Add("closeoperationmsg", closeoperationmsg);
            rt.Add("cachedir", cachedir);
            // The sync list is serialized with ObjectToJson first and added as an
            // already-serialized JSON string.
            var syncFileList = KJsonTools.ObjectToJson( ListSyncConfigs());

            rt.Add("synclist", syncFileList);

            return KJsonTools.Map2Json(rt);
        }

        public string getDriverName() {
            // Wraps the localized k.drivername value in a one-key JSON object.
            return KJsonTools.Map2Json(new Dictionary<String, Object>() {
                { "drivername", KLanguage.getValue("k.drivername")}
            });
        }

        public string getLanguage() {
            var path = getKUserPath();
            var language = KXmlTools.getElement(path, "/kabala/language");
            // Unlike initParam, this only reads: an empty stored language returns
            // KParam.DefaultLanguage without changing it.
            if (language == null || language.Length == 0) {
                language = KParam.DefaultLanguage;
            }
            return language;
        }

        public Boolean isBootstart() {
            var path = getKUserPath();
            var bootStartup = KXmlTools.getElement(path, "/kabala/driver/bootstart");
            // Case-insensitive, so "TRUE" counts as enabled.
            return bootStartup.Equals("true", StringComparison.CurrentCultureIgnoreCase);
        }

        public Boolean isEnableSync() {
            return KParam.enableSync;
        }

        public string getKabalaVersion() {
            // The version comes from config/version.xml beside the executable, read from
            // /KabalaDriver/Version.
            var path = KCommonTools.getExeParentPath() + "/config/version.xml";
            return KXmlTools.getElement(path, "/KabalaDriver/Version");
        }


        public string getReleaseDate() {
            // version.txt is optional; an empty result tells getLoginData to add no suffix.
            var path = KCommonTools.getExeParentPath() + "/version.txt";
            if (KFileTools.isFile(path)) {
                return KFileTools.readContentASC(path);
            }
            return "";
        }
        #endregion

        #region 授权信息

        /// <summary>
        /// Decodes and parses access into a Session. Any exception is logged and turned into null,
        /// so callers must handle a null session.
        /// </summary>
        public static Session getLastSession() {
            try {
                var data = KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/access"));
                var obj = JsonConvert.DeserializeObject<Session>(data);
                return obj;
            }
            catch (Exception e) {
                KLogs.error(e);
                return null;
            }
        }

        /// <summary>
        /// Encodes the session's JSON and overwrites access; a failure is only logged and the
        /// caller is not told.
        /// </summary>
        public static void setLastSession(Session session) {
            try {
                KXmlTools.setElement(getKUserPath(), "/kabala/login/access", KCodeTools.desbase64Encrypt(KJsonTools.ObjectToJson(session)));
            }
            catch (Exception e) {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Reads lastpassword, which survives scan-code logins and a false recordpwd, unlike the
        /// password element.
        /// </summary>
        public static String getLastPassword() {
            try {
                return KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/lastpassword"));
            }
            catch (Exception e) {
                KLogs.error(e);
                return "";
            }
        }

        /// <summary>
        /// Like the other getLast* readers, it decodes one login element and returns "" instead of
        /// throwing when reading fails.
        /// </summary>
        public static String getLastUsername() {
            try {
                return KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/username"));
            }
            catch (Exception e) {
                KLogs.error(e);
                return "";
            }
        }


        /// <summary>
        /// The server element is the value getLoginData reports as "server".
        /// </summary>
        public static String getLastAddress() {
            try {
                return KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/server"));
            }
            catch (Exception e) {
                KLogs.error(e);
                return "";
            }
        }

        public static String getLastProtocol() {
            try {
                return KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/protocol"));
            }
            catch (Exception e) {
                KLogs.error(e);
                return "";
            }
        }

        /// <summary>
        /// The stored userid is the one parsed from access in saveLoginData and may be empty.
        /// </summary>
        public static String getLastUserId() {
            try {
                return KCodeTools.desbase64Decrypt(KXmlTools.getElement(getKUserPath(), "/kabala/login/userid"));
            }
            catch (Exception e) {
                KLogs.error(e);
                return "";
            }
        }
        #endregion

        #region 文件夹同步配置

        /// <summary>
        /// Inserts a sync entry when id is empty, or else updates it, after checking for path
        /// conflicts. localPath is normalized first so every comparison uses the same form.
        /// </summary>
        public static String UpsetSyncConfig(String id, String localPath, String spacePath, int status, String ignoreType, String syncType) {
            var result = new Dictionary<String, Object>();

            var sourceData = new Dictionary<String, Object>();
            var errmsg = "";
            localPath = KStringTools.ParsePath(localPath);
            try {
                var existing = FileSyncDatabase.QueryFileSyncFromPath(localPath);
                // A row already on this path is allowed only when its pk_id matches id, ignoring
                // case; a new entry or a different id is rejected.
                if (existing != null && existing.Count > 0) {
                    if (id == null || id.Length == 0) {
                        throw new Exception("本地目录已存在同步任务");
                    }
                    if (!id.Equals(existing["pk_id"].ToString(), StringComparison.CurrentCultureIgnoreCase)) {
                        throw new Exception("本地目录已存在同步任务");
                    }
                }
                // Rejects nesting in either direction. The "/" suffix keeps siblings apart: for
                // "D:/a", "D:/a/b" conflicts as a child, but "D:/ab" does not, because it lacks
                // the "D:/a/" prefix.
                var syncList = ConfigManager.ListSyncConfigs();
                foreach (Dictionary<String, Object> data in syncList) {
                    var theLocalPath = data["localPath"].ToString();
                    if (theLocalPath.StartsWith(localPath + "/")) {
                        throw new Exception("该路径的子目录存在同步任务");
                    }
                    if (localPath.StartsWith(theLocalPath + "/")) {
                        throw new Exception("该路径的上级目录存在同步任务");
                    }
                }

                if (id == null || id.Length == 0) {
                    // The id returned by the insert is used for the re-query below.
                    id = FileSyncDatabase.InsertFileSync(id, localPath, spacePath, status, ignoreType, syncType);
                }
                else {
                    FileSyncDatabase.UpdateFileSync(id, localPath, spacePath, status, ignoreType, syncType);
                }
                // The row is re-read so the response reflects what was stored, then cached
                // directory status for localPath is dropped.
                sourceData = WrapperConfig(FileSyncDatabase.QueryFileSyncFromId(id));
                FileSyncStatus.RemoveAllDirStatus(localPath);
            }
            catch (Exception e) {
                KLogs.error(e, "addSync");
                errmsg = e.Message;
            }
            // Example output: {"code":0,"data":{"id":...}} on success, {"code":1,"msg":...} on
            // error.
            if (errmsg.Length > 0) {
                result.Add("code", 1);
                result.Add("msg", errmsg);
            }
            else {
                result.Add("code", 0);
                result.Add("data", sourceData);
            }
            return KJsonTools.ObjectToJson(result);
        }

        /// <summary>
        /// Returns an empty list when there are no rows. If an exception happens partway, it is
        /// logged and the entries wrapped so far are returned.
        /// </summary>
        public static List<Dictionary<String, Object>> ListSyncConfigs() {
            var result = new List<Dictionary<String, Object>>();
            try {
                var resultList = FileSyncDatabase.ListFileSyncs();
                if (resultList == null || resultList.Count <= 0) {
                    return result;
                }
                foreach (Dictionary<String, Object> data in resultList) {
                    result.Add(WrapperConfig(data));
                }
            }
            catch (Exception e) {
                KLogs.error(e, "获取文件夹同步策略失败");
            }
            return result;
        }

        /// <summary>
        /// Maps database columns to the keys the page uses. status is parsed from its string form,
        /// so a non-numeric i_status throws, which ListSyncConfigs and UpsetSyncConfig catch.
        /// </summary>
        private static Dictionary<String, Object> WrapperConfig(Dictionary<String, Object> dbConfig) {
            return new Dictionary<String, Object>() {
                {
                    "id", dbConfig["pk_id"].ToString()
                },
                {
                    "localPath", dbConfig["tx_localpath"].ToString()
                },
                {
                    "spacePath", dbConfig["tx_spacepath"].ToString()
                },
                {
                    "status", int.Parse( dbConfig["i_status"].ToString())
                },
                {
                    "ignoreType", dbConfig["tx_ignoretype"].ToString()
                },
                {
                    "syncType",dbConfig["tx_syncType"].ToString() }
            };
        }

        /// <summary>
        /// Returns true only when the delete call returns without throwing; unlike UpsetSyncConfig,
        /// it does not clear directory status.
        /// </summary>
        public static Boolean DeleteSyncConfig(String id) {
            var sucess = false;
            try {
                FileSyncDatabase.DeleteFileSyncById(id);
                sucess = true;
            }
            catch (Exception e) {
                KLogs.error(e, "文件夹同步策略删除失败", id);
            }
            return sucess;
        }
        #endregion


    }
}
