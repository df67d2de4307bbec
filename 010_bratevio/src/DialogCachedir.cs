using bratevio.dokan;
using System;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using kabala.ui;

namespace bratevio
{
    public partial class DialogCachedir : Form
    {
        public DialogCachedir()
        {
            InitializeComponent();

            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            this.kDialog1.SetTitle(commons.KLanguage.getValue("k.1041"));
            this.label1.Text = commons.KLanguage.getValue("k.1042");
            KDialog.WrapperDefaultButton(this.kButton1);
            KDialog.WrapperActionButton(this.kButton2);
            
            // First two characters of the exe path, the drive and colon: an exe under "D:\app"
            // gives "D:/" + KParam.Title + "Cache".
            string defaultdir = KCommonTools.getExeParentPath().Substring(0,2)+"/"+KParam.Title+"Cache";
            this.kInputBig1.setText(defaultdir);
            // Disabled so the path changes only through the folder picker.
            this.kInputBig1.enable(false);
            this.Visible = false;
            ShowInTaskbar = true;
            kDialog1.setCallback((id, args) =>
            {
                if (id == KDialog.DialogEventId.MIN)
                {
                    WindowState = FormWindowState.Minimized;
                    TopMost = false;
                    ShowInTaskbar = true;
                }
                else if (id == KDialog.DialogEventId.CLOSE)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            });

            this.FormClosed += DialogCachedir_FormClosed;
            
        }

        private void DialogCachedir_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing without Save still creates and saves the shown directory, so a cache folder
            // is always set; Save already stored it and set OK, so it is not repeated here.
            if (DialogResult != DialogResult.OK)
            {
                string dir = kInputBig1.getText();
                if (!KFileTools.isDir(dir))
                {
                    KFileTools.createDirs(dir);
                }                
                ConfigManager.saveCacheDir(dir);
                KGlobal.DriverCacheDir = dir;
                Tray.ShowTipsInfo(null, commons.KLanguage.getValue("k.1042") + dir);
            }
        }

        private void kButton1_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK )
            {
                // Only an existing folder replaces the text.
                if (KFileTools.isDir(folderBrowserDialog.SelectedPath))
                {
                    kInputBig1.setText(folderBrowserDialog.SelectedPath);
                }
                
            }
               
        }

        private void kButton2_Click(object sender, EventArgs e)
        {
            string dir = kInputBig1.getText();
            // If the user declines, nothing is saved and the dialog stays open.
            if (KDialogTools.confirm(commons.KLanguage.getValue("k.confirnmsg"), string.Format(commons.KLanguage.getValue("k.1043"), dir)))
            {
                if (!KFileTools.isDir(dir))
                {
                    KFileTools.createDirs(dir);
                }
                ConfigManager.saveCacheDir(dir);
                KGlobal.DriverCacheDir = dir;
                // Set before Close so the FormClosed handler skips its second save.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
