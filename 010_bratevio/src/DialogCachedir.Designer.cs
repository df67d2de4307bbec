namespace bratevio
{
    partial class DialogCachedir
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

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.kButton2 = new kabala.ui.KButton();
            this.kButton1 = new kabala.ui.KButton();
            this.kInputBig1 = new kabala.ui.KInputBig();
            this.kDialog1 = new kabala.ui.KDialog();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(13, 54);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(119, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "请选择本地缓存目录:";
            // 
            // kButton2
            // 
            this.kButton2.BorderColor = System.Drawing.Color.Empty;
            this.kButton2.BorderSize = 0;
            this.kButton2.Location = new System.Drawing.Point(15, 129);
            this.kButton2.Name = "kButton2";
            this.kButton2.Size = new System.Drawing.Size(75, 30);
            this.kButton2.TabIndex = 8;
            this.kButton2.Text = "保存";
            this.kButton2.UseVisualStyleBackColor = true;
            this.kButton2.Click += new System.EventHandler(this.kButton2_Click);
            // 
            // kButton1
            // 
            this.kButton1.BorderColor = System.Drawing.Color.Empty;
            this.kButton1.BorderSize = 0;
            this.kButton1.Location = new System.Drawing.Point(413, 79);
            this.kButton1.Name = "kButton1";
            this.kButton1.Size = new System.Drawing.Size(75, 30);
            this.kButton1.TabIndex = 7;
            this.kButton1.Text = "选择";
            this.kButton1.UseVisualStyleBackColor = true;
            this.kButton1.Click += new System.EventHandler(this.kButton1_Click);
            // 
            // kInputBig1
            // 
            this.kInputBig1.Location = new System.Drawing.Point(15, 79);
            this.kInputBig1.Margin = new System.Windows.Forms.Padding(0);
            this.kInputBig1.Name = "kInputBig1";
            this.kInputBig1.Size = new System.Drawing.Size(388, 30);
            this.kInputBig1.TabIndex = 6;
            // 
            // kDialog1
            // 
            this.kDialog1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.kDialog1.Location = new System.Drawing.Point(0, 0);
            this.kDialog1.Margin = new System.Windows.Forms.Padding(0);
            this.kDialog1.Name = "kDialog1";
            this.kDialog1.Size = new System.Drawing.Size(500, 200);
            this.kDialog1.TabIndex = 0;
            // 
            // DialogCachedir
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 200);
            this.Controls.Add(this.kButton2);
            this.Controls.Add(this.kButton1);
            this.Controls.Add(this.kInputBig1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.kDialog1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "DialogCachedir";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DialogCachedir";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private kabala.ui.KDialog kDialog1;
        private System.Windows.Forms.Label label1;
        private kabala.ui.KInputBig kInputBig1;
        private kabala.ui.KButton kButton1;
        private kabala.ui.KButton kButton2;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
    }
}
