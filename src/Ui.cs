/*
 * Gathers the look and helpers that the program's windows share: fixed fonts, a system DPI factor,
 * rounded-button factories, opening links, and paper list handling. FillPapersAsync shows a
 * waiting line and loads the printer's papers on a pool thread. Back on the calling thread it
 * fills the combo box with PaperItem entries and selects the first wanted paper, then the
 * printer's default, then the first entry. PaperKey turns the chosen item back into the key form
 * that Printing.FindPaper matches against.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>용지 칸의 항목 — 크기를 mm로 붙여 보입니다.</summary>
    class PaperItem
    {
        public PaperSize Size;
        public override string ToString() => Printing.PaperText(Size);
    }

    /// <summary>
    /// 여러 창이 함께 쓰는 글꼴, 버튼, 용지 목록 채우기.
    /// </summary>
    static class Ui
    {
        public static readonly Font Font = new Font("Malgun Gothic", 9f);
        public static readonly Font Small = new Font("Malgun Gothic", 8f);
        public static readonly Font Bold = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        public static readonly Font BigBold = new Font("Malgun Gothic", 12f, FontStyle.Bold);

        // 시스템 DPI — 96이면 1 (Mono에는 Control.DeviceDpi가 없습니다)
        static readonly float dpiK = SystemDpi() / 96f;

        static float SystemDpi()
        {
            // A Graphics for the zero window handle measures the screen; a zero reading or any
            // failure falls back to 96, which gives a factor of 1.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX > 0 ? g.DpiX : 96f; }
            catch { return 96f; }
        }

        /// <summary>
        /// Declares the form as designed at 96 DPI, so WinForms scales it by the current DPI
        /// divided by 96.
        /// </summary>
        public static void AutoScale(Form f)
        {
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>96 DPI에 견준 배율</summary>
        public static float K(Control c) => dpiK;

        /// <summary>브라우저로 엽니다 — 열 수 없으면 아무 일도 하지 않습니다.</summary>
        public static void OpenUrl(string url)
        {
            // UseShellExecute lets the shell choose the default handler for the address, and every
            // failure is swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        public static RoundButton OutlineButton(string text, int w) => new RoundButton
        {
            Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0), Look = ButtonLook.Normal,
        };

        public static RoundButton AccentButton(string text) => new RoundButton
        {
            Text = text, Size = new Size(120, 40), Font = BigBold, Look = ButtonLook.Primary, Anchor = AnchorStyles.Right,
        };

        /// <summary>출력 중에는 같은 버튼이 멈춤 버튼이 됩니다.</summary>
        public static void SetStopLook(RoundButton b, bool on)
        {
            // While printing, the button shows the outlined Normal look with "멈춤"; when idle it
            // shows the filled Primary look with "출력".
            b.Text = on ? "멈춤" : "출력";
            b.Look = on ? ButtonLook.Normal : ButtonLook.Primary;
        }

        /// <summary>로고 — 누르면 홈페이지</summary>
        public static Control LogoBox(ToolTip tip, int size)
        {
            var box = new PictureBox
            {
                Image = AppInfo.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(size, size),
                Cursor = Cursors.Hand, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0),
            };
            box.Click += (s, e) => OpenUrl(AppInfo.PageUrl);
            tip.SetToolTip(box, "홈페이지");
            return box;
        }

        /// <summary>
        /// A selected item that is not a PaperItem, such as the waiting line, passes null to
        /// Printing.PaperKey.
        /// </summary>
        public static string PaperKey(ComboBox c) => Printing.PaperKey((c.SelectedItem as PaperItem)?.Size);

        /// <summary>목록을 받는 동안 보일 한 줄</summary>
        public static void ShowWaiting(ComboBox c, string text)
        {
            // Leaves one plain string selected, so PaperKey finds no PaperItem until the real list
            // arrives.
            c.Items.Clear();
            c.Items.Add(text);
            c.SelectedIndex = 0;
        }

        /// <summary>
        /// 프린터의 용지를 백그라운드에서 읽어 채웁니다. want 중 처음 찾은 용지, 없으면 프린터의 기본 용지를 고릅니다.
        /// </summary>
        public static async Task FillPapersAsync(ComboBox c, string printer, params string[] want)
        {
            ShowWaiting(c, "용지 확인 중…");
            PaperList pl;
            // Any loading failure gives an empty list, which leaves the box empty with no
            // selection.
            try { pl = await Task.Run(() => Printing.LoadPapers(printer)); }
            catch { pl = new PaperList(); }
            // The window may have closed during the load, and a disposed combo box is left
            // untouched.
            if (c.IsDisposed) return;
            PaperSize pick = null;
            // Wanted keys are tried in order and the first match wins; for example, with want =
            // {saved, A4} the saved paper is picked if the printer has it, otherwise A4, otherwise
            // the default.
            foreach (string key in want)
                if ((pick = Printing.FindPaper(pl.List, key)) != null) break;
            pick = pick ?? Printing.FindPaper(pl.List, Printing.PaperKey(pl.Default));
            c.BeginUpdate();
            c.Items.Clear();
            foreach (PaperSize p in pl.List) c.Items.Add(new PaperItem { Size = p });
            c.EndUpdate();
            // IndexOf finds pick because pick comes from pl.List itself; -1 clears the selection
            // when the list is empty.
            c.SelectedIndex = pick != null ? pl.List.IndexOf(pick) : c.Items.Count > 0 ? 0 : -1;
        }

        public static void ShowNewVersion(IWin32Window owner, string v)
        {
            // Only a Yes answer opens the home page.
            if (MessageBox.Show(owner, "새 버전(V" + v + ")이 있습니다.\n홈페이지에서 받을까요?", "Elderia Print",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenUrl(AppInfo.PageUrl);
        }
    }
}
