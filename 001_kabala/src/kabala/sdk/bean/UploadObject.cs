/*
 * Carries the parameters for one upload: token, HTTP method, target URL, headers, multipart form
 * fields, part count and size limits, data server and expiry. ToString renders all ten fields as
 * JSON through KJsonTools.Map2Json.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean {
    public class UploadObject {
        public String uptoken { get; set; }
        public String upmethod { get; set; }// method: put/post/multipart
        public String httpurl { get; set; }
        public Dictionary<String, String> httpheaders { get; set; }
        public Dictionary<String, String> httpmultiforms { get; set; }
        /// <summary>
        /// The part count and the size limits are held as strings, so callers must parse them
        /// before any numeric use.
        /// </summary>
        public String partnumber { get; set; }// 文件分片数量
        public String partminsize { get; set; }// 文件分片最小值
        public String partmaxsize { get; set; }// 文件分片最大值
        public String datasrv { get; set; }// 上传文件的data srv
        public String expiredtime { get; set; }// 过期时间

        public override string ToString() {

            return KJsonTools.Map2Json(new Dictionary<string, object>(){
                { "uptoken", this.uptoken },
                { "upmethod", this.upmethod },
                { "httpurl",  this.httpurl },
                { "httpmultiforms",  this.httpmultiforms },
                { "httpheaders",  this.httpheaders },
                { "partmaxsize", this.partmaxsize },
                { "partminsize",  this.partminsize },
                { "partnumber",  this.partnumber },
                { "expiredtime",  this.expiredtime },
                { "datasrv",  this.datasrv }
                });
        }
    }
}
