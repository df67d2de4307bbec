using System;
using System.Collections.Generic;
using System.IO;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;

namespace bratevio.dokan
{
    /// <summary>
    /// The drive's view of the server's nodes: node look-ups and folder listings kept for
    /// CacheSeconds, the lock state of a file, and the server operations behind DokanCtrl's
    /// handlers. Every change drops what it touched from the cache, so the next look-up asks the
    /// server again.
    /// </summary>
    class DokanFile
    {
        public enum LockStatus
        {
            None, Self, Othrer
        }

        private static string CACHE = "dokanfile";
        private static long CacheSeconds = 30;
        private static string NODE = "N_";
        private static string LIST = "L_";

        static DokanFile()
        {
            KCacheTools.registerCache(CACHE, CacheSeconds);
        }

        private static string Key(string kind, string spacepath)
        {
            return kind + KFileTools.parseDriverPath(spacepath).ToLower();
        }

        /// <summary>None when nobody holds the lock (or there is no node), Self for the signed-in user.</summary>
        public static LockStatus WrapperLockStatus(Spacenode snode)
        {
            if (snode == null || snode.lockuser == null || snode.lockuser.Length == 0)
            {
                return LockStatus.None;
            }
            if (KStringTools.eq(snode.lockuser, KabalaSession.getAccesskeyUserId()))
            {
                return LockStatus.Self;
            }
            return LockStatus.Othrer;
        }

        public static LockStatus GetLockStatus(string spacepath, out Spacenode node)
        {
            return GetLockStatus(spacepath, false, out node);
        }

        /// <summary>fromServer asks the server even when the node is cached.</summary>
        public static LockStatus GetLockStatus(string spacepath, bool fromServer, out Spacenode node)
        {
            node = GetSpaceNode(spacepath, fromServer);
            return WrapperLockStatus(node);
        }

        public static Spacenode GetSpaceNode(string spacepath)
        {
            return GetSpaceNode(spacepath, false);
        }

        /// <summary>The server's node of the path (null when there is none); cached unless fromServer.</summary>
        public static Spacenode GetSpaceNode(string spacepath, bool fromServer)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            if (!fromServer)
            {
                Spacenode cached = GetSpacenodeFormCache(spacepath);
                if (cached != null)
                {
                    return cached;
                }
            }
            Spacenode node = KabalaSpace.getnode(spacepath);
            if (node != null)
            {
                KCacheTools.setMyCache(CACHE, Key(NODE, spacepath), node);
            }
            else
            {
                KCacheTools.removeMyCache(CACHE, Key(NODE, spacepath));
            }
            return node;
        }

