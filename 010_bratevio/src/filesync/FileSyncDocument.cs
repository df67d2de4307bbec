/*
 * Describes one sync job: which local path is synced, with which ConsumerType, to which
 * destination and space, at what priority and with which extra parameters. ToString turns the
 * document into a JSON map that is stored as tx_param by the task and log tables. The map
 * constructor rebuilds a document from that JSON. The time is passed in separately because
 * ToString writes a formatted time string, which the constructor does not read back.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;


namespace bratevio.filesync
{
    /// <summary>
    /// 路径同步文档
    /// 描述本地文件通过什么方式同步到什么地方
    /// </summary>
    public class FileSyncDocument
    {
        /// <summary>
        /// New documents get a fresh random id and ConsumerOrder.DefaultOrder. All other fields
        /// stay null or false.
        /// </summary>
        public FileSyncDocument()
        {
            id = KStringTools.randomId();
            order = ConsumerOrder.DefaultOrder;
        }
        public FileSyncDocument(string local, string space, ConsumerType type)
        {
            id = KStringTools.randomId();
            this.local = local;
            this.space = space;
            this.type = type;
            order = ConsumerOrder.DefaultOrder;
        }
        /// <summary>
        /// With a null map nothing is set: id stays null and order is the enum's zero value, not
        /// DefaultOrder. The map's own "time" entry is ignored, and the time argument is parsed
        /// instead (getSyncTask passes the l_time column).
        /// </summary>
        public FileSyncDocument(Dictionary<string, object> map ,string time)
        {
            if (map != null)
            {
                id = KJsonTools.getValue(map, "id");
                space = KJsonTools.getValue(map, "space");
                local = KJsonTools.getValue(map, "local");
                type = (ConsumerType)KStringTools.toInt(KJsonTools.getValue(map, "type"));
                dest = KJsonTools.getValue(map, "dest");
                destspace = KJsonTools.getValue(map, "destspace");
                order = (ConsumerOrder)KStringTools.toInt(KJsonTools.getValue(map, "order"));
                // bool.ToString writes "True"/"False", so a case-insensitive comparison with
                // "true" reads back what ToString wrote.
                flag = KJsonTools.getValue(map, "flag").Equals("true", StringComparison.CurrentCultureIgnoreCase);
                showTray = KJsonTools.getValue(map, "showTray").Equals("true", StringComparison.CurrentCultureIgnoreCase);
                this.time = KStringTools.toLong(time);
                // param was written as a JSON string nested inside the outer JSON and is decoded a
                // second time here. If decoding gives null, the empty dictionary from the
                // initializer is kept.
                param = KJsonTools.Json2Map(KJsonTools.getValue(map, "param")) ?? param;
            }
        }
        public string id { get; set; }
        /// <summary>
        /// 文档所在的网盘 空间
        /// </summary>
        public string space { get; set; }
        /// <summary>
        /// 本地路径
        /// </summary>
        public string local { get; set; }
        /// <summary>
        /// 同步类型
        /// </summary>
        public ConsumerType type { get; set; }
        /// <summary>
        /// 目标地址 有可能是本地 也有可能是网盘 所以需要统一成文件ID
        /// </summary>
        public string dest { get; set; }

        /// <summary>
        /// 目标文件的网盘空间
        /// </summary>
        public string destspace { get; set; }
        /// <summary>
        /// 任务扩展参数
        /// </summary>
        public Dictionary<string, object> param = new Dictionary<string, object>();
        /// <summary>
        /// Dictionary.Add throws on a key that already exists, so each key can be added only once.
        /// </summary>
        public void addParam(string key, string value)
        {
            param.Add(key, value);
        }
        public string getParam(string key)
        {
           return KJsonTools.getValue(param, key);
        }
        public ConsumerOrder order { get; set; }
        public bool flag { get; set; }

        public bool showTray { get; set; }
        public long time { get; set; }

        /// <summary>
        /// Enums are written as ints and flags as "True"/"False", matching what the map constructor
        /// parses. param is encoded to its own JSON string before the outer map is encoded.
        /// </summary>
        public override string ToString()
        {
            Dictionary<string, object> map = new Dictionary<string, object>
                {
                    {"id",id },
                    {"space",space },
                    {"local",local },
                    {"type", (int)type },
                    {"dest",dest },
                    {"destspace",destspace},
                    {"order",(int)order},
                    {"flag",flag.ToString()},
                            {"showTray",showTray.ToString() },
                    {"time",KTimeTools.formatLongTime(time) },
                    {"param",KJsonTools.Map2Json(param) },
                };
            return KJsonTools.Map2Json(map);
        }
    }
}
