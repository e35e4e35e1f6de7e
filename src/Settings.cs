using System;
using System.IO;
using System.Xml.Serialization;

namespace PdfPrint
{
    /// <summary>양면 — 라디오와 cboDuplex의 순서와 같습니다.</summary>
    public enum DuplexMode { Off, Long, Short }

    /// <summary>
    /// 출력 설정. 시작할 때 한 번 읽고, 바꿀 때마다 AppInfo.DataDir의 settings.xml에 저장합니다.
    /// </summary>
    public class Settings
    {
        public string Printer = "", Paper = "";
        /// <summary>우클릭 출력 창에서 마지막으로 쓴 프린터와 용지</summary>
        public string LastPrinter = "", LastPaper = "";
        public int Copies = 1;
        public bool Collate = true;
        public bool Gray;
        public DuplexMode Duplex = DuplexMode.Off;
        public bool Fit = true;
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        static string FilePath => Path.Combine(AppInfo.DataDir, "settings.xml");
        static readonly XmlSerializer xml = new XmlSerializer(typeof(Settings));

        /// <summary>없거나 깨진 파일은 기본값으로 시작합니다.</summary>
        public static Settings Load()
        {
            try
            {
                using (var f = File.OpenRead(FilePath)) return (Settings)xml.Deserialize(f);
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            // 저장하지 못해도 출력은 계속합니다
            try
            {
                using (var f = File.Create(FilePath)) xml.Serialize(f, this);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        public Settings Clone() => (Settings)MemberwiseClone();

        /// <summary>출력 설정 한 줄 — 예: "2부 · 같은 쪽끼리 · 흑백 · 양면 (긴 쪽) · 용지에 맞춤"</summary>
        public string Summary()
        {
            string copies = Copies + "부" + (Copies > 1 ? (Collate ? " · 1부씩 묶어서" : " · 같은 쪽끼리") : "");
            string duplex = Duplex == DuplexMode.Long ? "양면 (긴 쪽)" : Duplex == DuplexMode.Short ? "양면 (짧은 쪽)" : "단면";
            return string.Join(" · ", copies, Gray ? "흑백" : "컬러", duplex, Fit ? "용지에 맞춤" : "실제 크기");
        }
    }
}
