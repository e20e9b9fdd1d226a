using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PeldaNia
{
    // One inline button of the title bar: an icon (Segoe MDL2 Assets, the set
    // Windows ships with; a text symbol where it is missing), an optional label,
    // and a tooltip. Hand cursor, hover tint, an amber ring when engaged, a red
    // hover tint for the exit. Rounded corners.
    internal class ToolButton : Control
    {
        // Segoe MDL2 Assets at 10pt, or Segoe UI Symbol at 10.5pt where MDL2 is
        // missing; created once.
        private static Font glyphFont;
        /// <summary>
        /// Created on first use, shared by all buttons, and kept for the life of the process.
        /// </summary>
        private static Font GlyphFont
        {
            get { return glyphFont ?? (glyphFont = HasMdl2
                ? new Font("Segoe MDL2 Assets", 10f)
                : new Font("Segoe UI Symbol", 10.5f)); }
        }
        public static readonly bool HasMdl2 = FontInstalled("Segoe MDL2 Assets");
        /// <summary>
        /// One ToolTip serves every button.
        /// </summary>
        public static readonly ToolTip Tips = new ToolTip();

        // A missing family does not make Font's constructor fail: it silently
        // substitutes another one. So the font counts as installed only when the
        // created font keeps the requested name.
        private static bool FontInstalled(string name)
        {
            try
            {
                using (var f = new Font(name, 10f))
                    return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Paint only reads these fields. Setting them does not repaint, so a change shows only
        /// after Invalidate.
        /// </summary>
        public string Glyph;          // Segoe MDL2 codepoint
        public string Fallback;       // used when MDL2 is missing
        public bool Checked;          // engaged state
        public bool Danger;           // red accent (close / exit)

        private bool hover, down;

        // width is the TOTAL control width: the icon and label are centred INSIDE it.
        public ToolButton(string glyph, string fallback, string text, string tip, int width)
        {
            Glyph = glyph;
            Fallback = fallback;
            // Null becomes empty because painting tests Text.Length.
            Text = text ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Color.FromArgb(232, 222, 206);
            Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            TabStop = false;
            // 28 px fits the 38 px title bar under its 5 px top padding.
            Size = new Size(width, 28);
            if (!string.IsNullOrEmpty(tip)) Tips.SetToolTip(this, tip);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears the pressed look, so it does not stick when the button is released
        /// outside.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel less puts the outline's right and bottom edges inside the control.
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            // Pressed wins over hover, and hover wins over checked. Danger changes only the hover
            // colour.
            Color bg = down ? Color.FromArgb(78, 58, 38)
                : hover ? (Danger ? Color.FromArgb(180, 48, 40) : Color.FromArgb(62, 46, 32))
                : Checked ? Color.FromArgb(88, 60, 20) : Color.FromArgb(30, 23, 17);
            Color ring = (hover || Checked) ? Color.FromArgb(150, 240, 160, 32) : Color.FromArgb(70, 54, 38);
            using (var path = CardPanel.Rounded(rc, 5))
            using (var fill = new SolidBrush(bg))
            using (var pen = new Pen(ring))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }

            var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            string icon = HasMdl2 ? Glyph : Fallback;
            // Warm amber when engaged, the normal text colour otherwise.
            Color iconCol = Checked ? Color.FromArgb(255, 205, 110) : ForeColor;
            Size iconSize = TextRenderer.MeasureText(icon, GlyphFont, Size.Empty, flags);
            Size textSize = Text.Length > 0 ? TextRenderer.MeasureText(Text, Font, Size.Empty, flags) : Size.Empty;
            // Icon, a 6 px gap and the label are centred as one block. Example: width 90, icon 16
            // and label 40 give 62, so drawing starts at x 14.
            int total = iconSize.Width + (Text.Length > 0 ? 6 + textSize.Width : 0);
            int lx = (Width - total) / 2;
            TextRenderer.DrawText(g, icon, GlyphFont,
                new Point(lx, (Height - iconSize.Height) / 2 + (HasMdl2 ? 1 : 0)), iconCol, flags);
            if (Text.Length > 0)
                TextRenderer.DrawText(g, Text, Font,
                    new Point(lx + iconSize.Width + 6, (Height - textSize.Height) / 2), iconCol, flags);
        }
    }
}
