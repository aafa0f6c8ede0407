/*
 * Shows the launcher window and runs the update flow on a background thread, queuing each view
 * callback onto the UI thread. Start resets the screen and spawns a worker that builds a Flow and
 * steps it, retrying every two seconds while it reports Busy. The final step selects one of three
 * endings: closing, a timed game launch, or an error screen with Retry and optionally Play.
 * ExitCode stays 1 unless the game launched or the flow restarted. BrandBar draws the progress
 * strip as a fill or a moving marquee segment.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VoxelFPS.Launcher
{
    /// <summary>
    /// Окно лаунчера: статус обновления, полоса прогресса и кнопки
    /// «Играть», «Повторить», «Отмена».
    /// </summary>
    internal sealed class LauncherForm : Form, IFlowView
    {
        private static readonly Color Back = Color.FromArgb(11, 11, 11);
        private static readonly Color Fore = Color.FromArgb(255, 255, 255);
        private static readonly Color Dim = Color.FromArgb(150, 150, 150);
        private static readonly Color Accent = Color.FromArgb(210, 70, 60);
        private static readonly Color Panel = Color.FromArgb(28, 28, 28);

        private const int LauncherVersion = 3;

        private readonly Options o;
        private readonly Label status, detail, footer;
        private readonly BrandBar bar;
        private readonly Button play, retry, close;
        private readonly Speedometer speed = new Speedometer();
        /// <summary>
        /// volatile because the Close button sets it on the UI thread while the worker thread polls
        /// it between steps.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// Assigned by the worker on each run, so it is null until the first worker gets that far;
        /// Play's handler checks for that.
        /// </summary>
        private Flow flow;

        /// <summary>
        /// Read by the caller after the form closes.
        /// </summary>
        public int ExitCode = 1;

        public bool Cancelled { get { return cancelled; } }

        public LauncherForm(Options o)
        {
            this.o = o;
            Text = "Warhold";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(520, 190);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            ForeColor = Fore;
            Font = new Font("Segoe UI", 9.75f);

            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location); }
            catch (Exception) { }

            // Логотип из ресурсов; если его нет — название игры текстом.
            Control head;
            Image logo = LoadImage("Warhold.Lockup.png");
            if (logo != null)
            {
                // The logo is drawn at half its pixel size, e.g. a 400x80 image occupies 200x40.
                head = new PictureBox
                {
                    Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                    Location = new Point(20, 14), Size = new Size(logo.Width / 2, logo.Height / 2),
                };
            }
            else
            {
                head = new Label
                {
                    Text = "WARHOLD", Font = new Font("Segoe UI Black", 18f),
                    ForeColor = Fore, AutoSize = true, Location = new Point(20, 14),
                };
            }

            status = new Label { Text = "Запуск…", AutoSize = false, Location = new Point(22, 62), Size = new Size(476, 36) };
            bar = new BrandBar { Location = new Point(22, 100), Size = new Size(476, 8), Fill = Accent, Track = Panel, Marquee = true };
            detail = new Label { Text = "", ForeColor = Dim, AutoSize = false, Location = new Point(22, 118), Size = new Size(476, 20) };
            footer = new Label {
                Text = "лаунчер v" + LauncherVersion,
                ForeColor = Dim, AutoSize = true, Location = new Point(22, 158),
                Font = new Font("Segoe UI", 8.25f),
            };

            play = MakeButton("Играть", 0);
            retry = MakeButton("Повторить", 1);
            close = MakeButton("Отмена", 2);
            play.Visible = retry.Visible = false;

            // The form closes with success only when Launch returns true; otherwise it stays open.
            play.Click += (o2, a) => { if (flow != null && flow.Launch()) { ExitCode = 0; Close(); } };
            retry.Click += (o2, a) => Start();
            // Setting cancelled lets the worker stop waiting on Busy and skip its final screen
            // update.
            close.Click += (o2, a) => { cancelled = true; Close(); };

            Controls.AddRange(new Control[] { head, status, bar, detail, footer, play, retry, close });

            // Starting on Shown means the window handle exists before the worker calls
            // BeginInvoke.
            Shown += (o2, a) => Start();
        }

        /// <summary>
        /// Buttons sit right-aligned 108 pixels apart: slot 2 at x=398, slot 1 at 290, slot 0 at
        /// 182.
        /// </summary>
        private Button MakeButton(string text, int slot)
        {
            return new Button
            {
                Text = text, Size = new Size(100, 28), Location = new Point(398 - (2 - slot) * 108, 152),
                FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Fore, UseVisualStyleBackColor = false,
                FlatAppearance = { BorderColor = Color.FromArgb(70, 70, 70), MouseOverBackColor = Color.FromArgb(48, 48, 48) },
            };
        }

        /// <summary>
        /// Returns a Bitmap copy so the image no longer needs the resource stream, which is
        /// disposed here; a missing resource or a decode error yields null.
        /// </summary>
        private static Image LoadImage(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (Image decoded = Image.FromStream(s)) return new Bitmap(decoded);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Resets the working state and runs Work off the UI thread; Retry calls it again, which
        /// creates a fresh Flow.
        /// </summary>
        private void Start()
        {
            play.Visible = retry.Visible = false;
            close.Text = "Отмена";
            status.ForeColor = Fore;
            bar.Marquee = true;
            detail.Text = "";
            // A background thread does not keep the process alive once the form closes.
            new System.Threading.Thread(Work) { IsBackground = true, Name = "update" }.Start();
        }

        /// <summary>
        /// Steps the flow until it stops reporting Busy or the user cancels, showing the
        /// explanation and pausing two seconds between tries.
        /// </summary>
        private void Work()
        {
            Flow.Next next;
            try
            {
                flow = new Flow(o, this);
                while (true)
                {
                    next = flow.Step();
                    if (next != Flow.Next.Busy || cancelled) break;
                    Ui(() => { status.Text = flow.Explain(); bar.Marquee = true; detail.Text = ""; });
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                // Logging is best effort, so a failure there cannot replace the error shown to the
                // user.
                try { if (flow != null) flow.Log("сбой: " + e); } catch (Exception) { }
                Ui(() => ShowError("Сбой лаунчера: " + e.Message, false));
                return;
            }
            // The form is already closing after a cancel, so no result is shown.
            if (cancelled) return;

            // The local keeps the queued lambda on this run's flow rather than whatever the field
            // holds when it runs.
            var f = flow;
            Ui(() =>
            {
                var r = f.Result;
                if (r != null && r.Manifest != null) footer.Text = "лаунчер v" + LauncherVersion + " · игра " + r.Manifest.Version;

                switch (next)
                {
                    case Flow.Next.Restarted:
                        ExitCode = 0;
                        Close();
                        break;

                    case Flow.Next.Play:
                        bar.Marquee = false;
                        bar.Value = bar.Maximum;
                        // Offline play keeps the explanation visible and waits 1500 ms before
                        // launching; other outcomes wait 300 ms.
                        status.Text = r.Outcome == UpdateOutcome.Offline ? f.Explain() : "Запускаю игру…";
                        detail.Text = "";
                        int wait = r.Outcome == UpdateOutcome.Offline ? 1500 : 300;
                        // A Windows Forms timer, so Tick runs on the UI thread; stopping it first
                        // means the launch is tried once.
                        var timer = new Timer { Interval = wait };
                        timer.Tick += (o2, a) =>
                        {
                            timer.Stop();
                            if (f.Launch()) { ExitCode = 0; Close(); return; }
                            ShowError("Игра не запустилась — подробности в launcher.log (" + o.Root + ").", true);
                        };
                        timer.Start();
                        break;

                    case Flow.Next.Exit:
                        Close();
                        break;

                    default:
                        // Any other Next value is an error; Play is offered only when the result
                        // reports CanPlay.
                        ShowError(f.Explain(), r != null && r.CanPlay);
                        break;
                }
            });
        }

        /// <summary>
        /// Red status, empty bar, a hint to the log under o.Root, Retry always visible and Play
        /// only when canPlay.
        /// </summary>
        private void ShowError(string text, bool canPlay)
        {
            status.Text = text;
            status.ForeColor = Color.FromArgb(255, 120, 105);
            bar.Marquee = false;
            bar.Value = 0;
            detail.Text = "Подробности — launcher.log в " + o.Root;
            play.Visible = canPlay;
            retry.Visible = true;
            close.Text = "Закрыть";
        }

        /// <summary>
        /// Called from the worker thread; the label change is queued to the UI thread.
        /// </summary>
        public void Status(string text)
        {
            Ui(() => status.Text = text);
        }

        public void Info(string text)
        {
            Status(text);
        }

        public void Progress(long done, long total)
        {
            Ui(() =>
            {
                // A non-positive total leaves bar and detail unchanged and avoids dividing by
                // zero.
                if (total <= 0) return;
                bar.Marquee = false;
                // Scaled to 0..Maximum and clamped: 512 of 2048 bytes with Maximum 1000 gives 250.
                bar.Value = (int)Math.Max(0, Math.Min(bar.Maximum, done * bar.Maximum / total));
                detail.Text = speed.Line(done, total);
            });
        }

        /// <summary>Сообщения с фоновых потоков идут в UI-поток формы.</summary>
        private void Ui(MethodInvoker a)
        {
            // Calls after disposal are dropped, and the InvalidOperationException BeginInvoke
            // throws without a usable handle is ignored.
            if (IsDisposed) return;
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>Полоса прогресса: заливка по значению или бегущий сегмент в режиме ожидания.</summary>
    internal sealed class BrandBar : Control
    {
        private int value, phase;
        private bool marquee;
        public Color Fill = Color.Red, Track = Color.Black;
        public int Maximum = 1000;
        public int Value
        {
            get { return value; }
            set { this.value = Math.Max(0, Math.Min(Maximum, value)); Invalidate(); }
        }
        public bool Marquee
        {
            get { return marquee; }
            // Marquee mode starts the animation timer; turning it off stops the timer.
            set { marquee = value; timer.Enabled = value; Invalidate(); }
        }

        /// <summary>
        /// Each 30 ms tick advances phase by 6 of 1000, so one sweep takes about 167 ticks, roughly
        /// 5 s.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 30 };

        public BrandBar()
        {
            // Owner-drawn and double-buffered to avoid flicker during the animation.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            timer.Tick += (o, a) => { phase = (phase + 6) % 1000; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Track);
            using (var b = new SolidBrush(Fill))
            {
                int w = ClientSize.Width, h = ClientSize.Height;
                if (marquee)
                {
                    int seg = w / 4;
                    // A quarter-width segment slides from just off the left edge to just off the
                    // right: w=476, seg=119, phase 500 gives 595*500/1000 - 119 = 178.
                    int x = (int)(((long)(w + seg) * phase) / 1000) - seg;
                    g.FillRectangle(b, x, 0, seg, h);
                }
                else
                {
                    // Fill width is proportional to value, and Math.Max guards a zero Maximum:
                    // w=476, value 250 of 1000 gives 119.
                    g.FillRectangle(b, 0, 0, (int)((long)w * value / Math.Max(1, Maximum)), h);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not among the child controls, so it is disposed here explicitly.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
