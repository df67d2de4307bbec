/*
 * Shows a borderless print dialog for one remote PDF. The constructor fills the printer list,
 * selects the system default printer and adapts the paper, duplex and colour choices to what that
 * printer supports. On confirmation, btn_print_Click downloads the file on a background thread
 * into a new time-stamped temp folder, then hands the local copy to the UI thread for printing.
 * Printing uses the SumatraPDF executable next to the program when it is present, and PdfiumViewer
 * with System.Drawing.Printing otherwise. A disabled btn_print marks a job in progress, and while
 * it is disabled the dialog cannot be closed.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// Form that collects the print options and runs the download and print for the file described
    /// by its constructor arguments.
    /// </summary>
    public class PrinterDialog : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private KDialog kDialog1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label filename;
        private System.Windows.Forms.Label duplex;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button btn_print;
        private System.Windows.Forms.Button btn_cancel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton radbtn_duplex_long;
        private System.Windows.Forms.RadioButton radbtn_duplex_simplex;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.RadioButton radbtn_nocolor;
        private System.Windows.Forms.RadioButton radbtn_color;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RadioButton radbtn_duplex_short;
        private System.Windows.Forms.Label lab_copies;
        private System.Windows.Forms.Label lab_status;
        private System.Windows.Forms.Label lab_process;

        /// <summary>
        /// Full path of the downloaded copy; set in btn_print_Click just before the download
        /// starts.
        /// </summary>
        private string _localfile = "";
        private string _filename = "";
        private string _datahash = "";
        /// <summary>
        /// -1 means the size is unknown; any value at or below zero makes btn_print_Click ask the
        /// server for the size before downloading.
        /// </summary>
        private long _filesize = -1;
        private string _downurl = "";
        /// <summary>
        /// Passed to PdfDocument.Load in the fallback print path; the SumatraPDF path does not use
        /// it.
        /// </summary>
        private string _password = "";
        private string _jobname = "";
        /// <summary>
        /// Number of copies to print; the dialog shows it but does not let the user change it.
        /// </summary>
        private int _copies = 1;
        /// <summary>
        /// URL that receives a POST with the chosen printer settings after a print finishes.
        /// </summary>
        private string _cburl = "";

        #region 打印对话框
        /// <summary>
        /// Stores the job description, builds the wrapped dialog and fills the printer list. The
        /// order matters: InitializeComponent must run before any control is touched, and the
        /// printer list must be loaded before the capability handler reads the selection.
        /// </summary>
        public PrinterDialog(string filename, string datahash, long filesize,
            string password, string downurl, string jobname, int copies, string cburl)
        {
            this._filename = filename;
            this._downurl = downurl;
            this._datahash = datahash;
            this._filesize = filesize;
            this._password = password;
            this._jobname = jobname;
            this._copies = copies;
            this._cburl = cburl;
            InitializeComponent();
            // Short-edge duplex stays hidden, so only simplex and long-edge duplex can be chosen.
            radbtn_duplex_short.Visible = false;
            KDialog.WrapperForm(this);
            DialogResult = DialogResult.None;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(KCommonTools.getExeParentPath() + @"/logo.ico");
            kDialog1.SetTitle("打印文件-" + filename);
            this.filename.Text = filename;
            if (copies >= 1)
            {
                this.lab_copies.Text = copies.ToString();
            }
            else
            {
                this.lab_copies.Text = copies.ToString();
            }
            kDialog1.GetContentBody().Padding = new Padding(10, 10, 10, 10);
            KDialog.WrapperButton(btn_print);
            KDialog.WrapperButton(btn_cancel);
            this.LoadPrintersIntoComboBox();
            kDialog1.showMinimized();
            // Handles the title-bar events of the wrapped dialog: minimising also drops TopMost
            // and shows the form in the taskbar, so other windows can cover it.
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, object args)
            {
                if (id == KDialog.DialogEventId.Minimize)
                {
                    this.WindowState = FormWindowState.Minimized;
                    this.TopMost = false;
                    this.ShowInTaskbar = true;
                }
                else if (id == KDialog.DialogEventId.Closed)
                {
                    /// 如果正在打印，禁止关闭
                    if (!btn_print.Enabled)
                    {
                        KDialogTools.message("文件打印任务正则进行中，请稍后再关闭");
                        return;
                    }
                    else
                    {
                        this.Hide();
                        this.Close();
                        this.Dispose();
                    }
                }
            });
            // The handler is attached only after LoadPrintersIntoComboBox has set SelectedIndex,
            // so that first selection raises no event. The manual call below applies the initial
            // printer's capabilities.
            comboBox1.SelectedIndexChanged += new EventHandler(this.onPrinter_SelectedIndexChanged);
            this.onPrinter_SelectedIndexChanged(null, null);

        }

        #endregion
        #region  初始化
        /// <summary>
        /// Refreshes the duplex, paper and colour controls for the printer named in comboBox1. A
        /// printer without duplex support is forced to simplex, and one without colour support is
        /// forced to black and white. If no printer is selected, the combo text is used, which may
        /// be empty.
        /// </summary>
        private void onPrinter_SelectedIndexChanged(object sender, EventArgs e)
        {
            string text = comboBox1.SelectedItem as string ?? comboBox1.Text;
            PrinterSettings printerSettings = new PrinterSettings
            {
                PrinterName = text
            };
            if (printerSettings.CanDuplex)
            {
                this.radbtn_duplex_long.Enabled = true;
                this.radbtn_duplex_short.Enabled = true;
            }
            else
            {
                this.radbtn_duplex_long.Enabled = false;
                this.radbtn_duplex_long.Checked = false;
                this.radbtn_duplex_short.Enabled = false;
                this.radbtn_duplex_short.Checked = false;
                this.radbtn_duplex_simplex.Checked = true;
            }
            // Paper names differ between printers, so the list is rebuilt on each change. If
            // several papers match "A4" the last one stays selected. If none matches, nothing is
            // selected and later reads fall back to comboBox2.Text.
            comboBox2.Items.Clear();
            int num = 0;
            foreach (object obj in printerSettings.PaperSizes)
            {
                PaperSize paperSize = ((PaperSize)obj);
                this.comboBox2.Items.Add(paperSize.PaperName);
                if (KStringTools.eq("A4", paperSize.PaperName))
                {
                    this.comboBox2.SelectedIndex = num;
                }
                num++;
            }
            if (printerSettings.SupportsColor)   //彩色
            {
                this.radbtn_color.Enabled = true;
                this.radbtn_color.Checked = true;
                return;
            }
            else
            {
                this.radbtn_color.Enabled = false;
                this.radbtn_color.Checked = false;
                this.radbtn_nocolor.Checked = true;
            }
        }



        //加载本机打印机列表
        private void LoadPrintersIntoComboBox()
        {
            // Adds installed printers in the order the system reports them.
            foreach (String printer in PrinterSettings.InstalledPrinters)
            {
                comboBox1.Items.Add(printer);
            }


            // 获取默认打印机名称并选中
            string defaultPrinter = GetDefaultPrinterName();

            // Selects the printer whose name matches the registry default. If none matches, the
            // first printer is selected; with no printers, nothing is selected.
            if (comboBox1.Items.Count > 0)
            {
                // 确保选中的是实际安装的默认打印机
                for (int i = 0; i < comboBox1.Items.Count; i++)
                {
                    string printerName = comboBox1.Items[i].ToString();
                    // 使用不区分大小写的比较
                    if (KStringTools.eq(defaultPrinter, printerName))
                    {
                        comboBox1.SelectedIndex = i;
                        return;
                    }
                }

                comboBox1.SelectedIndex = 0; // 没找到默认打印机时选中第一个
            }

        }

        /// <summary>
        /// Keeps the form borderless when it loads, as the designer settings also do.
        /// </summary>
        private void BaseShellForm_Load(object sender, EventArgs e)
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        }


        #endregion
        #region  操作打印


        // 2. 获取默认打印机名称（更可靠的方法）
        public static string GetDefaultPrinterName()
        {
            string defaultPrinter = null;

            // 方法1：尝试从注册表获取用户级默认打印机
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows"))
            {
                if (key != null)
                {
                    object device = key.GetValue("Device");
                    if (device != null)
                    {
                        string[] parts = device.ToString().Split(',');
                        if (parts.Length > 0)
                        {
                            defaultPrinter = parts[0];
                        }
                    }
                }
            }

            return defaultPrinter;
        }



        /// <summary>
        /// 将PDF直接发送到打印机
        /// </summary>
        private void SendFileToPrinterForSumatraPDF(string localfile, Action onCompleteCallback = null)
        {
            string exePath = KCommonTools.getExeParentPath();
            string sumatraPath = KFileTools.parsePath(exePath + "/SumatraPDF.exe");
            if (!KFileTools.isFile(sumatraPath))
            {
                SendFileToPrinter(localfile);
                if (onCompleteCallback != null)
                {
                    onCompleteCallback();
                }
                return;
            }
            // 获取当前选择信息
            string selectedPrinter = comboBox1.SelectedItem as string ?? comboBox1.Text;
            string selectedPaper = comboBox2.SelectedItem as string ?? comboBox2.Text;

            // 构建打印参数
            string printSettings = "paper=" + selectedPaper + ",";

            string duplex = "simplex";
            // 双面设置
            if (radbtn_duplex_long.Checked)
            {
                duplex = "duplexlong";
            }
            else if (radbtn_duplex_short.Checked)
            {
                duplex = "duplexshort";
            }

            printSettings += duplex + ",";

            // 彩色设置
            printSettings += radbtn_color.Checked ? "color," : "monochrome,";

            // 份数设置
            if (_copies > 1)
            {
                printSettings += _copies + "x,";
            }

            // 移除末尾逗号
            printSettings = printSettings.TrimEnd(',');

            // 构建命令行参数

            string arguments = $"-print-to \"{selectedPrinter.Replace("\"", "")}\" " +
                         $"-print-settings \"{printSettings.Replace("\"", "")}\" " +
                         "-silent " +
                                 "-exit-when-done " +
                         $"\"{localfile.Replace("\"", "")}\"";

            // 使用后台线程避免阻塞UI
            lab_process.Text = "文件打印开始...";
            KLogs.info("[" + _filename + "] 打印开始", selectedPrinter, printSettings);
            new System.Threading.Thread(() =>
            {
                try
                {

                    // 调用SumatraPDF打印
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = sumatraPath,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    using (Process process = Process.Start(psi))
                    {
                        // This blocks the worker thread until SumatraPDF exits. -exit-when-done
                        // makes it exit once the job is spooled. A failed print exits with an
                        // error code, which is shown as an error instead of success.
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            throw new Exception("文件打印失败(" + process.ExitCode + ")");
                        }
                    }
                    // 发送成功
                    this.Invoke((MethodInvoker)delegate
                    {
                        this.lab_process.Text = "文件已发送到打印机";
                        btn_print.Visible = false;
                        btn_print.Enabled = false;
                        btn_cancel.Visible = true;
                        lab_process.Text = "打印结束";
                        //通知回调
                        Dictionary<string, object> reqbody = new Dictionary<string, object>();
                        reqbody.Add("printer", selectedPrinter);
                        reqbody.Add("paper", selectedPaper);
                        reqbody.Add("copies", _copies);
                        reqbody.Add("color", radbtn_color.Checked);
                        reqbody.Add("duplex", duplex);
                        KHttpClient.doPost(this._cburl, reqbody);
                        KLogs.info("[" + _filename + "] 回调通知成功", _cburl);

                        KDialogTools.message("打印完成");
                        KLogs.info("[" + _filename + "] 打印结束", selectedPrinter, printSettings);

                        if (onCompleteCallback != null)
                        {
                            // 执行回调函数
                            onCompleteCallback();
                        }
                    });
                }
                catch (Exception ex)
                {


                    // 异常处理
                    this.Invoke((MethodInvoker)delegate
                    {

                        KLogs.error(ex);
                        // 使用自定义对话框显示错误
                        KDialogTools.Error(ex.Message, "错误信息");
                        btn_print.Enabled = true;
                    });
                }
            })
            {
                // A background thread does not keep the process alive if the application exits
                // while SumatraPDF is running.
                IsBackground = true
            }.Start();
        }


        /// <summary>
        /// 尽量不要用这个老版的打印方式
        /// </summary>
        /// <param name="localfile"></param>
        private void SendFileToPrinter(string localfile)
        {

            // 获取选择打印机
            string selectedPrinter = comboBox1.SelectedItem as string ?? comboBox1.Text;  //当沒有選擇的時候下拉框部嚻值

            // 创建打印机设置对象
            PrinterSettings printerSettings = new PrinterSettings
            {
                PrinterName = selectedPrinter,
                Copies = (short)_copies 
            };





            //单双面
            printerSettings.Duplex = Duplex.Simplex;
            // Duplex.Vertical is long-edge binding and Duplex.Horizontal short-edge (for portrait
            // pages).
            if (this.radbtn_duplex_long.Checked)  //双面长边
            {
                printerSettings.Duplex = Duplex.Vertical;
            }
            else if (this.radbtn_duplex_short.Checked)
            {
                printerSettings.Duplex = Duplex.Horizontal;
            }
            // PageSettings is built from printerSettings after the duplex value is set, so it
            // refers to the same printer.
            PageSettings pageSettings = new PageSettings(printerSettings);
            pageSettings.Color = false;
            if (this.radbtn_color.Checked)  //彩色
            {
                pageSettings.Color = true;
            }


            KLogs.info("[Printer Setting] Duplex=" + printerSettings.Duplex + ";Color=" + pageSettings.Color);

            //双面打印纸张页数
            string selectedPaper = comboBox2.SelectedItem as string ?? comboBox2.Text;
            // The paper is matched by name among the printer's sizes, and the last match wins. If
            // nothing matches, pageSettings keeps the printer's default paper.
            foreach (PaperSize paper in printerSettings.PaperSizes)
            {
                if (KStringTools.eq(selectedPaper, paper.PaperName))
                {
                    pageSettings.PaperSize = paper;
                }

            }

            PdfDocument document = null;
            PrintDocument printDocument = null;
            try
            {
                // ——创建 PdfDocument 实例（有密码则带入）——
                document = PdfDocument.Load(localfile, _password);



                printDocument = document.CreatePrintDocument();
                printDocument.PrinterSettings = printerSettings;   // 应用打印设置


                printDocument.DefaultPageSettings = pageSettings;

                if (_jobname != null && _jobname.Length > 0)
                {
                    printDocument.DocumentName = _jobname;
                }
                else
                {
                    printDocument.DocumentName = _filename;
                }
                // StandardPrintController sends the pages without showing the standard printing
                // status window.
                printDocument.PrintController = new StandardPrintController();
                // 1. 添加打印开始事件
                printDocument.BeginPrint += (sender, e) =>
                {
                    lab_process.Text = "文件打印开始...";
                    KLogs.info("[" + _filename + "] 打印开始", printDocument.PrinterSettings.Duplex, printDocument.DefaultPageSettings.Color);
                };

                // 2. 页码计数
                int pageCount = 0;

                // pageCount is captured by the closure, so it numbers the pages across the whole
                // job. The value of HasMorePages when this handler runs decides between the
                // progress text and the final count.
                printDocument.PrintPage += new PrintPageEventHandler((sender, e) =>
                {
                    // 计算实际打印页码
                    string logMessage = string.Format("正在发送: 第 {0} 页", ++pageCount);
                    if (e.HasMorePages)
                    {
                        logMessage += " (还有更多页)";
                        lab_process.Text = logMessage;
                    }
                    else
                    {
                        lab_process.Text = "发送完成,共计:" + pageCount + "页";
                    }
                    KLogs.info("[" + _filename + "] " + logMessage);
                }
                );


                // 3. 添加打印结束事件
                printDocument.EndPrint += (sender, e) =>
                {
                    lab_process.Text = "打印完成,共计:" + pageCount + "页";

                    if (_cburl !=null && _cburl.Length>0)
                    {
                        //通知回调
                        Dictionary<string, object> reqbody = new Dictionary<string, object>();
                        reqbody.Add("printer", selectedPrinter);
                        reqbody.Add("paper", selectedPaper);
                        reqbody.Add("copies", _copies);
                        reqbody.Add("color", radbtn_color.Checked);
                        reqbody.Add("duplex", printerSettings.Duplex.ToString());
                        KHttpClient.doPost(this._cburl, reqbody);
                        KLogs.info("[" + _filename + "] 回调通知成功", _cburl);
                    }

                    // Dispose errors are only logged, so the buttons are still restored and the
                    // completion message is still shown.
                    try
                    {
                        if (printDocument != null)
                        {
                            printDocument.Dispose();
                        }
                        if (document != null)
                        {
                            document.Dispose();
                        }
                    }
                    catch (Exception ea)
                    {
                        KLogs.error(ea );
                    }

                    btn_print.Visible = false;
                    btn_print.Enabled = true;
                    btn_cancel.Visible = true;
                    KDialogTools.message("打印完成");
                };

                printDocument.Print();

            }
            catch (Exception error)
            {
                // The full exception text, including the stack, is shown. The objects created so
                // far are disposed here, because EndPrint will not run for a print that never
                // started.
                KDialogTools.Error(@error.ToString(), "打印失败");
                

                if (printDocument != null)
                {
                    printDocument.Dispose();
                }
                if (document != null)
                {
                    document.Dispose();
                }
                KLogs.error(error);
            }
        }





        #endregion

        #region 操作界面元素
        /// <summary>
        /// Asks for confirmation with a summary of the file, printer, paper and copies. It then
        /// disables btn_print and hides btn_cancel, which marks a job in progress. A background
        /// thread does the work after that, and every failure path restores both buttons.
        /// </summary>
        private void btn_print_Click(object sender, EventArgs e)
        {
            // 获取选择打印机
            string selectedPrinter = comboBox1.SelectedItem as string ?? comboBox1.Text;  //当沒有選擇的時候下拉框部嚻值
            string selectedPaper = comboBox2.SelectedItem as string ?? comboBox2.Text;

            //msg
            string msg = "文件:" + this._filename;
            msg = msg + "\r\n打印机:" + selectedPrinter;
            msg = msg + "\r\n打印尺寸:" + selectedPaper;
            msg = msg + "\r\n打印份数:" + _copies;
            msg += "\r\n您确定需要加载文件并将文件安装上述打印参数发送给指定打印机?";

            if (KDialogTools.confirm("确认", msg))
            {
                btn_cancel.Visible = false;
                btn_print.Enabled = false;
                System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {

                    // The size query and the download run on this worker thread, so the dialog
                    // stays responsive and shows the progress. The printing and the controls are
                    // handed to the UI thread.
                    try
                    {
                        // 加载文件解析的进行...

                        string workdir = commons.KUserProfile.GetUserWorkTemp() + "/" + KTimeTools.getTimeString("yyyyMMddHHmmss");
                        // A name that resolves outside workdir throws here. The catch below then
                        // shows the error and restores the buttons, and no download starts.
                        EnsureInsideFolder(workdir, _filename);
                        _localfile = workdir + "/" + _filename;
                        // The size is queried only when the caller did not provide one. The query
                        // runs on this worker thread, not the UI thread.
                        if (_filesize <= 0)
                        {
                            _filesize = KHttpClient.doGetSize(this._downurl);
                        }

                        if (doDownloadUrl(_localfile, _downurl, _filesize))
                        {
                            this.Invoke((MethodInvoker)delegate
                            {
                                // Printing has to start on the UI thread, because
                                // SendFileToPrinterForSumatraPDF reads the controls and the
                                // fallback path updates labels from print events. The callback
                                // re-enables btn_print once the print is done.
                                SendFileToPrinterForSumatraPDF(_localfile, delegate ()
                                {
                                    //打印向导回调此方法
                                    Console.WriteLine("打印完毕后回调被执行了");


                                    btn_print.Enabled = true;



                                });
                            });
                        }
                        else
                        {
                            this.Invoke((MethodInvoker)delegate
                            {
                                KDialogTools.message(this._filename + " 文件加载失败");
                                btn_print.Enabled = true;
                                btn_cancel.Visible = true;
                            });
                        }

                    }
                    catch (Exception error)
                    {
                        this.Invoke((MethodInvoker)delegate
                        {
                            btn_print.Enabled = true;
                            btn_cancel.Visible = true;
                            KDialogTools.message(error.ToString());
                        });
                    }

                }));
                // The printing is handed to the UI thread, so the STA apartment here only
                // affects the download.
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                // The background flag lets the process exit even if the download is still running.
                t.IsBackground = true;
                t.Start();
            }
        }




        /// <summary>
        /// Throws when name, combined with folder, resolves to a path outside folder or to folder
        /// itself. Example: folder C:\work\t1 with name ..\x.pdf gives C:\work\x.pdf, which does
        /// not start with C:\work\t1\ and is rejected. The name "." gives the folder itself and is
        /// rejected by the length check.
        /// </summary>
        private static void EnsureInsideFolder(string folder, string name)
        {
            // The trailing separator is added so that a sibling such as C:\work\t10 does not pass
            // a prefix test meant for C:\work\t1.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, name));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length)
            {
                throw new ArgumentException("文件名无效: " + name);
            }
        }

        /// <summary>
        /// Downloads downurl into localfile on the calling worker thread and shows progress in
        /// lab_process. Returns false when the download is aborted or throws, after showing a
        /// message. Returns true for any other result code.
        /// </summary>
        private bool doDownloadUrl(string localfile, string downurl, long downsize)
        {
            try
            {
                string prefix = "加载打印文件";
                KabalaUploader.ProgressEventReportDelegate dele = delegate (object sender, ProgressEventArgs args)
                {
                    // Normal progress (at most 100%) shows the amount done and the total; an
                    // over-100% reading shows the total as both. A datasize of 0 makes the long
                    // division throw DivideByZeroException.
                    if ((int)(args.dataread * 100 / args.datasize) <= 100)
                    {
                        lab_process.Text = prefix + "(" + KStringTools.formatSize(args.dataread) + "/" + KStringTools.formatSize(args.datasize) + ")";

                    }
                    else
                    {
                        lab_process.Text = prefix + "(" + KStringTools.formatSize(args.datasize) + "/" + KStringTools.formatSize(args.datasize) + ")";

                    }


                };




                KabalaDownload download = new KabalaDownload();
                // The download runs on the worker thread: the progress is shown on the UI thread.
                long txresult = download.download(localfile, downurl, downsize, delegate (object sender, ProgressEventArgs args) { this.Invoke(dele, sender, args); }, 3, true, "");
                // Only DOWNLOAD_ABORT counts as failure here; every other return value is treated
                // as a completed download.
                if (txresult == KabalaDownload.DOWNLOAD_ABORT)
                {
                    KLogs.info("[PrintPDFFile] 传输被外部终止", localfile, downurl, downsize);
                    KDialogTools.message("文件加载被终止,本次操作取消");
                    return false;
                }
                else
                {
                    return true;
                }



            }
            catch (Exception error)
            {
                KLogs.error(error);
                KLogs.info("[PrintPDFFile] 传输被外部终止", localfile, downurl, downsize);
                KDialogTools.message("文件加载失败,错误原因:" + error.Message);
                return false;
            }
            finally
            {

                // Logged on every exit from the method: success, abort or exception.
                KLogs.info("[PrintPDFFile] 下载任务处理结束",localfile, downurl);
            }
        }


        /// <summary>
        /// Closes the dialog only when no job is running; while btn_print is disabled, the click
        /// does nothing.
        /// </summary>
        private void btn_cancel_Click(object sender, EventArgs e)
        {
            if (btn_print.Enabled)
            {
                this.Hide();
                this.Close();
                this.Dispose();
            }
        }

        #endregion 操作界面元素
        #region 程序生成代码
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only during an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            filename = new System.Windows.Forms.Label();
            duplex = new System.Windows.Forms.Label();
            comboBox1 = new System.Windows.Forms.ComboBox();
            btn_print = new System.Windows.Forms.Button();
            btn_cancel = new System.Windows.Forms.Button();
            panel1 = new System.Windows.Forms.Panel();
            radbtn_duplex_short = new System.Windows.Forms.RadioButton();
            radbtn_duplex_long = new System.Windows.Forms.RadioButton();
            radbtn_duplex_simplex = new System.Windows.Forms.RadioButton();
            panel2 = new System.Windows.Forms.Panel();
            radbtn_nocolor = new System.Windows.Forms.RadioButton();
            radbtn_color = new System.Windows.Forms.RadioButton();
            comboBox2 = new System.Windows.Forms.ComboBox();
            label6 = new System.Windows.Forms.Label();
            lab_copies = new System.Windows.Forms.Label();
            lab_status = new System.Windows.Forms.Label();
            lab_process = new System.Windows.Forms.Label();
            kDialog1 = new KDialog();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(20, 60);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(53, 12);
            label1.TabIndex = 1;
            label1.Text = "文件名称";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(20, 95);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(41, 12);
            label2.TabIndex = 2;
            label2.Text = "打印机";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(20, 127);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(53, 12);
            label3.TabIndex = 3;
            label3.Text = "打印尺寸";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(20, 159);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(53, 12);
            label4.TabIndex = 4;
            label4.Text = "双面打印";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(20, 191);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(53, 12);
            label5.TabIndex = 5;
            label5.Text = "彩色打印";
            // 
            // filename
            // 
            filename.AutoSize = true;
            filename.Location = new System.Drawing.Point(110, 60);
            filename.Name = "filename";
            filename.Size = new System.Drawing.Size(77, 12);
            filename.TabIndex = 6;
            filename.Text = "文件名称.pdf";
            // 
            // duplex
            // 
            duplex.AutoSize = true;
            duplex.Location = new System.Drawing.Point(110, 156);
            duplex.Name = "duplex";
            duplex.Size = new System.Drawing.Size(29, 12);
            duplex.TabIndex = 9;
            duplex.Text = "单面";
            // 
            // comboBox1
            // 
            comboBox1.FormattingEnabled = true;
            comboBox1.Location = new System.Drawing.Point(112, 92);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new System.Drawing.Size(340, 20);
            comboBox1.TabIndex = 11;
            // 
            // btn_print
            // 
            btn_print.Cursor = System.Windows.Forms.Cursors.Hand;
            btn_print.FlatAppearance.BorderSize = 0;
            btn_print.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_print.Image = Properties.Resources._continue;
            btn_print.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btn_print.Location = new System.Drawing.Point(20, 274);
            btn_print.Name = "btn_print";
            btn_print.Size = new System.Drawing.Size(432, 40);
            btn_print.TabIndex = 12;
            btn_print.TabStop = false;
            btn_print.Text = "立即打印";
            btn_print.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btn_print.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btn_print.UseVisualStyleBackColor = false;
            btn_print.Click += btn_print_Click;
            // 
            // btn_cancel
            // 
            btn_cancel.Cursor = System.Windows.Forms.Cursors.Hand;
            btn_cancel.FlatAppearance.BorderSize = 0;
            btn_cancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn_cancel.Image = Properties.Resources.cancel;
            btn_cancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btn_cancel.Location = new System.Drawing.Point(20, 324);
            btn_cancel.Name = "btn_cancel";
            btn_cancel.Size = new System.Drawing.Size(432, 40);
            btn_cancel.TabIndex = 13;
            btn_cancel.Text = "关闭";
            btn_cancel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btn_cancel.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btn_cancel.UseVisualStyleBackColor = true;
            btn_cancel.Click += btn_cancel_Click;
            // 
            // panel1
            // 
            panel1.Controls.Add(radbtn_duplex_short);
            panel1.Controls.Add(radbtn_duplex_long);
            panel1.Controls.Add(radbtn_duplex_simplex);
            panel1.Location = new System.Drawing.Point(112, 156);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(300, 25);
            panel1.TabIndex = 16;
            // 
            // radbtn_duplex_short
            // 
            radbtn_duplex_short.AutoSize = true;
            radbtn_duplex_short.Location = new System.Drawing.Point(192, 0);
            radbtn_duplex_short.Name = "radbtn_duplex_short";
            radbtn_duplex_short.Size = new System.Drawing.Size(107, 16);
            radbtn_duplex_short.TabIndex = 2;
            radbtn_duplex_short.TabStop = true;
            radbtn_duplex_short.Text = "双面(短边装订)";
            radbtn_duplex_short.UseVisualStyleBackColor = true;
            // 
            // radbtn_duplex_long
            // 
            radbtn_duplex_long.AutoSize = true;
            radbtn_duplex_long.Location = new System.Drawing.Point(72, 0);
            radbtn_duplex_long.Name = "radbtn_duplex_long";
            radbtn_duplex_long.Size = new System.Drawing.Size(107, 16);
            radbtn_duplex_long.TabIndex = 1;
            radbtn_duplex_long.Text = "双面(长边装订)";
            radbtn_duplex_long.UseVisualStyleBackColor = true;
            // 
            // radbtn_duplex_simplex
            // 
            radbtn_duplex_simplex.AutoSize = true;
            radbtn_duplex_simplex.Checked = true;
            radbtn_duplex_simplex.Location = new System.Drawing.Point(0, 0);
            radbtn_duplex_simplex.Name = "radbtn_duplex_simplex";
            radbtn_duplex_simplex.Size = new System.Drawing.Size(47, 16);
            radbtn_duplex_simplex.TabIndex = 0;
            radbtn_duplex_simplex.TabStop = true;
            radbtn_duplex_simplex.Text = "单面";
            radbtn_duplex_simplex.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            panel2.Controls.Add(radbtn_nocolor);
            panel2.Controls.Add(radbtn_color);
            panel2.Location = new System.Drawing.Point(114, 188);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(300, 25);
            panel2.TabIndex = 17;
            // 
            // radbtn_nocolor
            // 
            radbtn_nocolor.AutoSize = true;
            radbtn_nocolor.Location = new System.Drawing.Point(70, 0);
            radbtn_nocolor.Name = "radbtn_nocolor";
            radbtn_nocolor.Size = new System.Drawing.Size(47, 16);
            radbtn_nocolor.TabIndex = 1;
            radbtn_nocolor.Text = "黑白";
            radbtn_nocolor.UseVisualStyleBackColor = true;
            // 
            // radbtn_color
            // 
            radbtn_color.AutoSize = true;
            radbtn_color.Checked = true;
            radbtn_color.Location = new System.Drawing.Point(0, 0);
            radbtn_color.Name = "radbtn_color";
            radbtn_color.Size = new System.Drawing.Size(47, 16);
            radbtn_color.TabIndex = 0;
            radbtn_color.TabStop = true;
            radbtn_color.Text = "彩色";
            radbtn_color.UseVisualStyleBackColor = true;
            // 
            // comboBox2
            // 
            comboBox2.FormattingEnabled = true;
            comboBox2.Location = new System.Drawing.Point(112, 124);
            comboBox2.Name = "comboBox2";
            comboBox2.Size = new System.Drawing.Size(340, 20);
            comboBox2.TabIndex = 18;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(20, 223);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(53, 12);
            label6.TabIndex = 19;
            label6.Text = "打印份数";
            // 
            // lab_copies
            // 
            lab_copies.AutoSize = true;
            lab_copies.Location = new System.Drawing.Point(113, 223);
            lab_copies.Name = "lab_copies";
            lab_copies.Size = new System.Drawing.Size(11, 12);
            lab_copies.TabIndex = 20;
            lab_copies.Text = "1";
            // 
            // lab_status
            // 
            lab_status.AutoSize = true;
            lab_status.Location = new System.Drawing.Point(20, 249);
            lab_status.Name = "lab_status";
            lab_status.Size = new System.Drawing.Size(53, 12);
            lab_status.TabIndex = 21;
            lab_status.Text = "打印状态";
            // 
            // lab_process
            // 
            lab_process.AutoSize = true;
            lab_process.Location = new System.Drawing.Point(113, 249);
            lab_process.Name = "lab_process";
            lab_process.Size = new System.Drawing.Size(53, 12);
            lab_process.TabIndex = 22;
            lab_process.Text = "等待打印";
            // 
            // kDialog1
            // 
            kDialog1.Dock = System.Windows.Forms.DockStyle.Fill;
            kDialog1.Location = new System.Drawing.Point(0, 0);
            kDialog1.Margin = new System.Windows.Forms.Padding(0);
            kDialog1.Name = "kDialog1";
            kDialog1.Size = new System.Drawing.Size(470, 400);
            kDialog1.TabIndex = 0;

            // 
            // PrinterDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(470, 400);
            Controls.Add(lab_process);
            Controls.Add(lab_status);
            Controls.Add(lab_copies);
            Controls.Add(label6);
            Controls.Add(comboBox2);
            Controls.Add(panel2);
            Controls.Add(panel1);
            Controls.Add(btn_cancel);
            Controls.Add(btn_print);
            Controls.Add(comboBox1);
            Controls.Add(duplex);
            Controls.Add(filename);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(kDialog1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "PrinterDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Printer";
            TopMost = true;
            Load += BaseShellForm_Load;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        #endregion 
    }
}
