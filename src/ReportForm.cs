/*
 * Shows a fixed-size dialog for an error report and posts the report over HTTP. Build lays out a
 * one-column table whose rows depend on whether any error lines were given, and SetFile keeps the
 * chosen attachment and its label in step. Send checks the message on the UI thread, copies every
 * value it needs and hands them to PostAsync on a pool thread. PostAsync looks up the printer and
 * paper text, posts the form, and returns null on success or a reason string. The dialog closes
 * only after a successful send; after a failure the typed text stays for another try.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfPrint
{
    /// <summary>
    /// 오류 신고 창 — 적은 내용, 오류 줄, 첨부 파일과 버전·OS·프린터·설정을 multipart/form-data로
    /// 보냅니다. 주소는 IZ_REPORT_URL, 없으면 AppInfo.ReportUrlDefault.
    /// </summary>
    class ReportForm : Form
    {
        /// <summary>
        /// Limits the whole POST; when the time runs out the request fails and PostAsync returns
        /// the error's message.
        /// </summary>
        const int TimeoutSec = 60;

        readonly Settings settings;
        /// <summary>
        /// Holds only the non-blank error lines; Build uses their count to decide whether the
        /// errors row appears at all.
        /// </summary>
        readonly List<string> errors;
        /// <summary>
        /// Null while nothing is attached, in which case PostAsync sends no file part.
        /// </summary>
        string attachPath;

        TextBox txtMessage, txtEmail, txtErrors;
        Label fileLabel;
        Button btnAttach, btnSend, btnClose;

        public ReportForm(Settings settings, IEnumerable<string> errors)
        {
            this.settings = settings;
            // The caller may pass a lazy query, so it is read once here.
            this.errors = (errors ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // Layout stays suspended while Build adds controls, so the table is laid out once at
            // the end.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "오류 신고";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 460);
            Build();
            ResumeLayout(false);
            PerformLayout();
            Shot.Attach(this, new Size(480, 460));
        }

        void Build()
        {
            // Makes the caption placed above each input, with a small gap below it.
            Label Cap(string t) => new Label { Text = t, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };

            var lay = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(16, 14, 16, 12),
            };
            // The table has one full-width column; each control becomes one row, in the order of
            // the rows list built further down.
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            txtMessage = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10),
            };
            txtEmail = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };

            // 오류 줄 (있을 때만)
            txtErrors = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Height = 70,
                ForeColor = AppInfo.Bad,
                Text = string.Join(Environment.NewLine, errors),
                Margin = new Padding(0, 0, 0, 10),
            };

            // 첨부 파일: [파일 첨부…] 이름
            var fileRow = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
            };
            // The button column fits the button and the label column takes the rest, so the width
            // left over decides where the label's ellipsis starts.
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            btnAttach = new Button
            {
                Text = "파일 첨부…",
                Size = new Size(96, 28),
                UseVisualStyleBackColor = true,
                Margin = new Padding(0, 0, 8, 0),
            };
            btnAttach.Click += (s, e) => PickFile();
            // A long name is cut with "…" rather than widening the fixed window.
            fileLabel = new Label
            {
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
            };
            fileRow.Controls.Add(btnAttach, 0, 0);
            fileRow.Controls.Add(fileLabel, 1, 0);
            // Puts the label into its no-attachment state before the form is shown.
            SetFile(null);

            var note = new Label
            {
                Text = "프로그램 버전, 윈도우 버전, 프린터·용지와 출력 설정도 함께 보냅니다.",
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Font = Ui.Small,
                Margin = new Padding(0, 0, 0, 8),
            };

            var bottom = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            btnClose = new Button
            {
                Text = "취소",
                Size = new Size(88, 30),
                UseVisualStyleBackColor = true,
                Margin = new Padding(0),
            };
            btnClose.Click += (s, e) => Close();
            // The accent button's own size is replaced so that its height matches the Cancel
            // button's 30.
            btnSend = Ui.AccentButton("보내기");
            btnSend.Font = Ui.Bold;
            btnSend.Size = new Size(96, 30);
            btnSend.Margin = new Padding(0, 0, 8, 0);
            btnSend.Click += (s, e) => Send();
            // With right-to-left flow the first control added, Cancel, sits at the far right and
            // Send sits to its left.
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnSend);
            // Pressing Esc closes the dialog through the Cancel button.
            CancelButton = btnClose;

            var rows = new List<Control>
            {
                Cap("무슨 일이 있었는지 적어 주세요 (필수)"), txtMessage,
                Cap("답장 받을 이메일 (선택)"), txtEmail,
            };
            // With two error lines the caption reads "오류 2개 (함께 보냅니다)" and the read-only box
            // follows it; with none, both rows are left out.
            if (errors.Count > 0)
            {
                rows.Add(Cap(string.Format("오류 {0}개 (함께 보냅니다)", errors.Count)));
                rows.Add(txtErrors);
            }
            rows.AddRange(new Control[] { fileRow, note, bottom });
            lay.RowCount = rows.Count;
            foreach (Control c in rows)
            {
                // 내용 칸이 남는 높이를 차지한다
                lay.RowStyles.Add(c == txtMessage ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
                // In a one-column TableLayoutPanel each added control goes into the next row.
                lay.Controls.Add(c);
            }
            Controls.Add(lay);
            ActiveControl = txtMessage;
        }

        // 실패한 PDF 같은 파일 하나를 붙인다
        void PickFile()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "첨부할 파일",
                Filter = "PDF 파일 (*.pdf)|*.pdf|모든 파일 (*.*)|*.*",
            })
            {
                // Cancelling the file dialog keeps whatever attachment was chosen before.
                if (dlg.ShowDialog(this) == DialogResult.OK) SetFile(dlg.FileName);
            }
        }

        void SetFile(string path)
        {
            attachPath = path;
            fileLabel.Text = path == null ? "첨부 파일 없음 (선택)" : Path.GetFileName(path);
            // The dim colour marks the placeholder text, while a real file name uses the form's
            // normal text colour.
            fileLabel.ForeColor = path == null ? AppInfo.Dim : ForeColor;
        }

        async void Send()
        {
            // Whitespace-only input counts as empty, so the dialog stays open and focus returns to
            // the message box.
            string message = txtMessage.Text.Trim();
            if (message.Length == 0)
            {
                MessageBox.Show(this, "내용을 적어 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtMessage.Focus();
                return;
            }
            string email = txtEmail.Text.Trim();

            // Settings are read here, on the UI thread. Printer lookups can be slow, so they run
            // in the background with the post.
            string printer = settings.Printer, paper = settings.Paper, summary = settings.Summary();
            // The lines are joined with the same line breaks as the read-only box, so the server
            // gets them as they were shown.
            string errorText = string.Join(Environment.NewLine, errors);
            // The local copy fixes which file this send attaches, even if another file is picked
            // while it runs.
            string file = attachPath;

            // Disabling Send blocks a second post while this one runs.
            btnSend.Enabled = false;
            btnSend.Text = "보내는 중…";
            UseWaitCursor = true;
            string why;
            try
            {
                // PostAsync returns a reason rather than throwing; the catch covers anything that
                // still escapes it.
                why = await Task.Run(() => PostAsync(message, email, errorText, printer, paper, summary, file));
            }
            catch (Exception ex) { why = ex.Message; }
            // The user may close the dialog while the post is in flight, and touching its controls
            // after disposal would throw, so the method stops here.
            if (IsDisposed) return;
            UseWaitCursor = false;
            btnSend.Text = "보내기";
            btnSend.Enabled = true;

            // A null reason means the server accepted the report.
            if (why == null)
            {
                MessageBox.Show(this, "보냈습니다. 고맙습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            else
            {
                // 적은 내용은 그대로 두고 다시 보낼 수 있게 한다
                MessageBox.Show(this, "보내지 못했습니다.\n" + why, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtMessage.Focus();
            }
        }

        // 보냈으면 null, 못 보냈으면 그 까닭
        static async Task<string> PostAsync(string message, string email, string errorText, string printer,
            string paper, string summary, string file)
        {
            // A non-blank IZ_REPORT_URL replaces the built-in address; when it is unset or blank,
            // AppInfo.ReportUrlDefault is used.
            string url = Environment.GetEnvironmentVariable("IZ_REPORT_URL");
            if (string.IsNullOrWhiteSpace(url)) url = AppInfo.ReportUrlDefault;

            // These lookups run here on the pool thread, because Send calls this method through
            // Task.Run.
            string printerText = Printing.PrinterText(printer);
            string paperText = Printing.PaperUsed(Printing.Resolve(printer), paper);

            try
            {
                // A new client is made for each report, and both the client and the form content
                // are disposed once the post ends.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSec) })
                using (var form = new MultipartFormDataContent())
                {
                    // Null values become empty parts, so every field name is always present in the
                    // body.
                    void Add(string name, string value) => form.Add(new StringContent(value ?? "", Encoding.UTF8), name);
                    Add("message", message);
                    Add("email", email);
                    Add("errors", errorText);
                    Add("version", AppInfo.Version);
                    Add("os", Environment.OSVersion.ToString());
                    Add("printer", printerText);
                    Add("paper", paperText);
                    Add("settings", summary);
                    // The whole file is read into memory; a missing or unreadable file throws, and
                    // the catch below returns its message.
                    if (file != null)
                        form.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
                    using (var res = await http.PostAsync(url, form).ConfigureAwait(false))
                    {
                        // Any 2xx status counts as sent; any other status comes back as its code
                        // and reason, for example "서버 응답: 500 Internal Server Error".
                        if (res.IsSuccessStatusCode) return null;
                        return string.Format("서버 응답: {0} {1}", (int)res.StatusCode, res.ReasonPhrase);
                    }
                }
            }
            catch (Exception ex)
            {
                // 가장 안쪽 오류가 까닭을 가장 잘 말한다 (예: 원격 서버에 연결할 수 없습니다)
                while (ex.InnerException != null) ex = ex.InnerException;
                return ex.Message;
            }
        }
    }
}
