using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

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
            // The balloon tray (commons.Tray) gets no UI thread of its own here: under Mono its message
            // loop can take the X event a dialog's scroll waits for (ScrollWindow), which stops every
            // window of the run. Its balloons are dropped (a post to a control without a window fails, logged).
            typeof(global::commons.Tray).GetField("ui", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Control());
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
