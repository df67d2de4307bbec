/*
 * Modal picker window that hosts a MyTreeControl filling the form and, once loaded, a strip of OK
 * and Cancel buttons along the bottom. The constructors size and centre the fixed dialog and
 * create the tree, and the Load handler that InitializeComponent wires up builds the buttons.
 * Pressing OK copies the tree's single result and its checked entries into fields before the form
 * closes with DialogResult.OK. Callers should therefore read SelectPath and SelectPaths only after
 * that result.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components {
    public class KabalaBrowserDialog :Form{
        private MyTreeControl mtc;
        private String[] selectpaths = null;

        public KabalaBrowserDialog(Boolean includeFile, Boolean singleModel) {
            InitializeComponent();
            Text = commons.KLanguage.getValue("k.select");
            Width = 800;
            Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(10, 10, 10, 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The third argument is passed as true and the last as an empty string; the other
            // constructor differs only by passing its space argument here.
            mtc = new MyTreeControl(includeFile, singleModel,true,"");
            mtc.Dock = DockStyle.Fill;
            Controls.Add(mtc);
            TopMost = true;
            BringToFront();
        }

        public KabalaBrowserDialog(Boolean includeFile, Boolean singleModel, String space) {
            InitializeComponent();
            Text = commons.KLanguage.getValue("k.select");
            Width = 800;
            Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(10, 10, 10, 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            mtc = new MyTreeControl(includeFile, singleModel, true, space);
            mtc.Dock = DockStyle.Fill;
            Controls.Add(mtc);
            TopMost = true;
            BringToFront();
        }

        private void KabalaBrowserDialog_Load(object sender, EventArgs e) {
            FlowLayoutPanel flp = new FlowLayoutPanel();
            // Right-to-left flow puts the first-added Cancel button at the far right and OK to its
            // left.
            flp.FlowDirection = FlowDirection.RightToLeft;
            flp.Height = 35;
            flp.Dock = DockStyle.Bottom;
            Controls.Add(flp);

            Button btn_cancel = new Button();
            // Both buttons share this height, the default button height plus 8 pixels.
            Int32 h = btn_cancel.Height + 8;
            btn_cancel.Height = h;
            btn_cancel.Text = commons.KLanguage.getValue("k.cancel");
            btn_cancel.FlatStyle = FlatStyle.Flat;
            btn_cancel.FlatAppearance.BorderColor = Color.DarkGray;
            btn_cancel.Click += btn_cancel_Click;
            flp.Controls.Add(btn_cancel);

            Button btn_select = new Button();
            btn_select.Height = h;
            btn_select.Text = commons.KLanguage.getValue("k.ok");
            btn_select.FlatStyle = FlatStyle.Flat;
            btn_select.FlatAppearance.BorderColor = Color.DarkGray;
            btn_select.Click += btn_select_Click;
            flp.Controls.Add(btn_select);
        }

        private void btn_cancel_Click(object sender, EventArgs e) {
            // Cancel leaves both stored selections at their initial values.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
            this.Dispose();
        }

        /// <summary>
        /// Both tree results are read here, before Close and Dispose, because disposing the form
        /// also disposes the tree control.
        /// </summary>
        private void btn_select_Click(object sender, EventArgs e) {
            selectpath = mtc.getDialogResult(); 
            selectpaths = mtc.getDialogCheckboxs();
            this.DialogResult = DialogResult.OK;
            this.Close();
            this.Dispose();
        }


        /// <summary>
        /// Stays the empty string, and selectpaths stays null, unless the OK button was pressed.
        /// </summary>
        private String selectpath = "";
        public String SelectPath() {
            return selectpath;
        }

        public String[] SelectPaths() {
            return selectpaths;
        }

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(Boolean disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "KabalaBrowserDialog";
            this.Text = "KabalaBrowserDialog";
            this.Load += new System.EventHandler(this.KabalaBrowserDialog_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;
    }
}
