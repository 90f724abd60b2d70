using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FolderOrg
{
    // 분류 규칙 편집 — 켜기/끄기, 폴더 이름, 확장자. '기타' 줄은 이름만 고칠 수 있고 확장자가 없다.
    internal class RulesForm : Form
    {
        private readonly DataGridView grid;
        private readonly Label msg;

        public RulesForm()
        {
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "분류 규칙 - " + AppInfo.Name;
            Icon icon = Icon = AppInfo.AppIcon;
            Disposed += delegate { icon.Dispose(); };   // AppIcon은 부른 쪽이 치운다
            Font = Ui.Font;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(560, 420);

            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "사용", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "폴더 이름", FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "확장자(쉼표로 나눔)", FillWeight = 58 });

            msg = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = AppInfo.Bad, TextAlign = ContentAlignment.MiddleLeft };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6) };
            var add = Ui.OutlineButton("추가", 70);
            var remove = Ui.OutlineButton("빼기", 70);
            var defaults = Ui.OutlineButton("기본값", 80);
            var save = new RoundButton { Text = "저장", Size = new Size(90, 28), Look = ButtonLook.Accent, Margin = new Padding(90, 0, 6, 0) };
            var cancel = Ui.OutlineButton("취소", 80);
            cancel.DialogResult = DialogResult.Cancel;
            add.Click += delegate
            {
                int i = grid.Rows.Add(true, "", "");
                grid.Rows[i].Tag = false;
                grid.CurrentCell = grid.Rows[i].Cells[1];
                grid.BeginEdit(true);
            };
            remove.Click += delegate
            {
                var row = grid.CurrentRow;
                // '기타' 줄은 뺄 수 없다 — 어느 규칙에도 맞지 않는 파일이 갈 곳
                if (row != null && !(bool)row.Tag) grid.Rows.Remove(row);
            };
            defaults.Click += delegate { Fill(Rules.Defaults()); };
            save.Click += delegate { Save(); };
            bar.Controls.AddRange(new Control[] { add, remove, defaults, save, cancel });
            Controls.Add(grid);
            Controls.Add(msg);
            Controls.Add(bar);
            CancelButton = cancel;
            ResumeLayout(false);

            Fill(Rules.Load());
            Shot.Attach(this, new Size(560, 420));
        }

        private void Fill(List<Rule> rules)
        {
            grid.Rows.Clear();
            foreach (Rule r in rules)
            {
                int i = grid.Rows.Add(r.On, r.Folder, r.Other ? "" : r.Exts);
                grid.Rows[i].Tag = r.Other;
                if (r.Other)
                {
                    grid.Rows[i].Cells[2].ReadOnly = true;
                    grid.Rows[i].Cells[2].Style.BackColor = Color.FromArgb(240, 240, 240);
                }
            }
        }

        private void Save()
        {
            grid.EndEdit();
            var rules = new List<Rule>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                var r = new Rule { On = row.Cells[0].Value is bool on && on, Folder = ((string)row.Cells[1].Value ?? "").Trim(),
                                   Exts = ((string)row.Cells[2].Value ?? "").Trim(), Other = (bool)row.Tag };
                string why = Rules.CheckName(r.Folder);
                if (why != null)
                {
                    msg.Text = why;
                    grid.CurrentCell = row.Cells[1];
                    return;
                }
                rules.Add(r);
            }
            Rules.Save(rules);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
