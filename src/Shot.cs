using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// 화면 사진 모드 — IZ_SHOT에 폴더를 주면 창이 정해진 크기로 열리고, 다 그린 뒤 제 모습을
    /// 그 폴더에 (창 이름).png로 남깁니다.
    /// </summary>
    static class Shot
    {
        static string Dir => Environment.GetEnvironmentVariable("IZ_SHOT");

        public static bool On => !string.IsNullOrEmpty(Dir);

        public static void Attach(Form f, Size size)
        {
            if (!On) return;
            f.WindowState = FormWindowState.Normal;
            f.ClientSize = new Size((int)(size.Width * Ui.K(f)), (int)(size.Height * Ui.K(f)));
            f.Shown += async (s, e) =>
            {
                await Task.Delay(3000);   // 목록과 미리보기가 다 들어올 때까지
                if (f.IsDisposed) return;
                Rectangle r = f.RectangleToScreen(f.ClientRectangle);
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    Directory.CreateDirectory(Dir);
                    bmp.Save(Path.Combine(Dir, f.GetType().Name + ".png"), ImageFormat.Png);
                }
            };
        }
    }
}
