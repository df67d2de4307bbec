/*
 * Wraps a borderless TextBox, docked to fill, inside a UserControl whose own single border and
 * padding draw the frame. The three methods pass text and the enabled state straight through to
 * that inner box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// A one-line text box in a bordered frame, as tall as the control.
    /// </summary>
    public class KInputBig : UserControl
    {
        private TextBox input;

        public KInputBig()
        {
            input = new TextBox();
            input.BorderStyle = BorderStyle.None;
            input.Dock = DockStyle.Fill;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.White;
            Padding = new Padding(6, 7, 6, 0);
            Controls.Add(input);
        }

        public void setText(string text)
        {
            input.Text = text;
        }

        public string getText()
        {
            return input.Text;
        }

        public void enable(bool enabled)
        {
            // Only the inner box is disabled; the white frame around it keeps its look.
            input.Enabled = enabled;
        }
    }
}
