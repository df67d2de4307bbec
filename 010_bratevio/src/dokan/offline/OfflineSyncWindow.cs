/*
 * Shows a borderless dialog that lists the recorded offline operations and replays them against
 * the server one row at a time. On load, a background thread posts LoadDataAsync back to the UI
 * thread; it fetches the records off-thread, binds the explorer operations plus "changed" file
 * entries into a BindingList on the grid, and the sync button is wired at the same time. A click
 * runs DoSyncLogger over the rows in order on the UI thread. GenerateReport then writes an Excel
 * sheet of the results, which is copied to the desktop before OfflineFsctrl.OfflineLogBack is
 * called. setLoading animates the button text during both phases, and IconHelper supplies the
 * small shell icons painted in the path column.
 */
using com.zalsalio.kabala.commons;
using kabala.ui;
using bratevio.dokan.offline;
using OfficeOpenXml;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace bratevio.dokan.offline
{
    public class OfflineSyncWindow : Form
    {
        public const int SE_SHUTDOWN_PRIVILEGE = 0x13;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();
        [DllImportAttribute("User32.dll", EntryPoint = "SendMessage")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int IParam);

        /// <summary>
        /// Set on the UI thread before a sync run and cleared when it ends; a click while it is
        /// true returns at once, so a second run cannot start on top of the first.
        /// </summary>
        private bool Loading = false;

        private IContainer components = null;
        private KDialog kDialog1;

        public OfflineSyncWindow()
        {
            this.InitializeComponent();
            
            // ExtractAssociatedIcon throws if the file is missing, so the constructor fails unless
            // logo.ico sits beside the executable.
            Icon = Icon.ExtractAssociatedIcon(KCommonTools.getExeParentPath() + "/logo.ico");
            // With no border, kDialog1 supplies the title bar, and its callback below handles the
            // minimize and close events.
            FormBorderStyle = FormBorderStyle.None;

            Rectangle rect = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var screen_w = rect.Width;
            var screen_h = rect.Height;

            // The window takes 80% of the primary screen on each axis. For example, 1920x1080
            // gives 1536x864, replacing the 800x450 size set in InitializeComponent.
            var width = (int)(screen_w * 0.8);
            var height = (int)(screen_h * 0.8);

            Width = width;
            Height = height;

            kDialog1.SetTitle("离线文件同步");
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.showMinimized();
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, Object args)
            {
                // The maximized event minimizes the form to the taskbar and drops TopMost, so the
                // window can sit behind others while a sync runs.
                if (id == KDialog.DialogEventId.EVENT_MAXIMIZED)
                {
                    WindowState = FormWindowState.Minimized;
                    this.TopMost = false;
                    this.ShowInTaskbar = true;
                }
                else if (id == KDialog.DialogEventId.EVENT_CLOSE)
                {
                    // A caller using ShowDialog sees Cancel when the dialog's close button is
                    // used.
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            });

            Panel content = kDialog1.GetContentBody();
            content.Padding = new Padding(10, 10, 10, 10);

            Panel column1 = null;
            Panel column2 = null;
            // The layout helper returns a container and hands back its two panels through ref.
            // column1 takes the status row and column2 takes the grid with its note.
            content.Controls.Add(KStyle.CreateElasticLayoutTopDown("30", ref column1, ref column2));

            // Declared outside the block because the Load handler captures it, both to animate its
            // text and to attach the sync click.
            KButton button = null;
            {
                Panel r0_c1 = null;
                Panel r0_c2 = null;
                column1.Controls.Add(KStyle.CreateElasticLayoutLeftRight("30%", ref r0_c1, ref r0_c2));

                {
                    var tipbox = new FlowLayoutPanel();
                    tipbox.Dock = DockStyle.Fill;
                    r0_c1.Controls.Add(tipbox);

                    // The button first shows the parsing text while records load, then becomes the
                    // sync trigger.
                    button = new KButton();
                    button.Anchor = AnchorStyles.Left;
                    button.Text = "离线日志解析中";
                    button.AutoSize = true;
                    KDialog.WrapperActionButton(button);
                    tipbox.Controls.Add(button);
                }
                {
                    var tipbox = new FlowLayoutPanel();
                    tipbox.Dock = DockStyle.Fill;
                    // Right-to-left flow pushes the hint label against the right edge of the row.
                    tipbox.RightToLeft = RightToLeft.Yes;
                    tipbox.Margin = new Padding(0, 0, 0, 0);
                    tipbox.Padding = new Padding(0, 0, 0, 0);
                    r0_c2.Controls.Add(tipbox);

                    var label = new Label();
                    label.Dock = DockStyle.Right;
                    label.AutoSize = true;
                    label.Padding = new Padding(0, 5, 0, 0);
                    label.Text = "根据离线日志进行文件同步,同步完离线文件之后可访问系统";
                    tipbox.Controls.Add(label);
                }
            }
            DataGridView datagrid = null;
            {
                // This must run after Width is set above, because LoadCalcResults sizes the path
                // column from this.Width.
                datagrid = LoadCalcResults();
                datagrid.Dock = DockStyle.Fill;

                Panel r1_c1 = null;
                Panel r1_c2 = null;
                // r1_c1 receives the grid and r1_c2 the note label under it.
                column2.Controls.Add(KStyle.CreateElasticLayoutDownTop("25", ref r1_c1, ref r1_c2));

                r1_c1.BackColor = Color.Black;
                r1_c1.Controls.Add(datagrid);

                var label = new Label();
                label.Text = "提示:按操作日志顺序进行同步更新,如果服务器在离线过程中发生了路径变更将以新文件模式进行更新上传,删除操作将不进行同步. 文件同步结果可能包含上传或下载以及冲突，冲突将以 账号_{文件名称} 进行上传";
                label.AutoSize = true;
                label.ForeColor = KStyle.ParseColor("555555");
                label.Padding = new Padding(0, 10, 0, 0);
                r1_c2.Controls.Add(label);
            }

            // The Load handler starts a background STA thread whose only work is to BeginInvoke
            // back onto the UI thread. The setup therefore runs after Load returns, and the thread
            // never keeps the process alive.
            this.Load += delegate(Object sender, EventArgs e)
            {
                Thread runner = new Thread(delegate()
                {
                    this.BeginInvoke(
                       new MethodInvoker(
                       delegate()
                       {
                           // LoadDataAsync is async void and returns at its first await. The next
                           // lines therefore set the text and attach the click before the grid is
                           // bound, and the loading timer keeps overwriting that text until
                           // LoadDataAsync stops it.
                           this.LoadDataAsync(datagrid, button);
                           button.Text = "立即同步";
                           button.Click += delegate(object sender2, EventArgs e2)
                           {
                               if(Loading)
                               {
                                   return;
                               }
                               Loading = true;
                               // The thread again only posts back, so the whole sync runs on the
                               // UI thread, where DoSyncLogger may touch the grid and its rows.
                               Thread thread = new Thread(delegate()
                               {
                                   BeginInvoke(new MethodInvoker(delegate(){
                                       Loading = true;
                                       string text = button.Text;
                                       // A Windows Forms timer ticks on the UI thread. While
                                       // DoSyncLogger blocks that thread, ticks are only processed
                                       // when some message loop runs.
                                       var timer = setLoading(button, "文件同步中");
                                       try 
                                       {
                                            // DoSyncLogger throws at the first failing row. The
                                            // rows after it stay unprocessed, no report is written
                                            // and the catch below takes over.
                                            var loggers= DoSyncLogger(datagrid);
                                            datagrid.Refresh();
                                            var path = GenerateReport(loggers);

                                            string name = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "/离线同步日志_" + KTimeTools.getTimeString("yyyy_MM_dd_HH_mm_ss") + ".xlsx";

                                            // The report is first written under the offline home
                                            // and then copied to the desktop under a time-stamped
                                            // name.
                                            KFileTools.copyFile(path, name);
                                            // Reached only after every row synced and the report
                                            // copied, so a failure anywhere above leaves the
                                            // offline log as it was.
                                            OfflineFsctrl.OfflineLogBack();

                                            // Stopped before the modal box, whose loop would
                                            // run its ticks over the text.
                                            timer.Stop();
                                            button.Text = "文件同步完毕";
                                            // Disabled after success, so the same rows cannot be
                                            // replayed a second time.
                                            button.Enabled = false;
                                            KDialogTools.message("离线同步成功,同步报表位于桌面:\n" + KFileTools.getName(name));
                                       }catch (Exception exx)
                                       {
                                            timer.Stop();
                                            // The button stays enabled. Once Loading is cleared
                                            // below, a new click replays the list from its first
                                            // row again, including rows that already synced.
                                            button.Text = "重新执行";
                                            KLogs.error(exx);
                                            KDialogTools.Error(exx.Message, "错误");
                                       }
                                       // Runs after either branch, so the timer is off and Loading
                                       // is cleared whether the sync succeeded or failed.
                                       timer.Enabled = false;
                                       timer.Stop();
                                       Loading = false;
                                   }));
                               });
                               thread.IsBackground = true;
                               thread.SetApartmentState(ApartmentState.STA);
                               thread.Start();
                           };
                       }
                    )
                    );
                });
                runner.IsBackground = true;
                runner.SetApartmentState(ApartmentState.STA);
                runner.Start();
            };
        }

        /// <summary>
        /// Builds a read-only grid whose three columns bind by DataPropertyName to the Logger path,
        /// op and result. Columns 0 and 1 are not shown raw: the handlers below paint and reformat
        /// them.
        /// </summary>
        public DataGridView LoadCalcResults()
        {
            var datagrid = new DataGridView();
            datagrid.Dock = DockStyle.Fill;
            datagrid.BackgroundColor = Color.White;
            datagrid.BorderStyle = BorderStyle.None;
            datagrid.DefaultCellStyle.BackColor = Color.White;
            datagrid.AllowUserToAddRows = false;
            datagrid.AllowUserToDeleteRows = false;
            datagrid.AllowUserToOrderColumns = false;
            datagrid.AllowUserToResizeRows = false;
            datagrid.AllowUserToResizeColumns = true;
            datagrid.RowHeadersVisible = false;
            datagrid.RowTemplate.Height = 30;
            datagrid.EnableHeadersVisualStyles = false;
            // With auto generation off, only the three declared columns appear, even though Logger
            // also carries members such as isfile, newpath and execute.
            datagrid.AutoGenerateColumns = false;
            datagrid.ShowCellToolTips = true;
            datagrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            datagrid.GridColor = KStyle.ParseColor("F5F5F5");
            datagrid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            datagrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = KStyle.ParseColor("09a2ff");
            datagrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            datagrid.ReadOnly = true;

            datagrid.Columns.Clear();

            var pathCol = new DataGridViewTextBoxColumn();
            pathCol.DataPropertyName = "path";
            pathCol.HeaderText = "路径";
            datagrid.Columns.Add(pathCol);

            var opCol = new DataGridViewTextBoxColumn();
            opCol.DataPropertyName = "op";
            opCol.HeaderText = "同步类型";
            datagrid.Columns.Add(opCol);

            var resultCol = new DataGridViewTextBoxColumn();
            resultCol.DataPropertyName = "result";
            resultCol.HeaderText = "同步结果";
            datagrid.Columns.Add(resultCol);

            // The path column takes what the two 150-pixel columns and 40 pixels of margin leave.
            // For a 1536-wide form that is 1536 - 40 - 300 = 1196.
            datagrid.Columns[0].Width = this.Width - 40 - 300;
            datagrid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            datagrid.Columns[1].Width = 150;
            datagrid.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
            datagrid.Columns[2].Width = 150;
            datagrid.Columns[2].SortMode = DataGridViewColumnSortMode.NotSortable;

            datagrid.CellFormatting += delegate (object sender, DataGridViewCellFormattingEventArgs e)
            {
                // RowIndex >= 0 skips the header row. The op column shows FormatShowOP's label in
                // place of the raw op string.
                if(e.ColumnIndex == 1 && e.RowIndex >= 0)
                {
                    // DataBoundItem casts to Logger because the DataSource is the
                    // BindingList<Logger> set by LoadDataAsync.
                    OfflineSyncHelper.Logger logger = (OfflineSyncHelper.Logger)datagrid.Rows[e.RowIndex].DataBoundItem;
                    e.Value = FormatShowOP(logger);
                    e.FormattingApplied = true;
                }
            };

            datagrid.CellPainting += delegate (object sender, DataGridViewCellPaintingEventArgs e)
            {
                // The path cell is painted by hand so it can carry a file icon and the rename or
                // move target.
                if (e.ColumnIndex == 0 && e.RowIndex >= 0)
                {
                    OfflineSyncHelper.Logger logger = (OfflineSyncHelper.Logger)datagrid.Rows[e.RowIndex].DataBoundItem;
                    CellPaintFileIcon(logger, e);
                }
            };

            // Any mouse button on a cell selects its whole row, so a right-click sets the rows the
            // context menu's copy action will read.
            datagrid.MouseDown += delegate (object sender, MouseEventArgs e)
            {
                var hit = datagrid.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader)
                {
                    if (hit.RowIndex >= 0)
                    {
                        datagrid.ClearSelection(); //首先取消之前的任何选定单元格的选择
                        datagrid.Rows[hit.RowIndex].Selected = true;//将单击的单元格设置为选定状态  
                    }
                }
            };

            var menu = new ContextMenuStrip();
            var copy = new ToolStripMenuItem("复制");
            menu.Items.Add(copy);
            copy.Click += delegate (object sender, EventArgs e)
            {
                // Copies only when something is selected. Clipboard errors, such as another
                // process holding the clipboard, are logged and ignored.
                if (datagrid.GetCellCount(DataGridViewElementStates.Selected) > 0)
                {
                    try
                    {
                        Clipboard.SetDataObject(datagrid.GetClipboardContent());
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }
            };

            datagrid.ContextMenuStrip = menu;            

            return datagrid;
        }

        /// <summary>
        /// Replays each row in list order. Each row is selected, scrolled into view and marked as
        /// in progress, then its op is dispatched to OfflineSyncHelper. The result becomes the
        /// row's text and execute name, and DOWNLOAD, UPLOAD or CONFLICT results start a DokanIO
        /// transfer. The same list is returned for the report.
        /// </summary>
        private static BindingList<OfflineSyncHelper.Logger> DoSyncLogger(DataGridView datagrid)
        {
            // The DataSource must already be the BindingList bound by LoadDataAsync for this cast
            // and loop to work.
            var list = (BindingList < OfflineSyncHelper.Logger >)datagrid.DataSource;
            for (int i = 0; i < list.Count; i++)
            {
                var logger = list[i];
                try
                {
                    datagrid.ClearSelection();
                    datagrid.Rows[i].Selected = true;
                    datagrid.FirstDisplayedScrollingRowIndex = i;

                    logger.result = "处理中";
                    datagrid.InvalidateCell(2, i);

                    // Ops that match none of the four branches keep SKIP. This includes writefile
                    // and DeleteFile, which FormatShowOP can label but which are never replayed
                    // here.
                    OfflineSyncHelper.SyncResult syncResult = OfflineSyncHelper.SyncResult.SKIP;
                    var op = logger.op;
                    if (KStringTools.eq(op, "createdirectory"))
                    {
                        syncResult = OfflineSyncHelper.DoSyncExplorerCreateDirectory(logger);
                    }
                    else if (KStringTools.eq(op, "rename"))
                    {
                        // isfile picks the file or directory variant of the same operation.
                        if (!logger.isfile)
                        {
                            syncResult = OfflineSyncHelper.DoSyncExplorerRenameDirectory(logger);
                        }
                        else
                        {
                            syncResult = OfflineSyncHelper.DoSyncExplorerRenameFile(logger);
                        }
                    }
                    else if (KStringTools.eq(op, "move"))
                    {
                        if (!logger.isfile)
                        {
                            syncResult = OfflineSyncHelper.DoSyncExplorerMoveDirectory(logger);
                        }
                        else
                        {
                            syncResult = OfflineSyncHelper.DoSyncExplorerMoveFile(logger);
                        }
                    }
                    else if (KStringTools.eq(op, "changed"))
                    {
                        syncResult = OfflineSyncHelper.DoSyncChangedFiles(logger);
                    }

                    logger.result = OfflineSyncHelper.ParseSyncResult(syncResult);
                    // The enum name is kept beside the display text and appears in parentheses in
                    // the report's result column.
                    logger.execute = syncResult.ToString();

                    if (syncResult == OfflineSyncHelper.SyncResult.DOWNLOAD)
                    {
                        // The same logger path yields both the local cache path and the server
                        // space path for the transfer.
                        var localpath = DokanPath.ParseLocalFromDokan(logger.path);
                        var dokanpath = DokanPath.ParseSpaceFromDokan(logger.path);
                        DokanIO.AsyncDownloadToCache(localpath, dokanpath, true);
                    }
                    else if(syncResult == OfflineSyncHelper.SyncResult.UPLOAD)
                    {
                        var localpath = DokanPath.ParseLocalFromDokan(logger.path);
                        var dokanpath = DokanPath.ParseSpaceFromDokan(logger.path);
                        DokanIO.AsyncUploadFromCache(-1, localpath, dokanpath, true, null);
                    }
                    else if (syncResult == OfflineSyncHelper.SyncResult.CONFLICT)
                    {
                        var localpath = DokanPath.ParseLocalFromDokan(logger.path);
                        var dokanpath = DokanPath.ParseSpaceFromDokan(logger.path);
                        var name = KFileTools.getName(localpath);
                        // The conflict copy is named user name, with "/" turned into "_", then a
                        // second-resolution time stamp, then the original name. For user "a/b" and
                        // file "plan.docx" this gives "a_b_<yyyyMMddHHmmss>_plan.docx".
                        var newname = kabala.sdk.KabalaSession.getAccesskeyUserName().Replace("/", "_") + "_" + KTimeTools.getTimeString("yyyyMMddHHmmss") + "_" + name;
                        // The local file is renamed in place, and the renamed copy is uploaded
                        // into the same parent folder on the server.
                        KFileTools.renameFile(localpath, newname);
                        var newlocalpath = KFileTools.getParentPath(localpath) + "/" + newname;
                        var newdokanpath = KFileTools.getParentPath(dokanpath) + "/" + newname;
                        DokanIO.AsyncUploadFromCache(-1, newlocalpath, newdokanpath, true, null);
                        var clientpath = KFileTools.getParentPath(logger.path) + "/" + newname;
                        // The renamed copy is recorded as a WriteFile entry under the client-side
                        // path, tagged with this process id.
                        OfflineFsctrl.RecordLogger(System.Diagnostics.Process.GetCurrentProcess().Id, "WriteFile", clientpath, null, true, -1);
                        OfflineFsctrl.ReleaseLogger();
                        // Appending the new name lets the grid and the report show where the
                        // conflicting copy went.
                        logger.result += newname;
                    }

                    datagrid.InvalidateCell(2, i);
                }catch(Exception ex)
                {
                    // The row is marked with the exception text before the rethrow. The wrapped
                    // message names the path and the op label, and it ends the loop.
                    KLogs.error(ex);
                    logger.result = "[异常] " + ex.Message;
                    datagrid.InvalidateCell(2, i);
                    throw new Exception("同步异常发生在 " + logger.path + " 的 " + FormatShowOP(logger) + "\n错误信息：" + ex.Message);
                }
            }

            return list;
        }

        /// <summary>
        /// Writes a header in row 1 and one row per logger from row 2 down: path, op label, result
        /// with its execute name, and the new path. The file goes under the offline home with a
        /// time-stamped name, and its path is returned for copying.
        /// </summary>
        private static string GenerateReport(BindingList< OfflineSyncHelper.Logger> loggers)
        {
            string path = OfflineFsctrl.GetOfflineHome() + "/" + KTimeTools.getTimeString("yyyy_MM_dd_HH_mm_ss") + ".xlsx";
            using (ExcelPackage package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Sheet1");

                worksheet.Cells[1, 1].Value = "原始路径";
                worksheet.Cells[1, 2].Value = "操作类型";
                worksheet.Cells[1, 3].Value = "操作结果";
                worksheet.Cells[1, 4].Value = "目标路径";
                var index = 2;
                foreach (var logger in loggers)
                {
                    worksheet.Cells[index, 1].Value = logger.path;
                    worksheet.Cells[index, 2].Value = FormatShowOP(logger);
                    worksheet.Cells[index, 3].Value = logger.result + "(" + logger.execute.ToString() + ")";
                    worksheet.Cells[index, 4].Value = logger.newpath;
                    index++;
                }

                FileInfo excelFile = new FileInfo(path);
                // Columns are auto-fitted after all rows are written, so the widths account for
                // every value.
                worksheet.Cells.AutoFitColumns();
                package.SaveAs(excelFile);
            }
            return path;
        }

        /// <summary>
        /// Paints the path cell as an icon followed by text. A rename appends " -&gt; " and the new
        /// name, and a move appends " -&gt; " and the new parent folder.
        /// </summary>
        private static void CellPaintFileIcon(OfflineSyncHelper.Logger logger, DataGridViewCellPaintingEventArgs e)
        {
            try
            {
                string path = logger.path;
                var ext = KFileTools.getFileExt(path);
                Icon icon = IconHelper.getPathSmallIcon(path, logger.isfile);

                var text = KFileTools.parseDriverPath(logger.path);//文本
                if(KStringTools.eq(logger.op, "rename"))
                {
                    text = text + " -> " + KFileTools.getName(logger.newpath);
                }else if(KStringTools.eq(logger.op, "move"))
                {
                    text = text + " -> " + KFileTools.getParentPath(logger.newpath);
                }

                e.PaintBackground(e.CellBounds, true);

                e.Graphics.DrawIcon(icon, e.CellBounds.Left + 4, e.CellBounds.Top + 6);

                // The text starts one cell height minus 4 from the left, clearing the icon. With
                // 30-pixel rows it starts at Left + 26 and Top + 10.
                e.Graphics.DrawString(text, e.CellStyle.Font, Brushes.Black, e.CellBounds.Left + e.CellBounds.Height - 4, e.CellBounds.Top + 10);

                // Only file icons are destroyed, because those are fresh per paint. The folder
                // icon is the shared cached icon_sysdir and must stay alive for later rows.
                if (logger.isfile)
                {
                    IconHelper.DestroyIcon(icon.Handle);
                }
                // Handled stops the default painting of the raw path. If anything above throws,
                // Handled stays false and the grid paints the cell normally.
                e.Handled = true;
            }
            catch (Exception exx)
            {
                Console.WriteLine(exx.ToString());
            }
        }

        /// <summary>
        /// Maps an op string to its display label for the grid, the report and error messages. Ops
        /// it does not know are returned unchanged.
        /// </summary>
        private static string FormatShowOP(OfflineSyncHelper.Logger logger)
        {
            var op = logger.op;
            if (KStringTools.eq(op, "writefile"))
            {
                return "修改文件";
            }
            else if (KStringTools.eq(op, "rename"))
            {
                if (logger.isfile)
                {
                    return "重名文件";
                }
                else
                {
                    return "重名文件夹";
                }
            }
            else if (KStringTools.eq(op, "move"))
            {
                if (logger.isfile)
                {
                    return "移动文件";
                }
                else
                {
                    return "移动文件夹";
                }
            }
            else if (KStringTools.eq(op, "DeleteFile"))
            {
                if (logger.isfile)
                {
                    return "删除文件";
                }
                else
                {
                    return "删除文件夹";
                }
            }
            else if (KStringTools.eq(op, "CreateDirectory"))
            {
                return "创建文件夹";
            }
            else if (KStringTools.eq(op, "changed")){
                return "待对比的路径";
            }
            return op;
        }

        /// <summary>
        /// The database read runs on a pool thread through Task.Run. The code after the await
        /// resumes on the UI thread through the Windows Forms context, so the grid can be bound
        /// directly.
        /// </summary>
        private async void LoadDataAsync(DataGridView datagrid, Button button)
        {
            var text = button.Text;

            var time = setLoading(button, "离线日志解析中");

            var datasource = new BindingList<OfflineSyncHelper.Logger>();
            var datas = await Task.Run(() =>
            {
                return OfflineSyncHelper.GetDataFromDatabase();
            });
            // Explorer operations come first in the list, so they are replayed before any
            // changed-file entries.
            var list = OfflineSyncHelper.GetExplorerLoggers(datas);
            for (var i = 0; i < list.Count; i++)
            {
                datasource.Add(list[i]);
            }

            var paths = OfflineSyncHelper.GetFileChangedLoggers(datas);
            for (int i = 0; i < paths.Count; i++)
            {
                OfflineSyncHelper.Logger logger = new OfflineSyncHelper.Logger();
                logger.path = paths[i];
                var localpath = DokanPath.ParseLocalFromDokan(logger.path);
                // Only paths whose local cache entry is an existing file become "changed" rows.
                // Directories and missing paths are dropped.
                logger.isfile = KFileTools.isFile(localpath);
                if (logger.isfile)
                {
                    logger.op = "changed";
                    datasource.Add(logger);
                }
            }

            // The list is bound only once it is complete, so the grid builds all its rows in one
            // pass.
            datagrid.DataSource = datasource;
            if (datagrid.Rows.Count > 0)
            {
                datagrid.Rows[0].Selected = true;
            }
            // The timer stops here and the ready text is restored once loading finishes; it is
            // queued behind any tick that was already posted.
            time.Stop();
            this.BeginInvoke(new MethodInvoker(delegate ()
            {
                button.Text = "立即同步";
            }));
        }

        /// <summary>
        /// Starts a one-second timer that rewrites the control's text with a growing run of dots.
        /// The caller owns the timer and must stop it.
        /// </summary>
        Timer setLoading(Control control, string loadtext)
        {
            Timer timer = new Timer();
            timer.Interval = 1000;
            int index = 0;
            timer.Tick += delegate (object sender, EventArgs e)
            {
                this.BeginInvoke(new MethodInvoker(delegate ()
                {
                    string text = loadtext;
                    // index runs 1 to 6 and then resets. Tick 1 adds one dot, tick 6 adds six dots
                    // and sets index to 0, and tick 7 adds one dot again.
                    index++;
                    for (int i = 0; i < index; i++)
                    {
                        text += ".";
                    }
                    control.Text = text;
                    if (index >= 6)
                    {
                        index = 0;
                    }
                }));
            };
            // Enabled = true and Start() both start the timer. The timer runs until the caller
            // stops it.
            timer.Enabled = true;
            timer.Start();

            return timer;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets designer defaults of 800x450 for the form and dialog. The constructor replaces that
        /// size right after this call.
        /// </summary>
        private void InitializeComponent()
        {
            this.kDialog1 = new KDialog();
            this.SuspendLayout();
            // 
            // kDialog1
            // 
            this.kDialog1.Dock = DockStyle.Fill;
            this.kDialog1.Location = new Point(0, 0);
            this.kDialog1.Margin = new Padding(0);
            this.kDialog1.Name = "kDialog1";
            this.kDialog1.Size = new Size(800, 450);
            this.kDialog1.TabIndex = 0;
            // 
            // OfflineSyncWindow
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.kDialog1);
            this.Name = "OfflineUploader";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "OfflineUploader";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Gets small shell icons through SHGetFileInfo. Folders share one cached icon. Files get
        /// the icon of a placeholder file with the same extension, so the real path is not passed
        /// to the shell.
        /// </summary>
        public class IconHelper
        {
            const int MAX_PATH = 260;
            const int FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
            const uint SHGFI_ICON = 0x000000100;
            const uint SHGFI_SMALLICON = 0x000000001;
            const uint SHGFI_LARGEICON = 0x000000000;

            /// <summary>
            /// Sequential Unicode layout with fixed buffers of 260 and 80 characters, matching what
            /// SHGetFileInfo fills in.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private struct SHFILEINFO
            {
                public IntPtr hIcon;
                public int iIcon;
                public uint dwAttributes;                                   //系统进程中标识该文件的属性值
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
                public string szDisplayName;                                //该字符串包含所查询的文件的名称
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)]
                public string szTypeName;                                   //该字符串用于描述文件类型
            };

            [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
            private static extern IntPtr SHGetFileInfo(
                string pszPath,                                             //指向有效文件路径的指针
                uint dwFileAttributes,
                ref SHFILEINFO psfi,                                        //指向 SHFILEINFO 结构的指针
                uint cbSizeFileInfo,                                        //结构体大小
                uint uFlags                                                 //指示想要获取的信息
            );

            [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
            public static extern bool DestroyIcon(IntPtr hIcon);              //销毁图标

            private static Icon icon_sysdir;

            public static Icon GetFolderIcon(bool smallIcon)
            {
                SHFILEINFO fileInfo = new SHFILEINFO();
                uint flags = SHGFI_ICON;

                if (smallIcon)
                {
                    flags = flags | SHGFI_SMALLICON;
                }
                else
                {
                    flags |= SHGFI_LARGEICON;
                }
                SHGetFileInfo("", FILE_ATTRIBUTE_DIRECTORY, ref fileInfo, (uint)Marshal.SizeOf(fileInfo), flags);

                // The icon is cloned before DestroyIcon frees the shell handle, so the returned
                // Icon does not depend on that handle.
                Icon RetIcon = (Icon)Icon.FromHandle(fileInfo.hIcon).Clone();
                DestroyIcon(fileInfo.hIcon);    // Cleanup

                return RetIcon;
            }

            public static Icon GetFileIcon(string filePath, bool smallIcon)
            {
                SHFILEINFO fileInfo = new SHFILEINFO();
                uint flags = SHGFI_ICON;

                if (smallIcon)
                {
                    flags = flags | SHGFI_SMALLICON;
                }
                else
                {
                    flags |= SHGFI_LARGEICON;
                }

                // Forward slashes become backslashes for the shell. A zero return gives null, and
                // in CellPaintFileIcon that makes DrawIcon throw, so the cell falls back to
                // default painting.
                if (SHGetFileInfo(filePath.Replace("/", "\\"), 0,
                                    ref fileInfo,
                                    (uint)Marshal.SizeOf(fileInfo),
                                    flags) != IntPtr.Zero)
                {
                    Icon RetIcon = (Icon)Icon.FromHandle(fileInfo.hIcon).Clone();
                    DestroyIcon(fileInfo.hIcon);    // Cleanup

                    return RetIcon;
                }


                return null;
            }

            public static Icon getPathSmallIcon(string filepath, bool isfile)
            {
                if (!isfile)
                {
                    // Built on first use and kept for the life of the process, which is why the
                    // painter never destroys it.
                    if (icon_sysdir == null)
                    {
                        icon_sysdir = GetFolderIcon(true);
                    }
                    return icon_sysdir;
                }

                var ext = KFileTools.getFileExt(filepath);
                var iconname = "icon";
                // The placeholder is named "icon" plus the extension. For example, "a/report.pdf"
                // uses <temp>/icon.pdf, and a path with no extension uses plain "icon".
                if (ext != null && ext.Length > 0)
                {
                    iconname += "." + ext;
                }
                var temp = commons.KUserProfile.GetUserWorkTemp();
                var iconpath = temp + "/" + iconname;

                // An empty placeholder is created once, along with the temp folder if needed, and
                // reused for every file with that extension.
                if (!KFileTools.isFile(iconpath))
                {
                    if (!KFileTools.isDir(temp))
                    {
                        KFileTools.createDirs(temp);
                    }
                    KFileTools.createEmptyFile(iconpath);
                }

                return GetFileIcon(iconpath, true);
            }
        }
    }
}
