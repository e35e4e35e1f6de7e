/*
 * These tests cover the update check and the error report, with a StubServer standing in for the
 * remote endpoints. IZ_UPDATE_URL and IZ_REPORT_URL point the program at it. Dialogs collects the
 * message texts the program shows, and OnReport lets a test fill in and send the report window.
 * The checks cover which versions count as newer, how MainForm and PrintForm show a new version,
 * and what a report carries. They also check that an empty message or an unreachable server sends
 * nothing and leaves the report window open.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfPrint.Tests
{
    public class UpdateAndReportTests
    {
        [Fact]
        public void OnlyANewerVersionFromAReachableServerIsTold()
        {
            using (var s = new Scratch())
            {
                var srv = new StubServer(s);
                Environment.SetEnvironmentVariable("IZ_UPDATE_URL", srv.Url + "version.json");
                srv.Serve("9.9.9.9");
                // The check returns the served version string only when it is newer than the
                // running version.
                Assert.Equal("9.9.9.9", UpdateCheck.NewerVersionAsync().Result);
                srv.Serve("1.0.5.0");
                Assert.Null(UpdateCheck.NewerVersionAsync().Result);
                srv.Serve("9.9.9.9");
                // Once the server is gone the check gives null instead of throwing, even though
                // the last served version is newer.
                srv.Dispose();
                Assert.Null(UpdateCheck.NewerVersionAsync().Result);
            }
        }

        [Fact]
        public void MainWindowTellsOfTheNewVersion()
        {
            using (var s = new Scratch())
            using (var srv = new StubServer(s))
                Gui.Run(async () =>
                {
                    srv.Serve("9.9.9.9");
                    Environment.SetEnvironmentVariable("IZ_UPDATE_URL", srv.Url + "version.json");
                    using (var d = new Dialogs())
                    using (var f = new MainForm(Settings.Load(), new string[0]))
                    {
                        f.Show();
                        // The main window asks through a message once the check returns; the first
                        // text collected is that question.
                        await Gui.Until(() => d.Texts.Count > 0);
                        Assert.Equal("새 버전(V9.9.9.9)이 있습니다.\n홈페이지에서 받을까요?", d.Texts[0]);
                    }
                });
        }

        [Fact]
        public void PrintWindowShowsTheNewVersionRowOnceADay()
        {
            using (var s = new Scratch())
            using (var srv = new StubServer(s))
                Gui.Run(async () =>
                {
                    srv.Serve("9.9.9.9");
                    Environment.SetEnvironmentVariable("IZ_UPDATE_URL", srv.Url + "version.json");
                    Environment.SetEnvironmentVariable("IZ_PRINT_DIR", s.Sub("out"));
                    string pdf = Pdf.Make(s.Dir, "a.pdf", 1);
                    // The same PDF is printed twice in one test, so the second run falls on the
                    // same day as the first.
                    for (int run = 0; run < 2; run++)
                        using (var f = new PrintForm(Settings.Load(), pdf))
                        {
                            f.Show();
                            await Gui.Until(() => Gui.Get<ComboBox>(f, "cboPaper").SelectedItem is PaperItem);
                            Gui.Call(f, "StartPrint");
                            await Gui.Until(() => Gui.Get<Label>(f, "title").Text == "출력 끝");
                            var row = Gui.Get<TableLayoutPanel>(f, "updRow");
                            if (run == 0)
                            {
                                // On the first run the new-version row shows after printing ends,
                                // and the cancel button turns into a countdown starting at 10
                                // instead of closing at once.
                                await Gui.Until(() => row.Visible, 5);
                                Assert.Equal("새 버전(V9.9.9.9)이 있습니다", Gui.Get<Label>(f, "updLabel").Text);
                                Assert.Equal("닫기 (10)", Gui.Get<Button>(f, "btnCancel").Text);
                            }
                            else
                            {
                                // On the second run the check is not repeated, so the row stays
                                // hidden and the form closes by itself as after any clean print.
                                await Gui.Until(() => f.IsDisposed, 10);   // closes without asking again
                                Assert.False(row.Visible);
                            }
                        }
                });
        }

        [Fact]
        public void ReportFromTheMainWindowArrivesWithTheErrorsAndTheFile()
        {
            using (var s = new Scratch())
            using (var srv = new StubServer(s))
                Gui.Run(async () =>
                {
                    Environment.SetEnvironmentVariable("IZ_REPORT_URL", srv.Url + "report");
                    string bad = Path.Combine(s.Dir, "bad.pdf");
                    File.WriteAllText(bad, "not a pdf");
                    using (var d = new Dialogs())
                    using (var f = new MainForm(Settings.Load(), new[] { bad }))
                    {
                        f.Show();
                        // Sub-item 3 holds the file's status, and the report is opened only after
                        // the file has failed.
                        await Gui.Until(() => Gui.Get<ListView>(f, "list").Items[0].SubItems[3].Text.StartsWith("실패"));
                        // OnReport receives the report window. The test fills the message,
                        // attaches the failed file and sends, all before OpenReport returns, which
                        // is why Texts can be checked right after.
                        d.OnReport = r =>
                        {
                            Gui.Get<TextBox>(r, "txtMessage").Text = "출력이 안 됩니다";
                            Gui.Call(r, "SetFile", bad);
                            Gui.Call(r, "Send");
                        };
                        Gui.Call(f, "OpenReport");
                        Assert.Equal(new[] { "보냈습니다. 고맙습니다." }, d.Texts);
                    }
                    // The stub keeps each report in its own folder, with fields.json for the text
                    // fields and the attached file under its own name.
                    string dir = Directory.GetDirectories(srv.Reports).Single();
                    string fields = File.ReadAllText(Path.Combine(dir, "fields.json"));
                    Assert.Contains("\"message\": \"출력이 안 됩니다\"", fields);
                    // The errors field carries the same line the main window showed for the failed
                    // file.
                    Assert.Contains("\"errors\": \"bad.pdf: 열 수 없는 PDF\"", fields);
                    Assert.Equal("not a pdf", File.ReadAllText(Path.Combine(dir, "bad.pdf")));
                });
        }

        [Fact]
        public void AnEmptyMessageOrADownServerSendsNothingAndKeepsTheWindow()
        {
            using (var s = new Scratch())
            using (var srv = new StubServer(s))
                Gui.Run(async () =>
                {
                    Environment.SetEnvironmentVariable("IZ_REPORT_URL", srv.Url + "report");
                    using (var d = new Dialogs())
                    using (var r = new ReportForm(Settings.Load(), new[] { "x.pdf: 파일 없음" }))
                    {
                        r.Show();
                        // An empty message is refused with a prompt and nothing is posted.
                        Gui.Call(r, "Send");
                        Assert.Equal(new[] { "내용을 적어 주세요." }, d.Texts);
                        srv.Dispose();
                        Gui.Get<TextBox>(r, "txtMessage").Text = "안녕하세요";
                        Gui.Call(r, "Send");
                        // The failed send is reported through a message. The window stays open and
                        // the typed text is kept, so the user can try again.
                        await Gui.Until(() => d.Texts.Count == 2);
                        Assert.StartsWith("보내지 못했습니다.", d.Texts[1]);
                        Assert.False(r.IsDisposed);
                        Assert.Equal("안녕하세요", Gui.Get<TextBox>(r, "txtMessage").Text);
                    }
                    // Neither attempt reached the stub, so it holds no report folders.
                    Assert.Empty(Directory.GetDirectories(srv.Reports));
                });
        }
    }
}
