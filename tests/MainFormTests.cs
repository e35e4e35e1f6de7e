/*
 * Drives MainForm on the shared UI thread through its private fields and methods. Open shows a
 * form and waits until page counting, printer loading and the paper box have settled. Rows, Status
 * and Catch read the file list, the status text and any message boxes a call raises. The tests
 * cover list order and page counts, printing to files and checking the page colours, preview
 * paging across files, missing files or printers, the Explorer verb and the Start menu shortcut,
 * stopping a run, and removing rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PdfPrint.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// As the tests below use them, column 0 is the name, 1 the page count, 3 the state and 4
        /// the remove cross.
        /// </summary>
        static string[] Rows(MainForm f, int col) =>
            Gui.Get<ListView>(f, "list").Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray();

        static List<string> Catch(System.Action call)
        {
            // MessageBox.Show runs a nested message loop, so the Dialogs timer can close a box
            // while the call is still inside it.
            using (var d = new Dialogs()) { call(); return d.Texts; }
        }

        static string Status(MainForm f) => Gui.Get<ToolStripStatusLabel>(f, "status").Text;

        static async Task<MainForm> Open(Scratch s, params string[] files)
        {
            // Settings.Load reads from the XDG folders that Scratch pointed into the scratch
            // folder.
            var f = new MainForm(Settings.Load(), files);
            f.Show();
            // The form counts as ready once the counting text is gone, the task in listsTask has
            // finished, and a real paper is selected instead of the waiting line.
            await Gui.Until(() => !Status(f).Contains("세는 중") && Gui.Get<Task>(f, "listsTask").IsCompleted
                                  && Gui.Get<ComboBox>(f, "cboPaper").SelectedItem is PaperItem);
            return f;
        }

        [Fact]
        public void ListsPdfsInNameOrderWithPagesAndFailures()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    // Four junk bytes make a .pdf that cannot be opened; the .txt file is expected
                    // to stay out of the list.
                    File.WriteAllBytes(Path.Combine(s.Dir, "bad.pdf"), new byte[] { 1, 2, 3, 4 });
                    File.WriteAllText(Path.Combine(s.Dir, "note.txt"), "x");
                    using (var f = await Open(s, Pdf.Make(s.Dir, "a.pdf", 1), Pdf.Make(s.Dir, "10.pdf", 3), Pdf.Make(s.Dir, "2.pdf", 2),
                                              Path.Combine(s.Dir, "bad.pdf"), Path.Combine(s.Dir, "note.txt")))
                    {
                        // The expected order puts 2.pdf before 10.pdf, a numeric order rather than
                        // a plain text one, and the unreadable file still gets a row.
                        Assert.Equal(new[] { "2.pdf", "10.pdf", "a.pdf", "bad.pdf" }, Rows(f, 0));
                        Assert.Equal(new[] { "2", "3", "1", "–" }, Rows(f, 1));
                        Assert.Equal("실패: 열 수 없는 PDF", Rows(f, 3)[3]);
                        // There are four rows but six pages, 1 + 3 + 2 from the readable files,
                        // with the bad file adding none.
                        Assert.Equal("PDF 4개 · 6쪽", Status(f));
                    }
                });
        }

        [Fact]
        public void PrintsEveryWaitingFileOnceAndAddingAPrintedFileAgainMakesItWait()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    string outDir = s.Sub("out");
                    // IZ_PRINT_DIR sends the jobs to files in outDir, named by run position and
                    // source name, for example 01_2.pdf.
                    System.Environment.SetEnvironmentVariable("IZ_PRINT_DIR", outDir);
                    string ten = Pdf.Make(s.Dir, "10.pdf", 3);
                    using (var f = await Open(s, ten, Pdf.Make(s.Dir, "2.pdf", 2)))
                    {
                        Gui.Call(f, "StartPrint");
                        await Gui.Until(() => Status(f).Contains("출력 ·"), 60);
                        Assert.Equal(new[] { "출력 완료", "출력 완료" }, Rows(f, 3));
                        Assert.StartsWith("PDF 2개 중 2개 출력 · ", Status(f));
                        // The page colours check both the page order and that each file printed in
                        // full: two pages read RG, three read RGB.
                        Assert.Equal("RG", Pdf.Colours(Path.Combine(outDir, "01_2.pdf")));
                        Assert.Equal("RGB", Pdf.Colours(Path.Combine(outDir, "02_10.pdf")));

                        // Adding a printed file again sets its row back to waiting instead of
                        // adding a second row.
                        Gui.Call(f, "AddFiles", new object[] { new[] { ten } });
                        Assert.Equal(new[] { "출력 완료", "대기" }, Rows(f, 3));

                        // a second click while the new printer's papers still load starts no second run
                        System.Environment.SetEnvironmentVariable("IZ_TEST_PRINTER_DELAY", "1500");
                        // Switching the printer starts a paper load, and the delay keeps that load
                        // running while both clicks arrive.
                        Gui.Get<ComboBox>(f, "cboPrinter").SelectedIndex = 1;
                        using (var d = new Dialogs())
                        {
                            Gui.Get<RoundButton>(f, "btnGo").PerformClick();
                            Gui.Get<RoundButton>(f, "btnGo").PerformClick();
                            await Gui.Until(() => Status(f).StartsWith("PDF 1개 중 1개 출력"), 60);
                            // No message box appeared, and the file name restarting at 01 below
                            // shows that a new run took place.
                            Assert.Empty(d.Texts);
                        }
                        Assert.Equal("RGB", Pdf.Colours(Path.Combine(outDir, "01_10.pdf")));
                    }
                });
        }

        [Fact]
        public void NextPageWalksIntoTheNextFileWhichTheListSelects()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    using (var f = await Open(s, Pdf.Make(s.Dir, "2.pdf", 2), Pdf.Make(s.Dir, "10.pdf", 3)))
                    {
                        var pv = Gui.Get<PreviewPane>(f, "pv");
                        // Turn is called again on every poll until the condition holds, so calls
                        // made while the preview is not yet ready do not fail the test.
                        await Gui.Until(() => { Gui.Call(pv, "Turn", 1); return pv.CurrentPage == 2; });
                        await Gui.Until(() => { Gui.Call(pv, "Turn", 1); return pv.Current.EndsWith("10.pdf"); });
                        // Crossing the file boundary lands on page 1 of the next file.
                        Assert.Equal(1, pv.CurrentPage);
                        Assert.Equal("10.pdf", Gui.Get<ListView>(f, "list").SelectedItems[0].Text);
                    }
                });
        }

        [Fact]
        public void PrintingAskForFilesAndForAPrinter()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    using (var f = await Open(s))
                    {
                        // With an empty list, StartPrint only shows the message asking for PDF
                        // files.
                        Assert.Equal(new[] { "PDF 파일을 넣어 주세요." }, Catch(() => Gui.Call(f, "StartPrint")));
                        Gui.Call(f, "AddFiles", new object[] { new[] { Pdf.Make(s.Dir, "a.pdf", 1) } });
                        // An empty printer list makes StartPrint report that no printer is
                        // installed.
                        Gui.Set(f, "printers", new PrinterList());
                        Assert.Equal(new[] { "설치된 프린터가 없습니다." }, Catch(() => Gui.Call(f, "StartPrint")));
                        // The refused run leaves the row waiting.
                        Assert.Equal("대기", Rows(f, 3)[0]);
                    }
                });
        }

        [Fact]
        public void RegistersAndRemovesTheRightClickVerb()
        {
            // The user's own registration is noted so it can be restored after the test removes
            // it.
            bool before = ShellMenu.IsRegistered;
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    using (var f = await Open(s))
                    {
                        Assert.StartsWith("우클릭 메뉴를 등록했습니다.", Catch(() => Gui.Call(f, "DoRegister", true))[0]);
                        Assert.Equal(ButtonLook.Good, Gui.Get<RoundButton>(f, "btnReg").Look);
                        Assert.True(Gui.Get<Button>(f, "btnUnreg").Enabled);
                        // The verb sits under the current user's .pdf file association, with a
                        // command that passes the print flag and the quoted file.
                        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                                   @"Software\Classes\SystemFileAssociations\.pdf\shell\" + AppInfo.Id + @"\command"))
                            Assert.Equal("\"" + AppInfo.ExePath + "\" /print \"%1\"", k.GetValue(""));

                        Assert.Equal(new[] { "우클릭 메뉴를 해제했습니다." }, Catch(() => Gui.Call(f, "DoRegister", false)));
                        Assert.False(ShellMenu.IsRegistered);
                        Assert.False(Gui.Get<Button>(f, "btnUnreg").Enabled);
                    }
                });
            if (before) ShellMenu.Register();
        }

        [Fact]
        public void WritesAndRemovesTheStartMenuShortcutAndReportsAFailure()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    using (var f = await Open(s))
                    {
                        // Because XDG_CONFIG_HOME points into the scratch folder, the shortcut
                        // lands there rather than in the user's real Start menu.
                        string dir = Path.Combine(s.Dir, "config", "Microsoft", "Windows", "Start Menu", "Programs", "DraleNex");
                        Assert.StartsWith("시작 메뉴에 등록했습니다.", Catch(() => Gui.Call(f, "DoStartMenu", true))[0]);
                        byte[] lnk = File.ReadAllBytes(Path.Combine(dir, "Elderia Print.lnk"));
                        // A shell link file starts with its header size, 0x4C, and stores the
                        // target path in UTF-16.
                        Assert.Equal(0x4C, lnk[0]);
                        Assert.Contains(System.BitConverter.ToString(System.Text.Encoding.Unicode.GetBytes(AppInfo.ExePath)),
                                        System.BitConverter.ToString(lnk));
                        Assert.True(Gui.Get<Button>(f, "btnStartUn").Enabled);

                        Assert.Equal(new[] { "시작 메뉴에서 해제했습니다." }, Catch(() => Gui.Call(f, "DoStartMenu", false)));
                        Assert.False(Directory.Exists(dir));

                        // A file sitting at the folder's path makes creating the folder fail,
                        // which must show the failure box and leave nothing registered.
                        File.WriteAllText(dir, "");   // a file where the folder should be
                        Assert.StartsWith("시작 메뉴 등록에 실패했습니다.", Catch(() => Gui.Call(f, "DoStartMenu", true))[0]);
                        Assert.False(StartMenu.IsRegistered);
                    }
                });
        }

        [Fact]
        public void PrintsToTheQueueAndTheSameButtonStopsARun()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    // Without IZ_PRINT_DIR the job lands in the user's PDF folder, so files
                    // already there are noted and only new ones are checked.
                    string queueDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "PDF");
                    var before = Directory.Exists(queueDir) ? Directory.GetFiles(queueDir) : new string[0];
                    using (var f = await Open(s, Pdf.Make(s.Dir, "10.pdf", 3)))
                    {
                        Gui.Call(f, "StartPrint");
                        await Gui.Until(() => Status(f).Contains("출력 ·"), 60);
                        Assert.Equal("출력 완료", Rows(f, 3)[0]);
                    }
                    // Mono also hands each print-to-file job to CUPS, so other new files may be there
                    await Gui.Until(() => Directory.GetFiles(queueDir).Except(before).Any(p => Pdf.Colours(p) == "RGB"), 60);

                    using (var f = await Open(s, Pdf.Make(s.Dir, "a.pdf", 3), Pdf.Make(s.Dir, "b.pdf", 3)))
                    {
                        // The output folder is set on the already open form, and it takes effect
                        // for the run that StartPrint begins.
                        System.Environment.SetEnvironmentVariable("IZ_PRINT_DIR", s.Sub("out"));
                        Gui.Call(f, "StartPrint");
                        // Clicking the same button during the run stops it, so the status shows
                        // the stop and the second file stays waiting.
                        Gui.Get<RoundButton>(f, "btnGo").PerformClick();
                        await Gui.Until(() => Status(f).Contains("출력 ·"), 60);
                        Assert.Contains(" · 멈춤 · ", Status(f));
                        Assert.Equal("대기", Rows(f, 3)[1]);
                    }
                });
        }

        [Fact]
        public void RowsAreRemovedByTheCrossDeleteAndClear()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    using (var f = await Open(s, Pdf.Make(s.Dir, "a.pdf", 1), Pdf.Make(s.Dir, "b.pdf", 1), Pdf.Make(s.Dir, "c.pdf", 1)))
                    {
                        var list = Gui.Get<ListView>(f, "list");
                        // The cross is the fifth column; a click 5 pixels inside its bounds
                        // removes that row.
                        var cross = list.Items[0].SubItems[4].Bounds;
                        Gui.Call(f, "List_MouseClick", list, new MouseEventArgs(MouseButtons.Left, 1, cross.X + 5, cross.Y + 5, 0));
                        Assert.Equal(new[] { "b.pdf", "c.pdf" }, Rows(f, 0));
                        // After a.pdf is removed, b.pdf and c.pdf remain, and this selects c.pdf.
                        list.Items[1].Selected = true;
                        Gui.Call(f, "RemoveSelected");
                        Assert.Equal(new[] { "b.pdf" }, Rows(f, 0));
                        Gui.Call(f, "ClearList");
                        Assert.Empty(Rows(f, 0));
                        // Clearing the list brings the counts back to zero files and zero pages.
                        Assert.Equal("PDF 0개 · 0쪽", Status(f));
                    }
                });
        }
    }
}
