/*
 * A small fixed dialog with one name box and an OK button that is also the Enter key. OK makes the
 * folder in the cloud and closes the dialog.
 */
using System;
using System.Windows.Forms;
using kabala.sdk;

namespace kabalaoutlook
{
    /// <summary>
    /// Makes a contact group: a folder, named by the user, under the people's tree
    /// (KDriverSpaceManager.DRIVER_USER_PATH).
    /// </summary>
    class DirectoryNode : Form
    {
        private TextBox textBoxName = new TextBox();

        public DirectoryNode()
        {
            Text = "新建联系组";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(300, 80);
            textBoxName.SetBounds(12, 12, 276, 22);
            Controls.Add(textBoxName);
            Button ok = new Button();
            ok.Text = commons.KLanguage.getValue("k.ok");
            ok.SetBounds(213, 45, 75, 26);
            ok.Click += ok_Click;
            Controls.Add(ok);
            AcceptButton = ok;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // The display path is first turned into a space path. The typed name is appended as it
            // stands, so an empty box passes the parent's path with a trailing slash.
            KabalaSpace.mkdir(KabalaSession.parseSpathOfShowPath(KDriverSpaceManager.DRIVER_USER_PATH) + "/" + textBoxName.Text);
            Close();
        }
    }
}
