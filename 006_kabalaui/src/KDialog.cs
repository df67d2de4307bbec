using System;
using System.Drawing;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// Title bar (title, minimise and close buttons) over a body panel, for the borderless dialogs:
    /// the form docks it to fill and lays its own controls over the body. A drag on the title bar
    /// moves the form. The buttons report through the callback given to setCallback; without one,
    /// they minimise or close the form themselves.
    /// </summary>
    public class KDialog : UserControl
    {
        /// <summary>
        /// Events of the title bar. The callers name the minimise button and the close button in
        /// several ways; each extra name is an alias of the same value.
        /// </summary>
        public enum DialogEventId
        {
            Min = 0,
            Minimize = Min,
            MIN = Min,
            CaptionButtonClick = Min,
            EVENT_MAXIMIZED = Min,
            Close = 1,
            Closed = Close,
            CLOSE = Close,
            EVENT_CLOSE = Close
        }

        public delegate void DialogCallback(DialogEventId id, object args);

        public const int TitleHeight = 40;

        private Panel header;
        private Label title;
        private KButton btnMin;
        private KButton btnClose;
        private Panel body;
        private DialogCallback callback;
        private Point dragStart;

        public KDialog()
        {
            header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = TitleHeight;
            header.BackColor = KStyle.mainColor;

            title = new Label();
            title.AutoSize = false;
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Padding = new Padding(10, 0, 0, 0);
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;

            btnClose = newCaptionButton("×");
            btnClose.Click += delegate (object sender, EventArgs e) { fire(DialogEventId.Close); };
            btnMin = newCaptionButton("—");
            btnMin.Click += delegate (object sender, EventArgs e) { fire(DialogEventId.Min); };

            header.Controls.Add(title);
            header.Controls.Add(btnMin);
            header.Controls.Add(btnClose);
            header.MouseDown += onDragStart;
            header.MouseMove += onDrag;
            title.MouseDown += onDragStart;
            title.MouseMove += onDrag;

            body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Color.White;

            Margin = new Padding(0);
            BackColor = Color.White;
            Controls.Add(body);
            Controls.Add(header);
        }

        private KButton newCaptionButton(string text)
        {
            KButton button = new KButton();
            button.Text = text;
            button.Dock = DockStyle.Right;
            button.Width = TitleHeight;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = KStyle.ParseColor("2d8cf0");
            button.ForeColor = Color.White;
            button.BackColor = Color.Transparent;
            button.TabStop = false;
            button.Cursor = Cursors.Hand;
            return button;
        }

        private void fire(DialogEventId id)
        {
            if (callback != null)
            {
                callback(id, null);
                return;
            }
            Form form = FindForm();
            if (form == null)
            {
                return;
            }
            if (id == DialogEventId.Min)
            {
                form.WindowState = FormWindowState.Minimized;
            }
            else
            {
                form.Close();
            }
        }

        private void onDragStart(object sender, MouseEventArgs e)
        {
            dragStart = e.Location;
        }

        private void onDrag(object sender, MouseEventArgs e)
        {
            Form form = FindForm();
            if (e.Button != MouseButtons.Left || form == null)
            {
                return;
            }
            form.Location = new Point(form.Left + e.X - dragStart.X, form.Top + e.Y - dragStart.Y);
        }

        public void SetTitle(string text)
        {
            title.Text = text;
        }

        public void setCallback(DialogCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>The panel under the title bar.</summary>
        public Panel GetContentBody()
        {
            return body;
        }

        /// <summary>Shows the minimise button of the title bar.</summary>
        public void showMinimized()
        {
            btnMin.Visible = true;
        }

        /// <summary>Borderless, centred dialog on a white ground.</summary>
        public static void WrapperForm(Form form)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackColor = Color.White;
        }

        /// <summary>Flat white list button, blue on hover.</summary>
        public static void WrapperButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = KStyle.ParseColor("e6f5ff");
            button.BackColor = Color.White;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>The main action: white text on the main colour.</summary>
        public static void WrapperActionButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = KStyle.ParseColor("2d8cf0");
            button.BackColor = KStyle.mainColor;
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>A secondary action: grey border on white.</summary>
        public static void WrapperDefaultButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = KStyle.ParseColor("dcdee2");
            button.FlatAppearance.MouseOverBackColor = KStyle.ParseColor("f5f5f5");
            button.BackColor = Color.White;
            button.ForeColor = Color.Black;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Shows dialog modally on the UI thread of main (the program's main window), from any
        /// thread; without a live main window, on the calling thread.
        /// </summary>
        public static DialogResult ShowDialongOnMain(Form main, Form dialog)
        {
            if (main == null || main.IsDisposed || !main.IsHandleCreated || !main.InvokeRequired)
            {
                return dialog.ShowDialog();
            }
            DialogResult result = DialogResult.None;
            main.Invoke((MethodInvoker)delegate
            {
                result = dialog.ShowDialog();
            });
            return result;
        }
    }
}
