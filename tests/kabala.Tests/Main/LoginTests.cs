using System;
using System.IO;
using bratevio;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.Tests.Commons;
using kabala.Tests.Sdk;
using kabalaserver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace kabala.Tests.Main
{
    /// <summary>The login rules of bratevio.exe, through LoginControl and ConfigManager as the login page and the restart call them.</summary>
    [Collection("sdk")]
    public class LoginTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture fx;
        private readonly string address;

        public LoginTests(ServerFixture fx)
        {
            this.fx = fx;
            // What the user types in the page's server field: the address without its protocol.
            address = new Uri(fx.Endpoint).Authority;
        }

        /// <summary>The login page's call (asyncLogin's thread) with what the page passes.</summary>
        private static JObject Login(string address, string user, string password)
        {
            return JObject.Parse(LoginControl.doLogin("http://", address, user, password, "Password"));
        }

        [Fact]
        public void WrongPasswordGivesTheServersMessageAndSavesNoLogin()
        {
            commons.KUserProfile.SetRunDataHome(TestHome.Dir("login-" + Guid.NewGuid().ToString("N")));

            JObject result = Login(address, "admin", "nope");

            Assert.Equal(1, (int)result["code"]);
            Assert.Contains("wrong user or password", (string)result["message"]);
            Assert.Null(ConfigManager.getLastSession());
            Assert.Equal("", ConfigManager.getLastUsername());
        }

        [Fact]
        public void RestartUsesTheSavedSessionThenTheLastPassword()
        {
            Assert.Equal(0, (int)Login(address, "admin", "admin123")["code"]);
            Session saved = ConfigManager.getLastSession();
            Assert.Equal("u1", saved.userid);
            Assert.Equal("admin", ConfigManager.getLastUsername());

            // The saved session is still alive: it is taken over as it is.
            Assert.True(LoginControl.renewLogin());
            Assert.Equal(saved.accesskey.accesskeyid, KabalaSession.session().accesskey.accesskeyid);

            // The saved session is gone: the last password logs in, and the new session is saved.
            ConfigManager.destoryLogin();
            Assert.True(LoginControl.renewLogin());
            KabalaSession.testSession();
            Assert.NotEqual(saved.accesskey.accesskeyid, KabalaSession.session().accesskey.accesskeyid);
            Assert.Equal(KabalaSession.session().accesskey.accesskeyid, ConfigManager.getLastSession().accesskey.accesskeyid);
        }

        [Fact]
        public void RestartFailsWhenSessionAndPasswordAreBad()
        {
            Assert.Equal(0, (int)Login(address, "admin", "admin123")["code"]);
            // The server ends the saved session, and the password changed since.
            KabalaSession.destory();
            new ConfigManager().setLoginProp("lastpassword", "nope");

            Assert.False(LoginControl.renewLogin());
        }

        [Fact]
        public void PasswordIsSentRsaEncryptedWhenQueryserverGivesAKey()
        {
            string submitEndpoint, submitPassword;
            LoginControl.wrapperLogin(address, "admin123", out submitEndpoint, out submitPassword);
            Assert.Equal("admin123", submitPassword);

            KabalaServer rsaServer = new KabalaServer(TestHome.Dir("rsa-" + Guid.NewGuid().ToString("N")), KabalaServer.FreePort());
            rsaServer.UseRsa = true;
            rsaServer.Start();
            try
            {
                string rsaAddress = new Uri(rsaServer.Endpoint).Authority;
                LoginControl.wrapperLogin(rsaAddress, "admin123", out submitEndpoint, out submitPassword);
                Assert.Equal(rsaAddress, submitEndpoint);
                Assert.NotEqual("admin123", submitPassword);

                // The server only accepts the password it can decrypt with its key.
                Assert.Equal(0, (int)Login(rsaAddress, "admin", "admin123")["code"]);
                KabalaSession.testSession();
            }
            finally
            {
                rsaServer.Stop();
            }
        }

        [Fact]
        public void SettingsFileOfTheInstallFolderTurnsOfflineModeOn()
        {
            string install = TestHome.Dir("param-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(install, "config"));
            File.WriteAllText(Path.Combine(install, "config/param.xml"),
                "<param><enableOffline>true</enableOffline><Driver_PdfStrictWrite>acrord32, foxit</Driver_PdfStrictWrite></param>");
            try
            {
                Assert.Equal("false", new LoginControl().checkoffline());
                KParam.initParam(install);
                Assert.Equal("true", new LoginControl().checkoffline());
                Assert.Equal(new[] { "acrord32", "foxit" }, KParam.Driver_PdfStrictWrite);
                // Options the file leaves out keep their defaults.
                Assert.Equal(3, KParam.JobThreadCount);
            }
            finally
            {
                KParam.initParam();
            }
        }

        [Fact]
        public void FirstConfigKeepsTheProxyPasswordOutOfTheFile()
        {
            new ConfigManager().saveFirstConfig("{\"language\":\"\",\"showendpoint\":\"true\",\"useproxy\":\"false\",\"address\":\"\",\"username\":\"u\",\"password\":\"proxy-secret\"}");

            Assert.DoesNotContain("proxy-secret", File.ReadAllText(ConfigManager.getKUserPath()));
            Assert.Equal("proxy-secret", new ConfigManager().getFirstConfig()["password"]);
        }

        /// <summary>Removes the user.xml the login wrote beside the test assembly, and points the data folders back at the temp folder.</summary>
        public void Dispose()
        {
            File.Delete(ConfigManager.getKUserPath());
            commons.KUserProfile.SetRunDataHome(TestHome.Dir("datas"));
            TestHome.SetEnv();
        }
    }
}
