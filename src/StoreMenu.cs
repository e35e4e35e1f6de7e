using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint
{
    // 스토어판: 우클릭 메뉴 켜기·끄기와 탐색기 다시 시작
    static class StoreMenu
    {
        public static void Set(bool on)
        {
            if (on) ShellMenu.Register();
            else ShellMenu.Unregister();
        }

        // [확인]이면 탐색기를 다시 시작한다. 실패해도 메뉴 설정은 이미 바뀌었으므로 기다리지 않는다.
        public static void AskRestart(IWin32Window owner, string text)
        {
            if (MessageBox.Show(owner, text, "Elderia Print", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information) == DialogResult.OK)
                _ = RestartExplorerAsync();
        }

        // 이 세션의 explorer를 끝내고 다시 띄운다
        public static Task RestartExplorerAsync()
        {
            return Task.Run(() =>
            {
                int session = Process.GetCurrentProcess().SessionId;
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    using (p)
                    {
                        if (p.SessionId != session) continue;
                        try { p.Kill(); p.WaitForExit(5000); }
                        catch (InvalidOperationException) { }   // 이미 끝남
                    }
                }
                Process.Start("explorer.exe");
            });
        }
    }
}
