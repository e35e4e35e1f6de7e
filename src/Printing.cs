/*
 * Lists installed printers and their paper sizes, renders PDF pages with the Windows PDF renderer,
 * and prints them through System.Drawing.Printing. Printer names are cached for 60 seconds under a
 * lock, because LoadPrinters can run on a background thread while other code reads CachedPrinters.
 * Preview and Print open the document with OpenAsync on the thread pool. Both then go through
 * Render, which asks RenderTileAsync for tiles of at most 4096 pixels and uses Copy to pack them
 * into one bitmap, in grayscale if asked. Print drives a PrintDocument whose PrintPage handler
 * calls DrawPage for each entry of a page sequence, and ErrorText turns any failure into a short
 * user message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;

namespace PdfPrint
{
    static class Printing
    {
        // cache 동기화: 프린터 목록을 백그라운드에서 갱신하므로 서로 다른 스레드에서 읽고 쓴다.
        static readonly object cacheLock = new object();
        /// <summary>
        /// Last list stored by LoadPrinters; null until the first load. It is read and written only
        /// under cacheLock, together with cacheAt.
        /// </summary>
        static PrinterList cache;
        /// <summary>
        /// Local time of the last load; CachedPrinters treats the cache as stale once CacheTtl
        /// seconds have passed.
        /// </summary>
        static DateTime cacheAt;

        /// <summary>
        /// Windows natural string comparison: digit runs compare as numbers, so "p2.pdf" sorts
        /// before "p10.pdf".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int StrCmpLogicalW(string a, string b);

        public static string DefaultPrinter()
        {
            // A fresh PrinterSettings carries the system default printer's name; null or any
            // failure yields an empty string.
            try { return new PrinterSettings().PrinterName ?? ""; } catch { return ""; }
        }

        public static List<string> Installed()
        {
            // Returns an empty list instead of throwing when enumeration fails.
            try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); } catch { return new List<string>(); }
        }

        public static string Resolve(string name)
        {
            var list = CachedPrinters();
            // Keeps the requested name only if it matches an installed printer, ignoring case.
            // Null, empty or unknown names fall back to the cached default, which may itself be
            // empty.
            return !string.IsNullOrEmpty(name) && list.Names.Contains(name, StringComparer.OrdinalIgnoreCase)
                ? name : list.Default;
        }

        // 프린터는 네트워크 프린트 서버에 물어보기도 해 수 초씩 걸릴 수 있으므로 백그라운드에서 읽는다.
        public static PrinterList LoadPrinters()
        {
            TestDelay();
            var list = new PrinterList { Names = Installed(), Default = DefaultPrinter() };
            // Stores the list and its time under one lock so a reader never sees one without the
            // other.
            lock (cacheLock) { cache = list; cacheAt = DateTime.Now; }
            return list;
        }

        /// <summary>
        /// Seconds a cached printer list stays valid.
        /// </summary>
        const int CacheTtl = 60;

        public static PrinterList CachedPrinters()
        {
            // The lock covers only the freshness check, so on a stale or empty cache the reload
            // runs outside it and concurrent callers may each reload; each load replaces the
            // cache.
            lock (cacheLock)
                if (cache != null && (DateTime.Now - cacheAt).TotalSeconds < CacheTtl) return cache;
            return LoadPrinters();
        }

        // 프린터마다 용지 크기가 다르므로 선택된 프린터의 목록을 그때그때 다시 읽는다.
        public static PaperList LoadPapers(string printer)
        {
            TestDelay();
            // An invalid printer gives an empty list and a null default.
            return new PaperList { List = Papers(printer), Default = DefaultPaper(printer) };
        }

        // 테스트: 백그라운드 로드에 인위적으로 지연을 줄 때 쓴다
        static void TestDelay()
        {
            // Sleeps only when the variable parses as a whole number from 1 to 60000 milliseconds;
            // any other value is ignored.
            if (int.TryParse(Environment.GetEnvironmentVariable("IZ_TEST_PRINTER_DELAY"), out int ms) && ms > 0 && ms <= 60000)
                Thread.Sleep(ms);
        }

        public static string PrinterText(string name)
        {
            // A null or empty name stands for the Windows default, shown with the current
            // default's name in parentheses.
            return !string.IsNullOrEmpty(name) ? name : "윈도우 기본 프린터(" + DefaultPrinter() + ")";
        }

        // 이름 중복 제거: 이름이 비었거나 크기가 0인 용지는 제외
        public static List<PaperSize> Papers(string printer)
        {
            var list = new List<PaperSize>();
            try
            {
                var ps = new PrinterSettings { PrinterName = printer };
                // An invalid printer name yields an empty list.
                if (!ps.IsValid) return list;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The first size with a given name wins, with names compared ignoring case. An
                // exception midway returns the sizes gathered so far.
                foreach (PaperSize p in ps.PaperSizes)
                    if (p.Width > 0 && p.Height > 0 && !string.IsNullOrWhiteSpace(p.PaperName) && seen.Add(p.PaperName)) list.Add(p);
            }
            catch { }
            return list;
        }

        public static PaperSize DefaultPaper(string printer)
        {
            try
            {
                var ps = new PrinterSettings { PrinterName = printer };
                // Returns the printer's default page size, or null for an invalid printer or on
                // any error.
                return ps.IsValid ? ps.DefaultPageSettings.PaperSize : null;
            }
            catch { return null; }
        }

        // 실제 선택은 이름|크기로 구분한다.
        public static string PaperKey(PaperSize p) { return p == null ? "" : $"{p.PaperName}|{p.Width}|{p.Height}"; }

        public static PaperSize FindPaper(List<PaperSize> list, string key)
        {
            // Parses a key from PaperKey such as "A4|827|1169" and first looks for the same name,
            // ignoring case. Only if no name matches and the key carried two numeric sizes does it
            // take the first paper whose width and height are each within 4 hundredths of an inch.
            // A bare key like "Letter" leaves sized false, so only the name match applies.
            if (string.IsNullOrEmpty(key) || list == null) return null;
            var f = key.Split('|');
            var name = f[0];
            int w = 0, h = 0;
            bool sized = f.Length >= 3 && int.TryParse(f[1], out w) && int.TryParse(f[2], out h);
            var hit = list.FirstOrDefault(x => string.Equals(x.PaperName, name, StringComparison.OrdinalIgnoreCase));
            if (hit == null && sized)
                hit = list.FirstOrDefault(x => Math.Abs(x.Width - w) <= 4 && Math.Abs(x.Height - h) <= 4);
            return hit;
        }

        public static string PaperText(PaperSize p)
        {
            if (p == null) return "";
            var name = p.PaperName;
            // Names that already seem to state a size (mm, ×, " x ", inch or a quote mark) are
            // shown unchanged.
            if (name.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("×")
                || name.IndexOf(" x ", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("inch", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("\""))
                return name;
            // PaperSize is in hundredths of an inch and one hundredth is 0.254 mm, so 827 x 1169
            // becomes "(210 × 297 mm)".
            return $"{name} ({Math.Round(p.Width * 0.254)} × {Math.Round(p.Height * 0.254)} mm)";
        }

        public static string PaperUsed(string printer, string key)
        {
            // Makes the same choice Print does: the key's paper, otherwise the printer's default;
            // "?" when neither exists.
            var p = FindPaper(Papers(printer), key) ?? DefaultPaper(printer);
            return p?.PaperName ?? "?";
        }

        public static int CompareName(string a, string b)
        {
            // Orders by file name first, so files from different folders interleave by name; the
            // full path only breaks ties.
            var c = StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b));
            return c != 0 ? c : StrCmpLogicalW(a, b);
        }

        // WinRT PDF 렌더러는 스레드 풀에서 실행해야 한다
        static async Task<PdfDocument> OpenAsync(string path)
        {
            // GetFileFromPathAsync needs an absolute path, so relative paths are expanded first.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            // Load errors that ErrorText has no specific text for, where it would just echo the
            // raw message, are rewrapped as InvalidDataException so they report this message;
            // recognised codes pass through unchanged.
            try { return await PdfDocument.LoadFromFileAsync(file); }
            catch (Exception ex) when (ErrorText(ex) == ex.Message) { throw new InvalidDataException("열 수 없는 PDF", ex); }
        }

        public static async Task<int> CountPagesAsync(string path)
        {
            var doc = await OpenAsync(path);
            return (int)doc.PageCount;
        }

        public static async Task<int> CountPagesQueuedAsync(string path)
        {
            // Takes one of the two slots before opening the file and releases it in finally, even
            // when counting throws; ConfigureAwait(false) keeps continuations off the caller's
            // context.
            await countGate.WaitAsync().ConfigureAwait(false);
            try { return await Task.Run(() => CountPagesAsync(path)).ConfigureAwait(false); }
            finally { countGate.Release(); }
        }

        // 쪽 수 세기는 동시에 둘까지만 한다
        static readonly SemaphoreSlim countGate = new SemaphoreSlim(2);

        public static PreviewInfo Preview(string path, int maxPx, bool gray, int pageNo = 0)
        {
            var r = new PreviewInfo();
            try
            {
                // Blocks on the open through Task.Run, so the WinRT awaits run on the thread pool
                // rather than the caller's context.
                var doc = Task.Run(() => OpenAsync(path)).GetAwaiter().GetResult();
                r.Pages = (int)doc.PageCount;
                if (r.Pages < 1) { r.Error = "쪽이 없는 PDF"; return r; }
                // Clamps the index to the document, so -1 shows the first page and a too-large
                // index the last; r.Page reports the page actually shown.
                r.Page = Math.Max(0, Math.Min(r.Pages - 1, pageNo));
                using (var page = doc.GetPage((uint)r.Page))
                {
                    r.W = page.Size.Width;
                    r.H = page.Size.Height;
                    // The longest side becomes maxPx. For example, a 612 x 792 DIP page at maxPx
                    // 400 gives scale 0.505 and a 309 x 400 image. Math.Max(1, ...) guards against
                    // dividing by a zero page size, and W and H are kept at least one pixel.
                    double scale = maxPx / Math.Max(1, Math.Max(r.W, r.H));
                    int W = Math.Max(1, (int)Math.Round(r.W * scale));
                    int H = Math.Max(1, (int)Math.Round(r.H * scale));
                    r.Image = Render(page, 0, 0, r.W, r.H, W, H, gray);
                }
            }
            catch (Exception ex) { r.Error = ErrorText(ex); r.Image = null; }
            return r;
        }

        // 기술적 메시지 대신 사용자에게 바로 필요한 말을 한다. 미리보기·인쇄·요약에서 같이 쓴다.
        public static string ErrorText(Exception ex)
        {
            // Unwraps one level of AggregateException so that errors from waited tasks are matched
            // on the real exception.
            if (ex is AggregateException ag && ag.InnerException != null) ex = ag.InnerException;
            var code = ex.HResult;
            // Checks run in order and the first match decides; type checks and HRESULT checks for
            // the same case return the same text.
            if (code == unchecked((int)0x8007052B) || code == unchecked((int)0x80070056))
                return "암호 PDF";
            if (ex is FileNotFoundException || code == unchecked((int)0x80070002))
                return "파일 없음";
            if (ex is UnauthorizedAccessException || code == unchecked((int)0x80070005))
                return "접근 권한 없음";
            if (code == unchecked((int)0x80070020))
                return "다른 프로그램이 사용 중";
            if (code == unchecked((int)0x8007000E) || ex is OutOfMemoryException)
                return "메모리 부족";
            if (ex is InvalidPrinterException)
                return "프린터를 찾을 수 없음";
            // 열기에서 감싼 오류는 메시지를 그대로 쓴다
            if (ex is InvalidDataException)
                return ex.Message;
            if (ex is Win32Exception)
                return "프린터 오류: " + ex.Message;
            // These generic codes count as an unreadable PDF only after every more specific case
            // has failed; anything left returns the raw message.
            if (code == unchecked((int)0x80004005) || code == unchecked((int)0x8007000D))
                return "열 수 없는 PDF";
            return ex.Message;
        }

        // progress: 쪽마다 보고한다 (사본 번호 포함)
        // toFile(n): n번째 잡을 파일로 인쇄할 경로 (null이면 프린터로 보낸다)
        // skip: 인쇄하지 않을 쪽 인덱스(0부터)
        public static PrintResult Print(string pdf, string printer, Settings s,
            Func<int, string> toFile, IProgress<PrintProgress> progress, CancellationToken ct,
            ICollection<int> skip = null)
        {
            // Returns its outcome in PrintResult rather than throwing: Error, Canceled or Ok is
            // set, and after a finished print Pages, Sheets, Jobs and Log describe the last job.
            var r = new PrintResult();
            try
            {
                var doc = Task.Run(() => OpenAsync(pdf)).GetAwaiter().GetResult();
                int total = (int)doc.PageCount;
                if (total == 0) { r.Error = "쪽이 없는 PDF"; return r; }
                // Indexes are zero-based; skipping {0, 2} in a 4-page file leaves [1, 3].
                var pages = Enumerable.Range(0, total).Where(i => skip == null || !skip.Contains(i)).ToList();
                if (pages.Count == 0)
                {
                    r.Ok = true;
                    // 모든 쪽을 건너뛰면 인쇄 없이 성공으로 본다
                    r.Log = "all pages skipped\n";
                    return r;
                }

                var ps = new PrinterSettings { PrinterName = printer };
                if (!ps.IsValid) { r.Error = "프린터를 찾을 수 없음: " + printer; return r; }

                // Copies are clamped to 1..99, so zero or a negative value prints once.
                int copies = Math.Max(1, Math.Min(99, s.Copies));
                bool duplex = s.Duplex != DuplexMode.Off;
                // 드라이버가 허용하는 사본 수를 넘으면 앱이 사본을 만든다
                bool native = copies == 1 || ps.MaximumCopies >= copies;
                // For example, 3 copies on a driver allowing only 1, with Collate on, give three
                // jobs of the page list each. With Collate off they give one job whose sequence
                // repeats pages. When the driver can make the copies, one job is sent and the
                // driver repeats it.
                int jobs = !native && s.Collate ? copies : 1;
                ps.Copies = (short)(native ? copies : 1);
                ps.Collate = s.Collate;
                // Long-edge binding maps to Duplex.Vertical, short-edge to Duplex.Horizontal; Off
                // prints single-sided.
                ps.Duplex = s.Duplex == DuplexMode.Long ? Duplex.Vertical
                          : s.Duplex == DuplexMode.Short ? Duplex.Horizontal : Duplex.Simplex;

                // 앱이 정렬하지 않은 사본을 만들 때는 쪽마다 사본 수만큼 반복한다
                var seq = (native || s.Collate) ? pages : Uncollated(pages, copies, duplex);
                var paper = FindPaper(Papers(printer), s.Paper);
                // Reports the paper by name, falling back to the printer default when the key
                // finds nothing, which matches what gets printed.
                r.Paper = (paper ?? ps.DefaultPageSettings.PaperSize)?.PaperName ?? "";
                string docName = Path.GetFileName(pdf);
                // Every job reuses ps; only the print-to-file fields change from job to job.
                for (int job = 1; job <= jobs; job++)
                {
                    if (ct.IsCancellationRequested) { r.Canceled = true; return r; }
                    // toFile receives the 1-based job number. A null result sends this job to the
                    // printer and clears any PrintToFile an earlier job set.
                    string file = toFile?.Invoke(job);
                    ps.PrintToFile = file != null;
                    if (file != null) ps.PrintFileName = file;

                    // pos indexes seq and is shared by both handlers below. last starts at the
                    // first real page, so a blank entry always has a source page for its
                    // orientation; seq holds at least one real page because pages is non-empty.
                    int pos = 0, last = seq.First(i => i >= 0);
                    Exception pageError = null;
                    var log = new StringBuilder();
                    using (var printDoc = new PrintDocument
                    {
                        DocumentName = docName, PrinterSettings = ps, PrintController = new StandardPrintController()
                    })
                    {
                        printDoc.DefaultPageSettings.Color = !s.Gray;
                        if (paper != null) printDoc.DefaultPageSettings.PaperSize = paper;
                        // PrintDocument raises this before each PrintPage, so it reads the entry
                        // PrintPage is about to draw. A blank (-1) takes the orientation of the
                        // last drawn page, keeping a blank back in line with its front.
                        printDoc.QueryPageSettings += (o, e) =>
                        {
                            if (paper != null) e.PageSettings.PaperSize = paper;
                            int pno = seq[pos] >= 0 ? seq[pos] : last;
                            // Orientation is chosen per sheet from the PDF page's own proportions.
                            using (var pg = doc.GetPage((uint)pno)) e.PageSettings.Landscape = pg.Size.Width > pg.Size.Height;
                            e.PageSettings.Color = !s.Gray;
                        };
                        printDoc.PrintPage += (o, e) =>
                        {
                            // Cancelling here ends the spool job; the check after Print() then
                            // reports it as canceled.
                            if (ct.IsCancellationRequested) { e.Cancel = true; e.HasMorePages = false; return; }
                            int i = seq[pos];
                            progress?.Report(new PrintProgress { File = pdf, Page = pos + 1, Pages = seq.Count, Copy = job, Copies = jobs });
                            string info;
                            try
                            {
                                if (i >= 0)
                                {
                                    using (var page = doc.GetPage((uint)i)) info = DrawPage(e, page, s.Fit, s.Gray);
                                    log.Append(info.Length > 0 ? info.TrimEnd('\n') : "page -").Append($" src={i + 1}\n");
                                    last = i;
                                }
                                else log.Append("blank\n");
                            }
                            catch (Exception ex) { pageError = ex; e.Cancel = true; e.HasMorePages = false; return; }
                            // pos advances only after an entry is handled, so when Print() returns
                            // it equals the number of sequence entries printed, which becomes
                            // Sheets.
                            e.HasMorePages = ++pos < seq.Count;
                        };
                        printDoc.Print();
                    }
                    // The first page error ends the whole print, and later jobs are not started.
                    if (pageError != null) { r.Error = ErrorText(pageError); return r; }
                    if (ct.IsCancellationRequested) { r.Canceled = true; return r; }
                    // These are overwritten by each job, so they end up describing the last one.
                    r.Pages = pages.Count;
                    r.Sheets = pos;
                    r.Jobs = job;
                    r.Log = log.ToString();
                }
                r.Ok = true;
            }
            catch (OperationCanceledException) { r.Canceled = true; }
            catch (Exception ex) { r.Error = ErrorText(ex); }
            return r;
        }

        // 정렬하지 않은 사본의 쪽 순서: 양면이면 두 쪽씩 사본 수만큼 반복한다 [P1,P2, P1,P2, P3,-1, P3]
        // 양면에서 한 쪽만 남으면 사본 사이에 빈 뒷면을 넣는다. 빈 자리는 원본 쪽이 아니므로 -1이다
        public static List<int> Uncollated(List<int> pages, int copies, bool duplex)
        {
            // Example: pages [0,1,2] with 2 copies give [0,1,0,1,2,-1,2] in duplex and
            // [0,0,1,1,2,2] in simplex. No blank follows the final copy of a lone page.
            var list = new List<int>();
            int per = duplex ? 2 : 1;
            for (int i = 0; i < pages.Count; i += per)
            {
                var set = pages.Skip(i).Take(per).ToList();
                for (int c = 0; c < copies; c++)
                {
                    list.AddRange(set);
                    if (duplex && set.Count == 1 && c < copies - 1)
                        list.Add(-1);  // 앞면 한 장만 남은 쪽 뒤에는 빈 뒷면을 넣는다
                }
            }
            return list;
        }

        // 쪽 하나를 그린다.
        // 출력 픽셀: 기준 300DPI이나 픽셀 수가 상한을 넘으면 그에 맞춰 낮춘다
        const int TileMax = 4096;
        /// <summary>
        /// Upper bound on the output pixel count W*H for one page.
        /// </summary>
        const long PixelsMax = 40000000L;
        static string DrawPage(PrintPageEventArgs e, PdfPage page, bool fit, bool gray)
        {
            var g = e.Graphics;
            // On a printer the Display unit is hundredths of an inch, the same unit as PageBounds
            // and the hard margins.
            g.PageUnit = GraphicsUnit.Display;
            var region = g.VisibleClipBounds;
            if (region.Width <= 0 || region.Height <= 0) region = e.PageBounds;  // Mono: 인쇄 페이지의 클립이 비어 있다
            // PDF page sizes are in 1/96 inch; this converts them to hundredths of an inch, so 612
            // DIPs become 637.5.
            float pw = (float)(page.Size.Width / 96.0 * 100), ph = (float)(page.Size.Height / 96.0 * 100);
            RectangleF dest;
            if (fit)
            {
                // Scales to fit the printable region and centres it. For example, a region of 800
                // x 1050 and a 637.5 x 825 page give sc 1.2549, a target of 800 x 1035.3 and a top
                // offset of 7.35.
                float sc = Math.Min(region.Width / pw, region.Height / ph);
                dest = new RectangleF(region.X + (region.Width - pw * sc) / 2, region.Y + (region.Height - ph * sc) / 2, pw * sc, ph * sc);
            }
            else
            {
                var b = e.PageBounds;
                // Prints at actual size, centred on the physical sheet. The hard margins are
                // subtracted because drawing coordinates start at the printable corner, not at the
                // sheet edge.
                dest = new RectangleF((b.Width - pw) / 2 - e.PageSettings.HardMarginX,
                                      (b.Height - ph) / 2 - e.PageSettings.HardMarginY, pw, ph);
            }
            // Only the part of the target inside the printable region is rendered, since the rest
            // would be clipped anyway.
            var draw = RectangleF.Intersect(dest, region);
            if (draw.Width < 1 || draw.Height < 1) return "";  // 완전히 범위 밖 (렌더러에 0x0을 넘기지 않는다)
            // Maps the visible part back into page DIPs, so the renderer draws only that source
            // rectangle.
            double sx = (draw.X - dest.X) / dest.Width * page.Size.Width;
            double sy = (draw.Y - dest.Y) / dest.Height * page.Size.Height;
            double sw = draw.Width / dest.Width * page.Size.Width;
            double sh = draw.Height / dest.Height * page.Size.Height;
            // 큰 쪽은 픽셀 수가 지나치게 커지므로 픽셀 상한으로 막는다.
            double outDpi = AppInfo.Dpi;
            // Pixel size is the drawn size in inches times the output DPI.
            int W = (int)Math.Round(draw.Width / 100.0 * outDpi), H = (int)Math.Round(draw.Height / 100.0 * outDpi);
            if ((long)W * H > PixelsMax)
            {
                // Scales both sides by the square root of the ratio, so W*H falls to about
                // PixelsMax with the aspect kept. For example, 80,000,000 pixels give k ≈ 0.707,
                // and outDpi drops by the same factor for the log line.
                double k = Math.Sqrt((double)PixelsMax / ((long)W * H));
                W = (int)(W * k); H = (int)(H * k); outDpi *= k;
            }
            W = Math.Max(1, W); H = Math.Max(1, H);
            using (var bmp = Render(page, sx, sy, sw, sh, W, H, gray))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(bmp, draw);  // 그래픽 크기(1/100인치)에 맞춰 그린다
            }
            // 진단 로그: 같은 설정인데 출력이 다를 때 원인을 추적한다
            return $"page {(e.PageSettings.Landscape ? "L" : "P")} paper={e.PageBounds.Width}x{e.PageBounds.Height} draw={draw.Width:0}x{draw.Height:0} px={W}x{H} dpi={outDpi:0}\n";
        }

        // 자리에 보이는 영역만 그린다: 큰 쪽에서는 실제로 쓰이는 픽셀만 렌더러에 요청한다.
        // 큰 비트맵은 4096 픽셀 타일씩 그려 맞춘다
        static Bitmap Render(PdfPage page, double sx, double sy, double sw, double sh, int W, int H, bool gray)
        {
            // The 32bpp RGB format has no alpha, and Copy writes every pixel opaque.
            var bmp = new Bitmap(W, H, PixelFormat.Format32bppRgb);
            bmp.SetResolution(AppInfo.Dpi, AppInfo.Dpi);
            // 출력 픽셀 하나당 소스 크기
            double kx = sw / W, ky = sh / H;
            var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
            // Tiles cover the bitmap row by row and edge tiles are smaller; for example, W 5000
            // gives tile widths of 4096 and 904.
            for (int y = 0; y < H; y += TileMax)
                for (int x = 0; x < W; x += TileMax)
                {
                    int w = Math.Min(TileMax, W - x), h = Math.Min(TileMax, H - y);
                    // Blocks on each tile through Task.Run, the same way OpenAsync is called.
                    var tile = Task.Run(() => RenderTileAsync(page, sx + x * kx, sy + y * ky, w * kx, h * ky, w, h)).GetAwaiter().GetResult();
                    Copy(tile.Data, tile.W, tile.H, data, x, y, w, h, gray);
                }
            }
            catch { bmp.UnlockBits(data); bmp.Dispose(); throw; }
            // On success the bitmap is unlocked and handed to the caller, which disposes it.
            bmp.UnlockBits(data);
            return bmp;
        }

        // Data는 픽셀당 4바이트(BGRA)
        static async Task<Tile> RenderTileAsync(PdfPage page, double x, double y, double w, double h, int pw, int ph)
        {
            // Renders the given page rectangle, in DIPs, to pw x ph pixels as an in-memory BMP. It
            // then decodes the BMP to BGRA8, ignoring alpha, EXIF orientation and colour
            // management, and returns the size the decoder reports, which may differ from the one
            // requested.
            var opt = new PdfPageRenderOptions
            {
                SourceRect = new Windows.Foundation.Rect(x, y, w, h),
                DestinationWidth = (uint)pw,
                DestinationHeight = (uint)ph,
                BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },  // 투명 부분을 흰색으로
                BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
            };
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                await page.RenderToStreamAsync(stream, opt);
                // Rewinds the stream after writing so the decoder reads from the start.
                stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                var frame = await decoder.GetPixelDataAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                    new Windows.Graphics.Imaging.BitmapTransform(), Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                return new Tile { Data = frame.DetachPixelData(), W = (int)decoder.PixelWidth, H = (int)decoder.PixelHeight };
            }
        }

        /// <summary>
        /// Decoded pixels together with their real width and height.
        /// </summary>
        struct Tile { public byte[] Data; public int W, H; }

        static unsafe void Copy(byte[] src, int srcW, int srcH, BitmapData dst, int dx, int dy, int w, int h, bool gray)
        {
            // Writes the tile into the locked bitmap at (dx, dy), always covering exactly w x h;
            // any rows or columns the tile lacks are filled with white.
            int cw = Math.Min(w, srcW), ch = Math.Min(h, srcH);  // 렌더러는 요청 크기에서 반올림해 1픽셀 모자랄 수 있다
            fixed (byte* p = src)
            {
                for (int row = 0; row < h; row++)
                {
                    // Stride is in bytes, so dividing by 4 gives the row length in 32-bit pixels;
                    // the long cast keeps the offset from overflowing on tall bitmaps.
                    var d = (uint*)dst.Scan0 + (long)(dy + row) * dst.Stride / 4 + dx;
                    if (row >= ch) { for (int c = 0; c < w; c++) d[c] = 0xFFFFFFFFu; continue; }
                    // Source rows are packed without padding, at 4 bytes per pixel.
                    byte* s = p + row * srcW * 4;
                    int cols = 0;
                    for (; cols < cw; cols++)
                    {
                        uint b = s[0], g = s[1], r = s[2];
                        // Weighted luminance with rounding; pure red (255, 0, 0) gives (76245 +
                        // 500) / 1000 = 76.
                        if (gray) { uint y = (r * 299 + g * 587 + b * 114 + 500) / 1000; r = g = b = y; }
                        // Stored as 0xFFRRGGBB, which little-endian memory holds as the B, G, R, A
                        // byte order of the bitmap format.
                        d[cols] = 0xFF000000u | (r << 16) | (g << 8) | b;
                        s += 4;
                    }
                    for (; cols < w; cols++) d[cols] = 0xFFFFFFFFu;
                }
            }
        }
    }
}
