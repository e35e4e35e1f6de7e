/*
 * These are GUI tests for the print window. Each one opens a PrintForm on a file and waits for it
 * to finish loading. It then drives the form's private members by name through Gui and checks
 * labels, the output files and whether the form closes. Output goes to a scratch folder named by
 * IZ_PRINT_DIR, and screenshots go to IZ_SHOT.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PdfPrint.Tests
{
    public class PrintFormTests
    {
        static async Task<PrintForm> Open(string file)
        {
            // The form must be shown before the wait. The wait ends only when busy is back to zero
            // and the paper combo holds a PaperItem, so later calls act on a fully loaded form.
            var f = new PrintForm(Settings.Load(), file);
            f.Show();
            await Gui.Until(() => Gui.Get<int>(f, "busy") == 0 && Gui.Get<ComboBox>(f, "cboPaper").SelectedItem is PaperItem);
            return f;
        }

        [Fact]
        public void PrintsWithoutTheSkippedPageThenClosesItself()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    string outDir = s.Sub("out");
                    // Printed files go to this folder with a number prefix, for example 01_10.pdf
                    // for the first file. The assertion on the colours reads it from there.
                    Environment.SetEnvironmentVariable("IZ_PRINT_DIR", outDir);
                    var f = await Open(Pdf.Make(s.Dir, "10.pdf", 3));
                    var pv = Gui.Get<PreviewPane>(f, "pv");
                    await Gui.Until(() => pv.CurrentPage == 1 && Gui.Get<Label>(f, "pageInfo").Text == "3쪽");
                    // Turn is called again on every poll until the pane reports page 2. A single
                    // call could come too early and leave the pane on page 1.
                    await Gui.Until(() => { Gui.Call(pv, "Turn", 1); return pv.CurrentPage == 2; });
                    // This marks the middle page, the green one, as skipped. The label then counts
                    // it, and the printed file keeps only the red and blue pages.
                    Gui.Call(pv, "ToggleSkip");
                    Assert.Equal("3쪽 중 2쪽 · 뺀 쪽 1개", Gui.Get<Label>(f, "pageInfo").Text);

                    Gui.Call(f, "StartPrint");
                    await Gui.Until(() => Gui.Get<Label>(f, "title").Text == "출력 끝");
                    Assert.Equal("RB", Pdf.Colours(Path.Combine(outDir, "01_10.pdf")));
                    // After a clean run the form disposes itself within 10, unlike the failure
                    // case below, where it stays open.
                    await Gui.Until(() => f.IsDisposed, 10);
                });
        }

        [Fact]
        public void AFailedFileIsListedWithTheReportButton()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    string bad = Path.Combine(s.Dir, "bad.pdf");
                    File.WriteAllText(bad, "not a pdf");
                    using (var f = await Open(bad))
                    {
                        Gui.Call(f, "StartPrint");
                        await Gui.Until(() => Gui.Get<Label>(f, "title").Text == "출력 끝 · 실패 1개");
                        // The fail box names the file with the same error text that
                        // Printing.Preview gives for a damaged PDF.
                        Assert.Equal("bad.pdf: 열 수 없는 PDF", Gui.Get<TextBox>(f, "failBox").Text);
                        Assert.True(Gui.Get<Button>(f, "btnReport").Visible);
                        Assert.False(f.IsDisposed);
                    }
                });
        }

        [Fact]
        public void ShotModeSavesAPictureAtTheStatedSize()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    string dir = Path.Combine(s.Dir, "shots");
                    Environment.SetEnvironmentVariable("IZ_SHOT", dir);
                    using (var f = await Open(Pdf.Make(s.Dir, "a.pdf", 1)))
                    {
                        string png = Path.Combine(dir, "PrintForm.png");
                        // With IZ_SHOT set, the form saves PrintForm.png into that folder by
                        // itself; the test only waits up to 15 for it.
                        await Gui.Until(() => File.Exists(png), 15);
                        using (var img = System.Drawing.Image.FromFile(png)) Assert.Equal(new System.Drawing.Size(620, 334), img.Size);
                    }
                });
        }
    }
}
