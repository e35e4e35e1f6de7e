/*
 * Defines a button that paints itself as a rounded rectangle in one of four looks. Setting Look,
 * and the mouse entering or leaving, each invalidate the control. OnPaint then picks the fill,
 * border and text colours from the look, the hover flag and Enabled, and draws a path of four
 * corner arcs with centred single-line text. Ui's button factories build on this class.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// A new button starts as Normal, because Normal is the enum's first member.
    /// </summary>
    enum ButtonLook { Normal, Good, Plain, Primary }

    /// <summary>
    /// 모서리가 둥근 버튼 — Look에 따라 보통, 등록됨(초록), 흰 바탕, 강조색으로 그립니다.
    /// </summary>
    class RoundButton : Button
    {
        ButtonLook look;
        /// <summary>
        /// True while the pointer is over the button; only the Primary and Normal looks paint a
        /// different colour for it.
        /// </summary>
        bool hot;

        public RoundButton()
        {
            // UserPaint hands all drawing to OnPaint, double buffering with AllPaintingInWmPaint
            // avoids flicker, and ResizeRedraw repaints the whole face when the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        public ButtonLook Look
        {
            get => look;
            set { look = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Corners outside the rounded shape are cleared to the parent's background, so they
            // look transparent.
            g.Clear(Parent?.BackColor ?? SystemColors.Control);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color back, line, fore;
            switch (look)
            {
                case ButtonLook.Primary: back = hot ? AppInfo.AccentDark : AppInfo.Accent; line = back; fore = Color.White; break;
                case ButtonLook.Good: back = Color.FromArgb(232, 245, 235); line = AppInfo.Ok; fore = AppInfo.Ok; break;
                case ButtonLook.Plain: back = Color.White; line = Color.FromArgb(200, 200, 200); fore = ForeColor; break;
                default: back = hot ? Color.FromArgb(250, 236, 226) : Color.White; line = AppInfo.Accent; fore = AppInfo.Accent; break;
            }
            // A disabled button turns grey whatever its look or hover state.
            if (!Enabled) { back = Color.FromArgb(236, 236, 236); line = Color.FromArgb(210, 210, 210); fore = AppInfo.Dim; }
            // The corner radius is 6 pixels at 96 DPI; at 144 DPI, K is 1.5 and the radius becomes
            // 9.
            float r = 6 * Ui.K(this);
            // The half-pixel inset puts the one-pixel border on pixel centres, so the antialiased
            // edge is not cut off at the right and bottom.
            var rc = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = new GraphicsPath())
            {
                // The arcs run clockwise from the top-left (180°) through the top-right,
                // bottom-right and bottom-left, and GraphicsPath joins them with straight edges.
                path.AddArc(rc.X, rc.Y, 2 * r, 2 * r, 180, 90);
                path.AddArc(rc.Right - 2 * r, rc.Y, 2 * r, 2 * r, 270, 90);
                path.AddArc(rc.Right - 2 * r, rc.Bottom - 2 * r, 2 * r, 2 * r, 0, 90);
                path.AddArc(rc.X, rc.Bottom - 2 * r, 2 * r, 2 * r, 90, 90);
                path.CloseFigure();
                using (var b = new SolidBrush(back)) g.FillPath(b, path);
                using (var p = new Pen(line)) g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
