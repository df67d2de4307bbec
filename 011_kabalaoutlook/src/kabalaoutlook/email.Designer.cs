namespace kabalaoutlook
{
    partial class email
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// First page: where the summary goes (panel1/radioButton1 the space's mail folder,
        /// panel2/radioButton2 the user's own space; the pictures are blank placeholders in two
        /// colours) and button2 "next". button2 shows the second page: the folder (textBoxpath), the
        /// recipients (listView1: name and path, button3 adds, the menu removes) and button1 "save".
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox_spaceNormal = new System.Windows.Forms.PictureBox();
            this.pictureBox_spaceHighlight = new System.Windows.Forms.PictureBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureBox_localNormal = new System.Windows.Forms.PictureBox();
            this.pictureBox_localHighlight = new System.Windows.Forms.PictureBox();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.button2 = new System.Windows.Forms.Button();
            this.groupBoxAddMail = new System.Windows.Forms.GroupBox();
            this.textBoxpath = new System.Windows.Forms.TextBox();
            this.groupBoxRecipientSetting = new System.Windows.Forms.GroupBox();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderPath = new System.Windows.Forms.ColumnHeader();
            this.button3 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.重命名ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.删除ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.新建联系人ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.新建联系组ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SuspendLayout();
            this.panel1.Name = "panel1";
            this.panel2.Name = "panel2";
            this.pictureBox_spaceNormal.Name = "pictureBox_spaceNormal";
            this.pictureBox_spaceHighlight.Name = "pictureBox_spaceHighlight";
            this.pictureBox_localNormal.Name = "pictureBox_localNormal";
            this.pictureBox_localHighlight.Name = "pictureBox_localHighlight";
            this.radioButton1.Name = "radioButton1";
            this.radioButton2.Name = "radioButton2";
            this.button1.Name = "button1";
            this.button2.Name = "button2";
            this.button3.Name = "button3";
            this.groupBoxAddMail.Name = "groupBoxAddMail";
            this.groupBoxRecipientSetting.Name = "groupBoxRecipientSetting";
            this.textBoxpath.Name = "textBoxpath";
            this.listView1.Name = "listView1";
            // 
            // pictures: normal grey, highlight blue
            // 
            this.pictureBox_spaceNormal.BackColor = System.Drawing.Color.Gainsboro;
            this.pictureBox_spaceNormal.SetBounds(60, 10, 64, 64);
            this.pictureBox_spaceHighlight.BackColor = System.Drawing.Color.SteelBlue;
            this.pictureBox_spaceHighlight.SetBounds(60, 10, 64, 64);
            this.pictureBox_localNormal.BackColor = System.Drawing.Color.Gainsboro;
            this.pictureBox_localNormal.SetBounds(60, 10, 64, 64);
            this.pictureBox_localHighlight.BackColor = System.Drawing.Color.SteelBlue;
            this.pictureBox_localHighlight.SetBounds(60, 10, 64, 64);
            // 
            // panel1, panel2
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.SetBounds(12, 12, 184, 84);
            this.panel1.Controls.Add(this.pictureBox_spaceNormal);
            this.panel1.Controls.Add(this.pictureBox_spaceHighlight);
            this.panel1.MouseEnter += new System.EventHandler(this.panel1_MouseEnter);
            this.panel1.MouseLeave += new System.EventHandler(this.panel1_MouseLeave);
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.SetBounds(215, 12, 184, 84);
            this.panel2.Controls.Add(this.pictureBox_localNormal);
            this.panel2.Controls.Add(this.pictureBox_localHighlight);
            this.panel2.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
            this.panel2.MouseLeave += new System.EventHandler(this.panel2_MouseLeave);
            // 
            // radioButton1, radioButton2
            // 
            this.radioButton1.Checked = true;
            this.radioButton1.Text = "空间";
            this.radioButton1.SetBounds(72, 100, 100, 20);
            this.radioButton1.CheckedChanged += new System.EventHandler(this.radioButton1_CheckedChanged);
            this.radioButton2.Text = "本地";
            this.radioButton2.SetBounds(275, 100, 100, 20);
            this.radioButton2.CheckedChanged += new System.EventHandler(this.radioButton2_CheckedChanged);
            // 
            // button2
            // 
            this.button2.Text = "下一步";
            this.button2.SetBounds(324, 126, 75, 26);
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // groupBoxAddMail
            // 
            this.groupBoxAddMail.Text = "转存位置";
            this.groupBoxAddMail.SetBounds(12, 158, 387, 50);
            this.groupBoxAddMail.Visible = false;
            this.groupBoxAddMail.Controls.Add(this.textBoxpath);
            this.textBoxpath.SetBounds(8, 20, 371, 22);
            // 
            // groupBoxRecipientSetting
            // 
            this.groupBoxRecipientSetting.Text = "收件人";
            this.groupBoxRecipientSetting.SetBounds(12, 212, 387, 130);
            this.groupBoxRecipientSetting.Visible = false;
            this.groupBoxRecipientSetting.Controls.Add(this.listView1);
            this.groupBoxRecipientSetting.Controls.Add(this.button3);
            this.columnHeaderName.Text = "名称";
            this.columnHeaderName.Width = 120;
            this.columnHeaderPath.Text = "路径";
            this.columnHeaderPath.Width = 170;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeaderName, this.columnHeaderPath });
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.FullRowSelect = true;
            this.listView1.SetBounds(8, 20, 296, 102);
            this.listView1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseClick);
            this.button3.Text = "添加";
            this.button3.SetBounds(310, 20, 69, 26);
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button1
            // 
            this.button1.Text = "保存";
            this.button1.SetBounds(324, 348, 75, 26);
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // contextMenuStrip1
            // 
            this.重命名ToolStripMenuItem.Text = "重命名";
            this.重命名ToolStripMenuItem.Click += new System.EventHandler(this.重命名ToolStripMenuItem_Click);
            this.删除ToolStripMenuItem.Text = "删除";
            this.删除ToolStripMenuItem.Click += new System.EventHandler(this.删除ToolStripMenuItem_Click);
            this.新建联系人ToolStripMenuItem.Text = "新建联系人";
            this.新建联系人ToolStripMenuItem.Click += new System.EventHandler(this.新建联系人ToolStripMenuItem_Click);
            this.新建联系组ToolStripMenuItem.Text = "新建联系组";
            this.新建联系组ToolStripMenuItem.Click += new System.EventHandler(this.新建联系组ToolStripMenuItem_Click);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.重命名ToolStripMenuItem, this.删除ToolStripMenuItem, this.新建联系人ToolStripMenuItem, this.新建联系组ToolStripMenuItem });
            // 
            // email
            // 
            this.ClientSize = new System.Drawing.Size(411, 164);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.groupBoxAddMail);
            this.Controls.Add(this.groupBoxRecipientSetting);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "email";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "收件人转存到云盘";
            this.Load += new System.EventHandler(this.email_Load);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox pictureBox_spaceNormal;
        private System.Windows.Forms.PictureBox pictureBox_spaceHighlight;
        private System.Windows.Forms.PictureBox pictureBox_localNormal;
        private System.Windows.Forms.PictureBox pictureBox_localHighlight;
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.GroupBox groupBoxAddMail;
        private System.Windows.Forms.GroupBox groupBoxRecipientSetting;
        private System.Windows.Forms.TextBox textBoxpath;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeaderName;
        private System.Windows.Forms.ColumnHeader columnHeaderPath;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem 重命名ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 删除ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 新建联系人ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 新建联系组ToolStripMenuItem;
    }
}
