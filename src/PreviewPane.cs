/*
 * Hosts one PreviewBox with page navigation, a per-page skip toggle and labels, and feeds it page
 * images rendered in the background. SetFiles and ShowFile pick the current file, Turn steps
 * across pages and into neighbouring files, and every change ends in ShowNow. ShowNow refreshes
 * the labels and either shows a cached page or starts Load. Load renders through Printing.Preview
 * behind a semaphore shared by all panes, records the file's page count and hands the result to
 * Put, which keeps a bounded cache evicted oldest first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// 미리보기 칸 하나 — 쪽 단위 캐시 + 파일 끝과 다음 파일 앞의 자연 연결.
    /// </summary>
    class PreviewPane : Panel
    {
        /// <summary>
        /// Cache limit in entries; Put evicts the oldest keys beyond it, except the page on screen.
        /// </summary>
        const int Keep = 40;   // 보관할 쪽 수
        /// <summary>
        /// The semaphore is static, so rendering is serialized across every pane instance, not just
        /// within one.
        /// </summary>
        static readonly SemaphoreSlim gate = new SemaphoreSlim(1); // 미리보기 드로잉은 1개씩
        readonly bool fileLine;
        readonly ToolTip tip;
        readonly PreviewBox box;
        readonly Label nameLabel;
        readonly Label noLabel;
        readonly Label fileLabel;
        readonly NavButton prev;
        readonly NavButton next;
        readonly SkipButton btnSkip;
        /// <summary>쪽 뺌 상태 — 경로별로 뺀 쪽 인덱스</summary>
        readonly Dictionary<string, HashSet<int>> skipped = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// SkipChanged fires after every toggle; FileShown fires only when Turn lands in a
        /// different file.
        /// </summary>
        public event Action SkipChanged;
        public event Action<string> FileShown;
        string path;
        int page;
        bool gray;
        /// <summary>
        /// Set once the user navigates or picks a file; from then on SetFiles keeps the current
        /// file instead of snapping back to the first one.
        /// </summary>
        bool moved;
        string empty = "";
        List<string> files = new List<string>();
        /// <summary>
        /// Images are keyed by Key(path, page); the key ignores greyscale, which is why SetGray
        /// clears the whole cache.
        /// </summary>
        readonly Dictionary<string, PreviewInfo> cache = new Dictionary<string, PreviewInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache keys in insertion order, oldest first, used by Put for eviction.
        /// </summary>
        readonly LinkedList<string> order = new LinkedList<string>();
        /// <summary>
        /// Page counts outlive cache eviction and ClearCache, so navigation can still pick a known
        /// last page.
        /// </summary>
        readonly Dictionary<string, int> pageCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds jobs that are waiting or rendering, keyed by page plus the greyscale flag, so the
        /// same request is never started twice.
        /// </summary>
        readonly HashSet<string> loading = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public PreviewPane(ToolTip tip, bool fileLine)
        {
            this.tip = tip;
            this.fileLine = fileLine;
            box = new PreviewBox { Dock = DockStyle.Fill };
            var title = new Label { Text = "미리 보기", Dock = DockStyle.Top, Height = 22, ForeColor = AppInfo.Dim };
            var nav = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                ColumnCount = 3,
                Margin = new Padding(0)
            };
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            prev = new NavButton { Text = "◀", Size = new Size(30, 26), TabStop = false, UseVisualStyleBackColor = true, Margin = new Padding(0, 3, 0, 0), Enabled = false };
            next = new NavButton { Text = "▶", Size = new Size(30, 26), TabStop = false, UseVisualStyleBackColor = true, Margin = new Padding(0, 3, 0, 0), Enabled = false };
            noLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Ui.Bold,
                Margin = new Padding(0, 3, 0, 0)
            };
            prev.Click += (s, e) => Turn(-1);
            next.Click += (s, e) => Turn(1);
            tip.SetToolTip(prev, "앞 쪽");
            tip.SetToolTip(next, "다음 쪽 (마지막 쪽이면 다음 파일)");
            nav.Controls.Add(prev, 0, 0);
            nav.Controls.Add(noLabel, 1, 0);
            nav.Controls.Add(next, 2, 0);
            nameLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(70, 70, 70),
                Font = Ui.Small
            };
            fileLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 18,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = AppInfo.Dim,
                Font = Ui.Small,
                Visible = fileLine
            };
            /* 합치기 모드는 미리보기에서 쪽을 뺄 수 없으니 이 줄을 주지 않습니다. */
            var skipRow = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(0, 6, 0, 2) };
            btnSkip = new SkipButton
            {
                Dock = DockStyle.Fill,
                Text = "이 쪽 빼기",
                Look = ButtonLook.Plain,
                Font = Ui.Font,
                Enabled = false
            };
            btnSkip.Click += (s, e) => ToggleSkip();
            tip.SetToolTip(btnSkip, "이 쪽은 출력하지 않습니다 (다시 누르면 다시 넣기)");
            skipRow.Controls.Add(btnSkip);
            // The Fill control is added first and the edge-docked ones after it. WinForms docks
            // later-added controls closer to the edge, so in the file-line layout the file counter
            // ends at the very bottom, with the name, skip row and navigation stacked above it.
            Controls.Add(box);
            Controls.Add(title);
            if (fileLine)
            {
                Controls.Add(nav);
                Controls.Add(skipRow);
                Controls.Add(nameLabel);
                Controls.Add(fileLabel);
            }
            else
            {
                /* 합치기 모드 — 내비는 파일명 밑, 그보다 더 안쪽에 쪽 표시 */
                Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 4 });
                // In this layout the spacer sits just below the preview, and the navigation row
                // ends at the very bottom.
                Controls.Add(nameLabel);
                Controls.Add(nav);
            }
        }

        /// <summary>지금 보는 파일 (제자리)</summary>
        public string Current => path;

        /// <summary>파일의 뺀 쪽 — 없거나 비었으면 null</summary>
        public HashSet<int> SkippedOf(string p)
        {
            HashSet<int> h;
            // Returns a copy, so callers cannot change the pane's skip state through it. A file
            // whose set became empty after toggling pages back also gives null.
            return p != null && skipped.TryGetValue(p, out h) && h.Count > 0 ? new HashSet<int>(h) : null;
        }

        /// <summary>뺀 쪽의 총 개수</summary>
        public int SkippedTotal => skipped.Values.Sum(h => h.Count);

        /// <summary>
        /// A negative page, meaning the last page is still unresolved, is never reported as
        /// skipped.
        /// </summary>
        bool IsSkipped(string p, int pg)
        {
            HashSet<int> h;
            return p != null && pg >= 0 && skipped.TryGetValue(p, out h) && h.Contains(pg);
        }

        void ToggleSkip()
        {
            if (path == null || page < 0) return;
            HashSet<int> h;
            if (!skipped.TryGetValue(path, out h)) skipped[path] = h = new HashSet<int>();
            // Remove fails only when the page was not skipped, so one call flips the state. For
            // example, page 2 becomes skipped on the first press; on the second press it is
            // removed again and the empty set stays in the dictionary.
            if (!h.Remove(page)) h.Add(page);
            // ShowNow runs before the event, so the button and labels already show the new state
            // when listeners read SkippedOf or SkippedTotal.
            ShowNow();
            SkipChanged?.Invoke();
        }

        /// <summary>지금 보는 쪽 (1부터, 모르면 -1) — 재생성할 때 같은 쪽을 잡는 데 씁니다</summary>
        public int CurrentPage => page >= 0 ? page + 1 : -1;

        /// <summary>파일이 없을 때 칸에 보일 말</summary>
        public string EmptyText
        {
            get => empty;
            set
            {
                empty = value ?? "";
                // With files present this text is not on screen, so no redraw is needed.
                if (files.Count == 0) ShowNow();
            }
        }

        /// <summary>표시할 파일 목록 (order 순서대로). 지금 보던 파일이 사라지지 않으면 지키고, 사라졌으면 첫 파일.</summary>
        public void SetFiles(IEnumerable<string> list)
        {
            files = new List<string>(list);
            string want = files.Count > 0 ? files[0] : null;
            // The current file is replaced when there is none, when it has left the list, or when
            // the user never navigated and it is no longer the first entry. For example, a file
            // added at the front pulls an untouched pane to it, but not a pane the user has moved.
            if (path == null || IndexOf(path) < 0 || (!moved && !string.Equals(path, want, StringComparison.OrdinalIgnoreCase)))
            {
                path = want;
                page = 0;
            }
            ShowNow();
        }

        /// <summary>선택한 파일로 — 여전히 목록에 있으면 바꾸고 첫 쪽</summary>
        public void ShowFile(string p)
        {
            // Picking the file already shown is ignored, so its current page is kept instead of
            // resetting to the first.
            if (p == null || IndexOf(p) < 0 || string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return;
            path = p;
            page = 0;
            moved = true;   // 사용자가 고른 파일 — 새로 바뀌는 목록에 끌려가지 않게
            ShowNow();
        }

        public void SetPaper(SizeF paper, bool fit) => box.SetPaper(paper, fit);

        /// <summary>흑백이면 회색조로 그립니다</summary>
        public void SetGray(bool g)
        {
            if (g == gray) return;
            gray = g;
            ClearCache();   // 색이 달라진 그림을 쓰면 흑백을 골라도 색으로 나옵니다
            ShowNow();
        }

        int IndexOf(string p) => files.FindIndex(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Builds cache keys such as "a.pdf|3"; the page is zero-based.
        /// </summary>
        static string Key(string p, int pg) => p + "|" + pg;

        /// <summary>이미 아는 파일의 쪽 수 — page = -1(마지막 쪽)을 고를 때 씁니다. 모르면 0.</summary>
        int PagesOf(string p) => p != null && pageCount.TryGetValue(p, out var n) ? n : 0;

        void Turn(int d)
        {
            int i = IndexOf(path);
            if (i < 0) return;
            int pages = PagesOf(path);
            if (page < 0) return;   /* 마지막 쪽을 기다리는 중 — 앞뒤로 움직이지 않습니다 */
            string before = path;
            // Any attempted step marks the pane as moved, even one that then returns at the first
            // or last page.
            moved = true;
            if (d > 0)
            {
                // A file whose page count is not yet known is treated as having no further page,
                // so ▶ moves on to the next file.
                if (pages > 0 && page < pages - 1) page++;
                else if (i < files.Count - 1)
                {
                    path = files[i + 1];
                    page = 0;   /* 파일이 바뀌면 그 파일의 첫 쪽 */
                }
                else return;
            }
            else
            {
                if (page > 0) page--;
                else if (i > 0)
                {
                    path = files[i - 1];
                    /* 앞 파일로 넘어갈 때는 그 파일의 마지막 쪽 — 알고 있으면 그 쪽,
                       모르면 -1(= 마지막 쪽)로 두고 불러온 뒤 정합니다. */
                    int prevPages = PagesOf(path);
                    // With three known pages, the previous file opens at index 2; an unknown count
                    // leaves -1 for Load to resolve.
                    page = prevPages > 0 ? prevPages - 1 : -1;
                }
                else return;
            }
            ShowNow();
            /* 다른 파일로 넘어왔음을 알립니다 */
            if (!string.Equals(before, path, StringComparison.OrdinalIgnoreCase)) FileShown?.Invoke(path);
        }

        void ShowNow()
        {
            // Every UI refresh goes through here. A null or unlisted path clears all labels and
            // disables navigation and the skip button.
            int i = IndexOf(path);
            if (i < 0)
            {
                box.SetPage(null, empty);
                nameLabel.Text = "";
                fileLabel.Text = "";
                noLabel.Text = "– ";
                prev.Enabled = next.Enabled = false;
                box.Skipped = false;
                SetSkipLook(false, false);
                return;
            }
            int pages = PagesOf(path);
            string name = Path.GetFileName(path);
            tip.SetToolTip(nameLabel, name);   // 줄임표로 잘려도 전체 이름을 봅니다
            int nSkip = skipped.TryGetValue(path, out HashSet<int> ss) ? ss.Count : 0;
            fileLabel.Text = $"파일 {i + 1} / {files.Count}" + (nSkip > 0 ? $" · 뺀 쪽 {nSkip}개" : "");
            fileLabel.ForeColor = nSkip > 0 ? AppInfo.Accent : AppInfo.Dim;
            PreviewInfo info = null;
            if (page >= 0) cache.TryGetValue(Key(path, page), out info);
            // An error result counts as having no skippable page: the skip button is disabled and
            // the skipped look is suppressed.
            bool broken = info?.Error != null;
            bool off = !broken && IsSkipped(path, page);
            box.Skipped = off;
            SetSkipLook(off, page >= 0 && !broken);
            nameLabel.Text = fileLine || pages <= 0 ? name : $"{name} · {pages}쪽";
            // Counter examples: page 2 of 5 shows "3 / 5"; page -1 with 5 known pages shows "5 /
            // 5"; an unknown count shows an ellipsis; an error shows a dash.
            noLabel.Text = broken ? "– " : pages > 0 ? $"{(page < 0 ? pages : page + 1)} / {pages}" : "…";
            // ◀ is enabled on any page after the first and on every page of later files. ▶ needs
            // either a known count with a following page or a following file.
            prev.Enabled = page > 0 || i > 0;
            next.Enabled = (pages > 0 && page >= 0 && page < pages - 1) || i < files.Count - 1;
            if (info != null)
                box.SetPage(info, broken ? "미리 볼 수 없음\n" + info.Error : "");
            else
            {
                box.SetPage(null, "불러오는 중…");
                // Passing now as true makes the finished load redraw even if the page index
                // changed meanwhile, for example when -1 resolves to a real page.
                Load(path, page, true);
            }
            /* 다음 쪽도 미리 부릅니다 */
            if (info != null && !broken && pages > 0 && page < pages - 1)
                Load(path, page + 1, false);
        }

        /// <summary>
        /// Sets the skip button's text, look, font and tooltip together, so they always agree with
        /// the skipped state.
        /// </summary>
        void SetSkipLook(bool off, bool enabled)
        {
            btnSkip.Text = off ? "다시 넣기" : "이 쪽 빼기";
            btnSkip.Look = off ? ButtonLook.Primary : ButtonLook.Plain;
            btnSkip.Font = off ? Ui.Bold : Ui.Font;
            btnSkip.Enabled = enabled;
            tip.SetToolTip(btnSkip, off ? "이 쪽을 다시 출력합니다" : "이 쪽은 출력하지 않습니다 (다시 누르면 다시 넣기)");
        }

        /// <summary>
        /// Called from the UI thread, and its awaits resume there, so the fields it reads and
        /// writes after each await are touched on that thread.
        /// </summary>
        async void Load(string p, int pg, bool now)
        {
            bool g = gray;   /* 부르는 동안 흑백을 바꿔도 엉뚱한 그림을 캐시에 넣지 않게 */
            string key = Key(p, pg);
            string job = key + "|" + g;   /* 색상이 다른 그림도 따로 부릅니다 */
            // Returns when the page is already cached or the same page and colour mode is already
            // queued; HashSet.Add returning false detects the duplicate.
            if (cache.ContainsKey(key) || !loading.Add(job)) return;
            // The render size is 300 multiplied by Ui.K(this).
            int px = (int)(300 * Ui.K(this));
            PreviewInfo info = null;
            /* 미리보기는 한 번에 하나씩 그립니다 — 차례가 오면 아직 필요한 쪽인지 다시 확인합니다 */
            await gate.WaitAsync();
            try
            {
                // The empty branches skip rendering when the pane is gone, when the colour mode
                // changed, or when the user has moved away from both this page and the one before
                // it.
                if (IsDisposed || g != gray) { }
                else if (!string.Equals(p, path, StringComparison.OrdinalIgnoreCase)
                    || (pg != page && pg != page + 1)) { }
                /* page = -1이면 마지막 쪽을 고른 것 — 맨 끝 쪽을 부릅니다 */
                else info = await Task.Run(() => Printing.Preview(p, px, g, pg < 0 ? int.MaxValue : pg));
            }
            finally
            {
                gate.Release();
                // Both steps run even if rendering throws, so later requests are not blocked.
                loading.Remove(job);   /* 실패해도 다시 부를 수 있게 */
            }
            if (info == null) return;
            /* 부르는 동안 흑백을 바꿨다면 이 그림은 옛 색입니다 — 캐시에 넣으면 고친 색을
               골라도 옛 흑백으로 나옵니다 */
            if (IsDisposed || g != gray) { info.Image?.Dispose(); return; }
            /* 쪽 수는 다른 쪽 내비의 근거이니 파일이 바뀌어도 잃지 않게 갑니다 */
            if (info.Pages > 0) pageCount[p] = info.Pages;
            // A success is stored under the page actually returned, so a -1 request lands under
            // the real last index. A failure is stored under the requested page, or 0 for -1, so
            // ShowNow finds the error instead of reloading.
            Put(Key(p, info.Error == null ? info.Page : Math.Max(0, pg)), info);
            if (!string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                return;
            /* 마지막 쪽을 고른 경우 — 불러온 실제 쪽 번호로 정합니다.
               이렇게 해 두지 않으면 page = -1이 끝까지 남아 ◀가 켜지지 않습니다 */
            if (page < 0 && pg < 0) page = info.Error == null ? info.Page : 0;
            // A prefetch of the next page only redraws if the user has already stepped onto it.
            if (pg == page || now) ShowNow();
        }

        /// <summary>
        /// Replacing an existing key disposes the old image unless it is the same object, and moves
        /// the key to the newest position.
        /// </summary>
        void Put(string key, PreviewInfo info)
        {
            PreviewInfo old;
            if (cache.TryGetValue(key, out old))
            {
                if (!ReferenceEquals(old, info)) old.Image?.Dispose();
                order.Remove(key);
            }
            cache[key] = info;
            order.AddLast(key);
            // The protected key comes from the current fields, not from key, so a freshly stored
            // prefetch can still be evicted but the visible page cannot; an unresolved -1 page
            // protects nothing.
            string keep = page < 0 || path == null ? null : Key(path, page);
            while (order.Count > Keep)
            {
                string k = order.First.Value;
                order.RemoveFirst();
                // Re-appending the protected key lets the loop move on to the next oldest. With
                // more than 40 unique keys present, another key is always there to evict.
                if (k == keep) { order.AddLast(k); continue; }   /* 지금 쪽은 지킵니다 */
                PreviewInfo o;
                if (cache.TryGetValue(k, out o)) { o.Image?.Dispose(); cache.Remove(k); }
            }
        }

        void ClearCache()
        {
            // Disposes every cached image; page counts and skip sets are kept.
            foreach (var c in cache.Values) c.Image?.Dispose();
            cache.Clear();
            order.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // Cached images are released only on explicit disposal; a load that finishes later
            // sees IsDisposed and disposes its own image.
            if (disposing) ClearCache();
            base.Dispose(disposing);
        }
    }
}
