/*
 * Runs the offline cache job for one cloud folder inside its progress window and checks that the
 * file lands in the local cache. The constructor loads the job window language before any window
 * is shown.
 */
using System;
using System.IO;
using System.Text;
using bratevio.dokan;
using bratevio.dokan.offline;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using kabala.Tests.Ui;
using kabala.ui;
using Xunit;

namespace kabala.Tests.Offline
{
    /// <summary>
    /// The offline cache job (OfflineCacheJobImpl, as DokanOffline.DoDownloads builds it for the
    /// context menu's download) in its progress window: it fills the offline drive's cache.
    /// </summary>
    [Collection("sdk")]
    public class CacheJobTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        public CacheJobTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            JobWindows.LoadLanguage();
        }

        [Fact]
        public void CloudFolderIsDownloadedIntoTheCache()
        {
            string docs = KabalaSpace.mkdir("@" + KabalaSession.getAccesskeyUserId() + "/" + Guid.NewGuid().ToString("N") + "/docs", null).path;
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("a.txt", Encoding.UTF8.GetBytes("cached")), null, docs + "/a.txt", null)));
            string local = DokanPath.ParseLocalFromSpace(docs);

            // The job's target is the parent of the folder's cache path, so docs is rebuilt
            // beneath it from the space path.
            var job = new OfflineCacheJobImpl(KFileTools.getParentPath(local), new string[] { docs });
            // Start shows the job's UI through ShowUI, and Finish returns the job's stats once it
            // is done.
            JobStat stat = JobWindows.Finish(JobWindows.Start(() => KabalaSystemUI.ShowUI(job)), job);

            Assert.Single(stat.successDatas);
            // The file arrives under the folder's cache path with its uploaded text.
            Assert.Equal("cached", File.ReadAllText(Path.Combine(local, "a.txt")));
        }
    }
}
