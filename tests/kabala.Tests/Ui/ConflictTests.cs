/*
 * Tests how a download settles a clash with an existing local file through the conflict window.
 * DownloadAndChoose uploads a 2000-byte file to a new server folder and writes a different
 * 1500-byte file of the same name locally. It then runs a download job in the UI on its own STA
 * thread, waits for the conflict window, checks its title, presses the chosen button and waits for
 * the job to end. Each test compares the local bytes with one of the two contents and checks which
 * statistics list holds the file.
 */
using System;
using System.IO;
using System.Threading;
using kabala.sdk;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using kabala.ui;
using Xunit;

namespace kabala.Tests.Ui
{
    /// <summary>A download that meets a different local file asks in its conflict window; the button pressed there decides.</summary>
    [Collection("sdk")]
    public class ConflictTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        /// <summary>
        /// The two contents differ in length, so the final bytes show at once which side was kept.
        /// </summary>
        private static readonly byte[] Server = JobTests.Bytes(2000, 21);
        private static readonly byte[] Local = JobTests.Bytes(1500, 22);

        public ConflictTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            // Loads the language texts first, because the window's title and button labels are
            // compared against them.
            JobWindows.LoadLanguage();
        }

        /// <summary>Downloads a file onto a different local one and presses the conflict window's button; gives the local file's bytes after the job.</summary>
        private byte[] DownloadAndChoose(string button, out JobStat stat)
        {
            // mkdir returns the created folder, and its path plus /c.txt becomes the server file's
            // space path.
            string spacepath = KabalaSpace.mkdir("@" + KabalaSession.getAccesskeyUserId() + "/" + Guid.NewGuid().ToString("N"), null).path + "/c.txt";
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("c.txt", Server), null, spacepath, null)));
            string ldir = Path.Combine(fx.Local, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ldir);
            File.WriteAllBytes(Path.Combine(ldir, "c.txt"), Local);
            DownloadJobImpl job = new DownloadJobImpl(ldir, new string[] { spacepath });
            Thread ui = JobWindows.Start(() => KabalaUI.ShowUI(job));

            ProcessMsgForm form = JobWindows.WaitForm<ProcessMsgForm>();
            Assert.Equal(commons.KLanguage.getValue("k.conflictremind"), form.Text);
            // The button argument is a language key, looked up to the label the button shows.
            JobWindows.Click(form, commons.KLanguage.getValue(button));

            stat = JobWindows.Finish(ui, job);
            return File.ReadAllBytes(Path.Combine(ldir, "c.txt"));
        }

        [Fact]
        public void SkipKeepsTheLocalFile()
        {
            JobStat stat;
            Assert.Equal(Local, DownloadAndChoose("k.buton.skip", out stat));
            // A skip is recorded as exactly one entry in skipDatas.
            Assert.Single(stat.skipDatas);
        }

        [Fact]
        public void OverwriteReplacesTheLocalFile()
        {
            JobStat stat;
            Assert.Equal(Server, DownloadAndChoose("k.button.overwrite", out stat));
            Assert.Single(stat.successDatas);
        }
    }
}
