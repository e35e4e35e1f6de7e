/*
 * Draws one page preview on a white sheet sized in proportion to the chosen paper and centred in
 * the control, with a two-layer shadow and a grey outline. SetPage supplies the image and a
 * message, SetPaper the paper size and fit mode, and Skipped switches to a greyscale, dimmed look
 * with a banner. Each setter invalidates, so the next OnPaint redraws from these fields. The image
 * is either scaled to the paper inside a small margin or drawn at its own size and clipped to the
 * sheet.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// 낱장을 실제 종이 비례로 그리는 미리보기 칸.
    /// 밑바탕은 부모를 따라 올라가 찾은 첫 불투명 배경색으로 직접 칠합니다.
    /// </summary>
    class PreviewBox : Control
    {
        PreviewInfo info;
        bool skipped;
        string message = "";
        /// <summary>
        /// Paper size used until SetPaper supplies one with both sides positive; SetPaper also
        /// falls back to this same value.
        /// </summary>
        SizeF paper = new SizeF(827, 1169);
        bool fit = true;

        public PreviewBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        public void SetPage(PreviewInfo p, string msg)
        {
            info = p;
            // A null message is stored as empty so OnPaint can simply test its Length.
            message = msg ?? "";
            Invalidate();
        }

        /// <summary>
        /// 쪽을 뺄 건지. 뺀 쪽은 흐리게 그리고 ‘출력 안 함’ 띠를 그어
        /// 출력하지 않는 쪽임을 한눈에 보입니다.
        /// </summary>
        public bool Skipped
        {
            get => skipped;
            set
            {
                // Equal values return early, so repeated assignment from the pane does not force a
                // repaint.
                if (skipped == value) return;
                skipped = value;
                Invalidate();
            }
        }

        public void SetPaper(SizeF p, bool fitToPaper)
        {
            paper = p.Width > 0 && p.Height > 0 ? p : new SizeF(827, 1169);
            fit = fitToPaper;
            Invalidate();
        }

        /// <summary>부모를 따라 올라가 첫 불투명 배경색을 찾습니다</summary>
        Color BackOf()
        {
            // Only a fully opaque colour is accepted, since Clear needs a solid fill; with no such
            // ancestor the result is the system control colour.
            for (Control c = Parent; c != null; c = c.Parent)
                if (c.BackColor.A == 255) return c.BackColor;
            return SystemColors.Control;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackOf());   /* 부모의 불투명 배경색으로 칠합니다 */
            // Ui.K(this) multiplies every margin, shadow offset and band height below.
            float k = Ui.K(this);
            bool landscape = info?.Image != null && info.W > info.H;
            /* 옆으로 놓인 그림은 종이도 옆으로 놓아 맞춥니다 */
            float pw = Math.Min(paper.Width, paper.Height);
            float ph = Math.Max(paper.Width, paper.Height);
            // Orientation comes from the image, not from the paper given: the shorter paper side
            // is the width unless the image is wider than tall.
            if (landscape) { float t = pw; pw = ph; ph = t; }
            float margin = 6 * k;
            // This scale fits the whole sheet inside the margin. For example, a 300×400 control
            // with K of 1 and 827×1169 paper gives min(288/827, 388/1169) ≈ 0.332, so the sheet is
            // about 275×388 and centred horizontally. A control smaller than its margins yields
            // zero or less, and then only the background is painted.
            float size = Math.Min((Width - 2 * margin) / pw, (Height - 2 * margin) / ph);
            if (size <= 0) return;
            var pg = new RectangleF((Width - pw * size) / 2, (Height - ph * size) / 2, pw * size, ph * size);
            var pr = Rectangle.Round(pg);
            /* 그림자 두 겹 */
            using (var sh1 = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
                g.FillRectangle(sh1, pr.X + 2 * k, pr.Y + 3 * k, pr.Width, pr.Height);
            using (var sh2 = new SolidBrush(Color.FromArgb(22, 0, 0, 0)))
                g.FillRectangle(sh2, pr.X + 1 * k, pr.Y + 1.5f * k, pr.Width, pr.Height);
            g.FillRectangle(Brushes.White, pr);
            if (info?.Image != null)
            {
                // Image pixels are scaled by 100/96 into the paper's units, so a 960-pixel width
                // becomes 1000.
                float pageW = (float)(info.W / 96.0 * 100);
                float pageH = (float)(info.H / 96.0 * 100);
                RectangleF r;
                if (fit)   /* 여백을 뺀 내용 영역에 맞춥니다 */
                {
                    // The content area is the sheet less a margin of 2% of its shorter side on
                    // every edge; s is the largest uniform scale that keeps the page inside it.
                    float mg = Math.Min(pw, ph) * 0.02f;
                    float s = Math.Min((pw - 2 * mg) / pageW, (ph - 2 * mg) / pageH);
                    r = new RectangleF(pg.X + (pw - pageW * s) / 2 * size, pg.Y + (ph - pageH * s) / 2 * size,
                        pageW * s * size, pageH * s * size);
                }
                else r = new RectangleF(pg.X + (pw - pageW) / 2 * size, pg.Y + (ph - pageH) / 2 * size,
                    pageW * size, pageH * size);
                // Graphics state is saved so the clip and quality settings do not carry over into
                // the banner and outline drawn afterwards.
                var state = g.Save();
                // Clipping to the sheet matters in the unscaled mode, where a page larger than the
                // paper would otherwise spill onto the shadow and background.
                g.SetClip(pg);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                if (!skipped) g.DrawImage(info.Image, r);
                else
                {
                    /* 빼는 쪽 — 회색조로 흐리게 */
                    var gray = new ColorMatrix(new[] {
                        new[] { .3f, .3f, .3f, 0f, 0f }, new[] { .59f, .59f, .59f, 0f, 0f },
                        new[] { .11f, .11f, .11f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f },
                        new[] { 0f, 0f, 0f, 0f, 1f } });
                    // The matrix gives every output channel the same weighted sum of red, green
                    // and blue and leaves alpha unchanged, so the image comes out grey.
                    using (var ia = new ImageAttributes())
                    {
                        ia.SetColorMatrix(gray);
                        g.DrawImage(info.Image, Rectangle.Round(r), 0, 0, info.Image.Width, info.Image.Height, GraphicsUnit.Pixel, ia);
                    }
                }
                g.Restore(state);
            }
            if (skipped)
            {
                // This translucent wash lightens the whole sheet, and it is drawn whether or not
                // an image exists.
                using (var dim = new SolidBrush(Color.FromArgb(120, 232, 232, 232)))
                    g.FillRectangle(dim, pr);
                /* 가운데를 가로지르는 띠로 표시합니다 */
                float band = 13 * k;
                // The banner is 26×K tall, centred vertically, and starts one pixel in from the
                // left edge, so the outline drawn later stays visible.
                var bar = new RectangleF(pr.X + 1, pr.Y + pr.Height / 2f - band, pr.Width - 1, band * 2f);
                using (var barBg = new SolidBrush(Color.FromArgb(240, 255, 255, 255))) g.FillRectangle(barBg, bar);
                using (var line = new Pen(AppInfo.Accent, Math.Max(1f, k)))
                {
                    g.DrawLine(line, bar.Left, bar.Top, bar.Right, bar.Top);
                    g.DrawLine(line, bar.Left, bar.Bottom, bar.Right, bar.Bottom);
                }
                TextRenderer.DrawText(g, "출력 안 함", Ui.Bold, Rectangle.Round(bar),
                   AppInfo.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                   | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
            using (var edge = new Pen(Color.FromArgb(190, 190, 190)))
                g.DrawRectangle(edge, pr);   /* 종이 윤곽 */
            // The message is wrapped inside the sheet inset by 6×K and drawn over everything else,
            // for example loading or error text from the pane.
            if (message.Length > 0)
                TextRenderer.DrawText(g, message, Ui.Small, Rectangle.Inflate(pr, (int)(-6 * k), (int)(-6 * k)),
                    AppInfo.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                 | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
