/*
 * Carries a process id, a directory flag and a string-keyed parameter map for one operation
 * context. add overwrites an existing key. get returns the value's ToString, or an empty string
 * when the map or key is absent.
 */
namespace bratevio.dokan {
    using System.Collections.Generic;

    public class KContext
    {
        public int processId { get; set; }
        public bool IsDirectory { get; set; }
        public KContext(int processId)
        {
            this.processId = processId;
        }
        public KContext(int processId, bool IsDirectory)
        {
            this.processId = processId;
            this.IsDirectory = IsDirectory;
        }
        /// <summary>
        /// Stays null until the first add creates it.
        /// </summary>
        public Dictionary<string, object> param;
        public void add(string key, object value)
        {
            if (this.param == null)
            {
                this.param = new Dictionary<string, object>();
            }
            this.param[key] = value;
        }
        public string get(string key)
        {
            if (this.param!=null && this.param.ContainsKey(key))
            {
                return this.param[key].ToString();
            }
            return "";
        }
    }
}
