/*
 * Adds batching and lookup helpers on top of KabalaSpace. getspacenodes splits a path list into
 * requests of at most 100 paths, while snodesToMap and findSpacenode match nodes by path without
 * regard to case. blukMkdirs combines them: it reduces its input to the deepest distinct folders,
 * fetches which of them already exist, and calls mkdir for the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;

namespace kabala.sdk
{
    /// <summary>
    /// AvadaServer的工具集合，因为http解析字符串，Json等天然的不足，所以对JSON封装下来。
    /// </summary>
    public class KabalaUtils
    {
        /**
         * 按分页大小进行分批次获取节点，
         * Ajax GET http是字单字符串，长度不能太长
         * @param paths
         * @param partsize
         * @param simplifynode
         * @return
         */
        public static List<Spacenode> getspacenodes(List<string> paths, int partsize, Boolean simplifynode)
        {
            if (paths == null || paths.Count == 0)
            {
                return null;
            }
            // A partsize outside 1 to 100 becomes 100, so the 1000 that blukMkdirs passes is used
            // as 100.
            if (partsize <= 0 || partsize > 100)
            {
                partsize = 100;
            }
            int size = paths.Count;
            try
            {
                if (size <= partsize)
                {
                    // A single batch keeps the caller's simplify choice, and so does the batched
                    // branch below.
                    return KabalaSpace.getnodes(paths, simplifynode);
                }
                List<Spacenode> snodes = new List<Spacenode>();
                // Example: 250 paths with partsize 100 give ranges starting at 0, 100 and 200,
                // holding 100, 100 and 50 paths.
                for (int i = 0; i < size; i += partsize)
                {
                    int remainingsize = size - i;
                    int currentsize = partsize;
                    if(remainingsize < partsize)
                    {
                        currentsize = remainingsize;
                    }
                    List<Spacenode> tsnodes = KabalaSpace.getnodes(paths.GetRange(i, currentsize), simplifynode);
                    // Batches that return null or nothing are skipped, so the result can be
                    // shorter than paths and does not mark which ones were missing.
                    if (tsnodes != null && tsnodes.Count > 0)
                    {
                        snodes.AddRange(tsnodes);
                    }
                }
                return snodes;
            }
            catch (Exception ex)
            {
                // An exception from any batch discards the nodes gathered so far; it is logged and
                // null is returned.
                KLogs.error(ex);
            }
            return null;
        }

        /**
         * 将空间节点集合转换为map，路径为key
         * @param snodes
         * @return
         */
        public static Dictionary<String, Spacenode> snodesToMap(List<Spacenode> snodes)
        {
            Dictionary<String, Spacenode> snodesMap = new Dictionary<String, Spacenode>();
            if (snodes == null || snodes.Count == 0)
            {
                return snodesMap;
            }
            for (int i = 0; i < snodes.Count; i++)
            {
                // Keys are lowercased with the current culture, so a later node whose path differs
                // only in case replaces the earlier one.
                snodesMap[snodes[i].path.ToLower()] = snodes[i];
            }
            return snodesMap;
        }

        public static Spacenode findSpacenode(List<Spacenode> snodes, string spacepath)
        {
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            //大小写不敏感
            for (int i = 0; i < snodes.Count; i++)
            {
                // A linear scan returns the first node whose path matches, ignoring case under
                // current-culture rules.
                if (snodes[i].path.Equals(spacepath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return snodes[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 批量创建文件夹
        /// </summary>
        /// <param name="dirpaths"></param>
        public static void blukMkdirs( List<String> dirpaths) {
            if (dirpaths == null || dirpaths.Count == 0)
            {
                return;
            }
            //去掉重复路径
            List<String> dirpaths2 = new List<String>();
            // Example: ["a", "a/b", "a"] keeps "a" first. "a/b" then replaces it because it starts
            // with "a/". The last "a" is dropped because "a/b" starts with "a/". The result is
            // ["a/b"].
            for (int i = 0; i < dirpaths.Count; i++)
            {
                String dirpath = dirpaths[i];
                if (dirpaths2.Count <= 0)
                {
                    dirpaths2.Add(dirpath);
                    continue;
                }
                int removei = -1;
                // The first kept path related to the new one decides; these comparisons are
                // case-sensitive, although the existence check below lowercases.
                for (int k = 0; k < dirpaths2.Count; k++)
                {
                    if (dirpaths2[k].Equals(dirpath))
                    {//文件夹路径相等，肯定需要归并
                        removei = k;
                        break;
                    }
                    else if (dirpath.StartsWith(dirpaths2[k] + "/"))
                    {//长路径肯定可以包含短路径
                     //路径升级，比如文件夹a已经存在了，如果文件夹a/b要建立，那么，建立文件夹a/b就行；
                        dirpaths2[k] = dirpath;
                        removei = k;
                        break;
                    }
                    else if (dirpaths2[k].StartsWith(dirpath + "/"))
                    {//如果已加的文件夹包含了要加的文件夹，
                     //排除已经重复的短路径，
                     //比如文件夹a已经加来了，如果文件夹a/b要建立，那么，建立文件夹a/b就行；允许重复建立文件夹a的请求；
                        removei = k;
                        break;
                    }
                }
                // Only a path unrelated to every kept path is appended.
                if (removei < 0)
                {
                    dirpaths2.Add(dirpath);
                }
            }

            // A null from getspacenodes becomes an empty map, so every folder is then treated as
            // missing and created.
            Dictionary<String, Spacenode> snodesMap = snodesToMap(getspacenodes(dirpaths2, 1000, true));
            for (int i = 0; i < dirpaths2.Count; i++)
            {
                if (snodesMap == null || !snodesMap.ContainsKey(dirpaths2[i].ToLower()))
                {
                    // Each mkdir failure is logged, and the loop goes on with the next folder.
                    try
                    {
                        KLogs.info("批量创建文件夹",dirpaths2[i]);
                        KabalaSpace.mkdir(dirpaths2[i], null);
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }
            }
        }

    }
}
