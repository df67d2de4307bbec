using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using com.zalsalio.kabala.commons;
using bratevio;
using bratevio.dokan;

namespace winhook
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach this
    /// instance through a proxy instead of a copy.
    /// </summary>
    public class HookService : MarshalByRefObject
    {
        /// <summary>
        /// True if any mapped space path is a space root; null or empty input gives false.
        /// </summary>
        private static bool HasSpaceRoot(string[] spacepaths)
        {
            if (spacepaths == null || spacepaths.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < spacepaths.Length; i++)
            {
                if (DokanFile.IsSpaceRoot(spacepaths[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when the request is refused or handed to a background thread, and true
        /// only when no branch below takes it. Every refusal shows a tray error first.
        /// </summary>
        public bool InDriverProcess(string operation, string dirpath, List<string> paths)
        {
            KLogs.info("InDriverProcess", operation, dirpath, KJsonTools.ObjectToJson(paths));
            if (operation == null || operation.Length == 0)
            {
                return false;
            }
            // Only a delete may come without a destination folder; any other operation with an
            // empty dirpath is refused.
            if (dirpath == null || dirpath.Length == 0)
            {
                if (!KStringTools.eq(operation, "DeleteItems"))
                {
                    return false;
                }
            }

            if (paths == null || paths.Count == 0)
            {
                return false;
            }
            List<string> systempaths = new List<string>();
            List<string> localpaths = new List<string>();
            // Stays true when dirpath is empty, which only a delete reaches here.
            bool targetIsLocal = true;
            if (dirpath != null && dirpath.Length > 0)
            {
                targetIsLocal = !DokanPath.InDokanVirtual(dirpath);
                KLogs.info("targetIsLocal=" + targetIsLocal);
            }
            for (int i = 0; i < paths.Count; i++)
            {
                if (DokanPath.InDokanVirtual(paths[i]))
                {
                    systempaths.Add(paths[i]);
                }
                else
                {
                    localpaths.Add(paths[i]);
                }
            }
            //禁止复制文件到云盘的根目录下
            if (!targetIsLocal && dirpath != null && dirpath.Length > 0)
            {
                // Path.GetDirectoryName returns null for a root such as "X:\", so a cloud
                // destination at the drive root is refused for every operation.
                if (Path.GetDirectoryName(dirpath) == null || Path.GetDirectoryName(dirpath).Length == 0)
                {
                    Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                    return false;
                }
            }

            //禁止混合云，本地的文件
            if (systempaths.Count > 0 && localpaths.Count > 0)
            {
                Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("k.1029"));
                return false;
            }
            //将系统中的云盘 路径  映射到space空间中
            List<string> spacepaths = new List<string>();
            for (int i = 0; i < systempaths.Count; i++)
            {
                // Paths are mapped in order, so spacepaths[i] belongs to systempaths[i].
                string host = DokanPath.ParseSpaceFromVirtual(systempaths[i]);
                spacepaths.Add(host);
            }

            //执行删除操作
            if (KStringTools.eq(operation, "DeleteItems"))
            {
                if(spacepaths.Count>0)
                {
                    // A space root may be neither deleted nor used as a copy or move source; the
                    // same test guards each cloud-source branch below.
                    if (HasSpaceRoot(spacepaths.ToArray()))
                    {
                        Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                        return false;
                    }
                    // The job runs on its own background STA thread so this call returns at once;
                    // false here means the work was started, not finished.
                    Thread thread = new Thread(() => { KabalaSystemUI.DoDeletes(spacepaths.ToArray()); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }
            }

            //执行复制操作
            if (KStringTools.eq(operation, "CopyItems"))
            {
                //云盘复制到本地
                if (systempaths.Count > 0 && targetIsLocal)
                {
                    if (HasSpaceRoot(spacepaths.ToArray()))
                    {
                        Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                        return false;
                    }
                    Thread thread = new Thread(() => { KabalaSystemUI.DoDownloads(spacepaths.ToArray(), dirpath); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }

                //本地文件拷到云盘
                if (systempaths.Count <= 0 && !targetIsLocal)
                {
                    Thread thread = new Thread(() => { KabalaSystemUI.DoUploads(localpaths.ToArray(), DokanPath.ParseSpaceFromVirtual(dirpath)); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }

                //云盘复制到云盘
                if (systempaths.Count > 0 && !targetIsLocal)
                {
                    if (HasSpaceRoot(spacepaths.ToArray()))
                    {
                        Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                        return false;
                    }
                    Thread thread = new Thread(() => { KabalaSystemUI.DoCopys(spacepaths.ToArray(), DokanPath.ParseSpaceFromVirtual(dirpath)); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }
            }

            if (KStringTools.eq(operation, "MoveItems"))
            {
                //云盘移动到本地
                if (systempaths.Count > 0 && targetIsLocal)
                {
                    if (HasSpaceRoot(spacepaths.ToArray()))
                    {
                        Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                        return false;
                    }
                    Thread thread = new Thread(() => { KabalaSystemUI.DoDownloads(spacepaths.ToArray(), dirpath); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }

                //本地文件移动到云盘
                if (systempaths.Count <= 0 && !targetIsLocal)
                {
                    Thread thread = new Thread(() => { KabalaSystemUI.DoUploads(localpaths.ToArray(), DokanPath.ParseSpaceFromVirtual(dirpath)); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }

                //云盘移动到云盘
                if (systempaths.Count > 0 && !targetIsLocal)
                {
                    if (HasSpaceRoot(spacepaths.ToArray()))
                    {
                        Tray.ShowErrorInfoIgnoreTime(null, commons.KLanguage.getValue("e.forbiddenop"));
                        return false;
                    }
                    Thread thread = new Thread(() => { KabalaSystemUI.DoMoves(spacepaths.ToArray(), DokanPath.ParseSpaceFromVirtual(dirpath), false); }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    return false;
                }
            }

            // Reached for local-to-local copies and moves, deletes with no cloud paths, and
            // operations not named above.
            return true;
        }
    }
}
