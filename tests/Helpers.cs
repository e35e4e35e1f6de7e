/*
 * Supplies the shared machinery for the UI tests. Gui keeps one STA thread running a message loop,
 * posts each test body to it and waits on a completion source; it also reaches private members by
 * reflection. Dialogs polls open forms on that thread to close message boxes and catch report
 * windows. StubServer runs a local Python HTTP server on a free port. Pdf writes small coloured
 * PDFs and reads back the centre colour of each printed page, and Scratch gives each test its own
 * temporary folder and resets the environment variables the program reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint.Tests
{
    /// <summary>One UI thread for the whole run; each test posts its body to it and waits.</summary>
    static class Gui
    {
        /// <summary>
        /// Created on first use of Gui, so the UI thread starts with the first test that needs it
        /// and is shared by every later test.
        /// </summary>
        static readonly SynchronizationContext ui = Start();

        static SynchronizationContext Start()
        {
            SynchronizationContext ctx = null;
            Exception error = null;
            var ready = new ManualResetEventSlim();
            // The context must be made on the thread that runs its loop, so both happen inside the
            // new thread; ready signals the caller whether or not that worked.
            var t = new Thread(() =>
            {
                try
                {
                    ctx = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(ctx);
                }
                catch (Exception e) { error = e; }
                finally { ready.Set(); }
                // Application.Run with no form keeps pumping messages for the life of the process,
                // and as a background thread it does not block the test host's exit.
                if (error == null) Application.Run();
            }) { IsBackground = true };
            // WinForms controls and dialogs need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!ready.Wait(TimeSpan.FromSeconds(60)) || error != null) throw new InvalidOperationException("no UI thread", error);
            return ctx;
        }

        public static void Run(Func<Task> body, int seconds = 120)
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda runs on the UI thread, so every await inside the body resumes
            // there; Post returns at once and the caller blocks on done instead.
            ui.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            // An exception from the body comes out of Wait wrapped in an AggregateException; a
            // body that times out keeps running on the UI thread.
            if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("UI test timed out");
        }

        /// <summary>
        /// Polls every 100 ms with await, which frees the UI thread so the form under test keeps
        /// handling messages between checks.
        /// </summary>
        public static async Task Until(Func<bool> cond, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Looks up private instance fields declared on the object's own runtime type; a wrong name
        /// gives a null field and then a NullReferenceException.
        /// </summary>
        public static T Get<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static void Set(object o, string name, object value) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        /// <summary>
        /// Invoke wraps any exception thrown by the method in a TargetInvocationException.
        /// </summary>
        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }

    /// <summary>While it lives, closes each message box (keeping its text) and hands each report window to OnReport.</summary>
    class Dialogs : IDisposable
    {
        /// <summary>
        /// Holds the body text of each message box, in the order the timer found them.
        /// </summary>
        public readonly List<string> Texts = new List<string>();
        public Action<ReportForm> OnReport;
        /// <summary>
        /// A Forms timer ticks on the message loop of the thread that made it, here the test's UI
        /// thread, so the Tick handler can touch forms directly.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// Remembers report windows already handed to OnReport, so each one is passed on once even
        /// though the timer sees it on every tick.
        /// </summary>
        readonly HashSet<Form> seen = new HashSet<Form>();

        public Dialogs()
        {
            timer.Tick += (s, e) =>
            {
                // The list of open forms is copied before the loop, because closing a message box
                // changes it.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name.Contains("MessageBox"))
                    {
                        // Reads the box's string fields by reflection and keeps the first one that
                        // differs from its title as the body text.
                        Texts.Add(f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)).First(v => v != f.Text));
                        f.Close();
                    }
                    else if (f is ReportForm r && seen.Add(r)) OnReport?.Invoke(r);
            };
            timer.Start();
        }

        /// <summary>
        /// Stops the polling; message boxes that appear after this stay open.
        /// </summary>
        public void Dispose() => timer.Dispose();
    }

    /// <summary>The stand-in update and report server (stubs/server.py) on a free port of this machine.</summary>
    class StubServer : IDisposable
    {
        public readonly string Www, Reports, Url;
        readonly Process proc;

        public StubServer(Scratch s)
        {
            Www = s.Sub("www");
            Reports = s.Sub("reports");
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released before the server binds it.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // Walks up from the test assembly's folder until a folder holding stubs/server.py is
            // found.
            string dir = Path.GetDirectoryName(typeof(StubServer).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
            proc = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(dir, "stubs", "server.py")}\" --port {port} --www \"{Www}\" --reports \"{Reports}\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line, which is taken as the sign that it is
            // listening.
            proc.StandardOutput.ReadLine();   // "serving …"
        }

        /// <summary>
        /// Writes a version.json naming that version into the server's www folder.
        /// </summary>
        public void Serve(string version) => File.WriteAllText(Path.Combine(Www, "version.json"), "{\"version\":\"" + version + "\"}");

        public void Dispose() { if (!proc.HasExited) proc.Kill(); }
    }

    /// <summary>Test PDFs: page n is filled with colour n (red, green, blue, …) so printed pages can be told apart.</summary>
    static class Pdf
    {
        /// <summary>
        /// Holds the PDF fill-colour operands, one per page in order.
        /// </summary>
        static readonly string[] Fill = { "1 0 0", "0 0.6 0", "0 0 1", "1 0.8 0" };
        public static readonly char[] Names = { 'R', 'G', 'B', 'Y' };

        /// <summary>
        /// Objects are numbered from 1: the catalog is 1, the page tree 2, and page i is 3+2i with
        /// its content stream at 4+2i; for example, pages = 2 gives Kids [3 0 R 5 0 R] with
        /// contents 4 and 6.
        /// </summary>
        public static string Make(string dir, string name, int pages)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + 2 * i) + " 0 R")) + "] /Count " + pages + " >>" };
            for (int i = 0; i < pages; i++)
            {
                // The filled rectangle is inset 60 points on a 595 × 842 MediaBox, so the page
                // centre is always coloured.
                string c = Fill[i] + " rg 60 60 475 722 re f";
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents " + (4 + 2 * i) + " 0 R >>");
                objs.Add("<< /Length " + c.Length + " >>\nstream\n" + c + "\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            // Each offset is taken just before its object is written; since the text is ASCII, one
            // character is one byte.
            for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int x = sb.Length;
            // The xref lists the free object 0 and then every object with its 10-digit offset, and
            // startxref points at x, where that table begins.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offs) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(x).Append("\n%%EOF\n");
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }

        /// <summary>The colour letter at the centre of each page of a printed PDF, e.g. "RGB".</summary>
        public static string Colours(string pdf)
        {
            // Mono writes a print-to-file job as PostScript, whatever its name says
            bool ps = File.ReadAllText(pdf).StartsWith("%!PS");
            // Both tools render at 8 DPI and write binary P6 images, one after another, to
            // standard output.
            var p = Process.Start(new ProcessStartInfo(ps ? "gs" : "pdftoppm",
                (ps ? "-q -dNOPAUSE -dBATCH -sDEVICE=ppmraw -r8 -sOutputFile=- \"" : "-r 8 \"") + pdf + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // All output is read before WaitForExit, so a full pipe cannot stall the tool.
            var ms = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            byte[] b = ms.ToArray();
            var s = new StringBuilder();
            int pos = 0;
            while (pos < b.Length)
            {
                var head = new List<string>();   // P6, width, height, max
                // Reads the four header tokens, skipping whitespace and # comment lines.
                while (head.Count < 4)
                {
                    while (char.IsWhiteSpace((char)b[pos])) pos++;
                    if (b[pos] == '#') { while (b[pos] != '\n') pos++; continue; }
                    int st = pos;
                    while (!char.IsWhiteSpace((char)b[pos])) pos++;
                    head.Add(Encoding.ASCII.GetString(b, st, pos - st));
                }
                // Skips the single whitespace byte that ends the header; the pixel data starts
                // right after it.
                pos++;
                int w = int.Parse(head[1]), h = int.Parse(head[2]);
                // Gives the byte offset of the centre pixel at three bytes per pixel; for example,
                // w = 5 and h = 7 give pos + (3·5 + 2)·3 = pos + 51.
                int c = pos + ((h / 2) * w + w / 2) * 3;
                int r = b[c], g = b[c + 1], bl = b[c + 2];
                // A centre pixel of 0, 153, 0 fails the yellow and red tests and gives G; equal
                // channels give K, and anything that matches nothing gives '?'.
                s.Append(r > 200 && g > 150 && bl < 100 ? 'Y' : r > 200 && g < 100 ? 'R' : g > 100 && r < 100 && bl < 100 ? 'G'
                         : bl > 200 && r < 100 ? 'B' : r == g && g == bl ? 'K' : '?');
                // Moves past this page's pixels to the next image's header.
                pos += w * h * 3;
            }
            return s.ToString();
        }
    }

    /// <summary>A fresh folder of its own for each test, with the program's data folder in it.</summary>
    class Scratch : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdfprint-test-" + Guid.NewGuid().ToString("N"));

        public Scratch()
        {
            Directory.CreateDirectory(Dir);
            // With the XDG folders inside Dir, the program finds fresh settings and data in every
            // test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            // Resets the variables that an earlier test may have set, so none of its overrides
            // carry over.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "");
            Environment.SetEnvironmentVariable("IZ_PRINT_DIR", null);
            Environment.SetEnvironmentVariable("IZ_SHOT", null);
            Environment.SetEnvironmentVariable("IZ_REPORT_URL", null);
            Environment.SetEnvironmentVariable("IZ_TEST_PRINTER_DELAY", null);
        }

        public string Sub(string name) { string d = Path.Combine(Dir, name); Directory.CreateDirectory(d); return d; }

        /// <summary>
        /// Failures to delete, for example while a file is still open, are ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }
}
