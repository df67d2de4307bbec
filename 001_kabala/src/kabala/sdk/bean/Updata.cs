using System; 

namespace kabala.sdk.bean
{
    public class Updata
    {
        //
        // 客户端上传文件时发送给 Kabala 服务使用，不是最终发送给 Kcas 服务的uploadToken
        // 
        public String uptoken { get; set; }
        /// <summary>
        /// 文件分片编号，从1开始。
        /// </summary>
        public long partnumber { get; set; }
        /// <summary>
        /// 分片的md5
        /// </summary>
        public String partmd5 { get; set; }
        /// <summary>
        /// Size of this part; with partnumber and partmd5 it describes one upload piece.
        /// </summary>
        public long partsize { get; set; }
    }
}
