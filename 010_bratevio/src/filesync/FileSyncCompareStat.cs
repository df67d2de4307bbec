using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;

namespace bratevio.filesync
{
    /// <summary>
    /// One compare of a sync folder (FileSyncCompare): the cloud nodes it read, kept in a LevelDB
    /// store of its own by path, and the lists it made of them. Clear drops both.
    /// </summary>
    public class FileSyncCompareStat
    {
        private string table = "KCOMPARE_" + KStringTools.randomId().ToUpper();

        /// <summary>Local paths of files on both sides.</summary>
        public List<string> BothFiles { get; set; }
        /// <summary>Local paths of files only here.</summary>
        public List<string> OnlyLocalFiles { get; set; }
        /// <summary>Cloud paths of files only in the cloud.</summary>
        public List<string> OnlyServerFiles { get; set; }
        /// <summary>Local paths of folders only here.</summary>
        public List<string> OnlyLocalDirs { get; set; }
        /// <summary>Cloud paths of folders only in the cloud.</summary>
        public List<string> OnlyServerDirs { get; set; }

        public void SaveSpaceNodeToLeveldb(List<Spacenode> nodes)
        {
            if (nodes == null)
            {
                return;
            }
            foreach (Spacenode node in nodes)
            {
                if (node != null)
                {
                    KLeveldb.set(table, KFileTools.parsePath(node.path), KJsonTools.ObjectToJson(node));
                }
            }
        }

        /// <summary>
        /// The node saved for the path, null when none was.
        /// </summary>
        public Spacenode GetSpaceNodeInLeveldb(string serverpath)
        {
            string json = KLeveldb.get(table, KFileTools.parsePath(serverpath));
            if (json == null || json.Length == 0)
            {
                return null;
            }
            return KJsonTools.JsonToObject<Spacenode>(json);
        }

        public List<string> GetPathsInLeveldb()
        {
            List<string> paths = new List<string>();
            IEnumerable<KeyValuePair<string, string>> datas = KLeveldb.alldatas(table);
            if (datas != null)
            {
                foreach (KeyValuePair<string, string> kv in datas)
                {
                    paths.Add(kv.Key);
                }
            }
            return paths;
        }

        public void setDiffObject(List<string> bothFiles, List<string> onlyLocalFiles, List<string> onlyServerFiles, List<string> onlyLocalDirs, List<string> onlyServerDirs)
        {
            BothFiles = bothFiles;
            OnlyLocalFiles = onlyLocalFiles;
            OnlyServerFiles = onlyServerFiles;
            OnlyLocalDirs = onlyLocalDirs;
            OnlyServerDirs = onlyServerDirs;
        }

        public void Clear()
        {
            KLeveldb.deleteDB(table);
            foreach (List<string> list in new List<string>[] { BothFiles, OnlyLocalFiles, OnlyServerFiles, OnlyLocalDirs, OnlyServerDirs })
            {
                if (list != null)
                {
                    list.Clear();
                }
            }
        }
    }
}
