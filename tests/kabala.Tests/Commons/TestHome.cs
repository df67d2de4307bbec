using System;
using System.IO;

namespace kabala.Tests.Commons
{
    /// <summary>Points every data and log folder of commons at one temp folder, once per run, removed at the end.</summary>
    public static class TestHome
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "kabala-tests-" + Guid.NewGuid().ToString("N"));

        static TestHome()
        {
            Directory.CreateDirectory(Root);
            SetEnv();
            EventHandler clean = (s, e) => { log4net.LogManager.Shutdown(); try { Directory.Delete(Root, true); } catch (Exception) { } };
            AppDomain.CurrentDomain.DomainUnload += clean;
            AppDomain.CurrentDomain.ProcessExit += clean;
        }

        /// <summary>Points the env folders at the temp folder (again after code such as KabalaSession.session moved them).</summary>
        public static void SetEnv()
        {
            foreach (string name in new[] { "log4net.homedir", "leveldb.data.home", "sqlite.data.home", "filedb.data.home" })
                Environment.SetEnvironmentVariable(name, Path.Combine(Root, name));
        }

        public static string Dir(string name)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
