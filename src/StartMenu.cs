using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PdfPrint
{
    // 시작 메뉴 [DraleNex] 폴더의 바로 가기. COM 없이 .lnk를 직접 쓴다 (MS-SHLLINK).
    static class StartMenu
    {
        // SpecialFolder.Programs와 같은 폴더 (Mono에서는 Programs가 비어 있어 직접 만든다)
        static string Dir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs", "DraleNex");
            }
        }

        static string LinkPath
        {
            get { return Path.Combine(Dir, "Elderia Print.lnk"); }
        }

        public static bool IsRegistered
        {
            get { return File.Exists(LinkPath); }
        }

        // 쓰기 실패는 그대로 던진다 (호출한 쪽이 실패 안내를 띄운다)
        public static void Register()
        {
            string exe = AppInfo.ExePath;
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(LinkPath, BuildLink(exe, Path.GetDirectoryName(exe), exe));
        }

        // 바로 가기를 지우고, 폴더가 비면 폴더도 지운다
        public static void Unregister()
        {
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            if (Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any()) Directory.Delete(Dir);
        }

        // 헤더(76바이트) + LinkInfo(로컬 경로, ANSI·유니코드) + StringData(작업 폴더, 아이콘) + 끝 블록
        static byte[] BuildLink(string target, string workDir, string icon)
        {
            byte[] ansi = Encoding.Default.GetBytes(target + "\0");
            byte[] wide = Encoding.Unicode.GetBytes(target + "\0");
            const int head = 0x24, volume = 0x11;   // LinkInfo 헤더 크기, VolumeID 크기 (빈 라벨)
            int basePath = head + volume, suffix = basePath + ansi.Length;
            int basePathW = suffix + 1, suffixW = basePathW + wide.Length, size = suffixW + 2;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // ShellLinkHeader
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x40 | 0x80);   // HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode
                w.Write(0x80);                        // FILE_ATTRIBUTE_NORMAL
                w.Write(new byte[24]);                // 만든·연·고친 시각 (없음)
                w.Write(0);                           // FileSize
                w.Write(0);                           // IconIndex
                w.Write(1);                           // SW_SHOWNORMAL
                w.Write(new byte[12]);                // HotKey, Reserved1~3
                // LinkInfo: VolumeIDAndLocalBasePath, 공통 경로 접미사는 빈 문자열
                foreach (int v in new[] { size, head, 1, head, basePath, 0, suffix, basePathW, suffixW })
                    w.Write(v);
                foreach (int v in new[] { volume, 3, 0, 0x10 })   // VolumeID: 고정 드라이브, 일련번호 0, 라벨 위치
                    w.Write(v);
                w.Write((byte)0);                     // 빈 볼륨 라벨
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(wide);
                w.Write((short)0);
                // StringData: 글자 수 + UTF-16 (널 없음)
                foreach (string s in new[] { workDir, icon })
                {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);                           // TerminalBlock
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
