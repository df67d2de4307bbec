using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using com.zalsalio.kabala.commons;
using Newtonsoft.Json.Linq;

namespace commons
{
    /// <summary>
    /// Small JSON record store: one folder per db under env filedb.data.home (unset: the account's
    /// filedb folder), one file per record named by the MD5 of its id, holding {"id", "json"} where
    /// "json" is the record's text (a JSON object for getKey/upset).
    /// </summary>
    public class KJsonDb
    {
        private static readonly object dblock = new object();

        private static string home()
        {
            string dir = Environment.GetEnvironmentVariable("filedb.data.home");
            return dir == null || dir.Length == 0 ? KUserProfile.GetAccountFileDbHome() : dir;
        }

        private static string recordFile(string db, string id)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(id));
            return home() + "/" + db + "/" + BitConverter.ToString(hash).Replace("-", "") + ".json";
        }

        /// <summary>The record's text, "" when there is none.</summary>
        public static string readJson(string db, string id)
        {
            lock (dblock)
            {
                string file = recordFile(db, id);
                if (!File.Exists(file)) return "";
                return (string)JObject.Parse(File.ReadAllText(file, Encoding.UTF8))["json"];
            }
        }

        public static void saveJson(string db, string id, string json)
        {
            lock (dblock)
            {
                var record = new JObject { ["id"] = id, ["json"] = json };
                KFileTools.writeContentUTF8(recordFile(db, id), record.ToString());
            }
        }

        /// <summary>One value of a record, "" when the record or the key is missing.</summary>
        public static string getKey(string db, string id, string key)
        {
            string json = readJson(db, id);
            if (json.Length == 0) return "";
            JToken value = JObject.Parse(json)[key];
            return value == null ? "" : value.ToString();
        }

        /// <summary>Sets one value of a record, creating the record if needed.</summary>
        public static void upset(string db, string id, string key, string value)
        {
            lock (dblock)
            {
                string json = readJson(db, id);
                JObject data = json.Length == 0 ? new JObject() : JObject.Parse(json);
                data[key] = value;
                saveJson(db, id, data.ToString());
            }
        }

        public static void del(string db, string id)
        {
            lock (dblock)
            {
                KFileTools.deleteFile(recordFile(db, id));
            }
        }

        public static List<string> ids(string db)
        {
            return new List<string>(listdatas(db).Keys);
        }

        public static Dictionary<string, string> listdatas(string db)
        {
            lock (dblock)
            {
                var datas = new Dictionary<string, string>();
                string dir = home() + "/" + db;
                if (!Directory.Exists(dir)) return datas;
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    JObject record = JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
                    datas[(string)record["id"]] = (string)record["json"];
                }
                return datas;
            }
        }

        public static List<string> alldatabae()
        {
            var dbs = new List<string>();
            if (Directory.Exists(home()))
                foreach (string dir in Directory.GetDirectories(home()))
                    dbs.Add(KFileTools.getName(dir));
            return dbs;
        }

        public static void deleteTable(string db)
        {
            lock (dblock)
            {
                KFileTools.deleteDirs(home() + "/" + db);
            }
        }
    }
}
