using System; 

namespace kabala.sdk.bean
{
    /// <summary>
    /// Download ticket for one stored item. Size and expiry time arrive as strings and are not
    /// parsed here.
    /// </summary>
    public class Download
    {
        /// <summary>
        /// datahash
        /// </summary>
        public String datahash{ get; set; }
        /// <summary>
        /// 下载到本地时的自定义名称。
        /// </summary>
        public String downname { get; set; }
        /// <summary>
        /// datasrv 
        /// </summary>
        public String datasrv { get; set; }
        /// <summary>
        /// 文件大小字节
        /// </summary>
        public String datasize { get; set; }
        /// <summary>
        /// 下载链接
        /// </summary>
        public String url { get; set; }
        /// <summary>
        /// 下载链接过期时间
        /// </summary>
        public String expiredtime { get; set; }

    }
}
