/*
 * Holds one stored version of a node: its hash, size, submitting user, time, number and free-form
 * string metadata. getShowVersion gives the label to display, and toString dumps every field as
 * JSON.
 */
using System;
using System.Collections.Generic; 
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean
{
    public class Version
    {
        public String datahash { get; set; }
        public long datasize { get; set; }
        public String vuser { get; set; }
        public String showversion { get; set; }
        /// <summary>
        /// 提交版本的时间
        /// </summary>
        public long vtime { get; set; }
        public long version { get; set; }
        public Dictionary<String, String> vmeta { get; set; }
        /// <summary>
        /// Falls back to the numeric version when showversion is null or empty; for example,
        /// version 3 with no showversion yields "3".
        /// </summary>
        public String getShowVersion() {
            if (this.showversion == null || this.showversion.Length == 0) {
                return this.version.ToString();
            }
            return this.showversion;
        }
        /// <summary>
        /// This lower-case toString does not override Object.ToString, so string conversion and
        /// interpolation do not produce this JSON.
        /// </summary>
        public String toString() {
	        return KJsonTools.Map2Json(new Dictionary<string, object>(){
                { "version", this.version },
                { "vuser",  this.vuser },
                { "vtime",  this.vtime },
                { "datahash",  this.datahash },
                { "showversion",  this.showversion },
                { "datasize",  this.datasize },
                { "vmeta",  this.vmeta },
            });
        }
    }
}
