/*
 * Converts paths between four forms used by a mounted virtual drive. The forms are the
 * drive-letter path, the drive-relative path, the path inside a local cache work directory, and
 * the remote space path. Remote paths are resolved through the session's space list, and for
 * non-document spaces by walking server child listings. Local paths over a byte limit are remapped
 * into a hashed Short subfolder, and one of the two copies is picked on read. A second class
 * classifies the calling process by name against configurable lists and fixed names, caching names
 * per process id. A small exception type carries an NT status with a message.
 */
using DokanNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kwindeamon;

namespace bratevio.dokan
{
    /// <summary>
    /// Static path helpers whose only shared state is the drive letter in myLetter. Every
    /// conversion also re-reads the work directory from global config through
    /// GetDokanWorkDirectory, so both must be set before paths are converted.
    /// </summary>
    class DokanPath
    {
        /// <summary>
        /// Drive letter including its colon, used as the prefix of every virtual path. It keeps
        /// this default until SetDokanDriver replaces it.
        /// </summary>
        private static string myLetter = "K:";
        /// <summary>
        /// The limit is counted in bytes of Encoding.Default, not in characters, so multibyte
        /// characters reach it with fewer characters.
        /// </summary>
        private static int MAX_PATH_BYTECOUNT = 250; // Windows本机文件路径最大值 260,由于使用LocalShortPath临时转换，所以需要预留一部分。


        /**************工作空间路径解析方法**************************/

        /**设置虚拟路径盘符*/
        public static void SetDokanDriver(String driverLetter)
        {
            // Null or empty input keeps the previous letter. A bare letter such as "D" becomes
            // "D:", while longer input such as "D:" is stored unchanged.
            if (driverLetter != null && driverLetter.Length > 0)
            {
                myLetter = driverLetter;
                if (myLetter.Length == 1)
                {
                    myLetter = myLetter + ":";
                }
            }
        }

        public static String GetDokanDriver()
        {
            return myLetter;
        }

        public static String GetDokanRecycledDirectory()
        {
            // The recycle folder is a fixed hidden subfolder of the work directory. It is
            // normalised by parseDriverPath so the prefix test in InDokanRecycled compares like
            // with like.
            return (GetDokanWorkDirectory() + "/.recycled").parseDriverPath();
        }

        public static String GetDokanWorkDirectory()
        {
            // A configured cache directory wins, and when it is unset the path falls back to a
            // subfolder of the account's work home. The check runs on each call, so a config
            // change applies at once.
            if (KGlobal.DriverCacheDir == null || KGlobal.DriverCacheDir.Length == 0)
            {
                return (commons.KUserProfile.GetAccountWorkHome() + "/savedir/driver").parseDriverPath();
            }
            return KGlobal.DriverCacheDir.parseDriverPath();
        }

