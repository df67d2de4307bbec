/*
 * Pins the commons helpers to their edge cases: null-tolerant and case-insensitive string rules,
 * path and number parsing, JSON round trips, millisecond time conversion, expiring caches, the
 * KCodeTools text cipher, and XML reads and writes on a file that does not exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using com.zalsalio.kabala.commons;
using Xunit;

namespace kabala.Tests.Commons
{
    public class ToolsTests
    {
        // Points the data and log folders at the temp folder before anything runs.
        private readonly string home = TestHome.Root;

        [Fact]
        public void StringRules()
        {
            // eq accepts null: two nulls are equal, a string and null are not, and letter case is
            // ignored.
            Assert.True(KStringTools.eq(null, null));
            Assert.False("a".eq(null));
            Assert.True("Desktop.INI".eq("desktop.ini"));
            Assert.True(new[] { "PDF", "doc" }.stringExit("pdf"));
            Assert.Equal("C:/a/b/c", KStringTools.ParsePath("C:\\a\\b//c"));
            // A non-numeric string yields -1 instead of throwing.
            Assert.Equal(-1, KStringTools.toLong("12x"));
            // "yes" is not read as true, and the default true is not returned for it either.
            Assert.False(KStringTools.toBool("yes", true));
            // 1536 / 1024 = 1.5, printed with two decimals and the unit.
            Assert.Equal("1.50 KB", KStringTools.formatSize(1536));
            Assert.Equal("a,b", KStringTools.strings2string(new[] { "a", "b" }, ","));
            Assert.Equal(32, "x".ToMD5().Length);
        }

        [Fact]
        public void JsonRules()
        {
            var map = new Dictionary<string, object> { { "a", "x" }, { "n", 2 }, { "z", null } };
            Dictionary<string, object> back = KJsonTools.Json2Map(KJsonTools.Map2Json(map));
            Assert.Equal("x", KJsonTools.getValue(back, "a"));
            // Numbers come back as strings, and a missing key comes back as an empty string.
            Assert.Equal("2", KJsonTools.getValue(back, "n"));
            Assert.Equal("", KJsonTools.getValue(back, "missing"));
            Assert.Null(KJsonTools.Json2Map(""));
            Assert.Equal(new[] { "p", "q" }, KJsonTools.Json2Array(KJsonTools.Array2Json(new[] { "p", "q" })));
            // An empty array turns into an empty string, not "[]".
            Assert.Equal("", KJsonTools.Array2Json(new string[0]));
        }

        [Fact]
        public void TimeRules()
        {
            var utc = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            long ms = KTimeTools.dateTime2JavaTime(utc);
            // This is milliseconds since the Unix epoch counted in UTC, and GetUnixTime must give
            // the same count.
            Assert.Equal(1577934245000L, ms);
            Assert.Equal(ms, KTimeTools.GetUnixTime(utc));
            Assert.Equal(utc, KTimeTools.javaLongTime2GMT(ms));
            // Epoch 0 is expected as 08:00, eight hours ahead of what javaLongTime2GMT gives for
            // the same count.
            Assert.Equal(new DateTime(1970, 1, 1, 8, 0, 0), KTimeTools.javaLongTime2DateTime(0));
            Assert.InRange(KTimeTools.getJavaLongTime() - KTimeTools.GetUnixTime(), -1000, 1000);
        }

        [Fact]
        public void CacheRules()
        {
            // An unregistered cache refuses writes with an exception but answers reads with null.
            Assert.Throws<Exception>(() => KCacheTools.setMyCache("unregistered", "k", 1));
            Assert.Null(KCacheTools.getMyCache("unregistered", "k"));

            // The entry must be gone after the 1500 ms sleep below, so the lifetime given here
            // must run out within that sleep.
            KCacheTools.registerCache("short", 1);
            KCacheTools.setMyCache("short", "k", "v");
            Assert.True(KCacheTools.containsMyCache("short", "k"));
            KCacheTools.setCache("d", 5, 60);
            Assert.Equal(5, KCacheTools.getCache("d"));
            Thread.Sleep(1500);
            Assert.Null(KCacheTools.getMyCache("short", "k"));
        }

        [Fact]
        public void CodeRoundTripAndXmlMissingNode()
        {
            string cipher = KCodeTools.desbase64Encrypt("http://127.0.0.1:8881 用户");
            Assert.NotEqual("http://127.0.0.1:8881 用户", cipher);
            Assert.Equal("http://127.0.0.1:8881 用户", KCodeTools.desbase64Decrypt(cipher));
            // Decrypting empty or non-cipher text gives an empty string instead of throwing.
            Assert.Equal("", KCodeTools.desbase64Decrypt(""));
            Assert.Equal("", KCodeTools.desbase64Decrypt("not a cipher"));

            // Neither the config folder nor the file exists yet. Reading gives "", and setElement
            // must create the file and the node path, as the read after it shows.
            string xml = Path.Combine(TestHome.Dir("xml"), "config/user.xml");
            Assert.Equal("", KXmlTools.getElement(xml, "/kabala/login/server"));
            KXmlTools.setElement(xml, "/kabala/login/server", cipher);
            KXmlTools.setElement(xml, "/kabala/language", "zh-CN");
            Assert.Equal(cipher, KXmlTools.getElement(xml, "/kabala/login/server"));
            // A missing node next to written ones still reads as an empty string.
            Assert.Equal("", KXmlTools.getElement(xml, "/kabala/login/username"));
        }
    }
}
