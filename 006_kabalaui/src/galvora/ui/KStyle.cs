/*
 * Provides static helpers for building WinForms screens: a colour parser for hex strings or colour
 * names, small setters that change one property and return the same control, factories for labels,
 * a 20-pixel borderless icon button and plain panels, and four builders that split a space into
 * two cells of a TableLayoutPanel. The split builders all read a size string the same way and
 * create a root table with two docked, transparent, zero-margin panels. They hand those panels
 * back through ref parameters so the caller can fill them, then add the returned table to a
 * parent. NullBorderButton is the button type the icon factory creates; it paints an optional
 * border itself and hides the focus rectangle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace kabala.ui
{
    public static class KStyle
    {
        /// <summary>
        /// Parsed once when the class is first used; "09a2ff" gives red 9, green 162, blue 255.
        /// </summary>
        public static Color mainColor = ParseColor("09a2ff");

        /// <summary>
        /// Takes hex with or without a leading '#', or a colour name. Alpha is always 255 for the hex forms. A null
        /// string throws at TrimStart.
        /// </summary>
        public static Color ParseColor(string color)
        {
            int r, g, b = 0;
            color = color.TrimStart('#');
            // A letter from g to z makes it a colour name such as "red", looked up as it is.
            if (Regex.IsMatch(color, "[g-zG-Z]")) return Color.FromName(color);
            char[] charSplit;
            // Only three- and six-digit hex reach the parsing cases; a word made only of the
            // letters a to f, such as "fad", passes the name check above and is read as hex here.
            switch (color.Length)
            {
                // Each digit is doubled, so "f0a" becomes ff, 00 and aa, giving red 255, green 0,
                // blue 170.
                case 3:
                    charSplit = color.ToCharArray();
                    r = Convert.ToInt32(charSplit[0].ToString() + charSplit[0].ToString(), 16);
                    g = Convert.ToInt32(charSplit[1].ToString() + charSplit[1].ToString(), 16);
                    b = Convert.ToInt32(charSplit[2].ToString() + charSplit[2].ToString(), 16);
                    return Color.FromArgb(r, g, b);
                // Digits are taken in pairs: "2d8cf0" splits into 2d, 8c and f0, that is red 45,
                // green 140, blue 240.
                case 6:
                    charSplit = color.ToCharArray();
                    r = Convert.ToInt32(charSplit[0].ToString() + charSplit[1].ToString(), 16);
                    g = Convert.ToInt32(charSplit[2].ToString() + charSplit[3].ToString(), 16);
                    b = Convert.ToInt32(charSplit[4].ToString() + charSplit[5].ToString(), 16);
                    return Color.FromArgb(r, g, b);
                default:
                    // Hex of other lengths is no known colour name: FromName gives an empty colour.
                    return Color.FromName(color);
            }
        }

        /// <summary>
        /// 设置控件的背景色
        /// </summary>
        /// <param name="control"></param>
        /// <param name="color"></param>
        public static Control SetBackColor(Control control, Color color)
        {
            // The same control is returned so setter calls can be nested, for example
            // SetColor(SetBackColor(c, back), fore); the result is typed as Control.
            control.BackColor = color;
            return control;
        }

        /// <summary>
        /// 设置字体色
        /// </summary>
        /// <param name="control"></param>
        /// <param name="color"></param>
        public static Control SetColor(Control control, Color color)
        {
            control.ForeColor = color;
            return control;
        }

        /// <summary>
        /// 设置Margin
        /// </summary>
        /// <param name="control"></param>
        /// <param name="margin"></param>
        public static Control SetMargin(Control control, int margin)
        {
            // One value is applied to all four sides; SetPadding below does the same for the inner
            // spacing.
            control.Margin = new Padding(margin);
            return control;
        }

        /// <summary>
        /// 设置Padding
        /// </summary>
        /// <param name="control"></param>
        /// <param name="padding"></param>
        public static Control SetPadding(Control control, int padding)
        {
            control.Padding = new Padding(padding);
            return control;
        }

        /// <summary>
        /// 设置控件靠右
        /// </summary>
        /// <param name="control"></param>
        public static Control SetAlignRight(Control control)
        {
            // This works through RightToLeft rather than an alignment property, so the visible
            // effect depends on how each control type honours that setting.
            control.RightToLeft = RightToLeft.Yes;
            return control;
        }

        /// <summary>
        /// 设置控件靠左边
        /// </summary>
        /// <param name="control"></param>
        public static Control SetAlignLeft(Control control)
        {
            // RightToLeft.No rather than Inherit, so a right-to-left parent does not carry over to
            // this control.
            control.RightToLeft = RightToLeft.No;
            return control;
        }

        /// <summary>
        /// 创建一个标准的label
        /// </summary>
        /// <param name="control">要添加到的容器控件</param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Control newLabel(Control control, String text)
        {
            // The label is added to the container and the label itself is returned, not the
            // container, so further setters act on the label.
            Label label = new Label();
            label.Text = text;
            control.Controls.Add(label);
            return label;
        }

        public static Control newLabel(String text)
        {
            // This overload attaches the label to nothing, so the caller must add it; its width is
            // fixed at 200.
            return new Label() { Text = text, Width = 200 };
        }

        /// <summary>
        /// 创建一个icon按钮
        /// </summary>
        /// <param name="iconfile"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Control newIconButton(string iconfile, string text)
        {
            // The button is not added to any container; the caller places it.
            NullBorderButton button = new NullBorderButton();
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Cursor = Cursors.Hand;     // 设置按钮光标
            button.Size = new Size(20, 20);
            button.BackColor = Color.Transparent;
            button.FlatStyle = FlatStyle.Flat;  // 控件样式  
            button.BackgroundImageLayout = ImageLayout.Center;
            button.UseVisualStyleBackColor = true;
            button.FlatAppearance.BorderSize = 0;
            // This value is overwritten two lines below, so the hover colour in effect is the
            // parsed blue.
            button.FlatAppearance.MouseOverBackColor = Color.White;
            button.TabStop = false;             // 设置当前窗口按tab键时始终使焦点跳过当前窗口
            button.FlatAppearance.MouseOverBackColor = ParseColor("2d8cf0");   // 设置鼠标悬停背景色(当鼠标进入控件到离开这段时间)  
            button.FlatAppearance.MouseDownBackColor = Color.Transparent;      // 设置鼠标按下背景色

            /* 加载图片资源 */
            button.Image = Image.FromFile(iconfile);
            // Image.FromFile above throws when the file is missing or is not a readable image, and
            // then no button is returned.
            return button;
        }

        /// <summary>
        /// 创建一个面板
        /// </summary>
        /// <returns></returns>
        public static Panel CreatePanel()
        {
            return new Panel();
        }

        public class Layout
        {
            public Control Left;
            public Control Right;
            public Control Top;
            public Control Bottom;
        }

        public static TableLayoutPanel CreateElasticLayoutTopDown(string height, ref Panel top, ref  Panel bottom)
        {
            // The size string is "30%" or "%30" for a percentage, or a bare number such as "120"
            // for pixels; anything else makes int.Parse throw a FormatException, and a null string
            // throws at EndsWith.
            bool percent = false;
            int h = 0;

            if (height.EndsWith("%"))
            {
                percent = true;
                h = int.Parse(height.Substring(0, height.Length - 1));
            }
            else if (height.StartsWith("%"))
            {
                percent = true;
                h = int.Parse(height.Substring(1));
            }
            else
            {
                h = int.Parse(height);
            }

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;

            top = new Panel();
            top.Dock = DockStyle.Fill;
            top.Margin = new Padding(0);
            top.Padding = new Padding(0);
            top.BackColor = Color.Transparent;
            top.AutoSize = true;
            // The top row takes the parsed size: "30%" gives a 30 percent row, "120" a fixed
            // 120-pixel row.
            root.RowStyles.Add(new RowStyle(percent ? SizeType.Percent : SizeType.Absolute, h));
            root.Controls.Add(top, 0, 0);

            bottom = new Panel();
            bottom.Dock = DockStyle.Fill;
            bottom.AutoSize = true;
            bottom.BackColor = Color.Transparent;
            bottom.Margin = new Padding(0);
            bottom.Padding = new Padding(0);
            // The bottom row gets the rest of the percentage, so "30%" yields rows of 30 and 70;
            // with a pixel size it is an AutoSize row instead.
            root.RowStyles.Add(new RowStyle(percent ? SizeType.Percent : SizeType.AutoSize, percent ? 100 - h : 0));
            root.Controls.Add(bottom, 0, 1);

            return root;
        }

        public static TableLayoutPanel CreateElasticLayoutDownTop(string height, ref Panel top, ref Panel bottom)
        {
            // Same size parsing as CreateElasticLayoutTopDown, but here the parsed size belongs to
            // the bottom row.
            bool percent = false;
            int h = 0;

            if (height.EndsWith("%"))
            {
                percent = true;
                h = int.Parse(height.Substring(0, height.Length - 1));
            }
            else if (height.StartsWith("%"))
            {
                percent = true;
                h = int.Parse(height.Substring(1));
            }
            else
            {
                h = int.Parse(height);
            }

            TableLayoutPanel root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                RowCount = 2,
                ColumnCount = 1
            };
            // Both branches give a Percent row: "25%" makes it 75, while a pixel size makes it
            // 100, so it takes whatever the fixed bottom row leaves.
            root.RowStyles.Add(new RowStyle(percent ? SizeType.Percent : SizeType.Percent, percent ? 100 - h : 100));
            // The bottom row carries the parsed size, for example "120" pins it at 120 pixels.
            root.RowStyles.Add(new RowStyle(percent ? SizeType.Percent : SizeType.Absolute, h));

            top = new Panel();
            top.BorderStyle = BorderStyle.None;
            top.Dock = DockStyle.Fill;
            top.Margin = new Padding(0);
            top.Padding = new Padding(0);
            top.BackColor = Color.Transparent;
            top.AutoSize = true;
            root.Controls.Add(top, 0, 0);

            bottom = new Panel();
            bottom.Dock = DockStyle.Fill;
            bottom.BorderStyle = BorderStyle.None;
            bottom.AutoSize = true;
            bottom.BackColor = Color.Transparent;
            bottom.Margin = new Padding(0);
            bottom.Padding = new Padding(0);
            root.Controls.Add(bottom, 0, 1);

            return root;
        }

        public static TableLayoutPanel CreateElasticLayoutLeftRight(string width, ref Panel left, ref  Panel right)
        {
            // Width is parsed like the row builders; the left column takes the parsed size and the
            // right column the rest, so "40%" gives 40 and 60, and "200" gives a 200-pixel left
            // column beside a right column at 100 percent of the remaining space.
            bool percent = false;
            int h = 0;

            if (width.EndsWith("%"))
            {
                percent = true;
                h = int.Parse(width.Substring(0, width.Length - 1));
            }
            else if (width.StartsWith("%"))
            {
                percent = true;
                h = int.Parse(width.Substring(1));
            }
            else
            {
                h = int.Parse(width);
            }

            TableLayoutPanel root = new TableLayoutPanel() { Dock = DockStyle.Fill, CellBorderStyle = TableLayoutPanelCellBorderStyle.None, RowCount = 1, ColumnCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(percent ? SizeType.Percent : SizeType.Absolute, h));
            root.ColumnStyles.Add(new ColumnStyle(percent ? SizeType.Percent : SizeType.Percent, percent ? 100 - h : 100));

            left = new Panel();
            left.BorderStyle = BorderStyle.None;
            left.Dock = DockStyle.Fill;
            left.Margin = new Padding(0);
            left.Padding = new Padding(0);
            left.BackColor = Color.Transparent;
            left.AutoSize = true;
            // Controls.Add takes the column before the row, so left sits at column 0 and right at
            // column 1 of the single row.
            root.Controls.Add(left, 0, 0);

            right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BorderStyle = BorderStyle.None;
            right.AutoSize = true;
            right.BackColor = Color.Transparent;
            right.Margin = new Padding(0);
            right.Padding = new Padding(0);
            root.Controls.Add(right, 1, 0);
            return root;
        }

        public static TableLayoutPanel CreateElasticLayoutRightLeft(string width, ref Panel left, ref Panel right)
        {
            // Mirror of CreateElasticLayoutLeftRight: the right column takes the parsed size and
            // the left column the rest, so "25%" gives 75 and 25, and "200" leaves the left column
            // at 100 percent beside a 200-pixel right column.
            bool percent = false;
            int h = 0;

            if (width.EndsWith("%"))
            {
                percent = true;
                h = int.Parse(width.Substring(0, width.Length - 1));
            }
            else if (width.StartsWith("%"))
            {
                percent = true;
                h = int.Parse(width.Substring(1));
            }
            else
            {
                h = int.Parse(width);
            }

            TableLayoutPanel root = new TableLayoutPanel() { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(percent ? SizeType.Percent : SizeType.Percent, percent ? 100 - h : 100));
            root.ColumnStyles.Add(new ColumnStyle(percent ? SizeType.Percent : SizeType.Absolute, h));
            root.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;

            left = new Panel();
            left.BorderStyle = BorderStyle.None;
            left.Dock = DockStyle.Fill;
            left.Margin = new Padding(0);
            left.Padding = new Padding(0);
            left.BackColor = Color.Transparent;
            left.AutoSize = true;
            root.Controls.Add(left, 0, 0);

            right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BorderStyle = BorderStyle.None;
            right.AutoSize = true;
            right.BackColor = Color.Transparent;
            right.Margin = new Padding(0);
            right.Padding = new Padding(0);
            root.Controls.Add(right, 1, 0);
            return root;
        }
        /// <summary>
        /// Button that paints its own border from BorderSize and BorderColor; these start at 0 and
        /// an empty colour, and newIconButton sets neither, so no border is drawn until BorderSize
        /// is raised above 0.
        /// </summary>
        public class NullBorderButton : Button
        {
            int borderSize;

            /// <summary>
            /// Browsable with a category lets the designer's property grid show the property and
            /// group it.
            /// </summary>
            [Browsable(true), Description("边框颜色"), Category("自定义分组")]
            public int BorderSize
            {
                get
                {
                    return borderSize;
                }
                set
                {
                    borderSize = value;
                    // Invalidate queues a repaint so a new border width shows without waiting for
                    // another redraw.
                    Invalidate();
                }
            }

            Color borderColor;

            [Browsable(true), Description("边框颜色"), Category("自定义分组")]
            public Color BorderColor
            {
                get
                {
                    return borderColor;
                }
                set
                {
                    borderColor = value;
                    // Same repaint for a colour change.
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The border is drawn after the base paint so it sits on top of the button face.
                base.OnPaint(e);
                if (BorderSize > 0)
                {
                    // A pen is centred on the line and DrawRectangle covers one pixel more than
                    // the given width, so a 1-pixel pen starts at 0 and shrinks by 1 to keep the
                    // right and bottom edges inside; for width 4 on a 20x20 button the rectangle
                    // starts at (2,2) and is 16 wide, so the stroke covers pixels 0 to 4 and 16 to
                    // 20.
                    if (BorderSize == 1)
                        e.Graphics.DrawRectangle(new Pen(BorderColor, BorderSize), 0, 0, Width - BorderSize, Height - BorderSize);
                    else
                        e.Graphics.DrawRectangle(new Pen(BorderColor, BorderSize), BorderSize / 2, BorderSize / 2, Width - BorderSize, Height - BorderSize);
                }
            }

            /// <summary>
            /// Returning false stops the dotted focus rectangle from being drawn when the button
            /// has keyboard focus.
            /// </summary>
            protected override bool ShowFocusCues
            {
                get
                {
                    return false;
                }
            }
        }

    }
}
