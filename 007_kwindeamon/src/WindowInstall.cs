/*
 * Shows the dokan2 driver repair dialog that the daemon opens for the admininstalldrv argument.
 * restConsole clears the console box and refills it with the OS, version, architecture and service
 * state, on load and at the start of each action. The repair button copies dokan2.sys into the
 * system drivers folder when it is missing, runs dokanctl with the install arguments and starts
 * the dokan2 service. The reset button runs dokanctl with the removal arguments, uninstalls the
 * service and deletes the driver file. Both buttons pick the driver folder the same way and wrap
 * system folder access in the WOW64 redirection pair from InstallApis.
 */
using com.zalsalio.kabala.commons;

using kabala.ui;
using Microsoft.Win32;
using System;

using System.IO;
using System.Windows.Forms;

namespace kwindeamon
{
    public class WindowInstall : Form
    {
        public void WriteLine(String msg)
        {
            richTextBox1.AppendText(msg + "\r\n");
        }

        public WindowInstall()
        {
            InitializeComponent();
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            kDialog1.SetTitle("安装修复");
            // A missing or empty registry value makes the message show K as the drive letter.
            String driveLetter = KRegistryTools.GetRegistryValue(RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "DriverLetter");
            if (driveLetter == null || driveLetter.Length == 0)
            {
                driveLetter = "K";
            }
            label1.Text = "您的虚拟盘(" + driveLetter + " 盘)注册失败,需要您花费一点时间进行尝试修复";

            KDialog.WrapperActionButton(kButton2);
            KDialog.WrapperDefaultButton(kButton1);

            Visible = false;
            ShowInTaskbar = true;


            // The caption button only minimizes the window and drops the TopMost that Program
            // sets. Close sets the Cancel result and closes the form, which returns from
            // ShowDialog in Program.
            kDialog1.setCallback((id, args) =>
            {
                if (id == KDialog.DialogEventId.CaptionButtonClick)
                {
                    WindowState = FormWindowState.Minimized;

                    TopMost = false;
                    ShowInTaskbar = true;
                    return;
                }
                if (id == KDialog.DialogEventId.Close)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }


            });

            FormClosed += WindowInstall_FormClosed;
        }

        private void WindowInstall_FormClosed(object sender, FormClosedEventArgs e)
        {

        }


        /// <summary>
        /// 修复
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void kButton2_Click(object sender, EventArgs e)
        {
            string dokanRes = KFileTools.parsePath(KCommonTools.getExeParentPath() + "/libraries/Dokan2/drivers/dokan");
            InstallApis.Architecture processArc = InstallApis.ProcessArchitecture;
            restConsole();
            WriteLine("");
            WriteLine("------------------------------- 开始注册 -------------------------------");

            WriteLine("正在复制文件...");
            string srcdokan = "";
            // ARM64 is checked first, on the process's own view. Every other case follows the OS
            // bitness, so a 32-bit process on 64-bit Windows still takes the x64 driver folder.
            if (processArc.Equals(InstallApis.Architecture.arm64))
            {
                srcdokan = dokanRes + "/ARM64/Release";
            }
            else if (Environment.Is64BitOperatingSystem)
            {
                srcdokan = dokanRes + "/x64/Release";
            }
            else
            {
                srcdokan = dokanRes + "/Win32/Release";
            }


            // The copy is skipped when the file already exists, so an existing driver file is
            // never replaced by this method.
            var destfile = KFileTools.parseDriverPath(Environment.SystemDirectory + "\\drivers\\dokan2.sys");
            IntPtr ptr = IntPtr.Zero;
            if (!File.Exists(destfile))
            {
                // Turning off WOW64 redirection lets a 32-bit process write into the real system
                // folder rather than the redirected one. The finally block restores it even on the
                // early return below.
                InstallApis.Wow64DisableWow64FsRedirection(ref ptr);
                try
                {
                    File.Copy(srcdokan + "/Driver/dokan2.sys", destfile, true);
                    WriteLine("文件复制成功.");
                }
                catch (Exception e1)
                {
                    // An installed but stopped dokan2 service gets the reboot advice instead of
                    // the exception text. Either way, the method returns without registering the
                    // service.
                    if (Win32Service.IsInstalled("dokan2") && !Win32Service.IsRuning("dokan2"))
                    {
                        WriteLine("文件复制失败,请重启电脑后再尝试");
                    }
                    else
                    {
                        WriteLine("文件复制失败 " + e1.Message);

                    }
                    return;
                }
                finally
                {
                    InstallApis.Wow64RevertWow64FsRedirection(ptr);
                }

            }

            WriteLine("正在注册服务...");


            // A dokanctl failure is logged and shown, but the service check below still runs and
            // reports the service's current state.
            try { InstallApis.dokanctlInstall(srcdokan, false); } catch (Exception e2) { KLogs.error(e2); WriteLine("dokanctl 运行失败 " + e2.Message); }

            if (Win32Service.IsInstalled("dokan2"))
            {
                WriteLine("服务注册成功");

                // StartService is tried once, and the state is read again afterwards instead of
                // trusting the call.
                if (!Win32Service.IsRuning("dokan2"))
                {
                    WriteLine("正在启动服务...");
                    Win32Service.StartService("dokan2");
                }
                if (!Win32Service.IsRuning("dokan2"))
                {
                    WriteLine("服务启动失败,请重启操作系统后尝试");

                }
                else
                {
                    WriteLine("服务启动成功,请退出云盘重新登陆尝试");
                }
            }
            else
            {
                WriteLine("驱动服务注册失败，建议重新安装程序");
            }

        }
        /// <summary>
        /// Stops at the first missing state: when no service is installed, the running state is not
        /// printed.
        /// </summary>
        public void restConsole()
        {
            richTextBox1.Clear();

            WriteLine("OS " + InstallApis.GetSysetmName());
            WriteLine("Ver " + Environment.OSVersion.Version.Major.ToString() + "." + Environment.OSVersion.Version.Minor.ToString());
            WriteLine("Arch " + InstallApis.ProcessArchitecture.ToString());
            if (!Win32Service.IsInstalled("dokan2"))
            {
                WriteLine("Service Not Install");
                return;
            }
            else
            {

                WriteLine("Service Installed");
            }

            if (!Win32Service.IsRuning("dokan2"))
            {
                WriteLine("Service Stoped");
                return;
            }
            else
            {
                WriteLine("Service Runing");
            }
        }
        private void kDialog1_Load(object sender, EventArgs e)
        {
            restConsole();
        }