        /*是否是虚拟回收站路径*/
        public static bool InDokanRecycled(String localpath)
        {
            if (localpath == null || localpath.Length == 0)
            {
                return false;
            }
            // The appended slash limits matches to entries inside the recycle folder. The folder
            // itself and any sibling whose name merely starts with the same text do not match.
            // Case is ignored.
            if (localpath.StartsWith(GetDokanRecycledDirectory() + "/", StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /*是否属于工作虚拟路径*/
        public static bool InDokanWorkDirectory(String localpath)
        {
            if (localpath == null || localpath.Length == 0)
            {
                return false;
            }
            // The same trailing-slash guard applies here, and the directory itself is accepted by
            // the equality test below.
            if (localpath.StartsWith(GetDokanWorkDirectory() + "/", StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            if (localpath.Equals(GetDokanWorkDirectory(), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /*是否属于虚拟盘路径*/
        public static bool InDokanVirtual(String virtualpath)
        {
            if (virtualpath == null || virtualpath.Length == 0)
            {
                return false;
            }
            // This is a prefix test on the drive letter ignoring case, so "K:" accepts "k:/a/b" as
            // well as "K:" alone.
            if (virtualpath.StartsWith(GetDokanDriver(), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            if (virtualpath.Equals(GetDokanDriver(), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /*是否属于虚拟盘根路径*/
        public static bool IsRootDokanpath(String dokanpath)
        {
            if (dokanpath == null || dokanpath.Length == 0)
            {
                return false;
            }
            // A path counts as root-level when its parent is missing or at most one character
            // long, as a bare "/" would be.
            String parent = dokanpath.getParentPath();
            if (parent == null || parent.Length <= 1)
            {
                return true;
            }
            return false;
        }

        public static bool IsDokanProgramPath(string localpath)
        {
            // A desktop.ini file counts only when it sits one folder below a direct child of the
            // work directory, for example work/Team/desktop.ini.
            if (localpath.getName().eq("desktop.ini"))
            {
                return localpath.getParentPath().getParentPath().eq(DokanPath.GetDokanWorkDirectory());
            }
            // Any other entry counts only when its parent is the work directory itself, so deeper
            // entries return false.
            if (localpath.getParentPath().Equals(DokanPath.GetDokanWorkDirectory(), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /*虚拟路径转虚拟盘路径*/
        public static String ParseDokanFromVirtual(String virtualpath)
        {
            if (!InDokanVirtual(virtualpath))
            {
                return "";
            }
            // Dropping the first two characters removes the letter and colon: "K:/Team/a.txt"
            // becomes "/Team/a.txt" before normalising. Anything outside the drive yields "".
            return (virtualpath.Substring(2)).parseDriverPath();
        }

        /*虚拟盘路径转虚拟路径*/
        public static String ParseVirtualFromDokan(String dokanpath)
        {
            // This is the inverse of ParseDokanFromVirtual. The letter and a slash are prefixed
            // and the result is normalised.
            return (GetDokanDriver() + "/" + dokanpath).parseDriverPath();
        }

        /*本地坞路径转虚拟路径*/
        public static String ParseVirtualFromLocal(String localpath)
        {
            // A plain, case-sensitive text replacement of the work directory with the drive
            // letter, done without normalising. A path that does not contain the exact work
            // directory text comes back unchanged.
            return localpath.Replace(GetDokanWorkDirectory(), GetDokanDriver());
        }

        /*网盘路径转虚拟路径*/
        public static String ParseVirtualFromSpace(String spacepath)
        {
            // Spaces are tried in list order and the first whose root prefixes the path wins. With
            // root "/r/s" named "Team", "/r/s/a" becomes "K:/Team//a" before parseDriverPath
            // normalises it.
            List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.All);
            for (int i = 0; i < spaces.Count; i++)
            {
                if (spacepath.StartsWith(spaces[i].spaceroot))
                {
                    return (GetDokanDriver() + "/" + spaces[i].spacename + "/" + spacepath.Substring(spaces[i].spaceroot.Length)).parseDriverPath();
                }
            }

            // When no space root matches, the whole space path is placed directly under the drive
            // letter.
            return (GetDokanDriver() + "/" + spacepath).parseDriverPath();
        }

        /*虚拟盘路径转网盘路径*/
        public static string ParseSpaceFromDokan(string dokanpath)
        {
            return ParseSpaceFromDokanWithString(dokanpath);
        }

        /// <summary>
        /// The first segment is the space name and the rest is the path inside the space. For
        /// document spaces (types starting userdoc or tenantdoc), root and rest are joined
        /// directly: "/Docs/a/b" with root "/u/1" gives "/u/1/a/b". Other space types go through
        /// the server walk. An unknown space name gives "".
        /// </summary>
        public static string ParseSpaceFromDokanWithString(String dokanpath)
        {
            if (dokanpath == null || dokanpath.Length == 0)
            {
                return "";
            }
            String realpath = dokanpath.parseDriverPath();
            if (realpath.StartsWith("/"))
            {
                realpath = realpath.Substring(1);
            }

            String spacename = "";
            String restpath = "";

            // IndexOf must be above zero because the leading slash has already been stripped. A
            // path without any slash is just a space name with an empty rest.
            if (realpath.IndexOf("/") > 0)
            {
                spacename = realpath.Substring(0, realpath.IndexOf("/"));
                restpath = realpath.Substring(realpath.IndexOf("/") + 1);
            }
            else
            {
                spacename = realpath;
            }

            // 文档库服务器，个体文档快速找到。
            List<SessionSpace> spaces = KabalaSession.listspaces();
            for (int i = 0; i < spaces.Count; i++)
            {
                if (spacename.Equals(spaces[i].spacename, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (spaces[i].spacetype.StartsWith("userdoc") || spaces[i].spacetype.StartsWith("tenantdoc"))
                    {
                        if (restpath == null || restpath.Length == 0)
                        {
                            return spaces[i].spaceroot;
                        }
                        return spaces[i].spaceroot + "/" + restpath;
                    }
                    else
                    {
                        // The original dokanpath is passed on, not the stripped realpath.
                        // ParseSpaceFromDokanWithServer normalises it again.
                        return ParseSpaceFromDokanWithServer(dokanpath);
                    }
                }
            }
            return "";
        }
        public static string ParseSpaceFromDokanWithServer(String dokanpath)
        {//大路径转换的速度比较慢
            dokanpath = dokanpath.parseDriverPath();
            // Inputs shorter than two characters, such as "/" or "", have no space segment to
            // resolve.
            if (dokanpath.Length < 2)
            {
                return "";
            }

            //计算缓存实现
            String ckey = "SFD_" + dokanpath;

            // A cached entry under the prefixed key skips the whole server walk.
            if (KCacheTools.containsCache(ckey))
            {
                return KCacheTools.getMyCache(ckey, dokanpath).ToString();
            }


            // For example, "/Team/x" splits into "", "Team" and "x". The loop starts at 1 to skip
            // the empty element. The first step maps "Team" to its space root, and the second
            // lists that root's children to find the one shown as "x".
            String[] paths = dokanpath.Split(new char[] { '/' });

            String retPath = "";
            for (int i = 1; i < paths.Length; i++)
            {
                retPath = GetSpacePathFromSubName(retPath, paths[i]);
                if (retPath == null || retPath.Length <= 0)
                {
                    return "";
                }
            }

            // The resolved path is stored so later lookups of the same drive path avoid server
            // calls. The value 30 is the lifetime argument passed to KCacheTools.
            KCacheTools.setCache(ckey, retPath, 30);
            return retPath.parseDriverPath();
        }

        /*虚拟盘转本地路径*/
        public static String ParseLocalFromDokan(String dokanpath)
        {
            // The local path is the work directory plus the drive-relative path.
            // ParseSpaceFromLocal undoes this by cutting off the work directory length.
            return (GetDokanWorkDirectory() + "/" + dokanpath).parseDriverPath();
        }

        /*本地路径转网盘路径*/
        public static String ParseSpaceFromLocal(String localpath)
        {
            // The caller must pass a path that starts with the work directory. Its prefix is
            // removed by length, not by comparison, before the drive path is resolved to a space
            // path.
            return ParseSpaceFromDokan(localpath.Substring(GetDokanWorkDirectory().Length).parseDriverPath());
        }

        /*网盘路径转本地路径*/
        public static String ParseLocalFromSpace(String spacepath)
        {
            // An exact root match maps to the space folder itself. A prefix match maps directly
            // for document spaces and through the server node's display path otherwise. No match
            // returns "".
            if (spacepath == null || spacepath.Length == 0)
            {
                return "";
            }

            List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.All);
            for (int i = 0; i < spaces.Count; i++)
            {
                if (spacepath.Equals(spaces[i].spaceroot, StringComparison.CurrentCultureIgnoreCase))
                {
                    return GetDokanWorkDirectory() + "/" + spaces[i].spacename;
                }

                if (spacepath.StartsWith(spaces[i].spaceroot, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (spaces[i].spacetype.StartsWith("userdoc") || spaces[i].spacetype.StartsWith("tenantdoc"))
                    {
                        // The substring skips the root and its separating slash, so root "/u/1"
                        // and path "/u/1/a" give work/Docs/a.
                        return GetDokanWorkDirectory() + "/" + spaces[i].spacename + "/" + spacepath.Substring(spaces[i].spaceroot.Length + 1);
                    }
                    else
                    {
                        //请求后台尝试返回映射后的路径
                        Spacenode tempNode = DokanFile.GetSpaceNode(spacepath);
                        // When no server node is found, the space path itself is mapped. Otherwise
                        // the node's showpath is preferred, with its path as fallback.
                        String dokanPath = spacepath;
                        if (tempNode != null)
                        {
                            dokanPath = tempNode.showpath;
                            if (dokanPath == null || dokanPath.Length == 0)
                            {
                                dokanPath = tempNode.path;
                            }
                        }

                        dokanPath = dokanPath.parseDriverPath();

                        // The leading slash is removed so the split elements line up with srlen,
                        // which counts root segments with empty entries dropped.
                        if (dokanPath.StartsWith("/"))
                        {
                            dokanPath = dokanPath.Substring(1);
                        }

                        String retpath = (GetDokanWorkDirectory() + "/" + spaces[i].spacename).parseDriverPath();
                        // The server path is split into segments, and the first srlen of them, the
                        // space-root depth, are dropped. The rest are appended under the space
                        // folder. For example, with root "/r/s" (srlen 2) and path "/r/s/x/y", the
                        // result is work/Space/x/y.
                        int srlen = spaces[i].spaceroot.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                        String[] dps = dokanPath.Split(new char[] { '/' });
                        // When the node path has no more segments than the root, the result is
                        // just the space folder.
                        if (dps.Length > srlen)
                        {
                            for (int j = srlen; j < dps.Length; j++)
                            {
                                retpath = retpath + "/" + dps[j];
                            }
                        }

                        return retpath;
                    }
                }
            }
            return "";
        }

        /*虚拟路径转网盘路径*/
        public static String ParseSpaceFromVirtual(String virtualpath)
        {
            return ParseSpaceFromDokan(ParseDokanFromVirtual(virtualpath)).parseDriverPath();
        }

        /*虚拟路径转本地路径*/
        public static String ParseLocalFromVirtual(String virtualpath)
        {
            return (GetDokanWorkDirectory() + "/" + ParseDokanFromVirtual(virtualpath)).parseDriverPath();
        }

        /*dirpath 是网盘路径 filename 是虚拟盘子物理路径 需返回网盘的物理路径*/
        private static String GetSpacePathFromSubName(String dirpath, String filename)
        {
            // A dirpath that is empty or one character long means the first segment is being
            // resolved. It is matched exactly and case-sensitively against space names.
            if (dirpath == null || dirpath.Length < 2)
            {
                List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.All);
                for (int i = 0; i < spaces.Count; i++)
                {
                    if (spaces[i].spacename.Equals(filename))
                    {
                        return spaces[i].spaceroot;
                    }
                }
            }
            else
            {
                bool issucc = false;
                // Below the space level, the server's children of dirpath are listed and the one
                // whose display name matches exactly is chosen. Its real path is returned, which
                // may differ from the display name.
                List<Spacenode> nodes = DokanFile.ListChildrenFromSpace(0, dirpath, null, out issucc);

                if (nodes != null && nodes.Count > 0)
                {
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        if (nodes[i].getShowName().Equals(filename))
                        {
                            return nodes[i].path;
                        }
                    }
                }
            }
            // When nothing matches, the name is appended literally, so unknown segments pass
            // through unchanged.
            return (dirpath + "/" + filename).parseDriverPath();
        }

        /*路径压缩处理***********************************************/

        /*是否属于缩短路径目录*/
        public static bool InDokanShortpathWorkDirectory(String localpath)
        {
            if (localpath == null || localpath.Length <= 0)
            {
                return false;
            }

            // Both sides are lowercased and trimmed, and a path must lie under work/Short/ to
            // match. The left side is normalised with parseDriverPath, the right with parsePath.
            if(localpath.ToLower().Trim().parseDriverPath().StartsWith((GetDokanWorkDirectory() + "/Short/").parsePath().ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the first-level folders under Short and deletes each one whose own listing is null
        /// or empty. A failed delete is logged and the loop moves on to the next folder.
        /// </summary>
        public static void ClearShortEmptyDirectorys()
        {
            String parentpath = GetDokanWorkDirectory() + "/Short";
            String[][] dirs = parentpath.getDirList(true, false); //获取一级目录列表
            if (dirs == null || dirs.Length == 0)
            {
                return;
            }

            for (int i = 0; i < dirs.Length; i++)
            {
                String pathstr = (parentpath + "/" + dirs[i][0]).parseDriverPath();

                String[][] directs = pathstr.getDirList(true, true);  //判断是不是文件夹
                if (directs == null || directs.Length == 0)
                {
                    try
                    {
                        pathstr.deleteDir();
                    }
                    catch(Exception exp)
                    {
                        KLogs.error(exp, pathstr);
                    }
                }
            }
        }

        /*本地路径太长超过260 返回true*/
        public static bool IsLongLocalPath(String localpath)
        {
            // For example, 251 single-byte characters count as long. With a two-byte encoding, 130
            // characters already count 260 bytes and are long.
            if (Encoding.Default.GetByteCount(localpath) <= MAX_PATH_BYTECOUNT)
            {
                return false;
            }
            return true;
        }

        /*计算本地路径的路径转换*/
        public static string TryConvertLocalShortPath(String localpath, bool movefile)
        {
            // Paths already inside Short pass through unchanged, so a short path is never
            // shortened again.
            if (InDokanShortpathWorkDirectory(localpath))
            {
                return localpath;
            }

            if (!IsLongLocalPath(localpath))
            {
                return localpath;
            }
            KLogs.info("TryConvertLocalShortPath begin " + localpath);

            // GetShortPath also creates the hashed parent folder, so the move below has a target
            // directory.
            String spath = GetShortPath(localpath);

            if (movefile)
            {
                // The file is moved only when asked. Otherwise the caller just receives the mapped
                // location and does the reading or writing there.
                localpath.moveFile(spath);                    
            }

            KLogs.info("TryConvertLocalShortPath end " + localpath, spath);
            // GetShortPath depends only on its input, so this returns the same path as spath.
            return GetShortPath(localpath);
        }

        /// <summary>
        /// The parent folder is replaced by its MD5 hash, giving a fixed shape of
        /// work/Short/&lt;hash&gt;/&lt;name&gt;. All files of one long folder share a single hash
        /// folder, and the folder is created if it is missing.
        /// </summary>
        public static String GetShortPath(String localpath)
        {
            String parentpath = localpath.getParentPath().ToMD5();
            String spath = GetDokanWorkDirectory() + "/Short/" + parentpath + "/" + localpath.getName();
            if (!spath.getParentPath().isDir())
            {
                spath.getParentPath().createDirs();
            }
            return spath;
        }

        /// <summary>
        /// When both copies exist, the one with the newer modification time wins. For example,
        /// short at 100 and long at 90 gives the short path. On a tie, the short copy is used only
        /// when the long path exceeds the byte limit. When only one copy exists it is returned, and
        /// when neither exists the result is "".
        /// </summary>
        public static String PickCachePath(String localpath)
        {
            String shortpath = GetShortPath(localpath);

            if (shortpath.isFile() && localpath.isFile())
            {
                long shorttime = shortpath.getModifyUnixTime();
                long ltime = localpath.getModifyUnixTime();
                if (shorttime > ltime)
                {
                    return shortpath;
                }
                else if (shorttime < ltime)
                {
                    return localpath;
                }
                else
                {
                    //时间戳相同，使用长路径读取
                    if (IsLongLocalPath(localpath))
                    {
                        return shortpath;
                    }
                    return localpath;
                }
            }
            else if (shortpath.isFile())
            {
                return shortpath;
            }
            else if (localpath.isFile())
            {
                return localpath;
            }
            return "";
        }
    }

    /// <summary>
    /// Classifies processes by name, looked up from a process id through a per-id cache or given
    /// directly. The names are compared with comma-separated lists from KParam or with fixed
    /// executable names.
    /// </summary>
    class DokanProcess
    {
        /*是否是需要遍历目录的进程*/
        public static bool IsAcceptListFile(int ProcesId)
        {
            // The name is lowercased so list entries match regardless of case. An unknown process
            // is refused directory listing, while the two forbid checks below treat an unknown
            // process as forbidden.
            String proname = GetProcessName(ProcesId).ToLower();
            if (proname == null || proname.Length == 0)
            {
                return false;
            }

            // Processes named in the ignore list are refused directory listing, and all others are
            // allowed.
            String[] plags = KParam.Driver_IgnoreProcessListDir.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return true;
            }

            if (plags.stringExit(proname))
            {
                return false;
            }
            return true;
        }

        /*是否是禁止读取服务端的进程*/
        public static bool IsForbidReadServerFile(int ProcesId)
        {
            // Returns true, meaning server reads are forbidden, when the name is unknown or
            // appears in the configured ignore list.
            String proname = GetProcessName(ProcesId).ToLower();
            if (proname == null || proname.Length == 0)
            {
                return true;
            }

            String[] plags = KParam.Driver_IgnoreSeverProcessName.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return false;
            }

            if (plags.stringExit(proname))
            {
                return true;
            }
            return false;
        }

        /*是否是禁止读取本地文件的进程*/
        public static bool IsForbidReadFile(int ProcesId)
        {
            // Uses the same rule as the server check, but against the list of processes barred
            // from local files.
            String proname = GetProcessName(ProcesId).ToLower();
            if (proname == null || proname.Length == 0)
            {
                return true;
            }

            String[] plags = KParam.Driver_IgnoreLocalProcessName.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return false;
            }

            if (plags.stringExit(proname))
            {
                return true;
            }
            return false;
        }

        /*延时上传处理*/
        public static bool IsDelayUploadProcess(int ProcesId)
        {
            // Only processes named in the delay-upload list return true, and an unknown process is
            // not delayed.
            String proname = GetProcessName(ProcesId).ToLower();
            if (proname == null || proname.Length == 0)
            {
                return false;
            }

            String[] plags = KParam.Driver_DelayUpload.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return false;
            }

            if (plags.stringExit(proname))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The given name is not lowercased here, unlike in the zip check below, so a match depends
        /// on the caller's casing and on how stringExit compares.
        /// </summary>
        public static bool IsDelayUploadProcessByName(String processName)
        {
            if (processName == null || processName.Length == 0)
            {
                return false;
            }

            String[] plags = KParam.Driver_DelayUpload.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return false;
            }

            if (plags.stringExit(processName))
            {
                return true;
            }
            return false;

        }

        public static bool IsZipProcessByName(String processName)
        {
            if (processName == null || processName.Length == 0)
            {
                return false;
            }

            // The extension is stripped only when the dot is not the first character, so
            // "tool.exe" becomes "tool". The result is then lowercased for the list match.
            if (processName.IndexOf(".")>0)
            {
                processName = processName.getPureName();
            }

            String[] plags = KParam.Driver_ZipProcess.ToLower().Split(new char[] { ',' });
            if (plags == null || plags.Length == 0)
            {
                return false;
            }

            if (plags.stringExit(processName.ToLower()))
            {
                return true;
            }
            return false;

        }

        // Explorer判断
        public static bool IsWindowsExplorer(int ProcessId)
        {
            String pname = GetProcessName(ProcessId);
            return pname.Equals("explorer", StringComparison.CurrentCultureIgnoreCase) || pname.Equals("explorer.exe", StringComparison.CurrentCultureIgnoreCase);
        }

        // Webbrowser判断
        public static bool IsWebbrowser(int ProcessId)
        {
            String pname = GetProcessName(ProcessId);

            return pname.eq("chrome") || pname.eq("edge") || pname.eq("chrome.exe") || pname.eq("edge.exe") || pname.eq("360se") || pname.eq("360se.exe") || pname.eq("iexplorer") || pname.eq("iexplorer.exe");
        }

        //判断是不是命令行命令
        public static bool IsWindowsCMD(int ProcessId)
        {
            String pname = GetProcessName(ProcessId);

            return KStringTools.eq("cmd", pname) || KStringTools.eq("cmd.exe", pname);
        }

        /// <summary>
        /// Each configured entry is tried first as an exact name and then as a case-insensitive
        /// regex. An entry that is not a valid pattern throws in the constructor, is skipped
        /// silently, and the next entry is tried. The regex is unanchored, so the entry "word" also
        /// matches "mywordpad".
        /// </summary>
        public static bool IsOpenRedirectProcess(String ProcessName)
        {
            if (ProcessName == null || ProcessName.Length == 0)
            {
                return false;
            }

            if (KParam.Driver_OpenRedirectProcess == null || KParam.Driver_OpenRedirectProcess.Length == 0)
            {
                return false;
            }

            String pname = ProcessName.getPureName();

            for (int i = 0; i < KParam.Driver_OpenRedirectProcess.Length; i++)
            {
                if (pname.eq(KParam.Driver_OpenRedirectProcess[i]))
                {
                    return true;
                }

                try
                {
                    Regex pattem = new Regex(KParam.Driver_OpenRedirectProcess[i], RegexOptions.IgnoreCase);
                    if (pattem.Match(pname).Success)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    /*跳过*/
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same exact-then-regex matching as IsOpenRedirectProcess, but invalid
        /// patterns are logged before the next entry is tried.
        /// </summary>
        public static bool IsEditorLocalProcess(String ProcessName)
        {
            if (ProcessName == null || ProcessName.Length == 0)
            {
                return false;
            }

            if (KParam.editorLocalProcess == null || KParam.editorLocalProcess.Length == 0)
            {
                return false;
            }

            String pname = ProcessName.getPureName();


            for (int i = 0; i < KParam.editorLocalProcess.Length; i++)
            {
                if (pname.eq(KParam.editorLocalProcess[i]))
                {
                    return true;
                }

                try
                {
                    Regex pattem = new Regex(KParam.editorLocalProcess[i], RegexOptions.IgnoreCase);
                    if (pattem.Match(pname).Success)
                    {
                        return true;
                    }
                }
                catch (Exception exp)
                {
                    /*跳过*/
                    KLogs.error(exp);
                }
            }

            return false;
        }

        // 判断是否是进程名缓存
        public static String GetProcessName(int ProcessId)
        {
            // Names are cached per process id for a lifetime of 60 on the KCacheTools scale.
            // Within that time, a reused id returns the name cached for the earlier process.
            String ckey = "CPN_" + ProcessId;
            if (KCacheTools.containsCache(ckey))
            {
                String cachestr = KCacheTools.getCache(ckey).ToString();
                if (cachestr != null && cachestr.Length > 0)
                {
                    return cachestr;
                }
            }

            String name = KCommonTools.getPidName(ProcessId);
            if (name == null || name.Length == 0)
            {
                // An empty lookup result removes the cache entry, so the next call for this id
                // queries the process again.
                KCacheTools.removeCache(ckey);
                return "";
            }

            KCacheTools.setCache(ckey, name, 60);
            return name;
        }

        /// <summary>
        /// Accepts three fixed executable names, with or without the .exe suffix.
        /// </summary>
        public static bool isOfficeApp(String processName)
        {
            if (processName == null || processName.Length == 0)
            {
                return false;
            }

            if (processName.eq("excel") || processName.eq("excel.exe"))
            {
                return true;
            }

            if (processName.eq("winword") || processName.eq("winword.exe"))
            {
                return true;
            }
            
            if (processName.eq("POWERPNT") || processName.eq("POWERPNT.exe"))
            {
                return true;
            }

            return false;
        }

        public static bool isWpsOfficeApp(String processName)
        {
            if (processName == null || processName.Length == 0)
            {
                return false;
            }

            if (processName.eq("et") || processName.eq("et.exe"))
            {
                return true;
            }

            if (processName.eq("wps") || processName.eq("wps.exe"))
            {
                return true;
            }

            if (processName.eq("dps") || processName.eq("dps.exe"))
            {
                return true;
            }

            return false;
        }

        public static bool isImSoft(String matchProcess)
        {
            return DokanProcess.includeProcess(KParam.Driver_ImSofts, matchProcess);
        }

        /// <summary>
        /// Strips the extension from the candidate and compares it with each entry using eq. A null
        /// or empty list or candidate gives false.
        /// </summary>
        public static bool includeProcess(String[] process, String matchProcess)
        {
            if (process == null || process.Length == 0)
            {
                return false;
            }

            if (matchProcess == null || matchProcess.Length == 0)
            {
                return false;
            }

            String pureprocesses = matchProcess.getPureName();
            

            for (int i = 0; i < process.Length; i++)
            {

                if (pureprocesses.eq(process[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches this program's own executables, so callers can recognise requests made by the
        /// program itself.
        /// </summary>
        public static bool IsBrateVio(String processName)
        {
            if (processName == null || processName.Length == 0)
            {
                return false;
            }

            if (processName.eq("bratevio") || processName.eq("bratevio.exe"))
            {
                return true;
            }

            if (processName.eq("kwinexplorer") || processName.eq("kwinexplorer.exe"))
            {
                return true;
            }

            if (processName.eq("kwinhelper") || processName.eq("kwinhelper.exe"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the parent process can be opened, returns false at once with childId -1. When
        /// opening it throws, the error is logged and the processes named childProcessName are
        /// searched. None found gives true with -1. The first whose creating-process counter equals
        /// parentId sets childId and returns false, and no match returns true.
        /// </summary>
        public static bool FindCreatedChildProcess(String childProcessName, int parentId,out int childId)
        {
            childId = -1;

            try
            {
                using (Process process = Process.GetProcessById(parentId))
                {
                    // Reaching this block means the parent was found, so the method stops here
                    // without searching for children.
                    if (process != null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }

            // 获取所有同名的进程
            Process[] provesses = Process.GetProcessesByName(childProcessName);
            
            if (provesses == null || provesses.Length==0)
            {
                childId = -1;
                return true;
            }

            // 获取每个进程的父进程是不是目标进程
            for(int i=0;i<provesses.Length;i++)
            {
                using(provesses[i])
                {
                    // Performance counter instances of same-named processes are numbered name,
                    // name#1, name#2 and so on. The i-th process is paired with the instance of
                    // suffix i.
                    String oneProcessName = ((i == 0) ? childProcessName : (childProcessName + "#" + i));

                    using (PerformanceCounter pc = new PerformanceCounter("Process", "Creating Process ID", oneProcessName))
                    {
                        try
                        {
                            // A counter that cannot be read is logged, and that process is
                            // skipped.
                            if (((int)pc.NextValue()) == parentId)
                            {
                                childId = provesses[i].Id;
                                return false;
                            }
                        }
                        catch (Exception exp)
                        {
                            KLogs.error(exp);
                        }

                    }
                }
            }

            return true;
        }

        // 判断是Office临时文件
        public static bool isOfficeTemp(String filename)
        {
            // A name made only of hex digits, such as "3A9F0C12", counts as temporary. Names with
            // an extension never match, because a dot is not a hex digit.
            String patten = "^[a-fA-F0-9]+$";
            if (Regex.IsMatch(filename, patten, RegexOptions.IgnoreCase))
            {
                return true;
            }

            //Office临时文件
            Regex regex1 = new Regex(@"^~\$.*\.(docx|doc|xlsx|xls|pptx|ppt)$", RegexOptions.IgnoreCase);
            if (regex1.IsMatch(filename))
            {
                return true;
            }
            // Also matches any "~$" name, "~WRA" and "~WRL" .tmp files, and names of the form
            // "Backup of ... .wbk".
            Regex regex2 = new Regex(@"^(~\$.*|~WRA.*\.tmp|~WRL.*\.tmp|Backup of .*\.wbk)$", RegexOptions.IgnoreCase);
            if (regex2.IsMatch(filename))
            {
                return true;
            }
            return false; 
        }
    }

    /// <summary>
    /// DokanMsg is kept in its own property and is not passed to the base constructor, so
    /// Exception.Message holds the default text. Handlers read DokanStatus and DokanMsg instead.
    /// </summary>
    class DokanIOException : Exception
    {
        public DokanIOException(NtStatus DokanStatus, String DokanMsg)
        {
            this.DokanStatus = DokanStatus;
            this.DokanMsg = DokanMsg;
        }

        public NtStatus DokanStatus
        {
            set;
            get;
        }

        public String DokanMsg
        {
            set;
            get;
        }
    }

}
