/*
 * Tests of the LevelDB key-value store and the SQLite wrapper, both of which keep their files in
 * the temp folder that the home field sets up. The first test writes, deletes and closes a table,
 * then reads it back. It then holds the table's lock from a second handle to show that a read
 * fails with an empty string. The second test creates a SQLite table, writes single and batched
 * rows through numbered parameters, and reads them back as string arrays and as dictionaries.
 */
using System.Collections.Generic;
using System.Linq;
using com.zalsalio.kabala.commons;
using Xunit;

namespace kabala.Tests.Commons
{
    public class StoreTests
    {
        // Points the data and log folders at the temp folder before anything runs.
        private readonly string home = TestHome.Root;

        [Fact]
        public void LevelDbTableKeepsDataAcrossReopen()
        {
            KLeveldb.set("reopen", "a", "1");
            KLeveldb.set("reopen", "b", "{\"x\":2}");
            KLeveldb.del("reopen", "a");
            KLeveldb.close("reopen");

            Assert.Equal("{\"x\":2}", KLeveldb.get("reopen", "b"));
            Assert.Null(KLeveldb.get("reopen", "a"));
            // alldatas gives key-value pairs, and only b is left because a was deleted before the
            // close.
            Assert.Equal(new[] { "b" }, KLeveldb.alldatas("reopen").Select(kv => kv.Key));
            Assert.Contains("reopen", KLeveldb.alldatabase());

            // While another holder has the table's lock, the open fails and the data stays.
            KLeveldb.close("reopen");
            // A second handle on the same folder, built from the leveldb.data.home variable, takes
            // the table's lock.
            var other = new LevelDB.DB(new LevelDB.Options(), System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("leveldb.data.home"), "reopen"), System.Text.Encoding.UTF8);
            // An empty string here, where the missing key a gave null, shows that the failed open
            // is reported differently from a missing key.
            Assert.Equal("", KLeveldb.get("reopen", "b"));
            other.Close();
            Assert.Equal("{\"x\":2}", KLeveldb.get("reopen", "b"));
        }

        [Fact]
        public void SqliteTableWrittenAndReadBackWithParameters()
        {
            KDatabase.initDb("k_test");
            KDatabase.execute("k_test", "CREATE TABLE IF NOT EXISTS k_test (pk_id TEXT PRIMARY KEY, l_time INTEGER, tx_param TEXT)");
            // The quote in a'1 and the null are passed as parameters @1 to @3 in order, so nothing
            // in the SQL text needs escaping.
            KDatabase.execute("k_test", "insert into k_test values(@1,@2,@3)", "a'1", 5L, null);
            // An array of rows runs the same statement once for each row.
            KDatabase.execute("k_test", "insert into k_test values(@1,@2,@3)", new[] { new object[] { "b", 6L, "x" }, new object[] { "c", 7L, "y" } });

            // With l_time >= 6, rows b (6) and c (7) match and a (5) does not, and each row comes
            // back in the column order of the select.
            string[][] rows = KDatabase.execuQuery("k_test", "select pk_id, tx_param from k_test where l_time >= @1 order by pk_id", 6L);
            Assert.Equal(new[] { new[] { "b", "x" }, new[] { "c", "y" } }, rows);
            List<Dictionary<string, object>> json = KDatabase.execuQueryJSON("k_test", "select * from k_test where pk_id = @1", "a'1");
            Assert.Equal(5L, json[0]["l_time"]);
            // A query that matches no row gives null, not an empty list.
            Assert.Null(KDatabase.execuQueryJSON("k_test", "select * from k_test where pk_id = @1", "none"));
        }
    }
}
