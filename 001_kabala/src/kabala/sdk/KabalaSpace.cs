/*
 * Wraps the server's space operations as static calls. Most calls build a parameter dictionary
 * with an "op" name, post it through KHttpSignture.DoPost to the API address that KabalaSession
 * derives from a space path, and turn the reply into beans with ResponseJSON. Batch calls take
 * that address from the first path in their list, so one batch goes to one endpoint; copy instead
 * posts to the session endpoint. Single-item helpers such as getnode, moves, copy and doputfile
 * wrap their argument in a one-element list and take element 0 of the result. querySubFiles pages
 * through querydirs and queryfiles by passing on the last returned path. No fields exist, so
 * nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using kabala.sdk.upload;

namespace kabala.sdk
{
    /// <summary>
    /// * ## 文件目录函数
	/// *
	/// *	文件目录函数主要有：
	/// *		
	/// *		```
	/// *		getnode(获取单个空间信息，也可以用于判断文件是否存在；如果不存在，返回null)
	/// *		getnodes(获取多个空间信息，也可以用于判断文件是否存在；如果不存在，返回null)
	/// *		mkdir(创建文件夹)
	/// *		rename(重命名/移动单个文件或文件夹)
	/// *		deletes(批量删除文件或文件夹)
	/// *		moves(批量移动文件或文件夹)
	/// *		setmetas(批量设置文件夹或文件的自定义属性，如归属、标签、搜索关键词等)
	/// *		copy(复制文件或文件夹)
	/// *		lockfile(锁定文件，将文件排他操作,用文件路径索引)
	/// *		unlockfile(解锁文件,用文件路径索引)
	/// *		putfile(文件快速入库，已有文件拷贝文件入库，如有相同文件，快速入库)
	/// *		listdir(查询空间目录下的所有文件和文件夹)
	/// *		queryfiles(以url方式查询空间下的文件，数据量大的时候需要分页)
	/// *		querydirs(查询空间下的目录，数据量大的时候需要分页)
	/// *
	/// *		```
	/// */
    /// </summary>
	public class KabalaSpace
	{
        /**
         * 查询空间中路径的详细信息
         * @param String path 文件路径
         * @return Spacenode 空间节点对象 
         */
		public static Spacenode getnode(String path)
        {
            // A null or empty path returns null before any request is built.
            if (path == null || path.Length <= 0)
            {
                return null;
            }
            // Delegates with simplifynode false, so this one-argument form asks the server for
            // every node field, unlike getnode_strictly(path) which asks for simplified nodes.
            return KabalaSpace.getnode(path, false);
        }
        /**
	     * 根据路径取到节点信息
	     * @param path 文件路径
	     * @param simplifynode_option 是否对节点进行化简，true:化简及返回的数据体量小，仅包括： name relativepath isdir size lastmodified path , false:则返回所有字段
	     * @return Spacenode
	     * @throws Exception 
	     */
        public static Spacenode getnode(String path, bool simplifynode_option)
        {
            if (path == null || path.Length <= 0)
            {
                return null;
            }
            // The path is sent as a one-element batch. Because this overload goes through getnodes
            // with strictly false, a failed request is logged and also comes back as null, so
            // callers cannot tell a missing path from a failed call.
            var snodes = KabalaSpace.getnodes(new List<string>() { path }, simplifynode_option);
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }
            return snodes[0];
        }
        public static Spacenode getnode(String path, bool simplifynode_option, int connectionTimeout, int readTimeout)
        {
            if (path == null || path.Length <= 0)
            {
                return null;
            }
            // Same as the overload above, but the caller's timeouts are forwarded; strictly stays
            // false, so failures still come back as null.
            var snodes = KabalaSpace.getnodes(new List<string>() { path }, simplifynode_option, connectionTimeout, readTimeout, false);
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }
            return snodes[0];
        }

        /**
         * 根据路径的集合，取到相应的节点；
         * 如果数量大，可以按前台最大每页的分页量分批取；
         * 如果不是过期提醒等后台业务，切忌全量无序取；
         * @param paths
         * @param simplifynode_optional
         * @return
         */
        public static List<Spacenode> getnodes(List<String> paths, bool simplifynode_optional)
        {
            // Passes 0 for both timeouts and strictly false, so failures are logged and returned
            // as null rather than thrown.
            return KabalaSpace.getnodes(paths, simplifynode_optional, 0, 0, false);
        }
        /// <summary>
        /// getnode for a path that may be a display path ("空间/个人/…", space name first);
        /// a space path (@spaceid/…) is used as it is.
        /// </summary>
        public static Spacenode getspacenode(String path)
        {
            // The path is normalised by toSpacepath first, so both a display path and a space path
            // reach getnode in space-path form.
            return KabalaSpace.getnode(toSpacepath(path));
        }

        /// <summary>
        /// If KabalaSession can parse a space out of the path, it is taken as a space path and
        /// returned unchanged; otherwise it is treated as a display path and converted by
        /// parseSpathOfShowPath.
        /// </summary>
        private static String toSpacepath(String path)
        {
            if (KabalaSession.parseSpaceOfSpath(path) != null)
            {
                return path;
            }
            return KabalaSession.parseSpathOfShowPath(path);
        }

        public static Spacenode getnode_strictly(String path)
        {
            // Defaults to simplified nodes, the opposite default of getnode(path).
            return KabalaSpace.getnode_strictly(path, true);
        }
        public static Spacenode getnode_strictly(String path, bool simplifynode)
        {
            if (path == null || path.Length <= 0)
            {
                return null;
            }
            // strictly true makes getnodes rethrow any request or parse failure after logging it,
            // so here null means only that the path was empty or the reply held no node.
            var snodes = KabalaSpace.getnodes(new List<string>() { path }, simplifynode, 0, 0, true);
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }
            return snodes[0];
        }

        /**
         * 根据路径的集合，取到相应的节点；
         * 如果数量大，可以按前台最大每页的分页量分批取；
         * 如果不是过期提醒等后台业务，切忌全量无序取；
         * @param paths
         * @param simplifynode_optional
         * @param connectionTimeout
         * @param readTimeout
         * @return
         */
        public static List<Spacenode> getnodes(List<String> paths, bool simplifynode_optional, int connectionTimeout, int readTimeout, bool strictly)
        {
            if (paths == null || paths.Count == 0)
            {
                return null;
            }
            // All paths go as one JSON array string, escaped with KStringTools.escapHttpdata
            // rather than Uri.EscapeDataString, which most other calls here use.
            String pathsJsonarray = JsonConvert.SerializeObject(paths);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kgetnodes");
            paraMap.Add("paths", KStringTools.escapHttpdata(pathsJsonarray));
            paraMap.Add("simplifynode", simplifynode_optional.ToString());
            try
            {

                // The API address comes from paths[0] alone, so every path in one call has to
                // belong to the same space as the first one.
                String apiurl = KabalaSession.parseSpaceApiOfSpath(paths[0]);
                // The timeouts go straight to DoPost; getnodes(paths, bool) passes 0 for both,
                // while the short listdir overloads pass -1.
                String rdata = KHttpSignture.DoPost(apiurl, paraMap, true, connectionTimeout, readTimeout);
                if (rdata == null || rdata.Length == 0)
                {
                    return null;
                }
                // The reply is deserialized as a list of Spacenode; single-path callers take
                // element 0.
                return ResponseJSON.toData<List<Spacenode>>(rdata);
            }
            catch (Exception e)
            {
                // Every failure is logged; only with strictly set does it propagate, otherwise
                // control leaves the catch and reaches the final return null.
                KLogs.error(e);
                if (strictly)
                {
                    throw e;
                }
            }
            finally
            {
                // The finally block empties the dictionary on every way out, including a rethrow.
                paraMap.Clear();
                paraMap = null;
            }
            return null;
        }

        /**
	     * 带空文件夹
	     * 查询文件夹下的文件和文件夹
	     * @param dirpath 文件夹路径
	     * @param hasdir true:包括文件夹；false:不包括文件夹
	     * @param hasfile true:包括文件；false:不包括文件
	     * @param simplifynode
	     * @return 当前文件夹下的文件和文件夹，按文件名排序组装后的列表，文件和文件夹一起按文件名升序排列。
	     * @throws Exception
	     */
        public static List<Spacenode> listdir(String dirpath, bool hasdir, bool hasfile, bool simplifynode)
        {
            // The callee's parameters are ordered (hasfile, hasdir), so the flags are passed in
            // that order. A negative limit is passed, which the callee documents as unlimited.
            return KabalaSpace.listdir(dirpath, hasfile, hasdir, -1, "", "name", true, simplifynode);
        }
        public static List<Spacenode> listdir(String dirpath, bool hasdir, bool hasfile, bool simplifynode, int connectionTimeout, int readTimeout)
        {
            return KabalaSpace.listdir(dirpath, hasfile, hasdir, -1, "", "name", true, simplifynode, connectionTimeout, readTimeout);
        }
        /**
	     * 带空文件夹
	     * 查询文件夹下的文件和文件夹，增加分页的参数
	     * @param path 文件夹
	     * @param hasfile
	     * @param hasdir
	     * @param limit_optional
	     *            >0 : 返回数量最大条数
	     *            =0 : 返回空值
	     *            <0 : 返回数量不受限制,最大条数10000，建议稍微控制在2000条以内。
	     * @param pagepath_optional 文件夹下的分页文件/文件夹路径，为空表查询文件夹下第一页数据；指定的话，如果文件夹下文件和文件夹数量少于limit，则返回空值；
	     * @param sortfield_optional 排序的字段，支持(name lastmodified size)，默认（name）
	     * @param sortasc_optional 是否升序排列，默认升序
	     * @param simplifynode 是否返回简化节点
	     * @return 当前文件夹下的文件和文件夹，组装后的列表，文件和文件夹一起按文件名升序排列。
	     * @throws Exception 
	     */
        public static List<Spacenode> listdir(String path, bool hasfile, bool hasdir, int limit_optional, String pagepath_optional,
                string sortfield_optional, bool sortasc_optional, bool simplifynode)
        {
            // Passes -1 for both timeouts; the ten-argument overload below is the one that sends
            // the request.
            return KabalaSpace.listdir(path, hasfile, hasdir, limit_optional, pagepath_optional,
                    sortfield_optional, sortasc_optional, simplifynode, -1, -1);
        }
        public static List<Spacenode> listdir(String path, bool hasfile, bool hasdir, int limit_optional, String pagepath_optional,
                string sortfield_optional, bool sortasc_optional, bool simplifynode, int connectionTimeout, int readTimeout)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "klistdir");
            // dirpath is null-guarded and URI-escaped, but the flags and paging values below are
            // sent as plain ToString() text, so booleans go out as .NET's "True" or "False".
            paraMap.Add("dirpath", Uri.EscapeDataString(path == null ? "" : path));
            paraMap.Add("hasfile", hasfile.ToString());
            paraMap.Add("hasdir", hasdir.ToString());
            paraMap.Add("limit", limit_optional.ToString());
            // pagepath_optional and sortfield_optional are not null-guarded, so callers have to
            // pass strings; the shorter overloads pass "" and "name".
            paraMap.Add("pagepath", pagepath_optional.ToString());
            paraMap.Add("sortfield", sortfield_optional.ToString());
            paraMap.Add("sortasc", sortasc_optional.ToString());
            paraMap.Add("simplifynode", simplifynode.ToString());
            // hasmeta is always the inverse of simplifynode: a request for full nodes also asks
            // for metadata, a request for simplified nodes does not.
            paraMap.Add("hasmeta", (!simplifynode).ToString());
            String apiurl = KabalaSession.parseSpaceApiOfSpath(path);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true, connectionTimeout, readTimeout);
            paraMap.Clear();
            paraMap = null;
            // A null or empty reply becomes null rather than an empty list, so callers test for
            // null as well as for a count of zero.
            if (rdata == null || rdata.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<List<Spacenode>>(rdata);
        }

        /**
         * 以url方式查询空间下的文件，路径的层有已经索引，所以返回迅速，可以翻页查询，
         * 但是，表达式查询需要sqlserver/postgreSQL扩展语法支持。
         * @param dirpath
         * @param queryterm 如果为空：path like '/%' depth>=1
         * @param depth 如果为0表示所有层，>=1表达式子目录
         * @param limit
         * @param pagepath 分页的起始路径
         * @param sortfield
         * @param sortasc
         * @param simplifynode
         * @return 
         * @throws Exception
         */
        public static List<Spacenode> queryfiles(String dirpath, String queryterm, int depth, int limit, String pagepath, String sortfield, bool sortasc, bool simplifynode)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kqueryfiles");
            paraMap.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            // A null or empty queryterm is replaced by the catch-all term path like '/%', so an
            // unfiltered call still sends a term.
            if (queryterm != null && queryterm.Length > 0)
            {
                paraMap.Add("queryterm", Uri.EscapeDataString(queryterm));
            }
            else
            {
                paraMap.Add("queryterm", Uri.EscapeDataString("path like '/%'"));
            }
            // Every value here, numbers and booleans included, goes through Uri.EscapeDataString;
            // null dirpath, pagepath and sortfield become empty strings first.
            paraMap.Add("depth", Uri.EscapeDataString(depth.ToString()));
            paraMap.Add("limit", Uri.EscapeDataString(limit.ToString()));
            paraMap.Add("pagepath", Uri.EscapeDataString(pagepath == null ? "" : pagepath));
            paraMap.Add("sortfield", Uri.EscapeDataString(sortfield == null ? "" : sortfield));
            paraMap.Add("sortasc", Uri.EscapeDataString(sortasc.ToString()));
            paraMap.Add("simplifynode", Uri.EscapeDataString(simplifynode.ToString()));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(dirpath);
            var response = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // A null or empty reply returns null rather than an empty list; querySubFiles treats
            // both the same way and stops paging.
            if (response == null || response.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<List<Spacenode>>(response);
        }

        /**
        * 以url方式查询空间下的文件夹，路径的层有已经索引，所以返回迅速，可以翻页查询，
        * 但是，表达式查询需要sqlserver/postgreSQL扩展语法支持。
        * @param dirpath
        * @param queryterm 如果为空：path like '/%' depth>=1
        * @param depth 如果为0表示所有层，>=1表达式子目录
        * @param limit
        * @param pagepath 分页的起始路径
        * @param sortfield
        * @param sortasc
        * @param simplifynode
        * @return 
        * @throws Exception
        */
        public static List<Spacenode> querydirs(String dirpath, String queryterm, int depth, int limit, String pagepath, String sortfield, bool sortasc, bool simplifynode)
        {


            // Builds the same parameters as queryfiles, with only the op name kquerydirs changed,
            // so querySubFiles can drive both with identical paging arguments.
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kquerydirs");
            paraMap.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            if (queryterm != null && queryterm.Length > 0)
            {
                paraMap.Add("queryterm", Uri.EscapeDataString(queryterm));
            }
            else
            {
                paraMap.Add("queryterm", Uri.EscapeDataString("path like '/%'"));
            }
            paraMap.Add("depth", Uri.EscapeDataString(depth.ToString()));
            paraMap.Add("limit", Uri.EscapeDataString(limit.ToString()));
            paraMap.Add("pagepath", Uri.EscapeDataString(pagepath == null ? "" : pagepath));
            paraMap.Add("sortfield", Uri.EscapeDataString(sortfield == null ? "" : sortfield));
            paraMap.Add("sortasc", Uri.EscapeDataString(sortasc.ToString()));
            paraMap.Add("simplifynode", Uri.EscapeDataString(simplifynode.ToString()));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(dirpath);
            var response = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            if (response == null || response.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<List<Spacenode>>(response);
        }


        public static Spacenode mkdir(String dirpath)
        {
            // Creates the folder without metadata; the null becomes an empty meta string.
            return KabalaSpace.mkdir(dirpath, null);
        }

        /**
	     * 当创建文件夹时间很久，无法返回节点的时候，需要用getnode判断文件夹是否创建；
	     * 当执行getnode遇到文件不存在的时候，直接创建文件夹。
	     * @param dirpath
	     * @param metajson
	     * @return
	     * @throws Exception
	     */
        public static Spacenode mkdir(String dirpath, String metajson)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "domkdirs");
            paraMap.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            paraMap.Add("meta", Uri.EscapeDataString(metajson == null ? "" : metajson));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(dirpath);
            // The reply is handed straight to ResponseJSON.toData, with none of the empty-reply
            // checks that rename and lockfile make.
            return ResponseJSON.toData<Spacenode>(KHttpSignture.DoPost(apiurl, paraMap, true));
        }

        /// <summary>
        /// path is the current location and rename the new one; the request is routed by the source
        /// path's space.
        /// </summary>
        public static Spacenode rename(String path, String rename, String metajson)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "dorename");
            paraMap.Add("path", Uri.EscapeDataString(path == null ? "" : path));
            paraMap.Add("rename", Uri.EscapeDataString(rename == null ? "" : rename));
            paraMap.Add("meta", Uri.EscapeDataString(metajson == null ? "" : metajson));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(path);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            // A null or empty reply yields null.
            if (rdata == null || rdata.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Spacenode>(rdata);
        }

        public static Boolean deletes(List<String> pathArray)
        {
            // A null or empty list counts as success and no request is made.
            if (pathArray == null || pathArray.Count == 0)
            {
                return true;
            }
            // The paths are serialized and escaped the same way getnodes handles its batch.
            String pathArrayStr = JsonConvert.SerializeObject(pathArray);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "dodeletes");
            paraMap.Add("paths", KStringTools.escapHttpdata(pathArrayStr));

            // Routed by the first path's space, as in getnodes.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(pathArray[0]);

            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            // The converted reply is not used; true is returned whenever this call comes back
            // without throwing.
            ResponseJSON.toDataString(rdata);//json转换
            return true;
        }

        /**
        * 用数组图片地址批量移动图片文件或文件夹到一个目录下
        * @param srcpathsList 源文件路径数组
        * @param destpathsList 目标路径数组
        * @return
        * @throws Exception
        */
        public static Boolean moves(List<String> srcpathsList,List<String> destpathsList)
        {
            // The source and destination lists go out as two JSON arrays in the order given, so
            // sources and destinations match by position.
            String srcpathsStr = JsonConvert.SerializeObject(srcpathsList);
            String destpathsStr = JsonConvert.SerializeObject(destpathsList);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "domoves");
            paraMap.Add("srcpaths", Uri.EscapeDataString(srcpathsStr == null ? "" : srcpathsStr));
            paraMap.Add("destpaths", Uri.EscapeDataString(destpathsStr == null ? "" : destpathsStr));
            // srcpathsList[0] picks the endpoint, so an empty source list throws
            // ArgumentOutOfRangeException before any request.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(srcpathsList[0]);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            ResponseJSON.toDataString(rdata);//json转换
            return true;
        }

        /**
	     * 移动单个文件
	     * @param srcpath 
	     * @param destpath
	     * @return
	     * @throws Exception
	     */
        public static Boolean moves(String srcpath,String destpath)
        {
            // Wraps both paths in one-element lists, so a single move takes the same request as a
            // batch of one.
            return KabalaSpace.moves(new List<String>() {srcpath}, new List<String>() {destpath });
        }

        /**
	     * 复制单个文件或文件夹；
	     * @param srcpath   
	     * @param destpath 如果不改名，路径的最后一个文件名要和源文件保持一致
	     * @return
	     * @throws Exception
	     */
        public static Boolean copy(String srcpath, String destpath) {
            // Wraps both paths in one-element lists; only the parent folder of destpath is used by
            // the batch overload.
            return KabalaSpace.copy(new List<String> { srcpath }, new List<String> { destpath });
        }
        /**
	     * 批量复制文件或文件夹;
	     * @param pathArray 源文件路径集合
	     * @param destpathArray 目标路径集合，复制到第一个目标路径的父文件夹
	     * @return
	     * @throws Exception
	     */
        public static Boolean copy(List<String> pathArray,List<String> destpathArray)
        {
            String pathArrayStr = JsonConvert.SerializeObject(pathArray);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "globalfilecopy");
            paraMap.Add("paths", Uri.EscapeDataString(pathArrayStr == null ? "" : pathArrayStr));
            // Only the parent folder of destpathArray[0] is sent, so every source goes into that
            // one folder and the other destination paths are not read.
            paraMap.Add("dirpath", Uri.EscapeDataString(KFileTools.getParentPath(destpathArray[0])));

            // Unlike the other calls, the address is the session endpoint plus "/kabala" rather
            // than one derived from a space path.
            String apiurl = KabalaSession.getEndpoint() + "/kabala";

            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            ResponseJSON.toDataString(rdata);//json转换
            return true;
        }

        /// <summary>
        /// 对文件进行快速入库，不用进行数据传输。
        /// @param snode 被存储的原空间文件节点
        /// @param destpath 存储目的地的路径
        /// @return Spacenode 入库后的节点
        /// @throws Exception 互信验证失败，参数错误，重名等业务逻辑
        /// </summary>
        public static Spacenode doputfile(Spacenode snode, String destpath)
        {
            // A null node or an empty destination returns null instead of throwing.
            if (snode == null)
            {
                return null;
            }
            if (destpath == null || destpath.Length <= 0)
            {
                return null;
            }
            // The node and destination go through doputfiles as one-element lists, and element 0
            // of the reply is the stored node.
            var snodes = KabalaSpace.doputfiles(new List<Spacenode>() { snode }, new List<string>() { destpath });
            if (snodes != null && snodes.Count > 0)
            {
                return snodes[0];
            }
            return null;
        }

        public static List<Spacenode> doputfiles(List<Spacenode> snodes, List<String> destpaths)
        {
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }
            if (destpaths == null || destpaths.Count <= 0)
            {
                return null;
            }
            // Sources and destinations are paired by index, so the two lists must have the same
            // length; a mismatch throws before any request.
            if (snodes.Count != destpaths.Count)
            {
                throw new Exception("原始索引与目标索引不一致");
            }
            List<Dictionary<String, Object>> filenodeList = new List<Dictionary<String, Object>>();
            for (int i = 0; i < snodes.Count; i++)
            {
                Dictionary<String, Object> nodeMap = new Dictionary<String, Object>();
                // Each entry carries only the destination path and the source node's datahash, so
                // the source is identified to the server by its hash, not by its path.
                nodeMap.Add("path", destpaths[i]);
                nodeMap.Add("datahash", snodes[i].datahash);
                filenodeList.Add(nodeMap);
            }
            return KabalaSpace.doputfiles(filenodeList);
        }

        public static List<Spacenode> doputfiles(List<Dictionary<String, Object>> filenodes)
        {
            // The endpoint comes from the first entry's "path" key, so an empty list or a first
            // entry without that key throws here.
            String api = KabalaSession.parseSpaceApiOfSpath(filenodes[0]["path"].ToString());
            String filenodesList = JsonConvert.SerializeObject(filenodes);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "doputfiles");
            paraMap.Add("filenodes", Uri.EscapeDataString(filenodesList == null ? "" : filenodesList));
            return ResponseJSON.toData<List<Spacenode>>(KHttpSignture.DoPost(api, paraMap, true));
        }

        /**
         * 设置文件或者文件夹的metas。
         * @param paths
         * @param metajson
         * @return
         * @throws Exception
         */
        public static Spacenode setmetas(List<String> paths, String metajson)
        {
            String pathArrayStr = JsonConvert.SerializeObject(paths);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "dosetmetas");
            paraMap.Add("paths", Uri.EscapeDataString(pathArrayStr == null ? "" : pathArrayStr));
            // meta is added as given, unescaped and possibly null, while paths is URI-escaped;
            // paths[0] picks the endpoint.
            paraMap.Add("meta", metajson);
            return ResponseJSON.toData<Spacenode>(KHttpSignture.DoPost(KabalaSession.parseSpaceApiOfSpath(paths[0]), paraMap, true));
        }

        /// <summary>
        /// Latest version, no download name, mime type, expiry or preferred servers.
        /// </summary>
        public static Download askdownload(String filepath)
        {
            // Passes a null version hash, which the next overload turns into an empty datahash.
            return KabalaSpace.askdownload(filepath, null);
        }

        public static Download askdownload(String filepath, String versionDatahash)
        {
            // Passes null for every option; the full overload sends each null as an empty string.
            return KabalaSpace.askdownload(filepath, versionDatahash, null, null, null, null);
        }

        public static Download askdownload(String filepath, String versionDatahash, String downfilename, String downmimetype, String expired, String hopesrvs)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kaskdownload");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            // The expired argument is sent under the name expiredsecond.
            paraMap.Add("expiredsecond", Uri.EscapeDataString(expired == null ? "" : expired));
            paraMap.Add("hopesrvs", Uri.EscapeDataString(hopesrvs == null ? "" : hopesrvs));
            paraMap.Add("datahash", Uri.EscapeDataString(versionDatahash == null ? "" : versionDatahash));
            paraMap.Add("downfilename", Uri.EscapeDataString(downfilename == null ? "" : downfilename));
            paraMap.Add("downmimetype", Uri.EscapeDataString(downmimetype == null ? "" : downmimetype));
            return ResponseJSON.toData<Download>(KHttpSignture.DoPost(KabalaSession.parseSpaceApiOfSpath(filepath), paraMap, true));
        }


        /**
     	 * 用文件父文件夹作为命名空间，文件名作为key，上传文件。
     	 * 上传包含3个基本操作：创建文件(CreateFilename)-分块上传(UploadVersion)-上传提交(CommitFile) .
     	 * 三个操作，可以用async=true放到后台异步执行（但单次上传文件大小不能太大，超过10G很容易通过http超时）。
     	 * 或者 BUCKET/FILE/PART 按文件块来上传，需要明确具体操作每一块的走向。
     	 * @param filepath 目标文件
     	 * @param filemd5 文件的md
     	 * @param filesize 文件大小
     	 * @param chunksize 分块大小
     	 * @param hopesrvs 期望提供上传数据块的存储服务
     	 * @param iscreatefile  不在kabala建立文件路径,使用用户已经建立的文件
     	 * @param iscreateversion 只kass建立的文件节点，不在存储建立数据块对象
     	 * @param baseUrl
     	 * @return fileToken 上传的标识
     	 * @throws Exception
     	 */
        public static UploadObject askupload(String filepath, String filemd5, long filesize, long chunksize, int expiredsecond, String hopesrvs, Boolean iscreatefile, Boolean iscreateversion, String baseUrl)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kaskupload");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            paraMap.Add("filemd5", Uri.EscapeDataString(filemd5 == null ? "" : filemd5));
            paraMap.Add("filesize", Uri.EscapeDataString(filesize.ToString()));
            paraMap.Add("chunksize", Uri.EscapeDataString(chunksize.ToString()));
            paraMap.Add("hopesrvs", Uri.EscapeDataString(hopesrvs == null ? "" : hopesrvs));
            paraMap.Add("expiredsecond", Uri.EscapeDataString(expiredsecond.ToString()));
            // The booleans are lowercased, so true goes out as "true" rather than .NET's "True".
            paraMap.Add("iscreatefile", Uri.EscapeDataString(iscreatefile.ToString().ToLower()));
            paraMap.Add("iscreateversion", Uri.EscapeDataString(iscreateversion.ToString().ToLower()));
            paraMap.Add("baseurl", Uri.EscapeDataString(baseUrl == null ? "" : baseUrl));
            // Routed by the target file's space; the reply is parsed as an UploadObject without an
            // empty-reply check.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            return ResponseJSON.toData<UploadObject>(rdata);

        }

        /// <summary>
        /// Stores base64-encoded content as the file spacepath (created or given a new version),
        /// through the same exchange as KabalaUploader. spacepath may be a display path
        /// ("空间/个人/…"), as for getspacenode. The last two arguments have no place in the
        /// exchange; callers pass "".
        /// </summary>
        public static int upload(String spacepath, String base64data, String metajson, String version)
        {
            // GetTempFileName creates an empty file on disk; the finally block deletes it whether
            // decoding, writing or uploading succeeds or throws.
            String tmpfile = System.IO.Path.GetTempFileName();
            try
            {
                // An invalid base64 string throws FormatException here, before anything is sent,
                // and the temp file is still removed.
                System.IO.File.WriteAllBytes(tmpfile, Convert.FromBase64String(base64data));
                // spacepath is normalised by toSpacepath, as in getspacenode, and the uploader's
                // integer result is returned as it is.
                return new KabalaUploader().upload(tmpfile, null, toSpacepath(spacepath), null);
            }
            finally
            {
                KFileTools.deleteFile(tmpfile);
            }
        }

        public static UploadObject exchangeupload(String filepath, String uptoken, int partnumber, String baseUrl)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kexchangeupload");
            // filepath is not sent; it only picks the endpoint, and the upload is named by uptoken
            // and partnumber.
            paraMap.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));
            paraMap.Add("partnumber", Uri.EscapeDataString(partnumber.ToString()));
            paraMap.Add("baseurl", Uri.EscapeDataString(baseUrl == null ? "" : baseUrl));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            return ResponseJSON.toData<UploadObject>(rdata);
        }

        /**
	     * 批量查询当前uploadToken已经上传的分块数量，
	     * 如果已经全部传输完成，并且校验验证通过，
	     * 直接返回 UploadFileIndex.ISALLFINISHED, POSTRESPONSE_FORMAT.OK  表示已经完成，并返回文件的最终版本号。
	     * 如果包含版本号，则表示已经完成，返回 UploadFileIndex.ISALLFINISHED, 版本号；并且已建立文件名空间。
	     * @param filepath
	     * @param uptoken
	     * @return
	     * @throws Exception
	     */
        public static List<Updata> queryuploaded(String filepath, String uptoken)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kqueryuploaded");
            paraMap.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));
            // filepath only selects the endpoint; the request itself names just the uptoken.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);


            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            return ResponseJSON.toData<List<Updata>>(rdata);

        }

        /**
	     * 分块全部上传完毕之后，提交全量提交
	     * 全量提交包括，分块上传索引，key，文件的hash，versionNum(uploadid),meta等自定义属性，目标存储服务器
	     * @param filepath
	     * @param uptoken 上传的标识
	     * @param createfile_onlykass
	     * @param createversion_onlykass
	     * @return
	     * @throws Exception
	     */
        public static Boolean submitupload(String filepath, String uptoken, Boolean createfile_onlykass, Boolean createversion_onlykass)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "ksubmitupload");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            paraMap.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));
            // meta and version are always sent empty.
            paraMap.Add("meta", "");
            paraMap.Add("version", "");
            // These flags go out as .NET's "True" or "False", while askupload lowercases its
            // flags.
            paraMap.Add("iscreatefile", Uri.EscapeDataString(createfile_onlykass.ToString()));
            paraMap.Add("iscreateversion", Uri.EscapeDataString(createversion_onlykass.ToString()));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);

            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // An empty reply returns false; otherwise true is returned once toDataString comes
            // back, its value unused.
            if (rdata == null || rdata.Length == 0)
            {
                return false;
            }
            ResponseJSON.toDataString(rdata);
            return true;
            
        }

        /**
	     * 获取指定版本的预览的下载地址,如果hash为空使用最新版本hash，如果hash为空并且文件不存在返回null，否则返回空地址
	     * @param filepath
	     * @param datahash
	     * @param timeoutseconds
	     * @return
	     * @throws Exception
	     */
        public static String askviewurl(String filepath, String datahash, Int32 timeoutseconds)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "kaskviewurl");
            // filepath is escaped without a null guard, so a null path makes Uri.EscapeDataString
            // throw ArgumentNullException; datahash is sent raw, and hopesrvs is always empty.
            paraMap.Add("filepath", Uri.EscapeDataString(filepath));
            paraMap.Add("datahash", datahash);
            paraMap.Add("hopesrvs", "");
            paraMap.Add("timeoutseconds", timeoutseconds.ToString());
            String rdata = KHttpSignture.DoPost(KabalaSession.parseSpaceApiOfSpath(filepath), paraMap, true);

            // The converted reply text is returned directly, with no empty-reply check.
            return ResponseJSON.toDataString(rdata);
        }

        public static String askediturl(String filepath)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "askediturl");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // A null or empty reply yields null; otherwise the reply text comes from toDataString.
            if (rdata == null || rdata.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(rdata);

        }
        
        /**
         * 锁定文件，排他操作不允许修改文件，
         * @param filepath
         * @return
         * @throws Exception
         */
        public static Spacenode lockfile(String filepath)
        {
            // Passes an empty locktype, which the overload below leaves out of the request.
            return KabalaSpace.lockfile(filepath, "");
        }
        /**
	     * 锁定文件，有排他，相容，共享模式，排他操作不允许修改文件，
	     * @param filepath
	     * @param locktype 为空：排他锁lock-exclusive
	     *                   lock-exclusive（0）：排他锁，
	     *                   lock-compatible（1）：相容锁，
	     *                   lock-shared（2）：共享锁。
	     * @return
	     * @throws Exception
	     */
        public static Spacenode lockfile(String filepath, String locktype)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "lockfile");
            // Only a non-empty locktype is sent, and it is sent unescaped; otherwise the key is
            // missing from the request.
            if (locktype != null && locktype.Length > 0)
            {
                paraMap.Add("locktype", locktype);
            }
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);

            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // A null or empty reply yields null instead of a node.
            if (rdata == null || rdata.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Spacenode>(rdata);
        }

        /**
	     * 解锁文件
	     * @param filepath
	     * @return
	     * @throws Exception
	     */
        public static Spacenode unlockfile(String filepath)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "unlockfile");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            // Routed by the file's own space, as lockfile is.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            if (rdata == null || rdata.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Spacenode>(rdata);


        }

        /// <summary>
        /// 用数组文件路径批量压缩一个文件或文件夹到一个zip格式文件
        /// @param paths 源文件路径数组
        /// @param outputpath 目标输出路径
        /// @throws Exception
        /// </summary>
        public static void zipfile(List<String> paths, String outputpath)
        {
            String pathsJsonarray = JsonConvert.SerializeObject(paths);
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "dozip");
            paraMap.Add("paths", Uri.EscapeDataString(pathsJsonarray == null ? "" : pathsJsonarray));
            paraMap.Add("outputpath", Uri.EscapeDataString(outputpath == null ? "" : outputpath));//路径中的特殊字符，比如%，@，# 等要encode之后才能解析正确，这是有nginx解析导致的问题
            // The endpoint comes from the output path's space, not from any of the source paths.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(outputpath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // An empty reply throws; any other reply is only passed to toDataString, and nothing
            // is returned.
            if (rdata == null || rdata.Length == 0)
            {
                throw new Exception("zip fail!");
            }
            ResponseJSON.toDataString(rdata);
        }

        /**
	     * 解压缩文件到指定目录
	     * @param filepath 空间中的文件路径
	     * @param outputdir 存储的目录路径
	     * @throws Exception
	     */
        public static void unzipfile(String filepath, String outputdir)
        {

            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "dounzip");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            paraMap.Add("outputdir", Uri.EscapeDataString(outputdir == null ? "" : outputdir));//路径中的特殊字符，比如%，@，# 等要encode之后才能解析正确，这是有nginx解析导致的问题
            // Routed by the archive's space, whereas zipfile routes by its output path.
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            if (rdata == null || rdata.Length == 0)
            {
                throw new Exception("unzip fail!");
            }
            ResponseJSON.toDataString(rdata);
        }

        /**
	     * 保存文档的pdf版本,并返回访问地址。
	     * @param filepath  空间中的文件路径
	     * @param datahash  文件版本hash
	     * @return
	     * @throws Exception
	     */
        public static Download askpdfdownload(String filepath, String datahash)
        {
            var paraMap = new System.Collections.Generic.Dictionary<String, Object>();
            paraMap.Add("op", "askpdfdownload");
            paraMap.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            paraMap.Add("datahash", Uri.EscapeDataString(datahash == null ? "" : datahash));
            String apiurl = KabalaSession.parseSpaceApiOfSpath(filepath);
            String rdata = KHttpSignture.DoPost(apiurl, paraMap, true);
            paraMap.Clear();
            paraMap = null;
            // An empty reply throws instead of returning null.
            if (rdata == null || rdata.Length == 0)
            {
                throw new Exception("askpdfdownload fail!");
            }
            return ResponseJSON.toData<Download>(rdata);

        }

        /// <summary>
        /// Called once per page; returning false stops querySubFiles at once, including any file
        /// phase still to come.
        /// </summary>
        public delegate Boolean QueryDirPageCallback(List<Spacenode> snodes);
        /// <summary>
        /// 查询下级目录，采取全分页方式路径升序排列检索数据，避免服务器内部消耗内存和seekdb
        /// </summary>
        /// <param name="dirpath"></param>
        /// <param name="querydir"></param>
        /// <param name="queryfile"></param>
        /// <param name="callback"></param>
        public static void querySubFiles(String dirpath, bool querydir, bool queryfile, QueryDirPageCallback callback)
        {
            // A null dirpath returns without calling the callback.
            if (dirpath == null)
            {
                return;
            }
            // Asking for neither folders nor files returns without a request.
            if (!querydir && !queryfile)
            {
                return;
            }
            List<Spacenode> snodes = null;
            // Each page holds at most 100 nodes, and a page shorter than that is taken as the last
            // one.
            int pagesize = 100;
            if (querydir)
            {
                String nextpath = "";
                while (true)
                {
                    // Each request passes depth 0, an empty term (replaced by the default in
                    // querydirs), an empty sort field, ascending order, simplified nodes, and
                    // nextpath as the page start.
                    snodes = KabalaSpace.querydirs(dirpath, "", 0, pagesize, nextpath, "", true, true);
                    if (snodes == null || snodes.Count == 0)
                    {
                        break;
                    }
                    // A false from the callback returns at once and skips the file phase as well.
                    if (!callback(snodes))
                    {
                        return;
                    }
                    // Example: 250 folders give pages of 100, 100 and 50; the page of 50 ends the
                    // loop with no fourth request. With exactly 200, a third request comes back
                    // empty, and that ends it.
                    if (snodes.Count < pagesize)
                    {
                        break;
                    }
                    // The last path of the page becomes the next page's start, so paging relies on
                    // the server returning pages in a stable ascending order.
                    nextpath = snodes[snodes.Count - 1].path;
                    // The list is cleared right after the callback returns, so a callback that
                    // keeps nodes has to copy them rather than hold on to the list.
                    snodes.Clear();//归还内存，释放掉String结尾符，snode对象list引用归入gc回收对象，
                    // A pause of 200 ms separates consecutive page requests.
                    Thread.Sleep(200);

                }
                // Clears the final folder page, which the loop left intact when it ended on a
                // short or empty page.
                if (snodes != null)
                {
                    snodes.Clear();
                }
            }
            if (queryfile)
            {
                String nextpath = "";
                while (true)
                {
                    // The file phase repeats the folder paging with queryfiles, starting again
                    // from an empty nextpath.
                    snodes = KabalaSpace.queryfiles(dirpath, "", 0, pagesize, nextpath, "", true, true);
                    if (snodes == null || snodes.Count == 0)
                    {
                        break;
                    }
                    if (!callback(snodes))
                    {
                        return;
                    }
                    if (snodes.Count < pagesize)
                    {
                        break;
                    }
                    nextpath = snodes[snodes.Count - 1].path;
                    snodes.Clear();//归还内存，释放掉String结尾符，snode对象list引用归入gc回收对象，
                    Thread.Sleep(200);
                }
            }
            // Clears whichever page was read last, in either phase.
            if (snodes != null)
            {
                snodes.Clear();
                snodes = null;
            }
        }
	}
}
