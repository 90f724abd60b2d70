using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FolderOrg
{
    // 문제 보고 창 — 실패 목록을 그대로 보여 주고, 사용자가 적은 글·메일·첨부와 함께 보낸다.
    internal class ReportForm : Form
    {
        private readonly Settings settings;
        private readonly List<string> failures;
        private readonly TextBox body, mail;
        private readonly ListBox files;
        private readonly RoundButton send;
        private readonly Label result;
        private CancellationTokenSource sending;          // 보내는 중이면 null이 아님

        public ReportForm(Settings s, IEnumerable<string> failures)
        {
            settings = s;
            this.failures = (failures ?? Enumerable.Empty<string>()).ToList();
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "문제 보고 - " + AppInfo.Name;
            Icon icon = Icon = AppInfo.AppIcon;
            Disposed += delegate { icon.Dispose(); };   // AppIcon은 부른 쪽이 치운다
            Font = Ui.Font;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(520, 520);

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
            grid.Controls.Add(new Label { Text = "실패한 항목", AutoSize = true, Font = Ui.Bold });
            grid.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 70,
                Dock = DockStyle.Fill, Text = this.failures.Count == 0 ? "(없음)" : string.Join("\r\n", this.failures) });
            grid.Controls.Add(new Label { Text = "무슨 일이 있었나요?", AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 8, 0, 0) });
            body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 120, Dock = DockStyle.Fill };
            grid.Controls.Add(body);
            grid.Controls.Add(new Label { Text = "답장 받을 메일(적지 않아도 됨)", AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 8, 0, 0) });
            mail = new TextBox { Dock = DockStyle.Fill };
            grid.Controls.Add(mail);
            grid.Controls.Add(new Label { Text = "첨부 파일", AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 8, 0, 0) });
            files = new ListBox { Height = 60, Dock = DockStyle.Fill, HorizontalScrollbar = true };
            grid.Controls.Add(files);
            var fileBar = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            var add = Ui.OutlineButton("파일 추가", 90);
            var remove = Ui.OutlineButton("빼기", 70);
            add.Click += delegate
            {
                using (var d = new OpenFileDialog { Multiselect = true })
                    if (d.ShowDialog(this) == DialogResult.OK) files.Items.AddRange(d.FileNames);
            };
            remove.Click += delegate { if (files.SelectedIndex >= 0) files.Items.RemoveAt(files.SelectedIndex); };
            fileBar.Controls.AddRange(new Control[] { add, remove });
            grid.Controls.Add(fileBar);

            var sendBar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
            send = new RoundButton { Text = "보내기", Size = new Size(110, 32), Look = ButtonLook.Accent, Font = Ui.Bold };
            send.Click += delegate { if (sending != null) sending.Cancel(); else Send(); };
            result = new Label { AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
            sendBar.Controls.AddRange(new Control[] { send, result });
            grid.Controls.Add(sendBar);
            Controls.Add(grid);
            ResumeLayout(false);
            Shot.Attach(this, new Size(520, 520));
        }

        private async void Send()
        {
            sending = new CancellationTokenSource();
            send.Text = "취소"; send.Look = ButtonLook.Outline;
            result.ForeColor = AppInfo.Dim; result.Text = "보내는 중…";
            string err = await Report.SendAsync(AppInfo.ReportUrl, body.Text, mail.Text, Report.Info(settings, failures),
                                                files.Items.Cast<string>().ToList(), sending.Token);
            sending.Dispose(); sending = null;
            if (IsDisposed) return;
            send.Text = "보내기"; send.Look = ButtonLook.Accent;
            result.ForeColor = err == null ? AppInfo.Ok : AppInfo.Bad;
            result.Text = err ?? "보냈습니다. 고맙습니다.";
        }
    }
}