        private void kButton1_Click(object sender, EventArgs e)
        {
            string dokanRes = KFileTools.parsePath(KCommonTools.getExeParentPath() + "/libraries/Dokan2/drivers/dokan");
            InstallApis.Architecture processArc = InstallApis.ProcessArchitecture;
            string srcdokan = "";
            if (processArc.Equals(InstallApis.Architecture.arm64))
            {
                srcdokan = dokanRes + "/ARM64/Release";
            }
            else if (Environment.Is64BitOperatingSystem)
            {
                srcdokan = dokanRes + "/x64/Release";
            }
            else
            {
                srcdokan = dokanRes + "/Win32/Release";
            }

            restConsole();
            WriteLine("");
            WriteLine("--------------------------------- 开始清除 ---------------------------------");
            WriteLine("正在卸载服务...");

            IntPtr ptr = IntPtr.Zero;
            // Redirection stays off for both the dokanctl runs and the file delete, and is
            // restored at the end of the method.
            InstallApis.Wow64DisableWow64FsRedirection(ref ptr);

            var destfile = KFileTools.parseDriverPath(Environment.SystemDirectory + "\\drivers\\dokan2.sys");
            try { InstallApis.dokanctlInstall(srcdokan, true); } catch (Exception e2) { KLogs.error(e2); WriteLine("dokanctl 运行失败 " + e2.Message); }

            Win32Service.UnInstallService("dokan2");
            // Success is judged only by the service no longer running, and the message says the
            // change takes effect after a restart.
            if (Win32Service.IsRuning("dokan2"))
            {
                WriteLine("卸载服务失败.");

            }
            else
            {
                WriteLine("卸载服务成功,重启后生效");

            }

            // A failed delete writes nothing to the console, and the final message below is shown
            // regardless.
            if (File.Exists(destfile))
            {
                try
                {
                    File.Delete(destfile);
                    WriteLine("文件删除成功.");
                }
                catch (Exception e1)
                {
                    InstallApis.Wow64RevertWow64FsRedirection(ptr);
                }
            }

            WriteLine("操作完成,重启电脑后登陆云盘点击“重新注册”继续修复");

            InstallApis.Wow64RevertWow64FsRedirection(ptr);


        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            this.label1 = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.kButton1 = new kabala.ui.KButton();
            this.kButton2 = new kabala.ui.KButton();
            this.kDialog1 = new kabala.ui.KDialog();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoEllipsis = true;
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(13, 54);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(227, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "抱歉盘符注册失败,我们需要尝试修复一下";
            // 
            // richTextBox1
            // 
            this.richTextBox1.BackColor = System.Drawing.Color.White;
            this.richTextBox1.Location = new System.Drawing.Point(15, 125);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(473, 200);
            this.richTextBox1.TabIndex = 9;
            this.richTextBox1.Text = "";
            // 
            // kButton1
            // 
            this.kButton1.BorderColor = System.Drawing.Color.Empty;
            this.kButton1.BorderSize = 0;
            this.kButton1.Location = new System.Drawing.Point(282, 330);
            this.kButton1.Name = "kButton1";
            this.kButton1.Size = new System.Drawing.Size(100, 30);
            this.kButton1.TabIndex = 10;
            this.kButton1.Text = "重置(需重启)";
            this.kButton1.UseVisualStyleBackColor = true;
            this.kButton1.Click += new System.EventHandler(this.kButton1_Click);
            // 
            // kButton2
            // 
            this.kButton2.BorderColor = System.Drawing.Color.Empty;
            this.kButton2.BorderSize = 0;
            this.kButton2.Location = new System.Drawing.Point(15, 80);
            this.kButton2.Name = "kButton2";
            this.kButton2.Size = new System.Drawing.Size(75, 30);
            this.kButton2.TabIndex = 8;
            this.kButton2.Text = "立即修复";
            this.kButton2.UseVisualStyleBackColor = true;
            this.kButton2.Click += new System.EventHandler(this.kButton2_Click);
            // 
            // kDialog1
            // 
            this.kDialog1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.kDialog1.Location = new System.Drawing.Point(0, 0);
            this.kDialog1.Margin = new System.Windows.Forms.Padding(0);
            this.kDialog1.Name = "kDialog1";
            this.kDialog1.Size = new System.Drawing.Size(500, 400);
            this.kDialog1.TabIndex = 0;
            this.kDialog1.Load += new System.EventHandler(this.kDialog1_Load);
            // 
            // label2
            // 
            this.label2.AutoEllipsis = true;
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(13, 339);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(263, 12);
            this.label2.TabIndex = 11;
            this.label2.Text = "如果重新修复依然失败,请点击“重置”进行操作";
            // 
            // WindowInstall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 400);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.kButton1);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.kButton2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.kDialog1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "WindowInstall";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DialogCachedir";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private KDialog kDialog1;
        private Label label1;
        private KButton kButton2;
        private FolderBrowserDialog folderBrowserDialog1;
        private RichTextBox richTextBox1;
        private KButton kButton1;
        private Label label2;
    }
}
