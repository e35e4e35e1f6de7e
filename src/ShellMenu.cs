using Microsoft.Win32;

namespace PdfPrint
{
    // 탐색기 PDF 우클릭 메뉴: HKCU에만 쓰므로 관리자 권한이 필요 없다.
    static class ShellMenu
    {
        // 우클릭 메뉴로 실행될 때의 인자: "exe" /print "파일"
        public const string PrintFlag = "/print";

        static string KeyPath
        {
            get { return @"Software\Classes\SystemFileAssociations\.pdf\shell\" + AppInfo.Id; }
        }

        // command 키가 있으면 등록된 것으로 본다
        public static bool IsRegistered
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath + @"\command"))
                        return k != null;
                }
                catch { return false; }
            }
        }

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                k.SetValue("", AppInfo.MenuText);
                k.SetValue("MUIVerb", AppInfo.MenuText);
                k.SetValue("Icon", "\"" + exe + "\",0");
                using (RegistryKey c = k.CreateSubKey("command"))
                    c.SetValue("", "\"" + exe + "\" " + PrintFlag + " \"%1\"");
            }
        }

        // 키가 없어도 오류 없이 지나간다
        public static void Unregister()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }
    }
}
