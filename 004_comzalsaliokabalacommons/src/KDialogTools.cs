/*
 * Wraps MessageBox for plain, titled and OK/Cancel prompts, and builds its own modal form when the
 * caller wants custom button texts. That form mirrors a message box: resultsOf gives the buttons'
 * results in display order and iconOf gives the system icon. The default button becomes the Enter
 * button, and the Cancel button becomes the Esc button. The form's result is returned the way
 * MessageBox.Show returns its own.
 */
using System.Drawing;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Message boxes.</summary>
    public class KDialogTools
    {
        public static void message(string msg)
        {
            MessageBox.Show(msg);
        }

        public static void Info(string msg, string title)
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Warn(string msg, string title)
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Error(string msg, string title = "")
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>True when the user answers OK.</summary>
        public static bool confirm(string title, string msg)
        {
            // Cancel, Esc and closing the box all give false.
            return MessageBox.Show(msg, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, params string[] buttonTexts)
        {
            return Show(text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, buttonTexts);
        }

        /// <summary>
        /// A message box whose buttons carry the given texts, in the order of the buttons (a
        /// button without a text keeps its usual one).
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton def, params string[] buttonTexts)
        {
            // Without texts the real message box is shown, so the icon and default button behave
            // as usual.
            if (buttonTexts == null || buttonTexts.Length == 0)
                return MessageBox.Show(text, caption, buttons, icon, def);
            DialogResult[] results = resultsOf(buttons);
            using (var form = new Form())
            {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                // The form grows and shrinks to fit the layout, so no size is set.
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
                var body = new FlowLayoutPanel { AutoSize = true };
                Icon systemIcon = iconOf(icon);
                if (systemIcon != null)
                    body.Controls.Add(new PictureBox { Image = systemIcon.ToBitmap(), Size = systemIcon.Size });
                // The width is capped at 480 pixels and a height of 0 means no limit, so long text
                // wraps.
                body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(480, 0) });
                // In the top-down layout, anchoring right places the button bar at the right edge
                // of the widest row.
                var bar = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
                for (int i = 0; i < results.Length; i++)
                {
                    var button = new Button { DialogResult = results[i], AutoSize = true };
                    // Example: YesNoCancel with texts {"Save", "Discard"} gives the buttons Save,
                    // Discard and Cancel, the last taken from the result's name.
                    button.Text = i < buttonTexts.Length && buttonTexts[i] != null ? buttonTexts[i] : results[i].ToString();
                    bar.Controls.Add(button);
                    // The MessageBoxDefaultButton values are 0, 0x100 and 0x200 for buttons 1 to
                    // 3, so dividing by 0x100 gives the index. Button2 makes the second button the
                    // Enter button, and an index past the last button sets none.
                    if (i == (int)def / 0x100) form.AcceptButton = button;
                    if (results[i] == DialogResult.Cancel) form.CancelButton = button;
                }
                layout.Controls.Add(body);
                layout.Controls.Add(bar);
                form.Controls.Add(layout);
                DialogResult result = form.ShowDialog();
                // A None result is reported as Cancel.
                return result == DialogResult.None ? DialogResult.Cancel : result;
            }
        }

        private static DialogResult[] resultsOf(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                // MessageBoxButtons.OK and any value not listed give one OK button.
                default: return new[] { DialogResult.OK };
            }
        }

        private static Icon iconOf(MessageBoxIcon icon)
        {
            switch (icon)
            {
                // Hand and Stop share Error's enum value, and Exclamation and Asterisk share those
                // of Warning and Information, so they get the same icons.
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                default: return null;
            }
        }
    }
}
