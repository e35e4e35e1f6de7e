// Stand-in for the Windows Runtime PDF API (Windows.Data.Pdf and the few Windows.Storage,
// Windows.Graphics.Imaging, Windows.Foundation and Windows.UI members Printing.cs uses) for
// building and running under Mono. The work is handed to poppler-utils: pdfinfo reads the page
// count and page sizes, pdftoppm renders pages to PNG. Only what Printing.cs calls is here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.UI
{
    struct Color
    {
        public byte A, R, G, B;
    }
}

namespace Windows.Storage
{
    class StorageFile
    {
        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                // Opening once turns a missing read permission into UnauthorizedAccessException, as WinRT does.
                using (File.OpenRead(path)) { }
                return new StorageFile { Path = path };
            });
        }
    }
}

namespace Windows.Storage.Streams
{
    class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public void Seek(ulong position) { Data.Position = (long)position; }

        public void Dispose() { Data.Dispose(); }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    class PdfDocument
    {
        string path;
        Size[] sizes;

        public uint PageCount { get { return (uint)sizes.Length; } }

        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return Task.Run(() =>
            {
                // -l past the last page is clamped by pdfinfo, so one run gives every page.
                var r = Poppler.Run("pdfinfo", "-f", "1", "-l", int.MaxValue.ToString(CultureInfo.InvariantCulture), file.Path);
                string text = Encoding.UTF8.GetString(r.Output);
                if (r.Code != 0)
                {
                    // HRESULT_FROM_WIN32(ERROR_WRONG_PASSWORD) and E_FAIL are what WinRT reports.
                    int hr = r.Error.Contains("Incorrect password") ? unchecked((int)0x8007052B) : unchecked((int)0x80004005);
                    throw new COMException("pdfinfo: " + r.Error.Trim(), hr);
                }
                // Later lines win, so a document title cannot fake the lines pdfinfo writes after it.
                int count = 0;
                var pts = new Dictionary<int, double[]>();
                var rot = new Dictionary<int, int>();
                foreach (var line in text.Split('\n'))
                {
                    Match m;
                    if ((m = Regex.Match(line, @"^Pages:\s+(\d+)")).Success)
                        count = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    else if ((m = Regex.Match(line, @"^Page\s+(\d+)\s+size:\s+([\d.]+)\s+x\s+([\d.]+)")).Success)
                        pts[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)] = new[]
                        {
                            double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                            double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                        };
                    else if ((m = Regex.Match(line, @"^Page\s+(\d+)\s+rot:\s+(\d+)")).Success)
                        rot[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)] = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                var doc = new PdfDocument { path = file.Path, sizes = new Size[count] };
                for (int i = 0; i < count; i++)
                {
                    if (!pts.TryGetValue(i + 1, out var p)) throw new COMException("pdfinfo: no size for page " + (i + 1), unchecked((int)0x80004005));
                    // Points are 1/72 inch and WinRT sizes are 1/96 inch, as displayed after rotation.
                    double w = p[0] * 96 / 72, h = p[1] * 96 / 72;
                    bool turned = rot.TryGetValue(i + 1, out int deg) && deg % 180 == 90;
                    doc.sizes[i] = turned ? new Size(h, w) : new Size(w, h);
                }
                return doc;
            });
        }

        public PdfPage GetPage(uint index)
        {
            if (index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index));
            return new PdfPage(path, (int)index + 1, sizes[index]);
        }
    }

    class PdfPage : IDisposable
    {
        readonly string path;
        readonly int number;

        internal PdfPage(string path, int number, Size size) { this.path = path; this.number = number; Size = size; }

        public Size Size { get; private set; }

        // Renders options.SourceRect (1/96 inch, as displayed) to DestinationWidth x DestinationHeight
        // pixels. pdftoppm crops after rotating, so the rectangle means the same as in WinRT.
        public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            return Task.Run(() =>
            {
                var src = options.SourceRect;
                if (src.Width <= 0 || src.Height <= 0 || options.DestinationWidth == 0 || options.DestinationHeight == 0)
                    throw new ArgumentException("SourceRect and destination size must not be empty.");
                double rx = options.DestinationWidth / (src.Width / 96), ry = options.DestinationHeight / (src.Height / 96);
                var inv = CultureInfo.InvariantCulture;
                // With no output name pdftoppm writes the PNG to stdout ("-" would make a file named "-.png").
                var r = Poppler.Run("pdftoppm", "-f", number.ToString(inv), "-l", number.ToString(inv), "-png", "-singlefile",
                    "-rx", rx.ToString("0.######", inv), "-ry", ry.ToString("0.######", inv),
                    "-x", ((long)Math.Round(src.X / 96 * rx)).ToString(inv), "-y", ((long)Math.Round(src.Y / 96 * ry)).ToString(inv),
                    "-W", options.DestinationWidth.ToString(inv), "-H", options.DestinationHeight.ToString(inv), path);
                if (r.Code != 0 || r.Output.Length == 0)
                    throw new COMException("pdftoppm: " + r.Error.Trim(), unchecked((int)0x80004005));
                stream.Data.SetLength(0);
                stream.Data.Write(r.Output, 0, r.Output.Length);
            });
        }

        public void Dispose() { }
    }

    class PdfPageRenderOptions
    {
        public Rect SourceRect { get; set; }
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        // pdftoppm already paints white paper and always writes PNG, so these two are not used.
        public Windows.UI.Color BackgroundColor { get; set; }
        public Guid BitmapEncoderId { get; set; }
    }

    static class Poppler
    {
        internal class Result { public int Code; public byte[] Output; public string Error; }

        internal static Result Run(string exe, params string[] args)
        {
            var sb = new StringBuilder();
            foreach (var a in args)
                sb.Append(sb.Length > 0 ? " " : "").Append(Quote(a));
            var psi = new ProcessStartInfo(exe, sb.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
            };
            Process p;
            try { p = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Not a printer problem: poppler-utils is missing.
                throw new InvalidOperationException(exe + " could not be started (is poppler-utils installed?): " + ex.Message, ex);
            }
            using (p)
            {
                // stderr is read on another task while stdout is copied, so neither pipe can fill up and block.
                var err = p.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                return new Result { Code = p.ExitCode, Output = output.ToArray(), Error = err.Result };
            }
        }

        // Mono splits the argument string like a POSIX shell: inside double quotes a backslash
        // escapes \ " $ and `.
        static string Quote(string s)
        {
            return "\"" + Regex.Replace(s, @"[\\""$`]", @"\$0") + "\"";
        }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    enum BitmapPixelFormat { Bgra8 = 87 }

    enum BitmapAlphaMode { Ignore = 2 }

    enum ExifOrientationMode { IgnoreExifOrientation = 0 }

    enum ColorManagementMode { DoNotColorManage = 0 }

    static class BitmapEncoder
    {
        public static Guid BmpEncoderId { get { return new Guid("69be8bb4-d66d-47c8-865a-ed1589433782"); } }
    }

    class BitmapTransform
    {
    }

    class PixelDataProvider
    {
        readonly byte[] data;

        internal PixelDataProvider(byte[] data) { this.data = data; }

        public byte[] DetachPixelData() { return data; }
    }

    class BitmapDecoder
    {
        byte[] bgra;

        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }

        // Decodes from the stream's current position into packed BGRA rows (width * 4 bytes each).
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            return Task.Run(() =>
            {
                using (var bmp = new Bitmap(stream.Data))
                {
                    int w = bmp.Width, h = bmp.Height;
                    var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    var bgra = new byte[w * h * 4];
                    try
                    {
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * w * 4, w * 4);
                    }
                    finally { bmp.UnlockBits(data); }
                    return new BitmapDecoder { bgra = bgra, PixelWidth = (uint)w, PixelHeight = (uint)h };
                }
            });
        }

        // Only the form Printing.cs uses: Bgra8, alpha ignored, no transform. Alpha is set opaque.
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            var copy = (byte[])bgra.Clone();
            for (int i = 3; i < copy.Length; i += 4) copy[i] = 255;
            return Task.FromResult(new PixelDataProvider(copy));
        }
    }
}
