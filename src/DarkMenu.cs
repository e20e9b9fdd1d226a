/*
 * Builds dark-themed context menus: a private color table and renderer repaint the standard
 * professional menu look, and a single shared renderer instance serves every menu. Create makes a
 * new menu and passes it through Style, which can also restyle drop-downs made elsewhere. Item
 * then adds the entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaNia
{
    // Dark context menu in the app's palette (instead of the white WinForms one).
    internal static class DarkMenu
    {
        /// <summary>
        /// Uses Bg for the drop-down and all three image-margin gradient stops, so the margin
        /// blends into the menu.
        /// </summary>
        private class Colors : ProfessionalColorTable
        {
            private static readonly Color Bg = Color.FromArgb(30, 23, 17);
            private static readonly Color Sel = Color.FromArgb(66, 48, 30);
            private static readonly Color Line = Color.FromArgb(80, 62, 44);

            public override Color ToolStripDropDownBackground { get { return Bg; } }
            public override Color ImageMarginGradientBegin { get { return Bg; } }
            public override Color ImageMarginGradientMiddle { get { return Bg; } }
            public override Color ImageMarginGradientEnd { get { return Bg; } }
            public override Color MenuBorder { get { return Line; } }
            /// <summary>
            /// A translucent amber (alpha 150) outline around the highlighted item.
            /// </summary>
            public override Color MenuItemBorder { get { return Color.FromArgb(150, 240, 160, 32); } }
            public override Color MenuItemSelected { get { return Sel; } }
            public override Color MenuItemSelectedGradientBegin { get { return Sel; } }
            public override Color MenuItemSelectedGradientEnd { get { return Sel; } }
            public override Color MenuItemPressedGradientBegin { get { return Sel; } }
            public override Color MenuItemPressedGradientEnd { get { return Sel; } }
            public override Color SeparatorDark { get { return Line; } }
            /// <summary>
            /// Matches the background so only the dark line of a separator shows.
            /// </summary>
            public override Color SeparatorLight { get { return Bg; } }
            public override Color CheckBackground { get { return Color.FromArgb(110, 76, 24); } }
            public override Color CheckSelectedBackground { get { return Color.FromArgb(140, 96, 30); } }
            public override Color CheckPressedBackground { get { return Color.FromArgb(140, 96, 30); } }
        }

        private class Renderer : ToolStripProfessionalRenderer
        {
            public Renderer() : base(new Colors())
            {
                RoundedEdges = false; // flat dark menu, not rounded
            }
            /// <summary>
            /// Sets the color before the base call so the base draws with it. Disabled items get a
            /// dim brown-grey.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled
                    ? Color.FromArgb(236, 226, 210)
                    : Color.FromArgb(110, 100, 88);
                base.OnRenderItemText(e);
            }
            /// <summary>
            /// Submenu arrows take the same light tone as enabled text.
            /// </summary>
            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                e.ArrowColor = Color.FromArgb(236, 226, 210);
                base.OnRenderArrow(e);
            }
            /// <summary>
            /// Replaces the default check image entirely, since base is not called. The box grows 2
            /// px on each side: a 16x16 image rectangle at (4,4) becomes 20x20 at (2,2). The font
            /// is created and disposed on each call.
            /// </summary>
            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
                // Flat amber check box with a real tick in the warm amber accent.
                var rc = new Rectangle(e.ImageRectangle.X - 2, e.ImageRectangle.Y - 2,
                                       e.ImageRectangle.Width + 4, e.ImageRectangle.Height + 4);
                using (var bg = new SolidBrush(Color.FromArgb(110, 76, 24)))
                    e.Graphics.FillRectangle(bg, rc);
                using (var tick = new Font("Segoe UI Symbol", 9f, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, "✓", tick,
                        rc, Color.FromArgb(255, 205, 110),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// One renderer reused by every styled drop-down.
        /// </summary>
        private static readonly Renderer Shared = new Renderer();

        public static ContextMenuStrip Create()
        {
            // Shows the check margin and hides the image margin, so checked items have room for
            // the custom tick.
            var cm = new ContextMenuStrip
            {
                Font = new Font("Segoe UI", 9.5f),
                ShowCheckMargin = true,
                ShowImageMargin = false
            };
            Style(cm);
            return cm;
        }

        // Dark look for a drop-down built elsewhere.
        public static void Style(ToolStripDropDown d)
        {
            // Any drop-down gets the renderer. Only a ToolStripDropDownMenu has the margin
            // settings, so other drop-downs keep their own.
            d.Renderer = Shared;
            var m = d as ToolStripDropDownMenu;
            if (m != null) { m.ShowCheckMargin = true; m.ShowImageMargin = false; }
        }

        /// <summary>
        /// The keys text is only displayed beside the item and binds no shortcut. A null click
        /// attaches no handler. The item is returned so the caller can set Checked or add
        /// sub-items.
        /// </summary>
        public static ToolStripMenuItem Item(ToolStripItemCollection items, string text, string keys, EventHandler click)
        {
            var mi = new ToolStripMenuItem(text)
            {
                ShortcutKeyDisplayString = keys,
                Padding = new Padding(2, 3, 2, 3)
            };
            if (click != null) mi.Click += click;
            items.Add(mi);
            return mi;
        }
    }
}
