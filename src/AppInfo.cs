/*
 * Keeps the app's fixed identity, update addresses, render DPI and theme colors as constants.
 * Alongside them are properties that build a fresh value on every read: the version label, the
 * update address with an environment override, the executable path, the icon and logo loaded from
 * embedded resources, and a per-user data folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PdfPrint {
    static class AppInfo {
        public const string Name     = "Lorvotia pdf Print";   // 앱 표시 이름
        public const string Id       = "pdfprint";       // 폴더·검색크롬 식별자
        public const string Version  = "1.0.5.0";
        public const bool   Store    = false;

        public const string HomeUrl       = "https://apps.example";
        public const string VersionUrl    = HomeUrl + "/pdfprint/version.json";
        public const string VersionUrlFallback = HomeUrl + "/pdftojpg/version.json"; // 폴백 주소
        public const string ReportUrlDefault = "https://contact.example/report";
        public const string PageUrl       = HomeUrl + "/apps/pdfprint/";
        public const string HowtoUrl      = PageUrl + "#howto";
        public const string QnaUrl        = HomeUrl + "/qna/?cat=pdfprint";

        public const string MenuText = "Lorvotia PDF 출력";         // 탐색기 우클릭 메뉴 문구
        public const int    Dpi      = 300;                  // 렌더 해상도 (출력용)

        // 표시 문구: "V1.0.5.0"
        public static string VersionText { get { return "V" + Version; } }

        // 업데이트 주소 (환경변수 우선)
        public static string UpdateUrl {
            // The IZ_UPDATE_URL variable wins whenever it is set, because the ?? operator falls
            // back to VersionUrl only when the lookup returns null.
            get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; }
        }

        public static string ExePath {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        // 앱 아이콘 — 임베디드 리소스에서 로드
        public static Icon AppIcon {
            get {
                // Each read opens the resource stream again and builds a separate Icon, so callers
                // get a new object every time.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfPrint.app.ico"))
                    return new Icon(s);
            }
        }

        // 로고 PNG (임베디드)
        public static Image Logo {
            get {
                // The decoded image is copied into a new Bitmap before the stream closes, because
                // Image.FromStream needs its stream open for as long as the image lives. A new
                // Bitmap is returned on every read.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfPrint.logo.png"))
                using (Image src = Image.FromStream(s))
                    return new Bitmap(src);
            }
        }

        // 로컬 데이터 폴더
        public static string DataDir {
            get {
                // The folder is a fixed subfolder plus Id under LocalApplicationData.
                // CreateDirectory does nothing when the folder already exists, so repeated reads
                // just return the same path.
                string d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTo", Id);
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static readonly Color Accent     = Color.FromArgb(0xC4, 0x56, 0x12); // #C45612 — PDF 출력 오렌지
        public static readonly Color AccentDark = Color.FromArgb(0x9C, 0x44, 0x0E);
        public static readonly Color Ok  = Color.FromArgb(0x1D, 0x7A, 0x33);
        public static readonly Color Bad = Color.FromArgb(0xB3, 0x26, 0x1E);
        public static readonly Color Dim = Color.FromArgb(0x78, 0x78, 0x78);
    }
}
