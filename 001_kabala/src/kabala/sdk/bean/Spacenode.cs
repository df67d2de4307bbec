/*
 * Describes one node, a file or a folder as isfile says. Its size, hash and version number are not
 * stored but read from the first entry of its version list. The display helpers prefer showpath
 * over path when showpath is non-empty. getVtime falls back to the node's creation time, and
 * getMetaValue looks up a meta entry by its key.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean {
    public class Spacenode {
        public String path { get; set; }
        /// <summary>
        /// Reads versions[0], so the current version is expected first in the list. With no
        /// versions it returns -1, and the empty setter discards any assigned value.
        /// </summary>
        public long datasize {
            get {
                if (this.versions == null || this.versions.Count <= 0) {
                    return -1;
                }
                return this.versions[0].datasize;
            }
            set {

            }
        }
        /// <summary>
        /// Same rule as datasize, except that an empty string stands for a node with no versions.
        /// </summary>
        public String datahash {
            get {
                if (this.versions == null || this.versions.Count <= 0) {
                    return "";
                }
                return this.versions[0].datahash;
            }
            set {

            }
        }
        /// <summary>
        /// Returns -1 when there are no versions; the setter ignores its value.
        /// </summary>
        public long version {
            get {
                if (this.versions == null || this.versions.Count <= 0) {
                    return -1;
                }
                return this.versions[0].version;
            }
            set {

            }
        }
        /// <summary>
        /// 带显示格式的路径
        /// </summary>
        public String showpath { get; set; }
        /// <summary>
        /// 创建用户
        /// </summary>
        public String cuser { get; set; }
        /// <summary>
        /// 锁定用户
        /// </summary>
        public String lockuser { get; set; }
        /// <summary>
        /// 锁定时间
        /// </summary>
        public String locktime { get; set; }
        /// <summary>
        /// 版本列表
        /// </summary>
        public List<Version> versions { get; set; }
        /// <summary>
        /// 是否文件
        /// </summary>
        public bool isfile { get; set; }
        /// <summary>
        /// 文件创建时间
        /// </summary>
        public long ctime { get; set; }
        /// <summary>
        /// 子菜单个数
        /// </summary>
        public long cnum { get; set; }
        /// <summary>
        /// 元数据
        /// </summary>
        public List<Meta> metas { get; set; }
        /// <summary>
        /// 扩展信息(name, nickname), absent on most nodes
        /// </summary>
        public Extend extend { get; set; }


        public Spacenode() {

        }
        /// <summary>
        /// Builds a node with a single version numbered 1, so datasize, datahash and version then
        /// return size, datahash and 1.
        /// </summary>
        public Spacenode(String path, String datahash, long size) {
            this.path = path;
            Version v = new Version();
            v.version = 1;
            v.datasize = size;
            v.datahash = datahash;
            this.versions = new List<Version>();
            this.versions.Add(v);
        }
        /// <summary>
        /// Takes the name from showpath when it is non-empty, otherwise from path.
        /// </summary>
        public String getShowName() {
            if (this.showpath == null || this.showpath.Length == 0) {
                return KFileTools.getName(this.path);
            }
            return KFileTools.getName(this.showpath);
        }
        public String getShowPath() {
            if (this.showpath == null || this.showpath.Length == 0) {
                return this.path;
            }
            return this.showpath;
        }
        public String toJson() {
            return KJsonTools.ObjectToJson(this);
        }
        /// <summary>
        /// Uses the first version's vtime only when it is positive; a missing or empty list, or a
        /// vtime of 0, falls back to ctime.
        /// </summary>
        public long getVtime() {
            if (this.versions == null || this.versions.Count == 0) {
                return this.ctime;
            }
            if (this.versions[0].vtime > 0) {
                return this.versions[0].vtime;
            }
            return ctime;
        }
        /// <summary>
        /// Returns the value of the first meta whose key equals metaKey, or an empty string when
        /// metas is null or no key matches; metaKey must be non-null because Equals is called on
        /// it.
        /// </summary>
        public String getMetaValue(String metaKey) {
            if (this.metas != null) {
                foreach (Meta m in this.metas) {
                    if (metaKey.Equals(m.key)) {
                        return m.value;
                    }
                }
            }
            return "";
        }
    }

}
