using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PdfPrint.Tests
{
    public class MainFormTests
    {
        static string[] Rows(MainForm f, int col) =>
            Gui.Get<ListView>(f, "list").Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray();

        static string Status(MainForm f) => Gui.Get<ToolStripStatusLabel>(f, "status").Text;

        static async Task<MainForm> Open(Scratch s, params string[] files)
        {
            var f = new MainForm(Settings.Load(), files);
            f.Show();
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
                    File.WriteAllBytes(Path.Combine(s.Dir, "bad.pdf"), new byte[] { 1, 2, 3, 4 });
                    File.WriteAllText(Path.Combine(s.Dir, "note.txt"), "x");
                    using (var f = await Open(s, Pdf.Make(s.Dir, "a.pdf", 1), Pdf.Make(s.Dir, "10.pdf", 3), Pdf.Make(s.Dir, "2.pdf", 2),
                                              Path.Combine(s.Dir, "bad.pdf"), Path.Combine(s.Dir, "note.txt")))
                    {
                        Assert.Equal(new[] { "2.pdf", "10.pdf", "a.pdf", "bad.pdf" }, Rows(f, 0));
                        Assert.Equal(new[] { "2", "3", "1", "–" }, Rows(f, 1));
                        Assert.Equal("실패: 열 수 없는 PDF", Rows(f, 3)[3]);
                        Assert.Equal("PDF 4개 · 6쪽", Status(f));
                    }
                });
        }

        [Fact]
        public void PrintsEveryWaitingFileAndAddingAPrintedFileAgainMakesItWait()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    string outDir = s.Sub("out");
                    System.Environment.SetEnvironmentVariable("IZ_PRINT_DIR", outDir);
                    string ten = Pdf.Make(s.Dir, "10.pdf", 3);
                    using (var f = await Open(s, ten, Pdf.Make(s.Dir, "2.pdf", 2)))
                    {
                        Gui.Call(f, "StartPrint");
                        await Gui.Until(() => Status(f).Contains("출력 ·"), 60);
                        Assert.Equal(new[] { "출력 완료", "출력 완료" }, Rows(f, 3));
                        Assert.StartsWith("PDF 2개 중 2개 출력 · ", Status(f));
                        Assert.Equal("RG", Pdf.Colours(Path.Combine(outDir, "01_2.pdf")));
                        Assert.Equal("RGB", Pdf.Colours(Path.Combine(outDir, "02_10.pdf")));

                        Gui.Call(f, "AddFiles", new object[] { new[] { ten } });
                        Assert.Equal(new[] { "출력 완료", "대기" }, Rows(f, 3));
                    }
                });
        }
    }
}
