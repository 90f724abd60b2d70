/*
 * Shows a borderless, always-on-top notice in the bottom-right corner of the primary screen that
 * does not take focus. The constructor lays out fixed controls and wires the undo and open
 * callbacks. A one-second timer, started in OnLoad, counts `left` down and closes the form at
 * zero, but holds it at three or more while the pointer is over it. ShowDone rewrites the text
 * after an undo and shortens the countdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FolderOrg
{
    // 작업 끝 알림창 — 우하단, 1초마다 마우스 위치 감시, 마우스가 올라가 있으면 유지.
    internal class Toast : Form
    {
        private readonly Label title, line;
        private readonly Button btnUndo, btnOpen;
        /// <summary>
        /// Seconds left before the notice closes itself. It drops once per tick and is raised by
        /// hover or ShowDone.
        /// </summary>
        private int left;
        private readonly Timer timer = new Timer();

        public Toast(string head, string body, Action undo, Action open)
        {
            SuspendLayout();
            Ui.AutoScale(this);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(251, 251, 251);
            Font = Ui.Font;
            ClientSize = new Size(364, 132);
            // The one-pixel padding keeps child controls off the border drawn in OnPaint.
            Padding = new Padding(1);

            var ic = new PictureBox { Image = AppInfo.SmallIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(14, 13), Size = new Size(16, 16) };
            var nm = new Label { Text = "I'z Folder Organizer", AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110), Location = new Point(36, 13) };
            title = new Label { Text = head, AutoSize = false, Font = Ui.BigBold,
                Location = new Point(13, 40), Size = new Size(340, 24) };
            line = new Label { Text = body, AutoSize = false, AutoEllipsis = true,
                ForeColor = Color.FromArgb(60, 60, 60), Location = new Point(14, 66), Size = new Size(336, 20) };
            btnUndo = new Button { Text = "되돌리기", Location = new Point(14, 92), Size = new Size(164, 28),
                UseVisualStyleBackColor = true };
            btnOpen = new Button { Text = "폴더 열기", Location = new Point(186, 92), Size = new Size(164, 28),
                UseVisualStyleBackColor = true };
            // Undo does not close the form, so the caller can report the outcome through ShowDone
            // on this same notice.
            btnUndo.Click += delegate { if (undo != null) undo(); };
            btnOpen.Click += delegate { if (open != null) open(); Close(); };
            // A null undo callback leaves the button disabled, so the notice then offers only
            // opening the folder.
            if (undo == null) btnUndo.Enabled = false;
            Controls.AddRange(new Control[] { ic, nm, title, line, btnUndo, btnOpen });
            ResumeLayout(false);

            // At a 1000 ms interval, the notice closes about ten seconds after load if the pointer
            // never rests on it.
            left = 10;
            timer.Interval = 1000;
            timer.Tick += delegate
            {
                // Example: with left at 1 and the pointer inside, left becomes 3, so moving away
                // still leaves three ticks before Close.
                if (ClientRectangle.Contains(PointToClient(Cursor.Position)))
                    left = Math.Max(left, 3);       // 마우스가 위면 닫히지 않음
                else if (--left <= 0) Close();
            };
            Shot.Attach(this, new Size(364, 132));
        }

        public void ShowDone(string head, string body)
        {
            title.Text = head; line.Text = body;
            // Three seconds remain once the result is shown, unless the pointer is over the
            // notice.
            btnUndo.Enabled = false; left = 3;
        }

        protected override bool ShowWithoutActivation { get { return true; } }   // 포커스 뺏지 않음

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The tool-window style also keeps the notice out of the Alt+Tab list.
                cp.ExStyle |= 0x08000000 | 0x00000080;   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                cp.ClassStyle |= 0x00020000;             // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Places the notice 12 pixels in from the right and bottom edges of the working area,
            // so it sits above the taskbar, on the primary screen only.
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the outline inside the form, since DrawRectangle draws
            // one pixel past the given size.
            using (var pen = new Pen(Color.FromArgb(205, 205, 205)))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping first means no later tick calls Close on a form that is already closing.
            timer.Stop(); timer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
