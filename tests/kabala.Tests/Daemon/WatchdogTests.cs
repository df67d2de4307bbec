using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using kabala.Tests.Commons;
using kwindeamon;
using Xunit;

namespace kabala.Tests.Daemon
{
    /// <summary>
    /// The watchdog kwindeamon.exe started with mono from a temp copy of the program folder, whose
    /// bratevio.exe is a stand-in that writes its arguments and working folder to restarted.txt.
    /// </summary>
    public class WatchdogTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "kwindeamon-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> started = new List<Process>();

        public WatchdogTests()
        {
            // Without a display the daemon fails at start, and its crash restart starts it again and again.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run under xvfb-run");
            TestHome.SetEnv();
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config"))
                    File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
            CompilerResults stand = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "bratevio.exe") },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/restarted.txt\", string.Join(\" \", a) + \"\\n\" + System.Environment.CurrentDirectory); } }");
            Assert.False(stand.Errors.HasErrors);
        }

        private Process StartDaemon()
        {
            // Started from another folder: the daemon must find bratevio.exe in its own.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "kwindeamon.exe") + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            // The IPC sockets live in the temp folder: the daemon's must be this process's, whatever
            // TEMP an earlier test left set (Mono reads TEMP once, at the first GetTempPath).
            start.EnvironmentVariables["TMPDIR"] = Path.GetTempPath();
            Process p = Process.Start(start);
            started.Add(p);
            return p;
        }

        private static bool WaitFor(Func<bool> done, int seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        [Fact]
        public void SecondDaemonExitsWhileOneAnswers()
        {
            Process first = StartDaemon();
            Assert.True(WaitFor(ObserverApis.ObserverIsRuning, 30));

            Process second = StartDaemon();
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
            Assert.True(ObserverApis.ObserverIsRuning());
        }

        [Fact]
        public void LostClientIsStartedAgainFromTheDaemonFolder()
        {
            // The client's side as bratevio publishes it: ObserverService as "process" on its session port.
            Hashtable props = new Hashtable();
            props["portName"] = commons.KWinSession.ParseSessionIpcPort("bratevio");
            IpcChannel client = new IpcChannel(props, null, null);
            ChannelServices.RegisterChannel(client, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ObserverApis.ObserverService), "process", WellKnownObjectMode.SingleCall);

            StartDaemon();
            Assert.True(WaitFor(ObserverApis.ObserverIsRuning, 30));
            // While the client lives, the daemon's Keeplive call stays blocked and nothing is started.
            Thread.Sleep(3000);
            string marker = Path.Combine(dir, "restarted.txt");
            Assert.False(File.Exists(marker));

            ChannelServices.UnregisterChannel(client);
            Assert.True(WaitFor(() => File.Exists(marker), 60));
            Thread.Sleep(500);
            string[] lines = File.ReadAllLines(marker);
            Assert.Equal("restart", lines[0].Trim());
            Assert.Equal(dir, lines[1].TrimEnd('/'));
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(10000); } } catch (Exception) { }
            }
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }
}
