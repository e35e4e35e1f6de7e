/*
 * These tests check the printing core without any window. Pdf.Make writes a test PDF whose pages
 * are red, green, blue and so on. Pdf.Colours reads one letter per page back, with K standing for
 * gray. Print passes a job callback that names each output file outN.pdf next to the source and
 * records it. Copies, collation, gray, skipped pages, preview, paper matching and name sorting are
 * all checked against these letters and values.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using Xunit;

namespace PdfPrint.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// The callback gets the job number and returns the target path. The files list therefore
        /// holds one entry per job, in the order the jobs were made.
        /// </summary>
        static PrintResult Print(string pdf, Settings s, List<string> files, ICollection<int> skip = null) =>
            Printing.Print(pdf, Printing.DefaultPrinter(), s, job =>
            {
                string f = Path.Combine(Path.GetDirectoryName(pdf), "out" + job + ".pdf");
                files.Add(f);
                return f;
            }, null, CancellationToken.None, skip);

        [Fact]
        public void CopiesAreExpandedPageByPageOrAsWholeJobs()
        {
            using (var s = new Scratch())
            {
                string pdf = Pdf.Make(s.Dir, "10.pdf", 3);
                var files = new List<string>();
                // Uncollated copies repeat each page in place within a single job, giving RRGGBB
                // for 3 pages and 2 copies.
                var r = Print(pdf, new Settings { Copies = 2, Collate = false }, files);
                Assert.True(r.Ok, r.Error);
                Assert.Equal("RRGGBB", Pdf.Colours(files[0]));

                files.Clear();
                // Collated copies become separate jobs, one full RGB pass each.
                r = Print(pdf, new Settings { Copies = 2, Collate = true }, files);
                Assert.Equal(2, r.Jobs);
                Assert.Equal(new[] { "RGB", "RGB" }, files.ConvertAll(Pdf.Colours));
            }
        }

        [Fact]
        public void GrayPrintsGrayAndSkippedPagesAreLeftOut()
        {
            using (var s = new Scratch())
            {
                string pdf = Pdf.Make(s.Dir, "10.pdf", 3);
                var files = new List<string>();
                // Skip indexes are zero-based, so 1 drops the green page and leaves two gray
                // pages.
                Assert.True(Print(pdf, new Settings { Gray = true }, files, new HashSet<int> { 1 }).Ok);
                Assert.Equal("KK", Pdf.Colours(files[0]));

                files.Clear();
                // When every page is skipped, the print still counts as Ok but makes no job and
                // writes no file.
                var r = Print(pdf, new Settings(), files, new HashSet<int> { 0, 1, 2 });
                Assert.True(r.Ok);
                Assert.Equal(0, r.Jobs);
                Assert.Empty(files);
            }
        }

        [Fact]
        public void UncollatedDuplexPutsABlankBackBetweenCopiesOfALoneFront()
        {
            // With duplex, pages 0 and 1 share a sheet and repeat as a pair. Page 2 has no back,
            // so -1 inserts a blank back between its copies and the second copy starts its own
            // sheet.
            Assert.Equal(new[] { 0, 1, 0, 1, 2, -1, 2 }, Printing.Uncollated(new List<int> { 0, 1, 2 }, 2, true));
        }

        [Fact]
        public void PreviewTellsMissingDamagedAndRendersGray()
        {
            using (var s = new Scratch())
            {
                Assert.Equal("파일 없음", Printing.Preview(Path.Combine(s.Dir, "none.pdf"), 100, false).Error);
                string bad = Path.Combine(s.Dir, "bad.pdf");
                File.WriteAllText(bad, "%PDF-1.4 broken");
                Assert.Equal("열 수 없는 PDF", Printing.Preview(bad, 100, false).Error);

                // The requested page 5 is beyond the two pages, so it is clamped to index 1. The
                // height is the given 200, and the width of 141 follows the page's proportions.
                var p = Printing.Preview(Pdf.Make(s.Dir, "a.pdf", 2), 200, true, 5);
                Assert.Equal(1, p.Page);   // clamped to the last page
                Assert.Equal(new[] { 141, 200 }, new[] { p.Image.Width, p.Image.Height });
                var c = p.Image.GetPixel(70, 100);
                Assert.True(c.R == c.G && c.G == c.B && c.R < 200, c.ToString());
            }
        }

        [Fact]
        public void PapersAreFoundByNameThenBySizeAndShownInMillimetres()
        {
            var a4 = new PaperSize("A4", 827, 1169);
            var list = new List<PaperSize> { new PaperSize("Letter", 850, 1100), a4 };
            // A name match ignores case and the stored size.
            Assert.Same(a4, Printing.FindPaper(list, "a4|1|1"));
            // The name does not match, but 830 × 1166 is within a few hundredths of an inch of 827
            // × 1169, so the size match finds A4.
            Assert.Same(a4, Printing.FindPaper(list, "A4 용지|830|1166"));
            // Without the size fields there is nothing to match by size, so a name miss gives
            // null.
            Assert.Null(Printing.FindPaper(list, "A4 용지"));
            Assert.Null(Printing.FindPaper(list, ""));
            // PaperSize works in hundredths of an inch: 827 → 210.06 mm → 210, and 1169 → 296.9 mm
            // → 297.
            Assert.Equal("A4 (210 × 297 mm)", Printing.PaperText(a4));
            // A name that already carries its size is shown unchanged, without a second size in
            // brackets.
            Assert.Equal("100 x 150 mm", Printing.PaperText(new PaperSize("100 x 150 mm", 394, 591)));
        }

        [Fact]
        public void NamesSortNaturallyWithPathsBreakingTies()
        {
            // The file name decides first and numbers compare by value, so 2 comes before 10 even
            // though /b sorts after /a.
            Assert.True(Printing.CompareName("/b/2.pdf", "/a/10.pdf") < 0);
            // The names differ only in case, so they compare equal and the path breaks the tie.
            Assert.True(Printing.CompareName("/a/x.pdf", "/b/X.pdf") < 0);
        }
    }
}
