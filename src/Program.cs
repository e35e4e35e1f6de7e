/*
 * Starts the program either as the main window or, when given the print flag and a path, as the
 * print window for files chosen in Explorer. In print mode a byte lock on print.lock in the data
 * folder decides which process owns the window. The owner runs a PrintForm and, once it is shown,
 * serves a per-user named pipe on a background thread. Every later process writes its full path to
 * that pipe and exits. Paths travel as UTF-8, one per line, and reach PrintForm.Add on the pipe
 * thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PdfPrint
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var settings = Settings.Load();
            // Print mode needs the flag and at least one path; any other argument list, including
            // the flag alone, opens the main window with all arguments.
            if (args.Length >= 2 && args[0] == ShellMenu.PrintFlag) RunPrint(settings, args[1]);
            else Application.Run(new MainForm(settings, args));
        }

        /// <summary>
        /// 탐색기는 고른 파일마다 프로세스를 하나씩 띄웁니다. 잠금 파일을 먼저 잡은 프로세스가 출력 창을 열고,
        /// 뒤에 온 프로세스는 파이프로 경로를 넘기고 끝납니다.
        /// </summary>
        static void RunPrint(Settings settings, string file)
        {
            // The user name in the pipe name keeps each user's print processes tied to that user's
            // own window.
            string pipe = AppInfo.Id + "-print-" + Environment.UserName;
            // Up to five rounds: each one takes the lock, hands the path to the current owner, or
            // loops again when the owner could not be reached.
            for (int i = 0; i < 5; i++)
                using (var lk = new FileStream(Path.Combine(AppInfo.DataDir, "print.lock"),
                           FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Locking byte 0 throws IOException while another process holds it, which
                    // marks that process as the window owner; the lock lasts while the stream
                    // stays open, that is until the form closes.
                    try { lk.Lock(0, 1); }
                    catch (IOException)
                    {
                        if (Hand(pipe, file)) return;
                        continue;   // 창이 막 닫혔으면 다시 잡아 봅니다
                    }
                    var form = new PrintForm(settings, file);
                    // The listener starts only after the form is shown, so Add never runs before
                    // the window exists; as a background thread it does not keep the process alive
                    // after the window closes.
                    form.Shown += (s, e) => new Thread(() => Listen(pipe, form)) { IsBackground = true }.Start();
                    Application.Run(form);
                    return;
                }
            // After five failed rounds the file opens in a window of its own, with no lock and no
            // listener.
            Application.Run(new PrintForm(settings, file));
        }

        /// <summary>
        /// Returns true only if a connection is made within 10 seconds and the path is written; any
        /// failure, a timeout included, returns false so the caller tries the lock again.
        /// </summary>
        static bool Hand(string pipe, string file)
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                {
                    c.Connect(10000);
                    // The full path is sent because the receiving process may have a different
                    // current folder; the newline ends the record that the listener reads with
                    // ReadLine.
                    byte[] b = Encoding.UTF8.GetBytes(Path.GetFullPath(file) + "\n");
                    c.Write(b, 0, b.Length);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>넘어온 경로를 창에 더합니다 — PrintForm.Add는 다른 스레드의 부름을 받습니다.</summary>
        static void Listen(string pipe, PrintForm form)
        {
            try
            {
                var server = new NamedPipeServerStream(pipe, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                // The loop checks for a disposed form only after a connection ends; an IOException
                // from the pipe ends the listener without a message.
                while (!form.IsDisposed)
                {
                    server.WaitForConnection();
                    // 다음 자리를 먼저 열어 두어야 그사이에 온 연결을 잃지 않습니다
                    var next = new NamedPipeServerStream(pipe, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                    using (var r = new StreamReader(server, Encoding.UTF8))
                        for (string line; (line = r.ReadLine()) != null;) form.Add(line);
                    // Disposing the reader closed the old instance, so the next connection is
                    // awaited on the instance created before reading.
                    server = next;
                }
            }
            catch (IOException) { }
        }
    }
}
