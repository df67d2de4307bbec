using System;
using System.Drawing;
using System.Windows.Forms;

namespace commons
{
    /// <summary>
    /// A half-transparent layer laid over a control while work runs, with a loading mark in the
    /// middle when asked for.
    /// </summary>
    public class OpaqueCommand
    {
        private OpaqueLayer layer;

        public void ShowOpaqueLayer(Control target, int alpha, bool showLoadingImage)
        {
            if (layer == null)
            {
                layer = new OpaqueLayer(alpha, showLoadingImage);
                target.Controls.Add(layer);
                layer.Dock = DockStyle.Fill;
                layer.BringToFront();
            }
            layer.Visible = true;
        }

        /// <summary>May be called from any thread: the layer is hidden on its own UI thread.</summary>
        public void HideOpaqueLayer()
        {
            OpaqueLayer l = layer;
            if (l == null || l.IsDisposed) return;
            if (l.InvokeRequired)
                l.BeginInvoke((MethodInvoker)(() => l.Visible = false));
            else
                l.Visible = false;
        }

        private class OpaqueLayer : Control
        {
            private readonly bool loadingMark;

            public OpaqueLayer(int alpha, bool loadingMark)
            {
                this.loadingMark = loadingMark;
                SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), Color.White);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (!loadingMark) return;
                int size = Math.Min(32, Math.Min(Width, Height) - 4);
                if (size <= 0) return;
                using (var pen = new Pen(Color.SteelBlue, 3))
                    e.Graphics.DrawArc(pen, (Width - size) / 2, (Height - size) / 2, size, size, 0, 270);
            }
        }
    }
}
