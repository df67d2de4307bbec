/*
 * Drives the login dialog from its page script. An instance is registered with the browser so the
 * page can call its methods. Each call either forwards to the static window helpers or starts a
 * worker thread. A login runs an upgrade check, then threadLogin and doLogin: wrapperLogin asks
 * the server for a public key, encodePassword encrypts the password, the session is recorded, the
 * login data is saved and a JSON result goes back to the page. renewLogin replays the saved login
 * without the page. The key travels through the shared static _rsakey, so wrapperLogin must run
 * before encodePassword.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using com.zalsalio.kabala.commons;
using System.IO;
using System.Windows.Forms;
using kabala.sdk;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using System.Threading;
using System.Text;
using kwindeamon;
using kwinhelper;
using commons;

namespace bratevio
{
    /// <summary>
    /// Its public instance methods are reached from page script, while its static methods are
    /// called from other code without an instance.
    /// </summary>
    public class LoginControl
    {
        /// <summary>
        /// Restores the height that matches the current endpoint setting, 490 or 440 pixels.
        /// </summary>
        public void restSize()
        {
            LoginWindow.restSize();
        }
        public void minWindow()
        {
            LoginWindow.minWindow();
        }
        public void closeWindow()
        {
            LoginWindow.closeWindow();
        }
        public void showWindow()
        {
            LoginWindow.showNormal();
        }

        /// <summary>
        /// 测试开给网址是否可以访问
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public string urlexist(string ip, string uri)
        {
            try
            {
                string url = ip + uri;
                if (url.StartsWith("http"))
                {
                    if (KHttpClient.doGetSize(url) > 0)
                    {
                        return url;
                    }
                }
                else
                {
                    if (KHttpClient.doGetSize("http://" + url, 1000, 1000) > 0)
                    {
                        return "http://" + url;
                    }
                    if (KHttpClient.doGetSize("http://" + url, 1000, 1000) > 0)
                    {
                        return "http://" + url;
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                KLogs.error(e);
                return "";
            }
        }

        /// <summary>
        /// 检查离线模式是否可用
        /// </summary>
        /// <returns></returns>
        public string checkoffline()
        {
            // Returns strings, not a bool: "true" only when the webdriver flag is off and the
            // offline flag is on, and "false" in every other case.
            if (KParam.enableWebdriver == true)
            {
                return "false";
            }
            if (KParam.enableOffline == false)
            {
                return "false";
            }
            if (KParam.enableOffline == true)
            {
                return "true";
            }
            return "false";
        }

        /// <summary>
        /// 开始离线模式
        /// </summary>
        public void startoffline()
        {
            // The work runs on a new thread so the page call returns at once; nothing happens if
            // the login window was never created.
            Thread thread = new Thread(delegate ()
            {
                if (LoginWindow.window != null)
                {
                    // The global offline flag is set first, before the mount is attempted, and it
                    // stays set even if the mount fails.
                    KGlobal.OfflineMode = true;
                    try
                    {
                        bratevio.dokan.offline.DokanOffline.DokanInit(ConfigManager.getLastUserId());
                    }
                    catch (Exception e)
                    {
                        // A drive that cannot be mounted (no Dokan driver) is logged; offline mode runs on.
                        KLogs.error(e);
                    }
                    // The tray is built on the start icon's UI thread, whose loop runs on once the
                    // login dialog's ends; the window is hidden on its own UI thread: a Hide from
                    // this worker thread hangs under Mono.
                    Tray.invoke(new MethodInvoker(delegate ()
                    {
                        Tray tray = new Tray(null);
                        tray.initoffline();
                    }));
                    // The page is told to reset its offline state before the dialog is hidden;
                    // this call does not wait for the script to finish.
                    LoginWindow.invokeJS("CSharpJS_ResetOffline()", false);
                    LoginWindow.window.Invoke(new MethodInvoker(LoginWindow.window.Hide));
                }
            });
            thread.Start();
        }

        public void asyncOpenMainWindow() {
            Thread thread = new Thread(threadOpenWindow);
            // A window's thread must be STA.
            thread.SetApartmentState(ApartmentState.STA);
            string[] parameters = new string[0];
            thread.Start(parameters);
        }

        /// <summary>
        /// Runs on the STA thread started by asyncOpenMainWindow. Application.Run starts a message
        /// loop for the main window on this thread and blocks until that window closes, so the
        /// thread lives as long as the window does.
        /// </summary>
        public static void threadOpenWindow(object parameters) {
            if (LoginWindow.window != null) {
                // Hidden on its own thread: a Hide from this one hangs under Mono.
                LoginWindow.window.Invoke(new MethodInvoker(LoginWindow.window.Hide));
            }

            Application.Run(new MainWindow());
        }


        /// <summary>
        /// Signs in again from saved settings with no page involved. It first revives the last
        /// stored session; if that fails in any way, it does a fresh password login and stores the
        /// new session for next time. Returns true on either success and false only when both fail.
        /// </summary>
        public static bool renewLogin() {
            string username = ConfigManager.getLastUsername();
            string password = ConfigManager.getLastPassword();
            string endpoint = ConfigManager.getLastAddress();
            string protocol = ConfigManager.getLastProtocol();
            string serverAddress = "";
            string serverPassword = password;

            //查询服务
            wrapperLogin(endpoint, password, out serverAddress, out serverPassword);
            if (!serverAddress.StartsWith("http"))
            {
                serverAddress = protocol + serverAddress;
            }

            if (!serverAddress.StartsWith("http"))
            {
                serverAddress =  "http://" + serverAddress;
            }

            //尝试继续使用之前的session
            try
            {
                // A missing session is turned into an exception so it takes the same fallback path
                // as a failure from the two calls below.
                Session session = ConfigManager.getLastSession();
                if (session == null) {
                    throw new Exception("session not alive");
                }

                KabalaSession.session(serverAddress, session);

                KabalaSession.testSession();

                KGlobal.sessionLoginId = username;

                KLogs.info("使用上一次会话自动登陆 " + session.accesskey.accesskeyid);
                return true;
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
                //使用账号自动重连
                try
                {
                    //获取机器码
                    string[] macAddresses = KCommonTools.GetMacAddress();

                    // The password here is serverPassword, which wrapperLogin has encrypted when
                    // the server supplied a key.
                    Session user = KabalaLogin.loginbypasswd(serverAddress, username, serverPassword, macAddresses);
                    KLogs.info("用户自动重连成功" ,username);

                    kabala.sdk.KabalaSession.session(serverAddress, user);
                    KGlobal.sessionLoginId = username;

                    //保存到本地
                    ConfigManager.setLastSession(user);
                    return true;
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the upgrade check on the calling thread and starts the login thread only after it.
        /// When an upgrade is optional or forced, the prompt, download and install run on their own
        /// thread, and login starts there only if the process is not being ended. For a status that
        /// matches none of the three models, no login is started.
        /// </summary>
        public void asyncLogin(string protocol, string address, string username, string password, string logintype)
        {
            // Only the upgrade check uses this combined address; the login thread receives
            // protocol and address separately.
            string server = address;
            if (!server.StartsWith("http"))
            {
                server = protocol + address;
            }

            string appname = "kabaladriver";
            string version = new ConfigManager().getKabalaVersion();
            KLogs.info(server, appname, version);

            //检查升级
            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1011") + "...\")", false);
            int status = KUpgrade.checkUpgrade(server, appname, version);
            if (KUpgrade.UpgradeModel_NO == status)
            {
                //异步登陆
                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1012") + "...\")", false);
                Thread thread = new Thread(threadLogin);
                // The array order is the order threadLogin unpacks: protocol, address, username,
                // password, logintype.
                string[] parameters = new string[] { protocol, address, username, password, logintype };
                thread.Start(parameters);
            }
            else if (KUpgrade.UpgradeModel_Optional == status)
            {

                new Thread(delegate ()
                {
                    // An optional upgrade defaults to logging in. Login is skipped only after the
                    // installer has been launched, so a declined prompt, a download that yields no
                    // file or a failed upgrade all still lead to login.
                    bool enableLogin = true;
                    try
                    {
                        if (KDialogTools.confirm(KLanguage.getValue("k.upgraderemind"), KLanguage.getValue("k.1013")))
                        {

                            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1014") + "...\")", false);
                            //下载
                            string sfile = KUpgrade.doUpgrade(server, appname, version);
                            if (KFileTools.isFile(sfile))
                            {
                                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1015") + "...\")", false);
                                //安装
                                KUpgrade.startUpgradeForInnosetup(sfile, KCommonTools.getExeParentPath());
                                enableLogin = false;
                                //关闭软件
                                Program.shutdownIPC();
                                KCommonTools.exit();
                                // Ends the process right after the installer is started; nothing
                                // after this line runs.
                                Environment.Exit(0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                        KDialogTools.message(KLanguage.getValue("k.1016", new string[] { e.Message }));
                    }

                    if (enableLogin)
                    {
                        //异步登陆
                        LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1012") + "...\")", false);
                        Thread thread = new Thread(threadLogin);
                        string[] parameters = new string[] { protocol, address, username, password, logintype };
                        thread.Start(parameters);
                    }

                }).Start();
            }else if( KUpgrade.UpgradeModel_Force == status)
            {
                new Thread(delegate ()
                {
                    // A forced upgrade defaults to not logging in. Declining or any exception ends
                    // the process, and login goes ahead only when the prompt was accepted but the
                    // download produced no file.
                    bool enableLogin = false;
                    try
                    {
                        if (KDialogTools.confirm(KLanguage.getValue("k.upgraderemind"), KLanguage.getValue("k.1017")))
                        {

                            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1014") + "...\")", false);
                            //下载
                            string sfile = KUpgrade.doUpgrade(server, appname, version);
                            if (KFileTools.isFile(sfile))
                            {
                                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1015") + "...\")", false);
                                //安装
                                KUpgrade.startUpgradeForInnosetup(sfile, KCommonTools.getExeParentPath());
                                //关闭软件
                                Program.shutdownIPC();
                                KCommonTools.exit();
                                Environment.Exit(0);
                            }
                            else
                            {
                                enableLogin = true;
                            }
                        }
                        else
                        {
                            //关闭软件
                            Program.shutdownIPC();
                            KCommonTools.exit();
                            Environment.Exit(0);
                        }
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                        //关闭软件
                        Program.shutdownIPC();
                        KCommonTools.exit();
                        Environment.Exit(0);
                    }

                    if (enableLogin)
                    {
                        //异步登陆
                        LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + KLanguage.getValue("k.1012") + "...\")", false);
                        Thread thread = new Thread(threadLogin);
                        string[] parameters = new string[] { protocol, address, username, password, logintype };
                        thread.Start(parameters);
                    }

                }).Start();
            }

        }

        /// <summary>
        /// Set by wrapperLogin from the server's reply and read by encodePassword. It is shared by
        /// all threads and holds the last key received.
        /// </summary>
        private static string _rsakey = "";
        public static void threadLogin(object parameters)
        {
            // Expects the five-element string array built in asyncLogin; any other type or a
            // shorter array throws here.
            string[] ps = (string[])parameters;
            string result = doLogin(ps[0], ps[1], ps[2], ps[3], ps[4]);

            // The result is JSON object text, so it is spliced into the call as an object literal,
            // e.g. CSharpCallback_LoginAfter({"code":0,"message":"OK"}).
            LoginWindow.invokeJS("CSharpCallback_LoginAfter(" + result + ")", false);
        }




        public enum LoginWithType
        {
            Password,Scancode
        }
        /// <summary>
        /// Never throws. Every failure is caught and becomes {"code":1,"message":...}, success
        /// gives code 0 and "OK", and both are returned as a JSON string.
        /// </summary>
        public static string doLogin(string protocol,string address,string username,string password,string logintype) {
            //不需要开机启动
            KGlobal.startupOnBoot = false;

            Dictionary<string, object> row = new Dictionary<string, object>();
            try
            {
                // endpoint is the address as typed with the chosen protocol; it is the fallback
                // target if the first login fails at the network level.
                string endpoint = protocol + address;
                string serverAddress = "";
                string serverPassword = password;
                
                //查询服务
                wrapperLogin(address, password, out serverAddress, out serverPassword);

                // wrapperLogin hands back the address it was given, so serverAddress here is the
                // plain address; it is empty only when the address was, and then endpoint is used.
                if (serverAddress == null || serverAddress.Length == 0) {
                    serverAddress = endpoint;
                }

                if (!serverAddress.StartsWith("http"))
                {
                    serverAddress = protocol + serverAddress;
                }

                //获取机器码
                string[] macAddresses = KCommonTools.GetMacAddress();


                //直连登陆
                Session session = null;
                try
                {
                    KLogs.info("Login by " + serverAddress);
                    session = KabalaLogin.loginbypasswd(serverAddress, username, serverPassword, macAddresses);
                }
                catch (Exception e) {
                    KLogs.error(e);
                    // Only network failures trigger the second try: WebException, IOException, or
                    // a message containing "404" past its first character. The retry also happens
                    // only when it would reach a different address; any other error is rethrown to
                    // the outer catch.
                    if (e is System.Net.WebException || e is System.IO.IOException || e.Message.IndexOf("404") > 0)
                    {
                        if (!serverAddress.Equals(endpoint))
                        {
                            KLogs.info("Login Two  "+ endpoint);
                            session = KabalaLogin.loginbypasswd(endpoint, username, serverPassword, macAddresses);
                            // serverAddress follows the retry so the stored session and the saved
                            // protocol below match the address that worked.
                            serverAddress = endpoint;
                        }
                        else {
                            throw e;
                        }
                    }
                    else {
                        throw  e;
                    }
                }
              

                //登陆成功
                KLogs.info("用户登录成功", username, serverAddress);

                //会话保存到session管理器
                kabala.sdk.KabalaSession.session(serverAddress, session);
                KGlobal.sessionLoginId = username;

                //获取访问协议
                Uri url = new Uri(serverAddress);
                protocol = url.Scheme + "://";

                //保存配置
                ConfigManager.saveLoginData(protocol, address, username, password, logintype, KJsonTools.ObjectToJson(session));

                // Reached only after login, session registration and saving have all succeeded.
                row.Add("code", 0);
                row.Add("message", "OK");
            }
            catch (Exception e )
            {
                KLogs.error(e, username);
                row.Add("code", 1);
                row.Add("message", e.Message);
            }

            return KJsonTools.Map2Json(row);

        }

        /// <summary>
        /// 查询服务器
        /// </summary>
        public static void wrapperLogin(string endpoint, string password, out string submitEndpoint, out string submitPassword)
        {
            // Both outputs start as the inputs and submitEndpoint is never changed below, so only
            // the password can differ on return.
            submitEndpoint = endpoint;
            submitPassword = password;
            Dictionary<string, object> server = KabalaApis.queryServer(endpoint);
            if (server != null && server.Count > 0) {
                // When the reply has an rsakey, the key is stored for encodePassword and the
                // password is encrypted; an error in either step is logged and the password stays
                // as given. A null or empty reply leaves both outputs equal to the inputs.
                if (server.ContainsKey("rsakey")) {
                    try {
                        LoginControl._rsakey = server["rsakey"].ToString();
                        submitPassword = LoginControl.encodePassword(password);
                    }
                    catch (Exception e) {
                        KLogs.error(e);
                    }
                }
            }
        }
        /// <summary>
        /// 加密密码
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string encodePassword(string password)
        {
            try
            {
                // The key text is read as a Base64 public key. Its modulus and exponent are
                // rewritten as an RSAKeyValue XML string, which is then loaded into the .NET RSA
                // provider.
                RsaKeyParameters key = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(_rsakey));
                string str = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                    Convert.ToBase64String(key.Modulus.ToByteArrayUnsigned()),
                    Convert.ToBase64String(key.Exponent.ToByteArrayUnsigned()));

                RSACryptoServiceProvider r = new RSACryptoServiceProvider();
                r.FromXmlString(str);

                // The UTF-8 password is encrypted with PKCS#1 v1.5 padding (false selects it over
                // OAEP) and returned as Base64; a 2048-bit key gives 256 bytes, or 344 Base64
                // characters.
                return Convert.ToBase64String(r.Encrypt(Encoding.UTF8.GetBytes(password), false));
                
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return password;
        }
    }
}
