// Stand-in for the Tulpep.NotificationWindow package, which NuGet does not serve here: only the
// members that ixdaTia calls. Popup shows a small borderless topmost window at the bottom-right
// of the working area with the title and the text, and closes it after a few seconds.
using System.Drawing;
using System.Windows.Forms;

namespace Tulpep.NotificationWindow
{
    public class PopupNotifier
    {
        public string TitleText { get; set; }
        public string ContentText { get; set; }
        public bool IsRightToLeft { get; set; }

        public void Popup()
        {
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                TopMost = true,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(300, 90),
                RightToLeft = IsRightToLeft ? RightToLeft.Yes : RightToLeft.No,
            };
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            form.Location = new Point(area.Right - form.Width - 5, area.Bottom - form.Height - 5);
            form.Controls.Add(new Label { Text = ContentText, Dock = DockStyle.Fill, Padding = new Padding(8) });
            form.Controls.Add(new Label { Text = TitleText, Dock = DockStyle.Top, Font = new Font(form.Font, FontStyle.Bold), Padding = new Padding(8, 8, 8, 0) });
            var timer = new Timer { Interval = 5000 };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                form.Close();
            };
            form.Show();
            timer.Start();
        }
    }
}
