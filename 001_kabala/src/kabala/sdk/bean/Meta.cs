using System; 

namespace kabala.sdk.bean
{
    /// <summary>
    /// One metadata entry of a stored item. Spacenode.getMetaValue matches on key, not showkey, and
    /// returns value.
    /// </summary>
    public class Meta
    {
        /// <summary>
        /// 是否允许系统联动。
        /// </summary>
        public bool showlinkable { get; set; }
        /// <summary>
        /// 数据的key
        /// </summary>
        public String key { get; set; }
        /// <summary>
        /// 数据的值
        /// </summary>
        public String value { get; set; }
        /// <summary>
        /// 用户可见的key原始值 v5.8.2+
        /// </summary>
        public String showkey { get; set; }
        /// <summary>
        /// 用户可见的value原始值 v5.8.2+
        /// </summary>
        public String showvalue { get; set; }

    }
}
