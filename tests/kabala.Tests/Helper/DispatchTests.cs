using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.upload;
using kabala.Tests.Commons;
using kabala.Tests.Sdk;
using Xunit;

namespace kabala.Tests.Helper
{
    /// <summary>
    /// kwinhelper.exe started as the browser starts it, with a session URL from the replacement server's
    /// askhelper, from a temp copy of the installed folder bin/kwinhelper/bin (own HOME and registry).
    /// </summary>
    [Collection("sdk")]
    public class DispatchTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture fx;
        private readonly string dir = TestHome.Dir("kwinhelper-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder output = new StringBuilder();
        private Process helper;

        public DispatchTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            string installed = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../bin/kwinhelper/bin"));
            foreach (string f in Directory.GetFiles(installed, "*", SearchOption.AllDirectories))
            {
                string name = f.Substring(installed.Length + 1);
                // Not the logs and data of a run made in place.
                if (name.StartsWith("logs/") || name.StartsWith("datas/")) continue;
                string to = Path.Combine(dir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }

        /// <summary>The session URL the web client asks for (askhelper) and hands to the helper.</summary>
        private static string SessionUrl(string op, string data)
        {
            var payload = new Dictionary<string, object> { { "op", "askhelper" }, { "helperop", op }, { "helperdata", data } };
            return ResponseJSON.toDataString(KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true));
        }

        private string Upload(string path, string text)
        {
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile(Path.GetFileName(path), Encoding.UTF8.GetBytes(text)), null, path, null)));
            return path;
        }

        private Process Start(string protocol, string sessionUrl)
        {
            return Start(protocol + Convert.ToBase64String(Encoding.UTF8.GetBytes(sessionUrl)));
        }

        private Process Start(string arg)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "kwinhelper.exe") + "\" \"" + arg + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir
            };
            psi.EnvironmentVariables["HOME"] = dir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The test run's data folders are not the helper's: it finds its own beside the exe.
            foreach (string name in new[] { "leveldb.data.home", "sqlite.data.home", "filedb.data.home" }) psi.EnvironmentVariables.Remove(name);
            helper = Process.Start(psi);
            helper.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            helper.BeginOutputReadLine();
            return helper;
        }

        [Fact]
        public void MailDownloadsThePathsAndAttachesThemToANewMail()
        {
            string folder = KabalaSpace.mkdir("@team/" + Guid.NewGuid().ToString("N"), null).path;
            string a = Upload(folder + "/a.txt", "first"), b = Upload(folder + "/b.txt", "second");

            Process p = Start("khelper://mail/", SessionUrl("download", "{\"paths\":[\"" + a + "\",\"" + b + "\"]}"));

            Assert.True(p.WaitForExit(60000), "the helper exits after the mail");
            p.WaitForExit(); // the output is read to its end
            Assert.Equal(0, p.ExitCode);
            string display = output.ToString().Split('\n').Single(l => l.StartsWith("[outlook] display:"));
            Assert.Contains("a.txt", display);
            Assert.Contains("b.txt", display);
        }

        [Fact]
        public void OpenDownloadsAReadOnlyCopy()
        {
            string folder = KabalaSpace.mkdir("@team/" + Guid.NewGuid().ToString("N"), null).path;
            string a = Upload(folder + "/a.txt", "read me");

            Start("khelper://op/", SessionUrl("open", "{\"spacepath\":\"" + a + "\"}"));

            // Mono opens no document in its program: the helper then waits on its message box, killed at the end.
            string copy = null;
            Stopwatch sw = Stopwatch.StartNew();
            while (copy == null && sw.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(200);
                string datas = Path.Combine(dir, "datas");
                copy = Directory.Exists(datas) ? Directory.GetFiles(datas, "a.txt", SearchOption.AllDirectories).FirstOrDefault(f => new FileInfo(f).IsReadOnly) : null;
            }
            Assert.NotNull(copy);
            Assert.Contains("/kabalahelper/", copy);
            Assert.Equal("read me", File.ReadAllText(copy));
        }

        [Fact]
        public void AnonymousDownloadCountsAPathItCannotFindAsAnError()
        {
            string folder = KabalaSpace.mkdir("@team/" + Guid.NewGuid().ToString("N"), null).path;
            string a = Upload(folder + "/a.txt", "shared");
            var share = KJsonTools.Json2Map(ResponseJSON.toDataString(KHttpSignture.DoPost(KabalaSession.parseSpaceApiOfSpath(folder), new Dictionary<string, object> { { "op", "doshare" }, { "dirpath", folder } }, true)));
            var job = new kwinhelper.AnonymousDownloadJobImpl(KJsonTools.getValue(share, "api"), dir, new[] { a, folder + "/gone.txt" });

            job.start();

            Assert.Equal("shared", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal(folder + "/gone.txt", job.stat().errorDatas.Single()[0]);
        }

        [Fact]
        public void LocalServerStillAnswersAfterABrowsersPreflight()
        {
            Start("khelper://kfseditor/websocket");
            Func<string, string> send = method =>
            {
                var request = System.Net.WebRequest.Create("http://localhost:31211/?jsonpcb=cb&op=none");
                request.Method = method;
                request.Timeout = 10000;
                using (var response = request.GetResponse()) return new StreamReader(response.GetResponseStream()).ReadToEnd();
            };
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                try { send("OPTIONS"); break; }
                catch (System.Net.WebException) { if (sw.Elapsed.TotalSeconds > 60) throw; Thread.Sleep(500); }
            }

            Assert.Equal("cb(true)", send("GET"));
        }

        public void Dispose()
        {
            try { if (helper != null && !helper.HasExited) { helper.Kill(); helper.WaitForExit(10000); } } catch (Exception) { }
        }
    }
}
