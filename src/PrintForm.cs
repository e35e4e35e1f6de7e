/*
 * Collects PDF paths into a dialog, shows a page preview and printer, paper, copies, colour,
 * duplex and scaling choices, then prints the files one at a time on a worker task. Printer and
 * paper lists load asynchronously, and the busy counter keeps the print button disabled until
 * every pending load has finished. Once printing starts the choices are hidden, and files that
 * arrive later wait in a concurrent queue that the print loop drains between files. Progress
 * reports drive the labels and bars. Finish then reports the outcome, may show an update notice
 * from the check started in OnShown, and may close the window on its own. One cancellation source
 * is shared by the cancel button, form closing and the print loop.
 */
using System;
using System.Collections.Concurrent;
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
    /// Single-use print window: the printing flag and the cancellation source are never reset, so
    /// each instance runs at most one print pass.
    /// </summary>
    class PrintForm : Form
    {
        /// <summary>
        /// Width given to the docked preview pane; HidePreview later subtracts whatever width the
        /// pane actually has.
        /// </summary>
        const int PvW = 150;
        /// <summary>
        /// Initial client height, also handed to Shot.Attach; FitHeight only ever shrinks the
        /// window below this.
        /// </summary>
        const int StartHeight = 334;
        readonly Settings settings;
        readonly List<string> files = new List<string>();
        /// <summary>
        /// Case-insensitive set of full paths already accepted. It also records late arrivals, so
        /// the same file is refused even after printing has begun.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by Add while printing is true and drained by the print loop before each file;
        /// being concurrent it tolerates enqueue and dequeue at once.
        /// </summary>
        readonly ConcurrentQueue<string> late = new ConcurrentQueue<string>();
        readonly List<string> failures = new List<string>();
        /// <summary>
        /// One source for the whole form: the cancel button, OnFormClosing and the print loop all
        /// use it, and once canceled it stays canceled.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Time of the last accepted file; StartPrint waits for 1.2 seconds of quiet after it
        /// before sorting.
        /// </summary>
        DateTime lastArrival = DateTime.Now;

        /// <summary>
        /// Set to true in StartPrint and never cleared; it decides whether Add queues files,
        /// whether the cancel button closes or cancels, and which branch UpdateLabels takes.
        /// </summary>
        bool printing;
        /// <summary>
        /// Counts every accepted file, including ones queued while printing, so it can exceed
        /// files.Count until the queue is drained.
        /// </summary>
        int total;
        /// <summary>
        /// Files processed so far, whether they printed, failed or were canceled.
        /// </summary>
        int finished;
        /// <summary>
        /// Only files whose print produced at least one job; fully skipped files are not counted.
        /// </summary>
        int sent;
        /// <summary>
        /// Number of printer or paper loads still in flight; the print button stays disabled while
        /// it is above zero.
        /// </summary>
        int busy;
        /// <summary>
        /// Update check started in OnShown; Finish waits up to two seconds for its result.
        /// </summary>
        Task<string> upd;

        PreviewPane pv;
        /// <summary>
        /// Page count per full path; a failed count is stored as 0 so the total can still be shown.
        /// </summary>
        readonly Dictionary<string, int> pageCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        TableLayoutPanel updRow;
        Label updLabel;

        /// <summary>
        /// Build must run before Add, because Add writes to the title label. LoadPrinters returns
        /// at its first await, so the constructor finishes while the printers are still loading.
        /// </summary>
        public PrintForm(Settings s, string first)
        {
            settings = s;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Iz pdf Print";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, StartHeight);
            BackColor = Color.FromArgb(243, 243, 243);
            // The window stays above other windows, including the one the files were sent from.
            TopMost = true;
            Build();
            ResumeLayout(false);
            PerformLayout();
            Shot.Attach(this, new Size(620, StartHeight));
            // The first path goes through the same checks as later ones, so a non-PDF or
            // unreadable path leaves the list empty.
            Add(first);
            LoadPrinters();
        }

        Label title;
        Label pageInfo;
        Label hint;
        Label fileLabel;
        Label allLabel;
        NumericUpDown numCopies;
        CheckBox chkCollate;
        RadioButton rbColor, rbGray;
        RadioButton rbFit, rbReal;
        ComboBox cboDuplex;
        ComboBox cboPrinter;
        ComboBox cboPaper;
        TableLayoutPanel pickRow;
        ProgressBar fileBar, allBar;
        Button btnGo, btnCancel, btnReport, btnGet;
        TextBox failBox;

        /// <summary>
        /// Stacks every section in a one-column table, one auto-sized row per entry in parts, and
        /// docks the preview pane to its left. Rows that are hidden collapse, which is how the
        /// layout changes once printing starts.
        /// </summary>
        void Build()
        {
            // Left-anchored caption for the first column of the settings table.
            Label Cap(string t) => new Label
            {
                Text = t,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 14, 0),
            };
            // Non-wrapping row used for the controls in the second column of the settings table.
            FlowLayoutPanel Flow() => new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 2),
            };
            // Runs first so pv exists before the paper handlers and the UpdatePreviewPaper call
            // below use it.
            BuildPreview();
            var lay = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(18, 14, 18, 12),
            };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            title = new Label { AutoSize = true, Font = Ui.BigBold, Margin = new Padding(0) };
            pageInfo = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(8, 3, 0, 0) };
            head.Controls.Add(title);
            head.Controls.Add(pageInfo);

            // 어디에 어떻게 출력할지 (세로로 나란히), 출력하면 표 전체가 사라집니다
            pickRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
            };
            pickRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Six auto rows: printer, paper, copies, colour, duplex and size, in the order they
            // are added below.
            for (int i = 0; i < 6; i++) pickRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            cboPrinter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
            };
            cboPaper = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
            };
            pickRow.Controls.Add(Cap("프린터"), 0, 0);
            pickRow.Controls.Add(cboPrinter, 1, 0);
            pickRow.Controls.Add(Cap("용지"), 0, 1);
            pickRow.Controls.Add(cboPaper, 1, 1);

            var copiesRow = Flow();
            // The initializer sets Minimum and Maximum before Value, and Value is clamped because
            // NumericUpDown throws on an out-of-range value; a saved 0 becomes 1 and 150 becomes
            // 99.
            numCopies = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 99,
                Width = 60,
                TextAlign = HorizontalAlignment.Right,
                Margin = new Padding(0, 1, 6, 1),
                Value = Math.Max(1, Math.Min(99, settings.Copies)),
            };
            chkCollate = new CheckBox
            {
                Text = "1부씩 묶어서",
                AutoSize = true,
                Checked = settings.Collate,
                Margin = new Padding(0, 3, 0, 0),
            };
            tip.SetToolTip(chkCollate, "켜면 1,2,3 → 1,2,3 / 끄면 같은 쪽끼리 1,1,2,2…");
            copiesRow.Controls.Add(numCopies);
            copiesRow.Controls.Add(new Label { Text = "부", AutoSize = true, Margin = new Padding(0, 4, 18, 0) });
            copiesRow.Controls.Add(chkCollate);

            var colorRow = Flow();
            rbColor = new RadioButton { Text = "컬러", AutoSize = true, Checked = !settings.Gray, Margin = new Padding(0, 3, 18, 0) };
            rbGray = new RadioButton { Text = "흑백", AutoSize = true, Checked = settings.Gray, Margin = new Padding(0, 3, 0, 0) };
            colorRow.Controls.Add(rbColor);
            colorRow.Controls.Add(rbGray);

            var duplexRow = Flow();
            cboDuplex = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200,
                Margin = new Padding(0, 1, 10, 1),
            };
            cboDuplex.Items.AddRange(new object[] { "단면", "양면 (긴 쪽으로 넘김)", "양면 (짧은 쪽으로 넘김)" });
            // The enum's numeric value is used as the item index, so the three items must stay in
            // the same order as DuplexMode.
            cboDuplex.SelectedIndex = (int)settings.Duplex;
            duplexRow.Controls.Add(cboDuplex);
            duplexRow.Controls.Add(new Label
            {
                Text = "양면이 안 되는 프린터는 단면",
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Font = Ui.Small,
                Margin = new Padding(0, 6, 0, 0),
            });

            var sizeRow = Flow();
            rbFit = new RadioButton { Text = "용지에 맞춤", AutoSize = true, Checked = settings.Fit, Margin = new Padding(0, 3, 18, 0) };
            rbReal = new RadioButton { Text = "실제 크기 (100%)", AutoSize = true, Checked = !settings.Fit, Margin = new Padding(0, 3, 0, 0) };
            sizeRow.Controls.Add(rbFit);
            sizeRow.Controls.Add(rbReal);

            pickRow.Controls.Add(Cap("매수"), 0, 2);
            pickRow.Controls.Add(copiesRow, 1, 2);
            pickRow.Controls.Add(Cap("색"), 0, 3);
            pickRow.Controls.Add(colorRow, 1, 3);
            pickRow.Controls.Add(Cap("양면"), 0, 4);
            pickRow.Controls.Add(duplexRow, 1, 4);
            pickRow.Controls.Add(Cap("크기"), 0, 5);
            pickRow.Controls.Add(sizeRow, 1, 5);

            // The two radio buttons share a container, so choosing colour also unchecks gray and
            // fires this handler; the same holds for rbFit below. Only the preview changes here;
            // the print settings are read later by Chosen.
            rbGray.CheckedChanged += (s, e) => pv?.SetGray(rbGray.Checked);
            rbFit.CheckedChanged += (s, e) => UpdatePreviewPaper();

            // LastPrinter takes priority over Printer, the same order FillPrinters uses when it
            // picks the selection; here it only feeds the waiting text.
            string savedPrinter = !string.IsNullOrEmpty(settings.LastPrinter) ? settings.LastPrinter : settings.Printer;
            Ui.ShowWaiting(cboPrinter, string.IsNullOrEmpty(savedPrinter) ? "프린터 확인 중…" : savedPrinter + " (확인 중…)");
            Ui.ShowWaiting(cboPaper, "용지 확인 중…");
            // Papers reload only when a PrinterItem is selected. The current paper key is passed
            // first, then the last-used paper and the saved paper, as the wanted papers.
            cboPrinter.SelectedIndexChanged += (s, e) =>
            {
                if (cboPrinter.SelectedItem is PrinterItem)
                    ReloadPapers(Ui.PaperKey(cboPaper), settings.LastPaper, settings.Paper);
            };
            cboPaper.SelectedIndexChanged += (s, e) => UpdatePreviewPaper();
            // The paper list holds no PaperItem yet, so the preview starts with SizeF.Empty.
            UpdatePreviewPaper();

            hint = new Label
            {
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Font = Ui.Small,
                Margin = new Padding(0, 0, 0, 10),
                Visible = false,
            };

            fileLabel = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 4), Visible = false };
            fileBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Margin = new Padding(0, 0, 0, 8), Visible = false };
            allLabel = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 4), Visible = false };
            allBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Margin = new Padding(0, 0, 0, 10), Visible = false };

            failBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Height = 80,
                Visible = false,
                ForeColor = AppInfo.Bad,
                Margin = new Padding(0, 0, 0, 8),
            };

            // The first column takes all the spare width, which pushes the three buttons to the
            // right edge.
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                AutoSize = true,
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++) bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // 좌하단: 로고
            var logo = Ui.LogoBox(tip, 44);
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnReport.Height = 30;
            btnReport.Margin = new Padding(0, 0, 8, 0);
            btnReport.Visible = false;
            // The report form gets the failure list gathered by StartPrint.
            btnReport.Click += (s, e) =>
            {
                using (var f = new ReportForm(settings, failures)) f.ShowDialog(this);
            };

            btnGo = Ui.AccentButton("출력");
            btnGo.Font = Ui.Bold;
            btnGo.Size = new Size(96, 30);
            btnGo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnGo.Margin = new Padding(0, 0, 8, 0);
            btnGo.Click += (s, e) => StartPrint();

            btnCancel = new Button
            {
                Text = "취소",
                Size = new Size(88, 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                UseVisualStyleBackColor = true,
            };
            // Before printing, or once Finish has relabelled the button, a click closes the
            // window. During printing it cancels instead and disables the button so it cannot
            // cancel twice; Finish enables it again.
            btnCancel.Click += (s, e) =>
            {
                if (!printing || btnCancel.Text.StartsWith("닫기")) Close();
                else
                {
                    cts.Cancel();
                    btnCancel.Enabled = false;
                }
            };

            bottom.Controls.Add(logo, 0, 0);
            bottom.Controls.Add(btnReport, 1, 0);
            bottom.Controls.Add(btnGo, 2, 0);
            bottom.Controls.Add(btnCancel, 3, 0);

            // 업데이트 안내줄
            updRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true,
                Visible = false,
                BackColor = Color.FromArgb(253, 240, 231),
                Padding = new Padding(10, 4, 6, 4),
                Margin = new Padding(0, 0, 0, 10),
            };
            updRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            updRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The border is drawn one pixel inside the bounds so that the right and bottom edges
            // stay visible.
            updRow.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(240, 200, 170)))
                    e.Graphics.DrawRectangle(pen, 0, 0, updRow.Width - 1, updRow.Height - 1);
            };
            updLabel = new Label
            {
                AutoSize = true,
                Font = Ui.Bold,
                ForeColor = AppInfo.AccentDark,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 8, 3),
            };
            btnGet = Ui.AccentButton("받기");
            btnGet.Font = Ui.Bold;
            btnGet.Size = new Size(72, 28);
            btnGet.Margin = new Padding(0);
            // Opens the download page and closes this window.
            btnGet.Click += (s, e) =>
            {
                Ui.OpenUrl(AppInfo.PageUrl);  // 내려받는 곳 = 홈페이지
                Close();
            };
            tip.SetToolTip(btnGet, "홈페이지 내려받기 페이지를 엽니다");
            updRow.Controls.Add(updLabel, 0, 0);
            updRow.Controls.Add(btnGet, 1, 0);

            // Order here is the top-to-bottom row order of the main table.
            var parts = new Control[]
            {
                head,
                pickRow,
                hint,
                fileLabel, fileBar,
                allLabel, allBar,
                failBox,
                updRow,
                bottom,
            };
            lay.RowCount = parts.Length;
            for (int i = 0; i < parts.Length; i++)
            {
                lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                lay.Controls.Add(parts[i], 0, i);
            }

            Controls.Add(lay);
            // Added after the fill-docked table so that docking gives the pane its left strip and
            // the table the rest of the width.
            Controls.Add(pv);   // Left에 도킹
            // Enter starts printing; StartPrint clears this so Enter cannot start a second pass.
            AcceptButton = btnGo;
            CancelButton = btnCancel;
        }

        void BuildPreview()
        {
            pv = new PreviewPane(tip, true)
            {
                Dock = DockStyle.Left,
                Width = PvW,
                Padding = new Padding(14, 14, 10, 12),
            };
            // Draws a divider down the pane's right edge, inset 14 at the top and 12 at the
            // bottom, both scaled by Ui.K.
            pv.Paint += (s, e) =>
            {
                // 미리보기와 설정 사이의 경계선
                float k = Ui.K(pv);
                using (var pen = new Pen(Color.FromArgb(222, 222, 222)))
                    e.Graphics.DrawLine(pen, pv.Width - 1, 14 * k, pv.Width - 1, pv.Height - 12 * k);
            };
            pv.SetGray(settings.Gray);
            // Changing the skipped pages only changes the page summary, which UpdateLabels
            // rebuilds.
            pv.SkipChanged += () => UpdateLabels(null, 0, 0);
        }

        /// <summary>파일명 순서대로 — 출력 순서와 같은 기준입니다.</summary>
        List<string> PreviewOrder()
        {
            // Sorts a copy so the files list keeps arrival order until StartPrint sorts it with
            // the same comparer.
            var r = new List<string>(files);
            r.Sort(Printing.CompareName);
            return r;
        }

        void UpdatePreviewPaper()
        {
            // Paper and fit events can fire before the pane exists.
            if (pv == null) return;
            var p = (cboPaper.SelectedItem as PaperItem)?.Size;
            // When no paper is chosen the pane gets SizeF.Empty; while rbFit does not exist yet,
            // the saved Fit value stands in.
            pv.SetPaper(p == null ? SizeF.Empty : new SizeF(p.Width, p.Height), rbFit?.Checked ?? settings.Fit);
        }

        void ShowPreview()
        {
            // Once printing has started, the preview list is no longer refreshed.
            if (printing || pv == null) return;
            pv.SetFiles(PreviewOrder());
        }

        /// <summary>
        /// Shrinks the window by the pane's width and moves it right by half of that so it stays
        /// centred; a 150-pixel pane gives Width minus 150 and Left plus 75. Only the first call
        /// has any effect.
        /// </summary>
        void HidePreview()
        {
            if (!pv.Visible) return;
            int w = pv.Width;
            pv.Visible = false; // 출력이 시작되면 목록은 필요 없습니다
            Width -= w;
            Left += w / 2;
        }

        /// <summary>
        /// The AppStarting cursor signals that loading is still going on while the form stays
        /// usable.
        /// </summary>
        void UpdateGo()
        {
            // 준비되기 전에 내보내는 일이 없도록
            btnGo.Enabled = busy == 0;
            UseWaitCursor = false;
            Cursor = busy > 0 ? Cursors.AppStarting : Cursors.Default;
        }

        /// <summary>
        /// busy is raised before the await, so the print button stays disabled until the list is on
        /// screen. If the lookup throws, an empty list is shown, which leaves no printer to choose.
        /// </summary>
        async void LoadPrinters()
        {
            busy++;
            UpdateGo();
            PrinterList pl;
            try { pl = await Task.Run(() => Printing.LoadPrinters()); }
            catch { pl = new PrinterList(); }  // 기본 프린터 조회가 실패해도 목록은 나오게
            if (IsDisposed) return;
            FillPrinters(pl);
            busy--;
            UpdateGo();
        }

        /// <summary>지금 프린터가 들이는 용지가 들어옵니다 — 받기 전에는 고르게 두지 않습니다.</summary>
        async void ReloadPapers(params string[] want)
        {
            busy++;
            UpdateGo();
            try
            {
                await Ui.FillPapersAsync(cboPaper, SelectedPrinter(), want);
            }
            finally
            {
                if (!IsDisposed)
                {
                    busy--;
                    UpdateGo();
                    UpdatePreviewPaper();
                }
            }
        }

        /// <summary>
        /// Name is the real printer name used for printing and matching; Text is the display form
        /// with the default marker, and the combo box shows it through ToString.
        /// </summary>
        class PrinterItem
        {
            public string Name;
            public string Text;
            public override string ToString() => Text;
        }

        /// <summary>받은 자료를 화면에 올립니다.</summary>
        void FillPrinters(PrinterList pl)
        {
            // Case-insensitive test that a name is non-empty and installed.
            bool Has(string n) => !string.IsNullOrEmpty(n)
                && pl.Names.Contains(n, StringComparer.OrdinalIgnoreCase);

            cboPrinter.BeginUpdate();
            cboPrinter.Items.Clear();
            foreach (var n in pl.Names)
            {
                bool def = string.Equals(n, pl.Default, StringComparison.OrdinalIgnoreCase);
                cboPrinter.Items.Add(new PrinterItem { Name = n, Text = def ? n + " (기본 프린터)" : n });
            }
            cboPrinter.EndUpdate();

            // 마지막으로 쓴 프린터가 남아 있으면 그것을 — 없으면 기본 프린터
            string pick = !string.IsNullOrEmpty(settings.LastPrinter)
                ? (Has(settings.LastPrinter) ? settings.LastPrinter : pl.Default)
                : (Has(settings.Printer) ? settings.Printer : pl.Default);
            for (int i = 0; i < cboPrinter.Items.Count; i++)
                if (string.Equals(((PrinterItem)cboPrinter.Items[i]).Name, pick, StringComparison.OrdinalIgnoreCase))
                {
                    cboPrinter.SelectedIndex = i;
                    break;
                }
            // If nothing matched, for example when there is no default printer, the first printer
            // is selected.
            if (cboPrinter.SelectedIndex < 0 && cboPrinter.Items.Count > 0)
                cboPrinter.SelectedIndex = 0;

            // 프린터가 하나도 없으면 맞출 용지도 없습니다 — "확인 중…"을 남기지 않습니다
            if (cboPrinter.Items.Count == 0) Ui.ShowWaiting(cboPaper, "");
        }

        /// <summary>
        /// Empty string when no printer is selected.
        /// </summary>
        string SelectedPrinter() => (cboPrinter.SelectedItem as PrinterItem)?.Name ?? "";

        /// <summary>화면에 고른 출력 설정 — 이번 한 번만 적용하고 저장하지는 않습니다.</summary>
        Settings Chosen()
        {
            var s = settings.Clone();
            s.Copies = (int)numCopies.Value;
            s.Collate = chkCollate.Checked;
            s.Gray = rbGray.Checked;
            s.Duplex = (DuplexMode)Math.Max(0, cboDuplex.SelectedIndex);
            s.Fit = rbFit.Checked;
            return s;
        }

        /// <summary>
        /// Started for each file as it is added, without being awaited. A failed count is stored as
        /// 0, so UpdatePageInfo is not held blank forever.
        /// </summary>
        async void CountPages(string p)
        {
            int n = 0;
            try { n = await Printing.CountPagesQueuedAsync(p); } catch { }
            if (IsDisposed) return;
            pageCounts[p] = n;
            UpdateLabels(null, 0, 0);
        }

        /// <summary>
        /// Stays blank until every file has a count. With counts of 3 and 5 and two skipped pages,
        /// n is 8 and the text shows 8, 6 left and 2 removed.
        /// </summary>
        void UpdatePageInfo()
        {
            if (printing || files.Any(f => !pageCounts.ContainsKey(f)))
            {
                pageInfo.Text = "";
                return;
            }
            int n = files.Sum(f => pageCounts[f]);
            int excluded = pv?.SkippedTotal ?? 0;
            pageInfo.Text = excluded > 0
                ? string.Format("{0}쪽 중 {1}쪽 · 뺀 쪽 {2}개", n, n - excluded, excluded)
                : string.Format("{0}쪽", n);
            pageInfo.ForeColor = excluded > 0 ? AppInfo.Accent : AppInfo.Dim;
        }

        /// <summary>
        /// May be called from another thread: the call is re-posted to the UI thread, and a failed
        /// post, for example after the form is gone, is ignored. Paths that cannot be resolved,
        /// non-PDF files and repeats are dropped.
        /// </summary>
        public void Add(string path)
        {
            if (InvokeRequired) { try { BeginInvoke((Action)(() => Add(path))); } catch { } return; }
            string full;
            try { full = Path.GetFullPath(path); } catch { return; }
            if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
            if (!seen.Add(full)) return;
            // While printing, the file is only queued for the print loop and gets no page count.
            if (printing) late.Enqueue(full);
            else { files.Add(full); CountPages(full); }
            total++;
            lastArrival = DateTime.Now;
            UpdateLabels(null, 0, 0);
            ShowPreview();
        }

        /// <summary>상단 표시줄 — 출력 준비가 돌아가는 동안에도 계속 다시 씁니다.</summary>
        void UpdateLabels(string file, int page, int pages)
        {
            if (!printing)
            {
                // Before printing, total equals files.Count because nothing is queued yet, so
                // files[0] exists whenever total is 1.
                title.Text = total == 1 ? "PDF 1개 출력 · " + Path.GetFileName(files[0])
                                        : string.Format("PDF {0}개 출력", total);
                UpdatePageInfo();
                return;
            }
            pageInfo.Text = "";
            title.Text = string.Format("PDF {0}개 출력 중", total);
            if (file != null)
            {
                // The file number is finished plus one, capped at total: with 2 of 5 done it reads
                // 3 / 5.
                fileLabel.Text = string.Format("{0} / {1}  {2} ({3}/{4}쪽)",
                    Math.Min(total, finished + 1), total, Path.GetFileName(file), page, pages);
                // A maximum of at least 1 keeps a zero-page report valid, and the value is clamped
                // because ProgressBar rejects values above its maximum.
                fileBar.Maximum = Math.Max(1, pages);
                fileBar.Value = Math.Min(fileBar.Maximum, page);
            }
            allLabel.Text = string.Format("전체 {0}/{1} 파일", finished, total);
            allBar.Maximum = Math.Max(1, total);
            allBar.Value = Math.Min(allBar.Maximum, finished);
        }

        /// <summary>
        /// Ignored while already printing or while lists are still loading. The chosen printer and
        /// paper are saved before printing begins, so they persist even if the pass is canceled.
        /// </summary>
        async void StartPrint()
        {
            if (printing || busy > 0) return;
            var pi = cboPrinter.SelectedItem as PrinterItem;
            if (pi == null)
            {
                MessageBox.Show(this, "설치된 프린터가 없습니다.", "Iz pdf Print",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string printer = pi.Name;
            string paper = Ui.PaperKey(cboPaper);
            string paperName = (cboPaper.SelectedItem as PaperItem)?.Size.PaperName ?? "";

            // 출력을 누른 설정은 저장합니다 — 다음에 열 때는 마지막으로 한 이 값이 나옵니다
            settings.LastPrinter = printer;
            settings.LastPaper = paper;
            settings.Save();

            printing = true;
            HidePreview();  // 출력이 시작되면 목록은 필요 없습니다 — 그 폭으로 창을 줄입니다
            // Settings are captured once; the choices are hidden right after, so every file prints
            // with the same snapshot.
            Settings snap = Chosen();
            snap.Paper = paper;
            // Read before the choices are hidden, for the summary line.
            int excluded = pv.SkippedTotal;

            // 출력이 시작되면 설정은 받지 않습니다
            pickRow.Visible = false;
            btnGo.Visible = false;
            fileLabel.Visible = fileBar.Visible = allLabel.Visible = allBar.Visible = true;
            hint.Text = printer + " · " + paperName + " · " + snap.Summary()
                        + (excluded > 0 ? string.Format(" · 뺀 쪽 {0}개", excluded) : "");
            hint.Visible = true;
            AcceptButton = null;
            fileLabel.Text = "파일을 모으는 중…";
            UpdateLabels(null, 0, 0);
            FitHeight();

            // 파일이 다 도착했다 싶을 때까지 기다렸다가 파일명 순으로 돌립니다
            while ((DateTime.Now - lastArrival).TotalMilliseconds < 1200 && !cts.IsCancellationRequested)
                await Task.Delay(150);
            files.Sort(Printing.CompareName);

            // When this variable is set, each file gets a naming function for output paths in that
            // directory; for the third file a.pdf, job 2 becomes 03_a_2.pdf and job 1 becomes
            // 03_a.pdf.
            string printDir = Environment.GetEnvironmentVariable("IZ_PRINT_DIR");  // 전수 확인용
            int i = 0;
            while (true)
            {
                string more;
                while (late.TryDequeue(out more)) files.Add(more);
                // Cancellation stops before the next file; the file in progress gets the token
                // itself.
                if (i >= files.Count || cts.IsCancellationRequested) break;
                string pdf = files[i];

                int seq = i + 1;
                Func<int, string> toFile = null;
                if (!string.IsNullOrEmpty(printDir))
                    toFile = job => Path.Combine(printDir,
                        string.Format("{0:00}_{1}{2}.pdf", seq,
                                      Path.GetFileNameWithoutExtension(pdf),
                                      job > 1 ? "_" + job : ""));

                // Progress is created on the UI thread, so its callbacks run there and may touch
                // the labels.
                var prog = new Progress<PrintProgress>(p => UpdateLabels(p.File, p.Page, p.Pages));
                UpdateLabels(pdf, 0, 1);
                // Pages removed in the preview for this file are skipped.
                HashSet<int> skip = pv.SkippedOf(pdf);
                PrintResult r = await Task.Run(() => Printing.Print(pdf, printer, snap, toFile, prog, cts.Token, skip));

                if (r.Ok)
                {
                    // A success with no jobs means every page was skipped, so nothing was sent.
                    if (r.Jobs > 0) sent++;  // 전부 뺐으면 보낸 파일이 아닙니다
                }
                else if (!r.Canceled) failures.Add(Path.GetFileName(pdf) + ": " + r.Error);
                finished++;
                UpdateLabels(null, 0, 0);
                i++;
            }
            Finish();
        }

        /// <summary>
        /// Shrinks the client height to what the table now needs and moves the window down by half
        /// the difference to keep it centred: 334 needed 250 gives Top plus 42. It never grows the
        /// window.
        /// </summary>
        void FitHeight()
        {
            var lay = hint.Parent;
            lay.PerformLayout();
            int needed = lay.GetPreferredSize(new Size(lay.Width, 0)).Height;
            int extra = ClientSize.Height - needed;
            if (extra <= 0) return;
            ClientSize = new Size(ClientSize.Width, needed);
            Top += extra / 2;
        }

        /// <summary>
        /// Shows the outcome. A failure list enlarges the window by 96 scaled pixels to fit the
        /// box.
        /// </summary>
        async void Finish()
        {
            bool canceled = cts.IsCancellationRequested;
            fileBar.Visible = false;
            btnCancel.Text = "닫기";
            btnCancel.Enabled = true;
            CancelButton = btnCancel;
            // Success needs both no failures and no cancellation.
            bool ok = failures.Count == 0 && !canceled;

            if (ok)
            {
                title.Text = "출력 끝";
                fileLabel.Text = string.Format("PDF {0}개를 프린터로 보냈습니다.", sent);
                allBar.Value = allBar.Maximum;
            }
            else
            {
                title.Text = canceled
                    ? string.Format("취소 · {0}/{1} 파일", finished, total)
                    : string.Format("출력 끝 · 실패 {0}개", failures.Count);
                fileLabel.Text = canceled
                    ? "아직 보내지 않은 파일은 출력하지 않았습니다. (이미 보낸 쪽은 프린터에서 취소하세요)"
                    : string.Format("{0}개 중 {1}개를 프린터로 보냈습니다.", total, sent);
                if (failures.Count > 0)
                {
                    failBox.Text = string.Join(Environment.NewLine, failures);
                    failBox.Visible = true;
                    btnReport.Visible = true;
                    ClientSize = new Size(ClientSize.Width, ClientSize.Height + (int)(96 * Ui.K(this)));
                }
            }

            // 업데이트 점검 결과를 잠시 기다립니다
            string newer = null;
            // Waits at most two seconds for the update check, and not at all after a cancel; the
            // result is read only when that task finished first.
            if (upd != null && !canceled)
            {
                if (await Task.WhenAny(upd, Task.Delay(2000)) == upd) newer = upd.Result;
                if (IsDisposed) return;
            }
            if (newer == null && !canceled)
                newer = Environment.GetEnvironmentVariable("IZ_TEST_NEWVER");  // 표시 확인용
            // An empty version is treated as none.
            if (string.IsNullOrEmpty(newer)) newer = null;

            if (newer != null)
            {
                updLabel.Text = "새 버전(V" + newer + ")이 있습니다";
                var lay = updRow.Parent;
                // The label width is capped at the row's free width so long text wraps instead of
                // pushing the button out, with a floor of 60.
                int avail = lay.ClientSize.Width - lay.Padding.Horizontal - updRow.Margin.Horizontal;
                int labelW = avail - updRow.Padding.Horizontal - btnGet.Width - btnGet.Margin.Horizontal
                             - updLabel.Margin.Horizontal;
                updLabel.MaximumSize = new Size(Math.Max(60, labelW), 0);
                updRow.Visible = true;
                // The window grows by the notice row's height plus its margins.
                int add = updRow.GetPreferredSize(new Size(avail, 0)).Height + updRow.Margin.Vertical;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + add);
            }
            // After a failure or cancel the window stays open for the user.
            if (!ok) return;

            // 문제가 없고 새 버전도 없으면 잠시 보여준 뒤 닫습니다
            if (newer == null)
            {
                // With nothing to report, the result stays visible for three seconds before the
                // window closes.
                await Task.Delay(3000);
                if (!IsDisposed) Close();
                return;
            }

            AutoClose(10);  // 업데이트 안내 — 10초 뒤 닫기
        }

        /// <summary>
        /// Counts down once a second in the button text and closes at zero: sec 10 shows 9 after
        /// the first tick and closes on the tenth. If the cursor is over the window, the countdown
        /// stops for good and the plain label returns.
        /// </summary>
        void AutoClose(int sec)
        {
            var t = new System.Windows.Forms.Timer { Interval = 1000 };
            btnCancel.Text = string.Format("닫기 ({0})", sec);
            t.Tick += (s, e) =>
            {
                if (IsDisposed) { t.Stop(); return; }
                if (Bounds.Contains(Cursor.Position)) { t.Stop(); btnCancel.Text = "닫기"; return; }
                if (--sec <= 0) { t.Stop(); Close(); return; }
                btnCancel.Text = string.Format("닫기 ({0})", sec);
            };
            t.Start();
        }

        // 출력 화면이 보이고서 업데이트를 점검합니다
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            upd = UpdateCheck.DailyAsync();
        }
        /// <summary>
        /// Canceling here makes a running print loop stop after its current file and passes the
        /// cancel to that file's print call.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            cts.Cancel();
            base.OnFormClosing(e);
        }
    }
}
