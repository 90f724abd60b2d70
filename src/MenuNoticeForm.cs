using System.Drawing;
using System.Windows.Forms;

namespace FolderOrg
{
    // 설치/제거 뒤 탐색기 메뉴가 바뀌었다는 것을 알리는 창.
    // 메뉴가 방금 바뀌었다는 사실과, [탐색기 다시 시작]이 무엇인지를 함께 보여준다.
    //
    // 재시작은 열려 있던 폴더 창(바탕 화면의 '컴퓨터'도 explorer.exe 창이다)을 닫았다가 다시 여는 일이라,
    // 이 창부터 보이고 사람이 [탐색기 다시 시작]을 누를 때만 재시작한다.
    internal class MenuNoticeForm : Form
    {
        /// <summary>
        /// Shows the given notice text plus a fixed hint; the dialog returns Yes only when the
        /// restart button is clicked, and Cancel for close, Enter or Esc.
        /// </summary>
        public MenuNoticeForm(string text)
        {
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "I'z Folder Organizer";
            Icon icon = Icon = AppInfo.AppIcon;
            Disposed += delegate { icon.Dispose(); };   // AppIcon은 부른 쪽이 치운다
            Font = Ui.Font;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(18, 16, 18, 12) };
            grid.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(420, 0), Text = text,
                                          Margin = new Padding(0, 0, 0, 8) });
            grid.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 14),
                                          Text = "메뉴가 안 보이거나 안 바뀌면 [탐색기 다시 시작]을 누르세요.\n" +
                                                 "열려 있던 폴더 창은 닫혔다가 다시 열립니다. PC를 다시 켜도 됩니다." });

            // Right-to-left flow puts the first-added button (close) at the far right, so restart
            // sits to its left.
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                                                Dock = DockStyle.Fill, Margin = new Padding(0) };
            var close = new Button { Text = "닫기", Size = new Size(80, 30), UseVisualStyleBackColor = true,
                                     DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
            // DialogResult.Yes is what the caller sees when restart is pressed; any other way of
            // closing gives Cancel.
            var restart = new Button { Text = "탐색기 다시 시작", Size = new Size(134, 30), UseVisualStyleBackColor = true,
                                       DialogResult = DialogResult.Yes, Margin = new Padding(0) };
            buttons.Controls.Add(close);
            buttons.Controls.Add(restart);
            grid.Controls.Add(buttons);
            Controls.Add(grid);

            // Enter와 Esc는 모두 닫기 — 다시 시작은 단추를 직접 눌러야만 한다.
            AcceptButton = close;
            // Esc maps to the same close button, so no keyboard path leads to a restart.
            CancelButton = close;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
