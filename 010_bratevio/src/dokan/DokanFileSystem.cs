/*
 * Implements the Dokan user-mode file system callbacks by turning each request into calls on a
 * KFileSystemInterface backing store, with logging around most operations. CreateFile uses one
 * store lookup, plus the requested mode and access, to decide whether to reject an open, create a
 * directory, succeed with no stream, or open a store stream. That stream is parked in
 * info.Context, where ReadFile, WriteFile, FlushFileBuffers and the size setters use it; without
 * one, reads and writes open a short-lived stream per call. DeleteFile and DeleteDirectory only
 * set DeletePending, and Cleanup closes the stream and then asks the store to delete. IsDriverRoot
 * guards root-level paths against creation, directory deletion and renaming, and the caller's
 * process id gates directory listings and stream opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Management;
using System.Security.AccessControl;
using Newtonsoft.Json.Linq;
using DokanNet;
using com.zalsalio.kabala.commons;
using bratevio.dokan;
using System.Threading;

using static DokanNet.FormatProviders;
using FileAccess = DokanNet.FileAccess;
using System.Runtime.ExceptionServices;
using DWORD =System.Int32;
using ULONGLONG = System.UInt64;

namespace bratevio.dokan
{
    /// <summary>
    /// Keeps no per-handle state of its own. Everything about an open handle lives in the
    /// IDokanFileInfo that Dokan passes to each callback: Context (the open Stream or null),
    /// IsDirectory and DeletePending.
    /// </summary>
    internal class DokanFileSystem : IDokanOperations
    {
        /// <summary>
        /// Access bits that count as touching file data. A CreateFile request that sets none of
        /// them, such as ReadAttributes | Synchronize alone, is treated as a metadata-only open and
        /// gets no stream when the path exists.
        /// </summary>
        const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData |
                                      FileAccess.Execute | FileAccess.WriteAttributes |
                                      FileAccess.GenericExecute | FileAccess.GenericWrite |
                                      FileAccess.GenericRead;

        /// <summary>
        /// Access bits that count as writing. When a CreateFile request sets none of them, the
        /// store stream is opened read-only; otherwise it is opened read-write.
        /// </summary>
        const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData |
                                           FileAccess.WriteAttributes |
                                           FileAccess.Delete |
                                           FileAccess.GenericWrite;

        /// <summary>
        /// The backing store that every callback delegates to. It is set by the constructor and
        /// used by all handles of this instance.
        /// </summary>
        public KFileSystemInterface fileSystem = null;
        public DokanFileSystem(KFileSystemInterface fileSystem)
        {
            this.fileSystem = fileSystem;
        }
        /// <summary>
        /// Builds the context the store receives with each call, carrying only the calling process
        /// id.
        /// </summary>
        public static KContext DokanInfo2KContext(IDokanFileInfo info)
        {
            return new KContext(info.ProcessId);
        }
        /// <summary>
        /// Same as the single-argument form, but also passes whether the handle is a directory;
        /// MoveFile uses this so the store knows which kind of node it is moving.
        /// </summary>
        public static KContext DokanInfo2KContext(IDokanFileInfo info , Boolean IsDirectory)
        {
            return new KContext(info.ProcessId,IsDirectory);
        }
        void DokanPrint(IDokanFileInfo info , String dokan , String filename)
        {
            DokanPrint(info, dokan, filename, "");
        }
        /// <summary>
        /// Writes one kernlogs line tagged with the caller's process name and id, the operation and
        /// the path, and only when kernlogs logging is enabled. Any exception raised while
        /// formatting or writing the line is logged and swallowed, so logging never changes an
        /// operation's result.
        /// </summary>
        void DokanPrint(IDokanFileInfo info, String dokan, String filename, String msg, params object[] args)
        {
            if (KParam.HasLog("kernlogs"))
            {
                try
                {
                    // Paths of two characters or fewer are not logged. This covers the
                    // one-character root path "\" and the empty string that Mounted and Unmounted
                    // pass, so those calls produce no kernlogs line.
                    if (filename.Length <= 2) //避免对空........
                    {
                        return;
                    }
                    KGlobal.kinfo(KGlobal.kernlogs, "[" + DokanProcess.GetProcessName(info.ProcessId) + "]  [" + info.ProcessId.ToString() + "] [" + dokan + "] [" + filename + "] " + msg, args);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
           
        }
        /// <summary>
        /// Returns true for the root and for entries directly under it. The Dokan path is parsed
        /// into the store's form, and it counts as root-level when the parsed path is null or
        /// empty, or its parent is null, empty or "/". CreateFile, DeleteDirectory and MoveFile use
        /// this to refuse creating, deleting or renaming at that level.
        /// </summary>
        bool IsDriverRoot(string driverPath)
        {
            String pathes = KFileTools.parseDriverPath(driverPath);
            if(pathes == null || pathes.Length == 0)
            {
                return true;
            }
            String parentpath = KFileTools.getParentPath(pathes);
            if(parentpath == null || parentpath.Length <= 0 || parentpath.Equals("/"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Closes and disposes the stream held in info.Context, if any, then clears Context so
        /// later callbacks for the handle open their own short-lived stream instead. A second call
        /// finds Context null and returns at once, which lets Cleanup, CloseFile and MoveFile all
        /// call it. Errors during close are logged and not rethrown.
        /// </summary>
        public void ReleasContext(IDokanFileInfo info)
        {
             try
            {
                if(info == null || info.Context == null)
                {
                    return;
                }
                if(info.Context != null && info.Context is  Stream)
                {
                    DokanPrint(info, "ReleasContext Stream...", info.Context.ToString());
                    (info.Context as Stream).Close();
                    (info.Context as Stream).Dispose();
                }
                info.Context = null;
            }catch(Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// Releases the handle's stream before any pending deletion, so the store is not asked to
        /// remove a node that this handle still holds open.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void Cleanup(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "Cleanup", filename);
            ReleasContext(info);
            // DeletePending is set by DeleteFile and DeleteDirectory. The actual removal only
            // happens here, when the last handle is cleaned up.
            if (info.DeletePending)
            {
                // IsDirectory was settled by CreateFile for this handle, and it picks which store
                // call removes the node.
                if(info.IsDirectory)
                {
                    DokanPrint(info, "Cleanup", filename, "删除文件夹");
                    fileSystem.DeleteDirectory(DokanInfo2KContext(info), filename);
                }else
                {
                    DokanPrint(info, "Cleanup", filename, "删除文件");
                    fileSystem.DeleteFile(DokanInfo2KContext(info), filename);
                }
                
            }
        }
        /// <summary>
        /// Last callback for a handle. It only releases the stream, which does nothing if Cleanup
        /// has already done so.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void CloseFile(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "CloseFile", filename);
            ReleasContext(info);
            
        }
        /// <summary>
        /// Decides, from the mode, the access and the IsDirectory flag Dokan passes in, how to
        /// answer an open. The store is queried once for the path up front, and every later check
        /// works from those cached results. A stream is opened only on the file branch when the
        /// request gets past the mode checks, the root guard and the process check.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus CreateFile(string filename, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            // The root never reaches the store and is always reported as a directory. A request
            // that passes both mode tests gets AlreadyExists; any other mode succeeds immediately.
            if(mode.HasFlag(FileMode.OpenOrCreate) && mode.HasFlag(FileMode.Create) && filename.Equals("\\"))
            {
                info.IsDirectory = true;
                DokanPrint(info, "CreateFile", filename, "根目录创建请求[AlreadyExists]");
                return DokanResult.AlreadyExists;
            }else
            {
                if (filename.Equals("\\"))
                {
                    info.IsDirectory = true;
                    return DokanResult.Success;
                }
            }
            // Flags from the single store lookup: pathfound means the store knows the path,
            // fileIsDirectory means the node is a directory, and filenotfound is set when the node
            // is a regular file. A null lookup result leaves all three false.
            Boolean filenotfound = false;
            Boolean fileIsDirectory = false;
            Boolean pathfound = false;
            KFileInformation ffile = fileSystem.GetFileInformation(DokanInfo2KContext(info),filename);
            if(ffile != null)
            {
                pathfound = true;
                if (ffile.isfile)
                {
                    filenotfound = true;
                    fileIsDirectory = false;
                }
                else
                {
                    filenotfound = false;
                    fileIsDirectory = true;
                }
            }
            // An existing path, file or directory, gets AlreadyExists under this mode combination
            // before either branch below runs.
            if(mode.HasFlag(FileMode.OpenOrCreate) && mode.HasFlag(FileMode.Create) && pathfound )
            {
                DokanPrint(info, "CreateFile", filename, "针对已存在路径尝试创建[AlreadyExists]");
                return DokanResult.AlreadyExists;
            }
            
            
            // Default answer. Directory requests in modes other than CreateNew and Open fall
            // through to it, and so does a successful directory creation.
            var result = DokanResult.Success;
            // This branch handles requests Dokan flagged as directory opens or directory creation.
            if (info.IsDirectory)
            {
                // Creating a directory: an existing directory gives AlreadyExists and a root-level
                // path is refused. Any store status other than Success is reported as AccessDenied
                // rather than passed through.
                if (mode == FileMode.CreateNew)
                {
                    if (fileIsDirectory)
                    {
                        DokanPrint(info, "CreateFile", filename, "Directory CreateNew AlreadyExists");
                        return DokanResult.AlreadyExists;
                    }
                    if (IsDriverRoot(filename))
                    {
                        DokanPrint(info, "CreateFile", filename, "Directory CreateNew AccessDenied(Root)");
                        return DokanResult.AccessDenied;
                    }
                    if(fileSystem.CreateDirectory(DokanInfo2KContext(info),filename) != DokanResult.Success)
                    {
                        DokanPrint(info, "CreateFile", filename, "Directory CreateNew Failed");
                        return DokanResult.AccessDenied;
                    }
                    DokanPrint(info, "CreateFile", filename, "Directory CreateNew Successed");
                }
                else if (mode == FileMode.Open)
                {
                    // Opening as a directory: a path that exists as a file gives NotADirectory and
                    // a missing path gives PathNotFound. An existing directory falls through to
                    // Success with no stream in Context.
                    if (fileIsDirectory == false)
                    {
                        if (filenotfound)
                        {
                            DokanPrint(info, "CreateFile", filename, "Directory Open NotADirectory");
                            return DokanResult.NotADirectory;
                        }
                        else
                        {
                            DokanPrint(info, "CreateFile", filename, "Directory Open PathNotFound");
                            return DokanResult.PathNotFound;
                        }
                    }
                }
            }
            else
            {
                // readAccess is true when the request sets none of the DataAccess bits, and
                // writeAccess is true when it sets none of the DataWriteAccess bits. For example,
                // ReadData alone makes readAccess false and writeAccess true, so the stream is
                // later opened read-only.
                Boolean readAccess = (access & DataAccess) == 0;
                Boolean writeAccess = (access & DataWriteAccess) == 0;

                    switch (mode)
                    {
                        // Open of an existing path needs no stream when no data bits are requested
                        // or the node is a directory, so Dokan gets Success with an empty Context.
                        // An existing file opened for data breaks out of the switch to open a real
                        // stream, and a missing path gives FileNotFound.
                        case FileMode.Open:
                            if (pathfound )
                            {
                                if (readAccess|| fileIsDirectory)
                                {
                                    // A directory opened for Delete without Synchronize is
                                    // refused. The same request with Synchronize set succeeds as a
                                    // metadata-only open.
                                    if(fileIsDirectory && (access & FileAccess.Delete) == FileAccess.Delete && ((access & FileAccess.Synchronize) != FileAccess.Synchronize))
                                    {
                                        DokanPrint(info, "CreateFile", filename, "CreateFile(Open) AccessDenied(Root)");
                                        return DokanResult.AccessDenied;
                                    }
                                    // The store's answer overrides the flag Dokan passed in, so
                                    // Cleanup later deletes the right kind of node.
                                    info.IsDirectory = fileIsDirectory;
                                    info.Context = null;

                                    return DokanResult.Success;
                                }
                            }
                            else
                            {
                                return DokanResult.FileNotFound;
                            }
                            break;
                        // CreateNew fails on any existing path and on root-level paths. Otherwise
                        // it falls through and passes CreateNew on to the store's OpenStream.
                        case FileMode.CreateNew:
                            if (pathfound)
                            {
                                DokanPrint(info, "CreateFile", filename, "CreateFile(CreateNew) FileExists");
                                return DokanResult.FileExists;
                            }
                            if (IsDriverRoot(filename))
                            {
                                return DokanResult.AccessDenied;
                            }
                            break;
                        // Truncate requires the path to exist. Create, OpenOrCreate and Append go
                        // straight on to the root check and the stream open.
                        case FileMode.Truncate:
                            if (!pathfound)
                            {
                                DokanPrint(info, "CreateFile", filename, "CreateFile(Truncate) FileNotFound");
                                return DokanResult.FileNotFound;
                            }
                            break;
                    }

                    // A second root-level guard that also covers OpenOrCreate, which the switch
                    // does not check. Open, Create, Truncate and Append on root-level files pass
                    // this guard.
                    if (IsDriverRoot(filename))
                    {
                        if (mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate)
                        {
                            DokanPrint(info, "CreateFile", filename, "CreateFile(Any) AccessDenied(Root)");
                            return DokanResult.AccessDenied;
                        }
                    }

                    try
                    {
                        // Only processes on the accept list get a stream. Others are refused here,
                        // even though their metadata-only opens above succeed.
                        if(DokanProcess.IsAcceptListFile(info.ProcessId)== false)
                        {
                            DokanPrint(info, "CreateFile", filename, "CreateFile AccessDenied(Process)");
                            return DokanResult.AccessDenied;
                        }
                        // The returned stream becomes the handle's Context and stays open until
                        // ReleasContext closes it in Cleanup, CloseFile or MoveFile. ReadFile and
                        // WriteFile lock on this object, because several I/O callbacks can arrive
                        // for one handle at once.
                        info.Context = fileSystem.OpenStream(DokanInfo2KContext(info),filename, "CreateFile", mode,
                            writeAccess ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite,share, options, attributes);
                        // Only the online store's DokanNetStream has a stream id; other stores'
                        // streams log an empty one.
                        DokanPrint(info, "CreateFile", filename, "CreateFile Access [" + (info.Context as DokanNetStream)?.streamid + "] = " + access.ToString() + ",Share = " + share.ToString() + ",Mode = "+ mode.ToString() + ",Options = " + options.ToString() + ",Attributes = " + attributes.ToString());
                        // For Create and OpenOrCreate, AlreadyExists tells Dokan that an existing
                        // file was opened rather than newly made. The stream stays open, and the
                        // open still counts as done.
                        if (pathfound)
                        {
                            if (mode == FileMode.OpenOrCreate || mode == FileMode.Create)
                                result = DokanResult.AlreadyExists;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while opening closes whatever Context holds and reports
                        // AccessDenied, whatever the underlying exception was.
                        DokanPrint(info, "CreateFile", filename, e.ToString());
                        ReleasContext(info);
                        DokanCtrl.kerror(e,filename);
                        result = DokanResult.AccessDenied;

                    }
                }

            
            return result;
        }
        /// <summary>
        /// Maps Dokan access bits to a System.IO.FileAccess: the read bits it tests give Read,
        /// GenericWrite or GenericAll give ReadWrite, and other bits are ignored. For example,
        /// GenericRead | ReadData yields Read, while WriteData alone yields 0 because no branch
        /// tests it.
        /// </summary>
        public static System.IO.FileAccess ConvertDokanToFileAccess(DokanNet.FileAccess dokanAccess)
        {
            System.IO.FileAccess fileAccess = 0;

            if ((dokanAccess & DokanNet.FileAccess.GenericRead) != 0)
            {
                fileAccess |= System.IO.FileAccess.Read;
            }

            if ((dokanAccess & DokanNet.FileAccess.ReadData) != 0)
            {
                fileAccess |= System.IO.FileAccess.Read;
            }

            if ((dokanAccess & DokanNet.FileAccess.ReadAttributes) != 0)
            {
                fileAccess |= System.IO.FileAccess.Read;
            }

            if ((dokanAccess & DokanNet.FileAccess.ReadAttributes) != 0)
            {
                fileAccess |= System.IO.FileAccess.Read;
            }

            if ((dokanAccess & DokanNet.FileAccess.GenericWrite) != 0)
            {
                fileAccess |= System.IO.FileAccess.ReadWrite;
            }

            if ((dokanAccess & DokanNet.FileAccess.GenericAll) != 0)
            {
                fileAccess |= System.IO.FileAccess.ReadWrite;
            }

            return fileAccess;
        }


        /// <summary>
        /// Root-level directories are refused. Any other path is only marked, and Success is
        /// returned without asking the store anything.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus DeleteDirectory(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "DeleteDirectory", filename);

            // Refusing here keeps DeletePending unset, so Cleanup never deletes the root or its
            // direct children.
            if (IsDriverRoot(filename))
            {
                return DokanResult.AccessDenied;
            }
            info.DeletePending = true;
            return DokanResult.Success;

        }
        /// <summary>
        /// Unlike DeleteDirectory, there is no root-level check, so any file can be marked.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus DeleteFile(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "DeleteFile", filename);
            info.DeletePending = true;//有就删除 没有就拉倒
            return DokanResult.Success;
        }
        /// <summary>
        /// Flushes the handle's stream if it has one. Success is returned when there is no stream
        /// and also when the flush throws; the error is only logged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus FlushFileBuffers(string filename, IDokanFileInfo info)
        {
            
            try
            {
                if(info.Context != null && info.Context is Stream )
                {

                    (info.Context as Stream).Flush();
                }
            }catch(Exception e)
            {
                KLogs.error(e);
            }
            DokanPrint(info, "FlushFileBuffers", filename);
            return DokanResult.Success;
        }
        /// <summary>
        /// Lists a directory through the store and filters the names with Dokan's wildcard matcher,
        /// ignoring case, copying each match into a FileInformation. A null or empty store result
        /// gives an empty list, never null. Null entries are skipped, and an entry whose match or
        /// copy throws is logged and left out, so one bad entry does not fail the whole listing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private IList<FileInformation> getFiles(String fileName , String searchPattern, IDokanFileInfo info)
        {   
            IList<FileInformation> files = new List<FileInformation>();
            IList <KFileInformation> infos = fileSystem.FindFiles(DokanInfo2KContext(info), fileName);
            if(infos != null && infos.Count > 0)
            {
                foreach(var kbuff in infos)
                {
                    if(kbuff != null)
                    {
                        try
                        {
                            if (DokanHelper.DokanIsNameInExpression(searchPattern, kbuff.Name, true))
                            {
                                FileInformation infoBuff = new FileInformation()
                                {
                                    Attributes = kbuff.Attributes,
                                    CreationTime = kbuff.CreationTime,
                                    LastAccessTime = kbuff.LastAccessTime,
                                    LastWriteTime = kbuff.LastWriteTime,
                                    Length = kbuff.Length,
                                    FileName = kbuff.Name
                                };
                                files.Add(infoBuff);
                            }
                        } catch(Exception e)
                        {
                            KLogs.error(e);
                        }
                       
                        
                    }
                }
            }
            return files;
        }
        [HandleProcessCorruptedStateExceptions]
        public NtStatus FindFiles(string filename, out IList<FileInformation> files, IDokanFileInfo info )
        {
            // Unaccepted processes get an empty list with Success, so they see an empty directory
            // rather than an error.
            if (DokanProcess.IsAcceptListFile(info.ProcessId) == false)
            {
                files = new List<FileInformation>();
            }
            else
            {
                // The pattern "*" matches every name, so the whole directory is returned.
                files = getFiles(filename, "*" ,info);
                DokanPrint(info, "FindFiles", filename,  "查询结果=" + (files == null?0:files.Count));
            }
            return DokanResult.Success;
        }
        /// <summary>
        /// Always returns Success, whether or not the store knows the path.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus GetFileInformation(string filename, out FileInformation fileinfo, IDokanFileInfo info)
        {
            if (filename == "\\")
            {
                // The root is never looked up in the store. It is reported as a directory with
                // length 0 and the times of the folder that holds the executable.
                var finfo = new DirectoryInfo(KCommonTools.getExeParentPath());
                fileinfo = new FileInformation
                {
                    FileName = filename,
                    Attributes = System.IO.FileAttributes.Directory ,
                    LastAccessTime = finfo.LastAccessTime,
                    LastWriteTime = finfo.LastWriteTime,
                    CreationTime = finfo.CreationTime,
                    Length = 0,
                };
                return DokanResult.Success;
            }else
                {
                KFileInformation fileinfo1 = fileSystem.GetFileInformation(DokanInfo2KContext(info), filename);
                
                if(fileinfo1 != null)
                {
                    fileinfo = new FileInformation()
                    {
                        FileName = filename,
                        Attributes = fileinfo1.Attributes,
                        CreationTime = fileinfo1.CreationTime,
                        LastAccessTime = fileinfo1.LastAccessTime,
                        LastWriteTime = fileinfo1.LastWriteTime,
                        Length = fileinfo1.Length,
                    };
                    DokanPrint(info, "GetFileInformation", filename, fileinfo1.Attributes.ToString(),fileinfo1.Length);
                    try
                    {
                        // Debug output that logs the store's answer next to what
                        // DokanFile.GetFileInfoFromLocal returns for the path mapped by
                        // DokanPath.ParseLocalFromDokan. cmpbuff stays empty when that returns
                        // null, and any failure is logged without changing the result.
                        String dbgbuff = "{name:"+ fileinfo.FileName + ", attr:" + fileinfo.Attributes.ToString() + ", LastAccessTime: " + fileinfo.LastAccessTime.ToString() + " , LastWriteTime:" + fileinfo.LastWriteTime.ToString() + ", CreationTime: " + fileinfo.CreationTime.ToString() + ",Length:" + fileinfo.Length.ToString()+ "}";
                        String cmpbuff = "";
                        KFileInformation ki = DokanFile.GetFileInfoFromLocal(DokanPath.ParseLocalFromDokan(filename));
                        if(ki != null)
                        {
                            cmpbuff = "{name:" + ki.Name + ", attr:" + ki.Attributes.ToString() + ", LastAccessTime: " + ki.LastAccessTime.ToString() + " , LastWriteTime:" + ki.LastWriteTime.ToString() + ", CreationTime: " + ki.CreationTime.ToString() + ",Length:" + ki.Length.ToString() + "}";
                        }
                        DokanPrint(info, "GetFileInformation", filename, dbgbuff,cmpbuff);
                    }catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                } else
                {
                    // A path the store does not know is not reported as missing. It is described
                    // as a zero-length Archive entry with the executable folder's times.
                    DirectoryInfo info0 = new DirectoryInfo(KCommonTools.getExeParentPath());
                    fileinfo = new FileInformation
                    {
                        FileName = filename,
                        Attributes = System.IO.FileAttributes.Archive,
                        LastAccessTime = info0.LastAccessTime,
                        LastWriteTime = info0.LastWriteTime,
                        CreationTime = info0.CreationTime,
                        Length = 0,
                    };
                    DokanPrint(info, "GetFileInformation", filename, fileinfo.Attributes.ToString(), "节点不存在");
                }
            }
            return DokanResult.Success;
        }

        /// <summary>
        /// Logs the request to datalogs and answers NotImplemented; no lock is taken or recorded.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus LockFile(string filename, long offset, long length, IDokanFileInfo info)
        {
            
            String processname = DokanProcess.GetProcessName(info.ProcessId);
            KGlobal.kinfo(KGlobal.datalogs, filename, "[" + info.ProcessId.ToString()+"]["+ processname + "] 文件锁定 Offset = "+offset .ToString() + "; PagingIo="+info.PagingIo.ToString() + ";NoCache="+ info.NoCache.ToString() + ";SynchronousIo="+ info.SynchronousIo.ToString() + ";Context="+GetContextHandler(info).ToString() );
            return DokanResult.NotImplemented;
        }

        /// <summary>
        /// Closes the handle's stream before the store moves the node, so the rename does not run
        /// while this handle keeps its stream open. Only the source path is checked against the
        /// root level. The store's status is returned as is, and any exception becomes
        /// AccessDenied.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus MoveFile(string filename, string newname, bool replace, IDokanFileInfo info)
        {
            DokanPrint(info, "MoveFile", filename, "", newname, replace);
            ReleasContext(info);
            try
            {
                if (IsDriverRoot(filename))
                {
                    DokanPrint(info, "MoveFile", filename, "禁止重命名根节点", newname, replace);
                    return DokanResult.AccessDenied;
                }
                return fileSystem.MoveOrRename(DokanInfo2KContext(info,info.IsDirectory), filename, newname, replace);
            }
            catch (Exception e)
            {
                DokanPrint(info, "MoveFile", filename, "操作出错", newname, replace,e);
                DokanCtrl.kerror(e,filename);
                return DokanResult.AccessDenied;

            }
        }
        /// <summary>
        /// Reads from offset into the buffer with a single Read call. With no stream in Context, a
        /// short-lived read-only stream is opened and disposed within the call; otherwise the
        /// handle's stream is used under a lock.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus ReadFile(string filename, byte[] buffer, out int readBytes, long offset, IDokanFileInfo info)
        {
            String processname = DokanProcess.GetProcessName(info.ProcessId);
            try
            {
                if (KGlobal.bufferlogs != null)
                {
                    KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件读输入 Buffer = " + buffer.Length.ToString() +
                        "; Offset = " + offset.ToString() + "; PagingIo="+ info.PagingIo.ToString() + ";NoCache="+ info.NoCache.ToString() + ";SynchronousIo="+ info.SynchronousIo.ToString() + ";Context="+GetContextHandler(info).ToString() );
                }
                readBytes = 0;

                Stream stream = null;
                // There is no usable Context, for example after a metadata-only open or after
                // ReleasContext. This read therefore opens its own stream, with sharing that
                // leaves other readers and writers free.
                if (info.Context == null || !(info.Context is Stream))
                {
                    using (Stream streamval = stream = fileSystem.OpenStream(DokanInfo2KContext(info), filename, "ReadFile", FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, FileOptions.None, FileAttributes.Normal))
                    {
                        // user is requesting synchronous read, so eg: don't read past end of file, and read from offset
                        stream.Position = offset;
                        // readBytes is the count this one Read returned. It can be less than
                        // buffer.Length, and is 0 when offset is at or past the end.
                        readBytes = stream.Read(buffer, 0, buffer.Length);
                        if (KGlobal.bufferlogs != null)
                        {
                            KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件读取 ReadBytes=" + readBytes.ToString() +
                                 ";Buffer = " + buffer.Length.ToString() + "; Offset = " + offset.ToString() + "; PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";Context=" + GetContextHandler(info).ToString());
                        }
                    }
                } else
                {
                    try
                    {
                        stream = (Stream)info.Context;
                    } catch (InvalidCastException ice)
                    {
                        KLogs.error(ice,filename);
                        stream = fileSystem.OpenStream(DokanInfo2KContext(info), filename, "ReadFile", FileMode.Open, System.IO.FileAccess.Read, FileShare.None, FileOptions.None, FileAttributes.Normal); 
                    }
                    lock (stream) //Protect from overlapped read
                    {
                        stream.Position = offset;
                        readBytes = stream.Read(buffer, 0, buffer.Length);
                    }
                }
                if (KGlobal.bufferlogs != null)
                {
                    KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件读取 ReadBytes=" + readBytes.ToString() +
                         ";Buffer = " + buffer.Length.ToString() + "; Offset = " + offset.ToString() + "; PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";Context=" + GetContextHandler(info).ToString());
                }
                return DokanResult.Success;
            }
            catch (DokanIOException eio)
            {
                // A DokanIOException carries the NtStatus to report, and that status is returned
                // as is; any other exception becomes InternalError. In both cases readBytes is -1.
                KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "] 文件读取失败 " + eio.Message);
                DokanCtrl.kerror(eio,eio.DokanMsg,filename);
                readBytes = -1;
                return eio.DokanStatus;
            }
            catch (Exception e)
            {
                readBytes = -1;
                DokanCtrl.kerror(e,filename);
                KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "] 文件读取失败 " + e.Message);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Sets the length of the handle's stream. With no stream in Context nothing changes and
        /// Success is returned. A DokanIOException's own status is passed through, other
        /// IOExceptions are reported as DiskFull, and anything else is InternalError.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus SetEndOfFile(string filename, long length, IDokanFileInfo info)
        {
            DokanPrint(info, "SetEndOfFile", filename, "length="+ length.ToString());
            if (KGlobal.bufferlogs != null)
            {
                String processname = DokanProcess.GetProcessName(info.ProcessId);
                KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 设置结束文件 Length=" + length.ToString()+
                     " PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";Context=" + GetContextHandler(info).ToString());
            }
            try
            {
                if(info.Context != null && info.Context is  Stream)
                {
                    (info.Context as Stream).SetLength(length);
                }
                
                return DokanResult.Success;
            }
            catch (DokanIOException eio)
            {
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length.ToString(),eio);
                return eio.DokanStatus;
            }
            catch (IOException cate)
            {
                DokanCtrl.kerror(cate,filename);
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length.ToString(), cate);
                return DokanResult.DiskFull;
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e,filename);
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length.ToString(), e);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Handled like SetEndOfFile: the stream's length is set to the requested allocation size.
        /// A larger allocation therefore also grows the visible file length.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus SetAllocationSize(string filename, long length, IDokanFileInfo info)
        {
            DokanPrint(info, "SetAllocationSize", filename, "length=" + length.ToString());
            if (KGlobal.bufferlogs != null)
            {
                String processname = DokanProcess.GetProcessName(info.ProcessId);
                KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 截断或扩展文件 Length=" + length.ToString() +
                         " PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";Context=" + GetContextHandler(info).ToString());
            }
            try
            {
                if (info.Context != null && info.Context is Stream)
                {
                    (info.Context as Stream).SetLength(length);
                }
                return DokanResult.Success;
            }
            catch (DokanIOException eio)
            {
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length.ToString(), eio);
                return eio.DokanStatus;
            }
            catch (IOException cate)
            {
                DokanCtrl.kerror(cate,filename);
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length.ToString(), cate);
                return DokanResult.DiskFull;
            }
            catch (Exception e)
            {
                DokanCtrl.kerror(e,filename);
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length.ToString(), e);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Forwards the attributes to the store and reports Success once that call returns without
        /// throwing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus SetFileAttributes(string filename, FileAttributes attr, IDokanFileInfo info)
        {
            DokanPrint(info, "SetFileAttributes", filename);
            fileSystem.SetFileAttributes(DokanInfo2KContext(info), filename, attr);
            return DokanResult.Success;
        }

        /// <summary>
        /// Maps store exceptions to statuses: UnauthorizedAccessException to AccessDenied,
        /// FileNotFoundException to FileNotFound, and anything else to InvalidHandle. Null times
        /// are handed to the store unchanged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus SetFileTime(string filename, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
        {
            try
            {
                fileSystem.SetFileTime(DokanInfo2KContext(info), filename, creationTime, lastAccessTime, lastWriteTime);
            }
            catch (UnauthorizedAccessException e)
            {
                KGlobal.kerror(KGlobal.kernlogs, e, filename);
                return DokanResult.AccessDenied;
            }
            catch (FileNotFoundException e1)
            {
                KGlobal.kerror(KGlobal.kernlogs, e1, filename);
                return DokanResult.FileNotFound;
            }
            catch (Exception e2)
            {
                KGlobal.kerror(KGlobal.kernlogs, e2, filename);
                return NtStatus.InvalidHandle;
            }
            DokanPrint(info, "SetFileTime", filename);
            return DokanResult.Success;
        }
        /// <summary>
        /// Only logs when bufferlogs is set and returns Success; LockFile takes no lock, so there
        /// is nothing to release.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus UnlockFile(string filename, long offset, long length, IDokanFileInfo info)
        {
            if (KGlobal.bufferlogs != null)
            {
                String processname = DokanProcess.GetProcessName(info.ProcessId);
                KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件解锁 Offset = " + offset.ToString() +
                         "; PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";Context=" + GetContextHandler(info).ToString());
            }
            return DokanResult.Success;
        }
        /// <summary>
        /// Nothing is prepared at mount time; Success lets the mount go ahead.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            DokanPrint(info, "Mounted", "");

            return DokanResult.Success;
        }
        [HandleProcessCorruptedStateExceptions]
        public NtStatus Unmounted(IDokanFileInfo info)
        {
            DokanPrint(info, "Unmounted", "");
            return DokanResult.Success;
        }
        /// <summary>
        /// Passes the store's three figures straight to Dokan and reports Success without checking
        /// them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes, IDokanFileInfo info)
        {
            fileSystem.GetDiskFreeSpace(out freeBytesAvailable, out totalBytes, out totalFreeBytes);
            return DokanResult.Success;
        }

        /// <summary>
        /// Identifies a handle's stream in log lines by its hash code, or -1 when there is no
        /// Context. Lines for the same open stream can then be matched up.
        /// </summary>
        protected static int GetContextHandler(IDokanFileInfo info)
        {
            if(info == null || info.Context == null)
            {
                return -1;   
            }
            return info.Context.GetHashCode();
        }
        /// <summary>
        /// For paging I/O, caps the byte count at the distance to the stream's current end, so the
        /// write does not extend the file. For example, with Length 1000, offset 900 and a
        /// 4096-byte buffer, distanceToEnd is 100 and 100 bytes are written. A distance beyond
        /// Int32.MaxValue keeps the full buffer, and non-paging writes always use the full buffer.
        /// </summary>
        protected static int GetNumOfBytesToCopy(int bufferLength, long offset, IDokanFileInfo info, Stream stream)
        {
            if (info.PagingIo)
            {
                long longDistanceToEnd = stream.Length - offset;
                if (longDistanceToEnd > Int32.MaxValue)
                    return bufferLength;
                int distanceToEnd = (int)longDistanceToEnd;
                if (distanceToEnd < bufferLength) // Paging IO cannot write after allocate file size.
                    return distanceToEnd;
                return bufferLength;
            }

            return bufferLength;
        }

        /// <summary>
        /// Writes the buffer at offset, or at the end when offset is -1, and reports how many bytes
        /// were written. With no stream in Context, a short-lived write stream is opened per call,
        /// in Append mode for -1 and OpenOrCreate otherwise, and disposed at the end. With a handle
        /// stream, the write runs under a lock so seek and write are not interleaved with other
        /// I/O. WriteToEndOfFile is honoured only in that case.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus WriteFile(String filename, byte[] buffer, out int writtenBytes, long offset, IDokanFileInfo info)
        {

            String processname = DokanProcess.GetProcessName(info.ProcessId);
            try
            {
                if (KGlobal.bufferlogs != null)
                {
                    KGlobal.kinfo(KGlobal.bufferlogs, "[" +filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件写入 Buffer = " + buffer.Length.ToString() +
                       "; Offset = " + offset.ToString()+"; PagingIo="+info.PagingIo.ToString() + ";NoCache="+ info.NoCache.ToString() + ";SynchronousIo="+ info.SynchronousIo.ToString() + ";EoF="+ info.WriteToEndOfFile.ToString() + ";Context="+GetContextHandler(info).ToString() );
                }
                bool append = offset == -1;
                if (info.Context == null || !(info.Context is Stream))
                {
                    Stream stream = null;
                    using (stream = fileSystem.OpenStream(DokanInfo2KContext(info),filename, "WriteFile", append ? System.IO.FileMode.Append : System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, FileOptions.None, FileAttributes.Normal))
                    {
                        if (!append) // Offset of -1 is an APPEND: https://code.google.com/p/dokan/issues/detail?id=385
                        {
                            stream.Position = offset;
                        }
                        else if (stream.CanSeek == false)
                        {
                            writtenBytes = -1;
                            return NtStatus.InvalidParameter;
                        }
                        else
                        {
                            stream.Seek(0, SeekOrigin.End);
                        }
                        var bytesToCopy = GetNumOfBytesToCopy(buffer.Length, offset, info,stream);//KEEP IT!
                        stream.Write(buffer, 0, bytesToCopy);
                        writtenBytes = bytesToCopy;
                        if (KGlobal.bufferlogs != null)
                        {
                            KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename+"][" + info.ProcessId.ToString() + "][" + processname + "] 文件成功写入 BytesToCopy=" + bytesToCopy.ToString() +
                          ";Buffer = " + buffer.Length.ToString() + "; Offset = " + offset.ToString() + "; PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";EoF=" + info.WriteToEndOfFile.ToString() + ";Context=" + GetContextHandler(info).ToString());
                        }
                        return DokanResult.Success;
                    }
                }
                else
                {
                    // Context was just checked to be a Stream, so this cast does not fail.
                    Stream stream = (Stream)info.Context;
                    lock (stream)
                    {
                        // In Create mode(null filehandle) we must always allow to write at requested offset because WriteToEndOfFile may
                        // not be properly setup, and Microsoft Office Excel 2013 will fail to save otherwise.
                            if (append || info.WriteToEndOfFile)
                            {
                                if (stream.CanSeek == false)
                                {
                                    writtenBytes = -1;
                                    return NtStatus.InvalidParameter;
                                }
                                stream.Seek(0, SeekOrigin.End);
                            }
                            else
                                stream.Position = offset;
                        var bytesToCopy = GetNumOfBytesToCopy(buffer.Length, offset, info, stream);
                        stream.Write(buffer, 0, bytesToCopy);
                        writtenBytes = bytesToCopy;
                        if (KGlobal.bufferlogs != null)
                        {
                            KGlobal.kinfo(KGlobal.bufferlogs, "[" + filename + "][" + info.ProcessId.ToString() + "][" + processname + "] 文件成功写入 BytesToCopy=" + bytesToCopy.ToString() +
                          ";Buffer = " + buffer.Length.ToString() + "; Offset = " + offset.ToString() + "; PagingIo=" + info.PagingIo.ToString() + ";NoCache=" + info.NoCache.ToString() + ";SynchronousIo=" + info.SynchronousIo.ToString() + ";EoF=" + info.WriteToEndOfFile.ToString() + ";Context=" + GetContextHandler(info).ToString() );
                        }
                        return DokanResult.Success;
                    }
                }
            }
            catch (DokanIOException eio)
            {
                // Every failure sets writtenBytes to -1. A DokanIOException's own status is
                // returned, other IOExceptions map to DiskFull, and anything else maps to
                // InternalError.
                writtenBytes = -1;
                DokanPrint(info, "WriteFile", filename, "offset=" + offset.ToString(),eio);
                return eio.DokanStatus;
            }
            catch (IOException cate)
            {
                writtenBytes = -1;
                DokanPrint(info, "WriteFile", filename, "offset=" + offset.ToString(), cate);
                DokanCtrl.kerror( cate, filename );
                return DokanResult.DiskFull;
            }
            catch (Exception ex)
            {
                writtenBytes = -1;
                DokanPrint(info, "WriteFile", filename, "offset=" + offset.ToString(), ex);
                DokanCtrl.kerror(ex, filename);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Reports the store's volume label with fixed values: file system name NTFS, no optional
        /// features, and 256 as the longest path component.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out UInt32 maximumComponentLength, IDokanFileInfo info)
        {
            fileSystem.GetVolumeLabel(out volumeLabel);
            features =  FileSystemFeatures.None;
            fileSystemName = "NTFS";
            maximumComponentLength = 256;
            return DokanResult.Success;
        }

        /// <summary>
        /// True for the extensions png, jpg, bmp and gif, as compared by KStringTools.eq.
        /// </summary>
        private bool IsImage(string filename)
        {
            String ext = KFileTools.getFileExt(filename);
            if(KStringTools.eq(ext,"png")
                || KStringTools.eq(ext, "jpg")
                || KStringTools.eq(ext, "bmp")
                || KStringTools.eq(ext, "gif"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only image paths get a security descriptor. It is read from the running executable for
        /// files and from its folder for directories; every other path gets null with
        /// NotImplemented.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
        {
            DokanPrint(info, "GetFileSecurity", fileName);
            if(IsImage(fileName))
            {
                FileSystemSecurity ss;
                if (info.IsDirectory == false)
                {
                    ss = File.GetAccessControl(KCommonTools.getExePath());
                }
                else
                {
                    ss = Directory.GetAccessControl(KCommonTools.getExeParentPath());
                }
                security = ss;
                return DokanResult.Success;
            }
            security = null;
            return DokanResult.NotImplemented;
        }
        /// <summary>
        /// Passes the new descriptor to the store and returns its status unchanged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
        {
            DokanPrint(info, "SetFileSecurity", fileName);
            return fileSystem.SetFileSecurity(DokanInfo2KContext(info), fileName , security , sections);
        }

        /// <summary>
        /// Alternate data streams are not listed; Dokan gets null with NotImplemented.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            DokanPrint(info, "FindStreams", fileName);

            streams = null;
            return DokanResult.NotImplemented;
        }
        /// <summary>
        /// Callers off the accept list get an empty list and Success. Other callers get the store's
        /// listing, filtered by searchPattern through getFiles.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
        {

            if (DokanProcess.IsAcceptListFile(info.ProcessId) == false)
            {
                files = new List<FileInformation>();
            }
            else
            {
                files = getFiles(fileName, searchPattern, info);
                DokanPrint(info, "FindFilesWithPattern", fileName, "searchPattern = " + searchPattern + " size = " + files.Count.ToString());
            }
            return DokanResult.Success;
        }


    }
}
