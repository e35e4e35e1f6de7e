/*
 * This end-to-end test starts the built program three times under mono with the print flag, as a
 * shell verb would for three selected files. It finds the single print window with xdotool,
 * presses Return, and checks that every process ends. The output files must be numbered in natural
 * name order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PdfPrint.Tests
{
    public class ProgramTests
    {
        /// <summary>Explorer's verb for three selected files: three processes at once end in one print window.</summary>
        [Fact]
        public void ThreeLaunchesOfTheVerbPrintInOneWindowInNameOrder()
        {
            using (var s = new Scratch())
            {
                string outDir = s.Sub("out");
                var procs = new[] { "a.pdf", "10.pdf", "2.pdf" }.Select(n =>
                {
                    // Each process gets its own file, while all of them share one HOME under the
                    // scratch folder and one output folder.
                    var si = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" {ShellMenu.PrintFlag} \"{Pdf.Make(s.Dir, n, 1)}\"")
                        { UseShellExecute = false };
                    si.EnvironmentVariables["HOME"] = s.Sub("home");
                    si.EnvironmentVariables["IZ_PRINT_DIR"] = outDir;
                    return si;
                }).ToList().Select(Process.Start).ToList();
                try
                {
                    string win = null;
                    // This tries up to 100 times, 200 ms apart, giving about 20 seconds for the
                    // window to appear.
                    for (int i = 0; i < 100 && string.IsNullOrEmpty(win); i++, Thread.Sleep(200))
                        win = Run("xdotool", "search --name \"^Iz pdf Print$\"").Trim();
                    Thread.Sleep(2000);   // 세 파일이 모일 때까지
                    // Only the process that owns the window keeps running, so the other two must
                    // exit after handing over their files.
                    Assert.Equal(2, procs.Count(p => p.WaitForExit(10000)));
                    Run("xdotool", $"windowfocus {win} key Return");
                    Assert.True(procs.All(p => p.WaitForExit(30000)), "the print window did not close itself");
                    // Natural order numbers 2 before 10 before a, matching CompareName.
                    Assert.Equal(new[] { "01_2.pdf", "02_10.pdf", "03_a.pdf" },
                        Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
                }
                finally { foreach (var p in procs) if (!p.HasExited) p.Kill(); }
            }
        }

        static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to the end before waiting. Otherwise a full pipe could block
            // the child and WaitForExit would never return.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }
}
