/*
 * Builds a borderless, topmost splash window that sits centred on screen and stays out of the
 * taskbar. It shows a fixed title label and a status label below it. SetStatus changes the status
 * text from any thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalbeTix.Launcher
{
    /// <summary>
    /// Çerçevesiz küçük bir splash penceresi.
    /// Durum mesajı bunun üzerinde gösterilir.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// Status label; SetStatus replaces its text after construction.
        /// </summary>
        private readonly Label _status;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(420, 140);
            BackColor = Color.FromArgb(30, 31, 36);
            ShowInTaskbar = false;
            TopMost = true;

            var logo = new Label
            {
                Text = "🔧 GalvaVel",
                ForeColor = Color.FromArgb(59, 130, 246),
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 60,
            };
            _status = new Label
            {
                Text = "Başlatılıyor...",
                ForeColor = Color.FromArgb(163, 168, 179),
                Font = new Font("Segoe UI", 10),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
            };
            // Docking runs from the last-added control to the first, so the logo claims the top 60
            // pixels of the 140-pixel height and the status label fills the remaining 80.
            Controls.Add(_status);
            Controls.Add(logo);

            // With no window border, this draws a one-pixel solid outline around the client area
            // on every repaint.
            Paint += (_, e) =>
            {
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle,
                    Color.FromArgb(72, 73, 82), ButtonBorderStyle.Solid);
            };
        }

        public void SetStatus(string text)
        {
            // When called from a non-UI thread, the update is queued to the UI thread with
            // BeginInvoke and the caller returns without waiting.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => _status.Text = text)); return; }
            _status.Text = text;
        }
    }
}
