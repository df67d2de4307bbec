using System;
using System.IO;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.Tests.Commons;
using kabalaserver;
using Xunit;

namespace kabala.Tests.Sdk
{
    /// <summary>The SDK keeps one static session: its test classes run one at a time, after the others.</summary>
    [CollectionDefinition("sdk", DisableParallelization = true)]
    public class SdkCollection
    {
    }

    /// <summary>The replacement server on a free loopback port with its own data folder, and admin's session.</summary>
    public class ServerFixture : IDisposable
    {
        public readonly KabalaServer Server;
        public readonly string Endpoint;
        public readonly Session Admin;
        public readonly string Local;

        public ServerFixture()
        {
            string home = TestHome.Dir("sdk-" + Guid.NewGuid().ToString("N"));
            Local = Path.Combine(home, "local");
            Directory.CreateDirectory(Local);
            Server = new KabalaServer(Path.Combine(home, "server"), KabalaServer.FreePort());
            Server.Start();
            Endpoint = Server.Endpoint;
            Admin = Login("admin", "admin123");
        }

        /// <summary>Signs in as LoginControl does.</summary>
        public Session Login(string user, string password)
        {
            return KabalaLogin.loginbypasswd(Endpoint, user, password, KCommonTools.GetMacAddress());
        }

        /// <summary>Installs the session as LoginControl does, then points the data folders back at the temp folder.</summary>
        public void Use(Session session)
        {
            KabalaSession.session(Endpoint, session);
            commons.KUserProfile.SetRunDataHome(TestHome.Dir("datas"));
            TestHome.SetEnv();
        }

        public string LocalFile(string name, byte[] content)
        {
            string path = Path.Combine(Local, Guid.NewGuid().ToString("N") + "-" + name);
            File.WriteAllBytes(path, content);
            return path;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