        /// <summary>The node from a recent look-up or from its folder's recent listing; null otherwise, without asking the server.</summary>
        public static Spacenode GetSpacenodeFormCache(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            Spacenode node = KCacheTools.getMyCache(CACHE, Key(NODE, spacepath)) as Spacenode;
            if (node != null)
            {
                return node;
            }
            List<Spacenode> siblings = KCacheTools.getMyCache(CACHE, Key(LIST, KFileTools.getParentPath(spacepath))) as List<Spacenode>;
            if (siblings != null)
            {
                foreach (Spacenode sibling in siblings)
                {
                    if (KStringTools.eq(KFileTools.parseDriverPath(sibling.path), KFileTools.parseDriverPath(spacepath)))
                    {
                        return sibling;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The server's children of the folder, cached; ok is false when the server could not be
        /// asked (the list is then empty). dokanpath, when given, is the folder on the drive.
        /// </summary>
        public static List<Spacenode> ListChildrenFromSpace(int pid, string spacepath, string dokanpath, out bool ok)
        {
            ok = true;
            List<Spacenode> nodes = KCacheTools.getMyCache(CACHE, Key(LIST, spacepath)) as List<Spacenode>;
            if (nodes != null)
            {
                return nodes;
            }
            try
            {
                nodes = KabalaSpace.listdir(spacepath, true, true, -1, "", "name", true, false);
            }
            catch (Exception e)
            {
                ok = false;
                DokanCtrl.kerror(e, "[" + pid + "] " + spacepath, dokanpath);
                return new List<Spacenode>();
            }
            if (nodes == null)
            {
                nodes = new List<Spacenode>();
            }
            KCacheTools.setMyCache(CACHE, Key(LIST, spacepath), nodes);
            return nodes;
        }

        /// <summary>
        /// The entries of a drive folder: the server's children, each as its cached copy when the
        /// cache holds one, then the cache's own entries the server does not have (made on the
        /// drive and not uploaded yet); the drive's own files (desktop.ini) and hidden files are
        /// left out.
        /// </summary>
        public static IList<KFileInformation> ListChildren(int pid, string spacepath, string dokanpath)
        {
            List<KFileInformation> files = new List<KFileInformation>();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string localdir = DokanPath.ParseLocalFromDokan(dokanpath);
            bool ok;
            foreach (Spacenode node in ListChildrenFromSpace(pid, spacepath, dokanpath, out ok))
            {
                string name = node.getShowName();
                KFileInformation f = GetFileInfoFromLocal(localdir + "/" + name);
                if (f == null || f.isfile != node.isfile)
                {
                    f = GetFileInfoFromNode(node);
                }
                f.Name = name;
                names.Add(name);
                files.Add(f);
            }
            string[][] locals = KFileTools.getDirList(localdir, true, true);
            if (locals != null)
            {
                foreach (string[] entry in locals)
                {
                    string localpath = localdir + "/" + entry[0];
                    if (names.Contains(entry[0]) || DokanPath.IsDokanProgramPath(localpath) || KFileTools.isHidden(localpath))
                    {
                        continue;
                    }
                    KFileInformation f = GetFileInfoFromLocal(localpath);
                    if (f != null)
                    {
                        files.Add(f);
                    }
                }
            }
            return files;
        }

        /// <summary>The file or folder in the cache; null when neither is there.</summary>
        public static KFileInformation GetFileInfoFromLocal(string localpath)
        {
            FileInfo file = new FileInfo(localpath);
            if (file.Exists)
            {
                return new KFileInformation()
                {
                    Name = KFileTools.getName(localpath),
                    Length = file.Length,
                    Attributes = file.Attributes,
                    LastAccessTime = file.LastAccessTime,
                    LastWriteTime = file.LastWriteTime,
                    CreationTime = file.CreationTime,
                    isfile = true
                };
            }
            DirectoryInfo dir = new DirectoryInfo(localpath);
            if (dir.Exists)
            {
                return new KFileInformation()
                {
                    Name = KFileTools.getName(localpath),
                    Length = 0,
                    Attributes = dir.Attributes,
                    LastAccessTime = dir.LastAccessTime,
                    LastWriteTime = dir.LastWriteTime,
                    CreationTime = dir.CreationTime,
                    isfile = false
                };
            }
            return null;
        }

        /// <summary>A server node as the drive shows it: its size and the time of its latest version.</summary>
        public static KFileInformation GetFileInfoFromNode(Spacenode node)
        {
            DateTime ctime = KTimeTools.ConvertUnixToDateTime(node.ctime);
            DateTime mtime = node.versions != null && node.versions.Count > 0 ? KTimeTools.ConvertUnixToDateTime(node.versions[0].vtime) : ctime;
            return new KFileInformation()
            {
                Name = node.getShowName(),
                Length = node.isfile ? Math.Max(node.datasize, 0) : 0,
                Attributes = node.isfile ? FileAttributes.Normal : FileAttributes.Directory,
                LastAccessTime = mtime,
                LastWriteTime = mtime,
                CreationTime = ctime,
                isfile = node.isfile
            };
        }

        /// <summary>True for the root folder of one of the session's spaces.</summary>
        public static bool IsSpaceRoot(string spacepath)
        {
            foreach (SessionSpace space in KabalaSession.listspaces())
            {
                if (KStringTools.eq(KFileTools.parseDriverPath(space.spaceroot), KFileTools.parseDriverPath(spacepath)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Drops the path's node, its own listing and its folder's listing.</summary>
        public static void CleanFileCache(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return;
            }
            KCacheTools.removeMyCache(CACHE, Key(NODE, spacepath));
            KCacheTools.removeMyCache(CACHE, Key(LIST, spacepath));
            KCacheTools.removeMyCache(CACHE, Key(LIST, KFileTools.getParentPath(spacepath)));
        }

        /// <summary>CleanFileCache of the folder and of everything cached under it.</summary>
        public static void CleanDirCache(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return;
            }
            CleanFileCache(spacepath);
            string under = KFileTools.parseDriverPath(spacepath).ToLower() + "/";
            List<string> keys = KCacheTools.getMyCacheKeys(CACHE);
            if (keys == null)
            {
                return;
            }
            foreach (string key in keys)
            {
                if (key.Substring(NODE.Length).StartsWith(under))
                {
                    KCacheTools.removeMyCache(CACHE, key);
                }
            }
        }

        public static void CreateDirectory(string spacepath)
        {
            KabalaSpace.mkdir(spacepath);
            CleanFileCache(spacepath);
        }

        public static void Delete(string spacepath)
        {
            KabalaSpace.deletes(new List<string>() { spacepath });
            CleanDirCache(spacepath);
        }

        /// <summary>Renames the node in its folder; newname is a name.</summary>
        public static void Rename(string spacepath, string newname)
        {
            KabalaSpace.rename(spacepath, newname, null);
            CleanDirCache(spacepath);
            CleanFileCache(KFileTools.getParentPath(spacepath) + "/" + newname);
        }

        /// <summary>Moves the node to the full path to.</summary>
        public static void Move(string from, string to)
        {
            KabalaSpace.moves(from, to);
            CleanDirCache(from);
            CleanFileCache(to);
        }

        public static void LockFile(string spacepath, bool keepLockInfo)
        {
            LockFile(spacepath, null, keepLockInfo);
        }

        /// <summary>
        /// Takes the server lock; with keepLockInfo the node as locked is kept (DokanIO.SetLockInfo),
        /// so that the upload after the edit can tell whether someone else changed it meanwhile.
        /// A refused lock throws.
        /// </summary>
        public static void LockFile(string spacepath, string locktype, bool keepLockInfo)
        {
            Spacenode node = KabalaSpace.lockfile(spacepath, locktype);
            CleanFileCache(spacepath);
            if (keepLockInfo)
            {
                DokanIO.SetLockInfo(node, false);
            }
        }

        public static void UnLockFile(string spacepath)
        {
            KabalaSpace.unlockfile(spacepath);
            CleanFileCache(spacepath);
        }
    }
}
