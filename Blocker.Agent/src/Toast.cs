namespace Blocker.Agent;

/// <summary>A short notice at the bottom right of the main screen that closes by itself after
/// five seconds, or at a click. It may be shown from any thread.</summary>
internal static class Toast
{
    public static void Show((string Title, string Body) message)
    {
        // Each notice runs its own window on its own thread, so a guard's thread never waits on
        // the UI.
        var t = new Thread(() =>
        {
            try { Application.Run(new Card(message.Title, message.Body)); }
            catch (Exception e) { AgentLog.Write("toast: " + e.GetType().Name + ": " + e.Message); }
        }) { IsBackground = true, Name = "Toast" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private sealed class Card : Form
    {
        private readonly string _title, _body;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 5000 };

        public Card(string title, string body)
        {
            _title = title;
            _body = body;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(30, 38, 54);
            float s = DeviceDpi / 96f;
            var area = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
            Size = new Size((int)(360 * s), (int)(84 * s));
            Location = new Point(area.Right - Width - (int)(16 * s), area.Bottom - Height - (int)(16 * s));
            _timer.Tick += (_, _) => Close();
            Click += (_, _) => Close();
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // Top-most, no Alt-Tab entry, never activated.
                var cp = base.CreateParams;
                cp.ExStyle |= 0x8 | 0x80 | 0x8000000;
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            float pad = 14 * DeviceDpi / 96f;
            using var title = new Font("Nirmala UI", 11f, FontStyle.Bold);
            using var body = new Font("Nirmala UI", 9.5f);
            var g = e.Graphics;
            float titleH = g.MeasureString(_title, title).Height;
            g.DrawString(_title, title, Brushes.White, pad, pad);
            using var grey = new SolidBrush(Color.FromArgb(190, 200, 215));
            g.DrawString(_body, body, grey, new RectangleF(pad, pad + titleH + 2, Width - 2 * pad, Height - pad - titleH));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
