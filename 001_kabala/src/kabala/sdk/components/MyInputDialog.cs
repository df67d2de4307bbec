using System;
using System.Drawing;
using System.Windows.Forms;

namespace kabala.sdk.components {
    /// <summary>
    /// Small modal dialog asking for one line of text: a prompt, a text box holding the initial
    /// value, OK (also Enter) and Cancel (also Esc). Value is the text after OK, "" otherwise.
    /// </summary>
    public class MyInputDialog : Form {
        private TextBox textBox = new TextBox();

        public MyInputDialog(String title, String prompt, String initialValue) {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(360, 110);

            Label label = new Label();
            label.Text = prompt;
            label.SetBounds(12, 12, 336, 20);
            Controls.Add(label);

            textBox.Text = initialValue;
            textBox.SetBounds(12, 36, 336, 22);
            Controls.Add(textBox);

            Button ok = new Button();
            ok.Text = "确定";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(192, 72, 75, 26);
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(273, 72, 75, 26);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        public String Value {
            get { return DialogResult == DialogResult.OK ? textBox.Text : ""; }
        }
    }
}
