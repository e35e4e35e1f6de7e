/*
 * Builds and runs the main window of a PDF printing tool. It holds a file list with a preview, the
 * print settings, buttons that register an Explorer right-click entry and a Start-menu shortcut,
 * and a button that prints queued files one at a time. Files arrive by drag-and-drop, an open
 * dialog or the constructor's initial paths. Each file becomes a Job whose ListViewItem UpdateItem
 * keeps in step with its state, and page counts arrive later from background tasks. Every settings
 * control writes into the shared Settings object and saves it at once, unless the loading flag is
 * raised while values are being pushed into the controls. The printer list loads in the
 * background, and StartPrint waits for it and for any paper-list refills before printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint {
    partial class MainForm : Form {
        /// <summary>
        /// Shared settings passed in by the caller. They are read at startup, written by
        /// UiToSettings and saved on every change and again when the form closes.
        /// </summary>
        readonly Settings settings;
        /// <summary>
        /// Holds one Job per added file. After each add it is re-sorted by file name, so its order
        /// is both the list order and the print order. Every removal takes the job out of this list
        /// and its item out of the ListView together.
        /// </summary>
        readonly List<Job> jobs = new List<Job>();
        readonly ToolTip tip = new ToolTip();

        ListView list;
        PreviewPane pv;
        Label dropHint, menuState, startState;
        Label progFile, progAll, info;
        ProgressBar progBar;
        TableLayoutPanel progRow;
        Button btnAdd, btnClear, btnHelp, btnUnreg, btnStartUn;
        RoundButton btnReport, btnReg, btnStart, btnGo;
        ComboBox cboPrinter, cboPaper;
        NumericUpDown numCopies;
        CheckBox chkCollate;
        RadioButton[] rbColor, rbDuplex, rbSize;
        GroupBox gPrinter, gCopies, gColor, gDuplex, gSize;
        ToolStripStatusLabel status;
        /// <summary>
        /// Created fresh for each print run. The go button cancels it during a run, and so does
        /// closing the form after the user confirms.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// True between SetRunning(true) and SetRunning(false). While set, adding, clearing,
        /// dropping and most removals are refused, and the go button acts as a stop button.
        /// </summary>
        bool running;
        /// <summary>
        /// Raised while controls are filled in code. SettingsChanged and the printer combo handler
        /// return early, so programmatic changes are neither saved nor trigger a paper refill.
        /// </summary>
        bool loading;
        /// <summary>
        /// The printer-list load started by the constructor. StartPrint awaits it before reading
        /// the selected printer.
        /// </summary>
        Task listsTask;
        /// <summary>
        /// Number of FillPapersAsync calls still in flight. StartPrint polls it until it reaches
        /// zero.
        /// </summary>
        int paperLoads;
        /// <summary>
        /// Starts empty so that SelectedPrinter and FillPrinters work before loading ends.
        /// LoadListsAsync replaces it with the loaded list, or with a new empty one if loading
        /// throws.
        /// </summary>
        PrinterList printers = new PrinterList();

        public MainForm(Settings s, IEnumerable<string> initial) {
            settings = s;

            // Layout is suspended while Build adds every control, so the whole tree is laid out
            // once afterwards.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Elderia Print " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(820, 720);
            MinimumSize = new Size(700, 600);
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;

            Build();
            ResumeLayout(false);
            PerformLayout();

            // Saved bounds are used only when both the width and the height are positive and the
            // rectangle overlaps the working area of at least one screen. Otherwise the window
            // stays centered. The maximized flag is applied whenever a size was saved, even if the
            // bounds were rejected.
            if (s.WinW > 0 && s.WinH > 0) {
                var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r))) {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }

            // Column widths are set in unscaled pixels, so each one is multiplied by this factor.
            // For example, 300 at 1.5 becomes 450.
            float k = Ui.K(this);
            if (k != 1f) foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * k);
            if (!Shot.On) FitToScreen();

            Shot.Attach(this, new Size(820, 720));

            // The order matters. Saved values go into the controls first, with loading raised. The
            // printer list then loads asynchronously, and printer and paper are set only when it
            // finishes. Next the preview gets the paper and gray state, and last the initial files
            // are added.
            LoadSettingsToUi();
            listsTask = LoadListsAsync();
            UpdatePreviewSettings();
            AddFiles(initial);
            RefreshMenuState();
        }

        void Build() {
            // A single-column table. Row 0, the file area, takes the remaining height and every
            // other row sizes to its content.
            var main = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(12, 12, 12, 6),
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(main);

            // This local shadows the status field. The field keeps the label inside the strip,
            // which UpdateStatus and StartPrint rewrite.
            var status = new StatusStrip {SizingGrip = true};
            if (Shot.On) status.Font = Ui.Small;
            this.status = new ToolStripStatusLabel("PDF 0개") {Spring = true, TextAlign = ContentAlignment.MiddleLeft};
            status.Items.Add(this.status);
            Controls.Add(status);

            var drop = new Panel {Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8)};
            var card = new Panel {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
            };

            pv = new PreviewPane(tip, false) {
                Dock = DockStyle.Left,
                Width = 176,
                Padding = new Padding(2, 0, 14, 0),
                EmptyText = "PDF를 넣으면\n첫 쪽이\n여기에 보입니다",
                AllowDrop = true,
            };
            // When pv reports that a file is shown, the matching list row is selected and scrolled
            // into view.
            pv.FileShown += SelectInList;

            list = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                BorderStyle = BorderStyle.None,
                AllowDrop = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            list.Columns.Add("파일 이름", 300);
            list.Columns.Add("쪽수", 60, HorizontalAlignment.Center);
            list.Columns.Add("폴더", 150);
            list.Columns.Add("상태", 140);
            list.Columns.Add("", 34, HorizontalAlignment.Center);
            list.MouseClick += List_MouseClick;
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };
            // Only the first selected row is sent to pv. Clearing the selection leaves pv
            // unchanged.
            list.SelectedIndexChanged += (s, e) => {
                if (list.SelectedItems.Count > 0) pv.ShowFile(((Job)list.SelectedItems[0].Tag).Path);
            };
            list.Resize += (s, e) => FitColumns();

            dropHint = new Label {
                Dock = DockStyle.Bottom,
                Height = 56,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "PDF 파일을 여기에 끌어다 놓으세요 (여러 개 가능) · 출력은 파일 이름 순서",
                ForeColor = AppInfo.Dim,
                BackColor = Color.FromArgb(252, 252, 252),
                AllowDrop = true,
            };
            // Draws a dashed line along the top edge of the hint, separating it from the list
            // above.
            dropHint.Paint += (s, e) => {
                using (var pen = new Pen(Color.FromArgb(205, 205, 205))) {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    e.Graphics.DrawLine(pen, 0, 0, dropHint.Width, 0);
                }
            };
            dropHint.Click += (s, e) => AddByDialog();

            card.Controls.Add(list);
            card.Controls.Add(dropHint);
            drop.Controls.Add(card);
            drop.Controls.Add(pv);

            // The form, the list, the hint and pv all share the same drag handlers, so a drop
            // anywhere on them adds files.
            foreach (Control ctrl in new Control[] {this, list, dropHint, pv}) {
                ctrl.DragEnter += OnDragEnter;
                ctrl.DragDrop += OnDragDrop;
            }

            // 버튼줄
            var btnRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 8, RowCount = 2,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
            };
            // Column 4 takes all the spare width and pushes columns 5 to 7 to the right edge.
            // Those columns hold the right-click menu controls on row 0 and the Start-menu
            // controls on row 1.
            for (int c = 0; c < 8; c++)
                btnRow.ColumnStyles.Add(c == 4
                    ? new ColumnStyle(SizeType.Percent, 100f) : new ColumnStyle(SizeType.AutoSize));

            btnAdd = Btn("파일 추가", 96);
            btnAdd.Click += (s, e) => AddByDialog();
            btnClear = Btn("목록 지우기", 96);
            btnClear.Click += (s, e) => ClearList();
            btnHelp = Btn("사용법", 80);
            btnHelp.Click += (s, e) => Ui.OpenUrl(AppInfo.HowtoUrl);
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Click += (s, e) => OpenReport();
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");

            menuState = new Label {AutoSize = true, Text = "우클릭", Anchor = AnchorStyles.Right,
                Margin = new Padding(3, 8, 6, 3)};
            btnReg = RBtn("등록", 64);
            btnReg.Click += (s, e) => DoRegister(true);
            btnUnreg = Btn("해제", 64);
            btnUnreg.Click += (s, e) => DoRegister(false);
            startState = new Label {AutoSize = true, Text = "시작 메뉴", Anchor = AnchorStyles.Right,
                Margin = new Padding(3, 8, 6, 3)};
            btnStart = RBtn("등록", 64);
            btnStart.Click += (s, e) => DoStartMenu(true);
            btnStartUn = Btn("해제", 64);
            btnStartUn.Click += (s, e) => DoStartMenu(false);

            btnStart.Margin = btnStartUn.Margin = new Padding(0, 6, 6, 0);
            btnRow.Controls.Add(btnAdd, 0, 0);
            btnRow.Controls.Add(btnClear, 1, 0);
            btnRow.Controls.Add(btnHelp, 2, 0);
            btnRow.Controls.Add(btnReport, 3, 0);
            btnRow.Controls.Add(menuState, 5, 0);
            btnRow.Controls.Add(btnReg, 6, 0);
            btnRow.Controls.Add(btnUnreg, 7, 0);
            btnRow.Controls.Add(startState, 5, 1);
            btnRow.Controls.Add(btnStart, 6, 1);
            btnRow.Controls.Add(btnStartUn, 7, 1);

            // 진행줄
            progRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true,
                Visible = false,
                Margin = new Padding(0, 0, 0, 8),
            };
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            progFile = new Label {AutoSize = true, Margin = new Padding(0, 0, 0, 4)};
            progAll = new Label {
                AutoSize = true, ForeColor = AppInfo.Dim, Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 0, 0, 4),
            };
            progBar = new ProgressBar {Dock = DockStyle.Fill, Height = 16};
            progRow.Controls.Add(progFile, 0, 0);
            progRow.Controls.Add(progAll, 1, 0);
            progRow.Controls.Add(progBar, 0, 1);
            progRow.SetColumnSpan(progBar, 2);

            // 설정
            gPrinter = Group("프린터");
            cboPrinter = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 360,
                Margin = new Padding(0, 3, 14, 3),
            };
            cboPaper = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 250,
                Margin = new Padding(0, 3, 0, 3), DropDownWidth = 320,
            };
            Flow(gPrinter).Controls.Add(cboPrinter);
            Flow(gPrinter).Controls.Add(new Label {Text = "용지", AutoSize = true, Margin = new Padding(0, 7, 6, 3)});
            Flow(gPrinter).Controls.Add(cboPaper);
            tip.SetToolTip(cboPaper, "고른 프린터가 지원하는 용지입니다. 프린터를 바꾸면 목록도 바뀝니다");

            gCopies = Group("매수");
            // Copies are limited to 1–99. LoadSettingsToUi clamps the saved value to the same
            // range, because assigning an out-of-range Value would throw.
            numCopies = new NumericUpDown {
                Minimum = 1, Maximum = 99, Value = 1, Width = 64,
                Margin = new Padding(0, 3, 6, 3), TextAlign = HorizontalAlignment.Right,
            };
            Flow(gCopies).Controls.Add(numCopies);
            Flow(gCopies).Controls.Add(new Label {Text = "부", AutoSize = true, Margin = new Padding(0, 7, 14, 3)});
            chkCollate = new CheckBox {
                Text = "1부씩 묶어서", AutoSize = true, Checked = true, Margin = new Padding(0, 5, 8, 3),
            };
            tip.SetToolTip(chkCollate, "켜면 1,2,3 → 1,2,3 / 끄면 같은 쪽끼리 1,1,2,2…");
            Flow(gCopies).Controls.Add(chkCollate);
            var chkHint = Hint("끄면 같은 쪽끼리 (1,1,2,2…)");
            chkHint.Font = Ui.Small;
            chkHint.Margin = new Padding(0, 8, 0, 3);
            Flow(gCopies).Controls.Add(chkHint);

            gColor = Group("색");
            rbColor = Radios(gColor, "컬러", "흑백");

            var twin = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true,
                Margin = new Padding(0),
            };
            twin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            twin.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            gCopies.Margin = new Padding(0, 0, 5, 8);
            gColor.Margin = new Padding(5, 0, 0, 8);
            twin.Controls.Add(gCopies, 0, 0);
            twin.Controls.Add(gColor, 1, 0);

            gDuplex = Group("양면");
            rbDuplex = Radios(gDuplex, "단면", "양면 (긴 쪽으로 넘김)", "양면 (짧은 쪽으로 넘김)");
            Flow(gDuplex).Controls.Add(Hint("양면이 안 되는 프린터는 단면으로 나옵니다"));

            gSize = Group("크기");
            rbSize = Radios(gSize, "용지에 맞춤", "실제 크기 (100%)");
            Flow(gSize).Controls.Add(Hint("가로·세로는 쪽마다 자동"));

            // On a printer change, the new printer is saved first. The paper list is then
            // refilled, trying the currently chosen paper key before the saved one. A second save
            // stores whichever paper the refill selected. The handler is skipped during loading
            // and when the selection is not a PrinterItem.
            cboPrinter.SelectedIndexChanged += async (s, e) => {
                if (loading || !(cboPrinter.SelectedItem is PrinterItem)) return;
                SettingsChanged();
                await FillPapersAsync(Ui.PaperKey(cboPaper), settings.Paper);
                SettingsChanged();
            };
            cboPaper.SelectedIndexChanged += (s, e) => SettingsChanged();
            numCopies.ValueChanged += (s, e) => SettingsChanged();
            chkCollate.CheckedChanged += (s, e) => SettingsChanged();
            // CheckedChanged fires on both the button that turns off and the one that turns on.
            // Saving only for the checked one gives one save per change.
            foreach (RadioButton r in rbColor.Concat(rbDuplex).Concat(rbSize))
                r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) SettingsChanged(); };

            // 로고 + 안내문 + 출력
            var bottom = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true,
                Margin = new Padding(0, 4, 0, 0),
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logo = Ui.LogoBox(tip, 50);
            info = new Label {
                AutoSize = true,
                ForeColor = Color.FromArgb(85, 85, 85),
                Font = Ui.Small,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 0, 0, 0),
                Text = "여기서 정한 설정으로 탐색기 우클릭 [EldeRia 출력] 창이 시작합니다\n" +
                       "설정은 바꾸면 바로 저장 · 인쇄 품질 300 DPI",
            };
            btnGo = Ui.AccentButton("출력");
            // The same button starts a run, or cancels the current one while running is set.
            btnGo.Click += (s, e) => {
                if (running) { cts?.Cancel(); return; }
                StartPrint();
            };
            bottom.Controls.Add(logo, 0, 0);
            bottom.Controls.Add(info, 1, 0);
            bottom.Controls.Add(btnGo, 2, 0);

            // The row order here is the top-to-bottom order of the window. Only the first row, the
            // file area, stretches.
            Control[] rows = {drop, btnRow, progRow, gPrinter, twin, gDuplex, gSize, bottom};
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int i = 1; i < rows.Length; i++)
                main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int i = 0; i < rows.Length; i++) main.Controls.Add(rows[i], 0, i);
            // Keeps the table at the front of the z-order, so the status strip is docked first at
            // the bottom and the table fills the space that remains.
            main.BringToFront();
        }

        // 창이 화면 작업 영역보다 크면 줄이고, 저장된 위치면 화면 안으로 옮긴다.
        // 저장된 위치가 없으면 지금 마우스가 있는 화면을 기준으로 한다
        void FitToScreen() {
            // For example, with a 1366×728 working area and 820×720 saved bounds at X 900, the
            // width stays 820 and X becomes max(0, min(900, 1366 − 820)) = 546.
            Screen sc = StartPosition == FormStartPosition.Manual
                ? Screen.FromRectangle(Bounds) : Screen.FromPoint(Cursor.Position);
            Rectangle wa = sc.WorkingArea;
            // The minimum size is lowered first; otherwise it would undo the shrink applied to
            // Bounds below.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width),
                                   Math.Min(MinimumSize.Height, wa.Height));
            Rectangle r = Bounds;
            r.Width = Math.Min(r.Width, wa.Width);
            r.Height = Math.Min(r.Height, wa.Height);
            if (StartPosition == FormStartPosition.Manual) {
                r.X = Math.Max(wa.Left, Math.Min(r.X, wa.Right - r.Width));
                r.Y = Math.Max(wa.Top, Math.Min(r.Y, wa.Bottom - r.Height));
            }
            Bounds = r;
        }

        void OpenReport() {
            // Current control values go into settings first, so ReportForm sees what is on screen
            // even where a save was skipped.
            UiToSettings();
            // Each failed job becomes a "file name: error text" line. The query is deferred and
            // runs when ReportForm enumerates it.
            var errors = jobs.Where(j => j.State == JobState.Failed)
                             .Select(j => Path.GetFileName(j.Path) + ": " + j.Note);
            using (var f = new ReportForm(settings, errors)) f.ShowDialog(this);
        }

        Button Btn(string text, int w) {
            return new Button {
                Text = text, Size = new Size(w, 28),
                UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 6, 0),
            };
        }

        RoundButton RBtn(string text, int w) {
            return new RoundButton {
                Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0),
            };
        }

        /// <summary>
        /// Every group holds exactly one FlowLayoutPanel, at Controls[0]. Flow, Radios and Hint
        /// callers all add into that panel.
        /// </summary>
        static GroupBox Group(string title) {
            var g = new GroupBox {
                Text = title, Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 6), Margin = new Padding(0, 0, 0, 8),
            };
            // Docked to the top rather than filling, so the group's preferred height follows the
            // flow's height under Mono too.
            var flow = new FlowLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            };
            g.Controls.Add(flow);
            return g;
        }

        static FlowLayoutPanel Flow(GroupBox g) {
            // Relies on Group having put the flow panel first. Any other control added directly to
            // a group ahead of it would make this cast fail.
            return (FlowLayoutPanel)g.Controls[0];
        }

        static RadioButton[] Radios(GroupBox g, params string[] texts) {
            // The text order fixes the index meanings used elsewhere. In rbColor, 0 is color and 1
            // is gray; rbDuplex indexes match DuplexMode values; in rbSize, 0 is fit-to-paper.
            RadioButton[] rs = texts.Select(t => new RadioButton {
                Text = t, AutoSize = true, Margin = new Padding(0, 4, 16, 3),
            }).ToArray();
            Flow(g).Controls.AddRange(rs);
            return rs;
        }

        static Label Hint(string text) {
            return new Label {
                Text = text, AutoSize = true, ForeColor = AppInfo.Dim,
                Margin = new Padding(4, 7, 0, 3),
            };
        }

        void FitColumns() {
            // The first column gets whatever the other four leave, minus 2 pixels, but never less
            // than 160 scaled. With a client width of 700 and others of 60+150+140+34=384, it
            // becomes 314.
            int fixedW = list.Columns[1].Width + list.Columns[2].Width
                        + list.Columns[3].Width + list.Columns[4].Width;
            list.Columns[0].Width = Math.Max((int)(160 * Ui.K(this)), list.ClientSize.Width - fixedW - 2);
        }

        // 프린터 목록
        void FillPrinters() {
            cboPrinter.BeginUpdate();
            cboPrinter.Items.Clear();
            // Entry 0 has an empty Name, which stands for the system default printer. Its text
            // names the current default.
            cboPrinter.Items.Add(new PrinterItem {Name = "", Text = "윈도우 기본 프린터 (지금: " + printers.Default + ")"});
            foreach (string n in printers.Names) cboPrinter.Items.Add(new PrinterItem {Name = n, Text = n});
            int sel = 0;
            // The search starts after the default entry. If the saved printer is empty or not
            // installed, index 0 stays selected. Names are compared case-insensitively, and the
            // last match wins.
            for (int i = 1; i < cboPrinter.Items.Count; i++)
                if (string.Equals(((PrinterItem)cboPrinter.Items[i]).Name, settings.Printer, StringComparison.OrdinalIgnoreCase))
                    sel = i;
            cboPrinter.SelectedIndex = sel;
            cboPrinter.EndUpdate();
        }

        string SelectedPrinter() {
            // If the combo holds no PrinterItem yet, the saved printer is used. An empty name, or
            // one no longer installed, falls back to printers.Default, which can itself be empty
            // when no printer exists; StartPrint checks for that.
            string p = (cboPrinter.SelectedItem as PrinterItem)?.Name ?? settings.Printer;
            if (!string.IsNullOrEmpty(p) && printers.Names.Contains(p, StringComparer.OrdinalIgnoreCase)) return p;
            return printers.Default;
        }

        async Task FillPapersAsync(params string[] want) {
            // The counter is raised before awaiting and lowered in finally, so StartPrint's wait
            // ends even when the refill throws. The preview is refreshed with whatever paper ended
            // up selected.
            paperLoads++;
            try { await Ui.FillPapersAsync(cboPaper, SelectedPrinter(), want); }
            finally { paperLoads--; if (!IsDisposed) UpdatePreviewSettings(); }
        }

        async Task LoadListsAsync() {
            try {
                // Printers are loaded off the UI thread. Any exception leaves an empty list
                // instead of failing the form.
                printers = await Task.Run(() => Printing.LoadPrinters());
            }
            catch { printers = new PrinterList(); }
            if (IsDisposed) return;
            // FillPrinters sets SelectedIndex, which fires the printer handler. Raising loading
            // stops that handler from saving or starting a second paper refill; the saved paper is
            // filled once below instead.
            loading = true;
            FillPrinters();
            loading = false;
            await FillPapersAsync(settings.Paper);
        }

        // 설정
        // 저장된 설정을 칸에 넣는다. 넣는 동안은 다시 저장하지 않는다 (프린터·용지는 목록을 받은 뒤)
        void LoadSettingsToUi() {
            loading = true;
            // The values map through the same indexes that UiToSettings reads back: Gray picks the
            // second color button, Duplex is cast straight to an index, and Fit picks the first
            // size button.
            numCopies.Value = Math.Max(1, Math.Min(99, settings.Copies));
            chkCollate.Checked = settings.Collate;
            rbColor[settings.Gray ? 1 : 0].Checked = true;
            rbDuplex[(int)settings.Duplex].Checked = true;
            rbSize[settings.Fit ? 0 : 1].Checked = true;
            loading = false;
        }

        void UiToSettings() {
            // Printer and paper are copied only when their combos hold real items. While the lists
            // are still loading, the saved values are kept instead of being wiped.
            var p = cboPrinter.SelectedItem as PrinterItem;
            if (p != null) settings.Printer = p.Name;
            if (cboPaper.SelectedItem is PaperItem) settings.Paper = Ui.PaperKey(cboPaper);
            settings.Copies = (int)numCopies.Value;
            settings.Collate = chkCollate.Checked;
            settings.Gray = rbColor[1].Checked;
            // FindIndex returns -1 when no duplex button is checked, and Math.Max turns that into
            // 0.
            settings.Duplex = (DuplexMode)Math.Max(0, Array.FindIndex(rbDuplex, r => r.Checked));
            settings.Fit = rbSize[0].Checked;
        }

        void SettingsChanged() {
            // Returns during programmatic filling, so the stored settings are not overwritten with
            // half-loaded values.
            if (loading) return;
            UiToSettings();
            settings.Save();
            UpdatePreviewSettings();
        }

        void UpdatePreviewSettings() {
            // With no PaperItem selected, pv receives SizeF.Empty.
            var p = (cboPaper.SelectedItem as PaperItem)?.Size;
            pv.SetPaper(p == null ? SizeF.Empty : new SizeF(p.Width, p.Height), rbSize[0].Checked);
            pv.SetGray(rbColor[1].Checked);
        }

        void SelectInList(string path) {
            // Paths are matched case-insensitively. A path with no job is ignored.
            Job j = jobs.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            if (j == null) return;
            list.SelectedItems.Clear();
            j.Item.Selected = true;
            j.Item.Focused = true;
            j.Item.EnsureVisible();
        }

        // 파일
        void OnDragEnter(object sender, DragEventArgs e) {
            // Shows the copy cursor only when no run is active and the data carries a file-drop
            // list; anything else shows "no drop".
            e.Effect = !running && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void OnDragDrop(object sender, DragEventArgs e) {
            if (running) return;
            var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped != null) AddFiles(dropped);
        }

        void AddByDialog() {
            if (running) return;
            using (var d = new OpenFileDialog {
                Filter = "PDF 파일 (*.pdf)|*.pdf",
                Multiselect = true,
                Title = "PDF 파일 추가",
            }) {
                if (d.ShowDialog(this) == DialogResult.OK) AddFiles(d.FileNames);
            }
        }

        void AddFiles(IEnumerable<string> paths) {
            // The dictionary indexes existing jobs by full path, case-insensitively. It also
            // catches the same file appearing twice within one batch.
            if (paths == null) return;
            var byPath = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
            foreach (Job j in jobs) byPath[j.Path] = j;
            var added = new List<Job>();
            list.BeginUpdate();
            try {
                foreach (string p in paths) {
                    string full;
                    // Paths that GetFullPath rejects are skipped silently. So are files without a
                    // .pdf extension and files that do not exist.
                    try { full = Path.GetFullPath(p); } catch { continue; }
                    if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) continue;
                    if (byPath.TryGetValue(full, out Job old)) {
                        // 끝났거나 멈춘 파일을 다시 넣으면 다시 출력한다
                        if (old.State == JobState.Done || old.State == JobState.Stopped || old.State == JobState.Failed) {
                            old.State = JobState.Wait;
                            old.Note = "";
                            UpdateItem(old);
                        }
                        continue;
                    }
                    var j = new Job {Path = full};
                    // Sub-item order is name, pages, folder, status, remove mark. UpdateItem and
                    // List_MouseClick rely on these indexes. UseItemStyleForSubItems is off so
                    // that each sub-item can take its own color and font.
                    j.Item = new ListViewItem(new[] {
                        Path.GetFileName(full), "", Path.GetDirectoryName(full), "", "✕",
                    }) {Tag = j, UseItemStyleForSubItems = false};
                    byPath[full] = j;
                    added.Add(j);
                    UpdateItem(j);
                }
                // Re-sorting happens only when new files were added; re-queued files keep their
                // place. The selection is remembered as jobs because clearing Items drops it.
                if (added.Count > 0) {
                    // 목록 전체를 파일 이름 순서로 다시 나열한다
                    var selected = new HashSet<Job>(list.SelectedItems.Cast<ListViewItem>()
                                                        .Select(i => (Job)i.Tag));
                    jobs.AddRange(added);
                    List<Job> sortedOnce = jobs.OrderBy(j => j.Path, Comparer<string>.Create(Printing.CompareName))
                                               .ToList();
                    jobs.Clear();
                    jobs.AddRange(sortedOnce);
                    list.Items.Clear();
                    list.Items.AddRange(jobs.Select(j => j.Item).ToArray());
                    foreach (Job j in jobs) if (selected.Contains(j)) j.Item.Selected = true;
                }
            }
            finally { list.EndUpdate(); }

            // Page counting starts only after EndUpdate, once per new job. Each count updates its
            // row when it finishes.
            foreach (Job j in added) CountPagesLater(j);
            UpdateStatus();
        }

        async void CountPagesLater(Job job) {
            // Runs on the UI thread around the await. If counting throws, Pages becomes 0, which
            // shows as "–". Only a still-waiting job is marked failed; a job that has started or
            // finished keeps its state.
            try { job.Pages = await Printing.CountPagesQueuedAsync(job.Path); }
            catch (Exception ex) {
                job.Pages = 0;
                if (job.State == JobState.Wait) {
                    job.State = JobState.Failed;
                    job.Note = Printing.ErrorText(ex);
                }
            }
            // The form may have closed while counting ran, so its controls are no longer touched.
            if (IsDisposed) return;
            UpdateItem(job);
            UpdateStatusSoon();
        }

        /// <summary>
        /// Combines bursts of finished page counts into one status refresh. Many results arriving
        /// within 150 ms cause a single UpdateStatus call.
        /// </summary>
        System.Windows.Forms.Timer statusTimer;
        void UpdateStatusSoon() {
            if (statusTimer == null) {
                statusTimer = new System.Windows.Forms.Timer {Interval = 150};
                statusTimer.Tick += (s, e) => {
                    statusTimer.Stop();
                    if (!IsDisposed) UpdateStatus();
                };
            }
            // The timer is not restarted while pending, so the first request fixes when the
            // refresh happens. The tick stops the timer, making it fire once per burst.
            if (!statusTimer.Enabled) statusTimer.Start();
        }

        void UpdateItem(Job j) {
            ListViewItem it = j.Item;
            // A positive page count is shown as the number, 0 as "–", and a negative value as "…".
            // UpdateStatus treats negative values as still counting.
            it.SubItems[1].Text = j.Pages > 0 ? j.Pages.ToString() : (j.Pages == 0 ? "–" : "…");
            string text; Color fg;
            switch (j.State) {
                case JobState.Running: text = j.Note; fg = AppInfo.Accent; break;
                case JobState.Done: text = "출력 완료" + (j.Note.Length > 0 ? " " + j.Note : ""); fg = AppInfo.Ok; break;
                case JobState.Failed: text = "실패: " + j.Note; fg = AppInfo.Bad; break;
                case JobState.Stopped: text = "멈춤"; fg = AppInfo.Dim; break;
                default: text = "대기"; fg = AppInfo.Dim; break;
            }
            it.SubItems[3].Text = text;
            it.SubItems[3].ForeColor = fg;
            it.SubItems[3].Font = j.State == JobState.Running ? Ui.Bold : Ui.Font;
            it.SubItems[2].ForeColor = AppInfo.Dim;
            it.SubItems[4].ForeColor = Color.FromArgb(150, 150, 150);
            // The remove mark is hidden on the running row, matching List_MouseClick, which
            // refuses to remove a running job.
            it.SubItems[4].Text = j.State == JobState.Running ? "" : "✕";
        }

        void UpdateStatus() {
            // For jobs with 5, 2 and -1 pages, the text reads 3 files, 7 pages, with 2 of 3
            // counted.
            int pages = jobs.Where(j => j.Pages > 0).Sum(j => j.Pages);
            int counting = jobs.Count(j => j.Pages < 0);
            // During a run the status text is left alone, so StartPrint's messages stay visible.
            // pv still gets the current path list.
            if (!running) {
                status.Text = $"PDF {jobs.Count}개 · {pages}쪽"
                    + (counting > 0 ? $" · 쪽 수 세는 중 {jobs.Count - counting}/{jobs.Count}" : "");
            }
            pv.SetFiles(jobs.Select(j => j.Path));
        }

        void List_MouseClick(object sender, MouseEventArgs e) {
            ListViewHitTestInfo ht = list.HitTest(e.Location);
            if (ht.Item == null || ht.SubItem == null) return;
            // Only a click on sub-item 4, the remove mark, removes the row.
            if (ht.Item.SubItems.IndexOf(ht.SubItem) != 4) return;
            var j = (Job)ht.Item.Tag;
            if (j.State == JobState.Running) return;
            if (running && j.State == JobState.Wait) return;
            jobs.Remove(j);
            list.Items.Remove(j.Item);
            UpdateStatus();
        }

        void RemoveSelected() {
            if (running) return;
            // The selection is copied with ToList first, since removing items changes
            // SelectedItems while it is being looped over.
            foreach (var it in list.SelectedItems.Cast<ListViewItem>().ToList()) {
                jobs.Remove((Job)it.Tag);
                list.Items.Remove(it);
            }
            UpdateStatus();
        }

        void ClearList() {
            if (running) return;
            jobs.Clear();
            list.Items.Clear();
            UpdateStatus();
        }

        // 탐색기 우클릭
        void RefreshMenuState() {
            // A registered entry gives the register button the Good look. Each unregister button
            // is enabled only when its entry exists and no run is active.
            bool on = ShellMenu.IsRegistered;
            btnReg.Look = on ? ButtonLook.Good : ButtonLook.Normal;
            tip.SetToolTip(btnReg, (on ? "등록되어 있습니다. " : "") + "탐색기에서 PDF를 우클릭하면 [EldeRia 출력]이 나옵니다");
            btnUnreg.Enabled = on && !running;
            bool startOn = StartMenu.IsRegistered;
            btnStart.Look = startOn ? ButtonLook.Good : ButtonLook.Normal;
            tip.SetToolTip(btnStart, (startOn ? "등록되어 있습니다. " : "") + "시작 메뉴 [DraleNex] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = startOn && !running;
        }

        void DoStoreMenu(bool on) {
            try {
                StoreMenu.Set(on);
                RefreshMenuState();
                StoreMenu.AskRestart(this,
                    (on ? "우클릭 메뉴 [EldeRia 출력]을 켰습니다." : "우클릭 메뉴 [EldeRia 출력]을 껐습니다.")
                    + "\n\n메뉴가 바로 바뀌지 않으면 [탐색기 다시 시작]을 누르세요."
                    + "\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)");
            } catch (Exception ex) {
                MessageBox.Show(this, "바꾸지 못했습니다.\n" + ex.Message, "Elderia Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 탐색기를 다시 시작한다. 그동안은 버튼을 잠시 막는다
        async void AskRestartExplorer() {
            if (MessageBox.Show(this, "탐색기를 다시 시작할까요?\n열려 있던 폴더 창은 닫혔다가 다시 열립니다.",
                    "Elderia Print", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            string old = btnStart.Text;
            btnStart.Enabled = false;
            btnStart.Text = "다시 시작 중…";
            if (!running) status.Text = "탐색기 다시 시작 중…";
            try { await StoreMenu.RestartExplorerAsync(); } catch { }
            if (IsDisposed) return;
            btnStart.Text = old;
            btnStart.Enabled = true;
            UpdateStatus();
        }

        // 시작 메뉴
        void DoStartMenu(bool on) {
            try {
                // After success, the buttons are refreshed and the result is reported. After a
                // failure only the warning is shown, and button state is left as it was.
                if (on) StartMenu.Register();
                else StartMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this, on
                    ? "시작 메뉴에 등록했습니다.\n시작 → [DraleNex] → [Elderia Print]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                    : "시작 메뉴에서 해제했습니다.", "Elderia Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Elderia Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void DoRegister(bool on) {
            try {
                // Same pattern as DoStartMenu, but for the Explorer right-click entry.
                if (on) ShellMenu.Register();
                else ShellMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this, on
                    ? "우클릭 메뉴를 등록했습니다.\n탐색기에서 PDF를 우클릭하면 [EldeRia 출력]이 나옵니다.\n(윈도우 11은 [추가 옵션 표시] 안)\n\n"
                      + "누르면 프린터를 고르는 창이 한 번 뜨고, 매수·색·양면·크기는 이 창의 설정으로 시작합니다"
                      + "(그 창에서 바꾸면 그 출력에만).\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                    : "우클릭 메뉴를 해제했습니다.", "Elderia Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show(this, "우클릭 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Elderia Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 출력
        async void StartPrint() {
            // This is an async void click handler. It first waits for the printer-list load so
            // that SelectedPrinter sees installed printers. Failures of that task are ignored
            // here.
            if (listsTask != null && !listsTask.IsCompleted) {
                btnGo.Enabled = false;
                status.Text = "프린터 확인 중…";
                try { await listsTask; } catch { }
                btnGo.Enabled = true;
                if (IsDisposed) return;
            }
            // Paper refills still in flight are waited for the same way.
            btnGo.Enabled = false;
            while (paperLoads > 0 && !IsDisposed) await Task.Delay(100);
            // Once paperLoads reaches zero the paper combo holds its final choice, so UiToSettings
            // below stores it.
            btnGo.Enabled = true;
            UiToSettings();
            settings.Save();

            // Only waiting jobs are printed. Done, failed and stopped files print again only after
            // being re-added.
            List<Job> todo = jobs.Where(j => j.State == JobState.Wait).ToList();
            if (todo.Count == 0) {
                MessageBox.Show(this, jobs.Count == 0 ? "PDF 파일을 넣어 주세요." : "출력할 파일이 없습니다. (출력한 파일은 다시 넣으면 다시 출력합니다)",
                    "Elderia Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string printer = SelectedPrinter();
            if (string.IsNullOrEmpty(printer)) {
                MessageBox.Show(this, "설치된 프린터가 없습니다.", "Elderia Print",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetRunning(true);
            cts = new CancellationTokenSource();
            // Printing uses a copy of the settings, so later changes to the shared object do not
            // reach jobs already queued in this run.
            Settings snap = settings.Clone();
            // When this variable is set, each job gets a function that maps k to a path in that
            // folder. For run position 3 and "report.pdf", k=1 gives "03_report.pdf" and k=2 gives
            // "03_report_2.pdf". When it is unset, null is passed.
            string printDir = Environment.GetEnvironmentVariable("IZ_PRINT_DIR");
            int done = 0, fail = 0, seq = 0;
            // The bar counts files, and its maximum is at least 1 so that an empty run cannot set
            // it to 0.
            progBar.Maximum = Math.Max(1, todo.Count);
            progBar.Value = 0;

            foreach (Job job in todo) {
                // Cancellation is checked between files. The file already printing ends through
                // the token passed to Printing.Print.
                if (cts.IsCancellationRequested) break;
                int n = ++seq;
                job.State = JobState.Running;
                job.Note = "출력 중";
                UpdateItem(job);
                // Progress is created on the UI thread, so its callback runs there and may update
                // controls directly.
                var prog = new Progress<PrintProgress>(p => {
                    job.Note = $"출력 중 {p.Page}/{p.Pages}쪽" + (p.Copies > 1 ? $" ({p.Copy}/{p.Copies}부)" : "");
                    UpdateItem(job);
                    progFile.Text = $"{n} / {todo.Count}  {Path.GetFileName(p.File)} ({p.Page}/{p.Pages}쪽)";
                    progAll.Text = printer;
                });
                PrintResult r = await Task.Run(() => Printing.Print(job.Path, printer, snap,
                    string.IsNullOrEmpty(printDir) ? (Func<int, string>)null : k =>
                        Path.Combine(printDir, string.Format("{0:00}_{1}{2}.pdf",
                            n, Path.GetFileNameWithoutExtension(job.Path), k > 1 ? "_" + k : "")),
                    prog, cts.Token));
                if (r.Ok) {
                    job.State = JobState.Done;
                    job.Note = "";
                    done++;
                }
                else if (r.Canceled) {
                    // A canceled file counts neither as done nor as failed, and keeps its previous
                    // note.
                    job.State = JobState.Stopped;
                }
                else {
                    job.State = JobState.Failed;
                    job.Note = r.Error;
                    fail++;
                }
                progBar.Value = Math.Min(progBar.Maximum, seq);
                UpdateItem(job);
            }
            // Any job still marked running, for example after an early break, is set to stopped so
            // that no row stays bold.
            foreach (Job j in jobs.Where(j => j.State == JobState.Running)) {
                j.State = JobState.Stopped;
                UpdateItem(j);
            }
            bool canceled = cts.IsCancellationRequested;
            SetRunning(false);
            // For example, "PDF 4개 중 2개 출력 · 실패 1 · 멈춤 · printer name" after one failure and a
            // cancel.
            status.Text = $"PDF {todo.Count}개 중 {done}개 출력"
                + (fail > 0 ? $" · 실패 {fail}" : "") + (canceled ? " · 멈춤" : "") + " · " + printer;
        }

        void SetRunning(bool on) {
            running = on;
            Ui.SetStopLook(btnGo, on);
            // Clears the progress labels at the start so text from the previous run does not show
            // before the first progress report.
            progRow.Visible = on;
            if (on) {
                progFile.Text = "";
                progAll.Text = "";
            }
            // All settings groups are locked during a run. Together with the snapshot, this keeps
            // the settings steady for the whole run.
            foreach (GroupBox g in new[] {gPrinter, gCopies, gColor, gDuplex, gSize}) g.Enabled = !on;
            btnAdd.Enabled = btnClear.Enabled = btnReg.Enabled = btnStart.Enabled = !on;
            // Unregister buttons come back only if their entry is still registered, matching
            // RefreshMenuState.
            btnUnreg.Enabled = !on && ShellMenu.IsRegistered;
            btnStartUn.Enabled = !on && StartMenu.IsRegistered;
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            // Columns are fitted here, once the client size is final, and afterwards on every list
            // resize.
            FitColumns();
            // The update check runs after the window is visible. Its result is shown only if a
            // version string came back and the form is still open.
            string v = await UpdateCheck.NewerVersionAsync();
            if (v != null && !IsDisposed) Ui.ShowNewVersion(this, v);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing during a run needs confirmation. Answering no cancels the close; answering
            // yes cancels the run and continues closing.
            if (running) {
                if (MessageBox.Show(this, "출력 중입니다. 멈추고 닫을까요?\n(이미 프린터로 보낸 쪽은 프린터에서 취소하세요)",
                        "Elderia Print", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                    e.Cancel = true;
                    return;
                }
                cts?.Cancel();
            }
            UiToSettings();
            // When the window is maximized or minimized, RestoreBounds gives the normal-state
            // rectangle, so that is what gets saved.
            Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = b.X; settings.WinY = b.Y;
            settings.WinW = b.Width; settings.WinH = b.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// A combo entry. ToString supplies the displayed text, and an empty Name means the system
        /// default printer.
        /// </summary>
        private class PrinterItem {
            public string Name;
            public string Text;
            public override string ToString() { return Text; }
        }
    }
}
