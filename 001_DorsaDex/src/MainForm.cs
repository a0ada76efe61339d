/*
 * Runs the launcher window's startup sequence and its buttons. Once shown, the form acknowledges a
 * pending self-update and waits for it to commit. It may then hand control to the updater and
 * close. Otherwise it reads the config beside the program, builds the PatchEngine, fetches news
 * and starts a normal patch check. The closing token is passed to every async step, so closing the
 * window cancels them and their errors are then dropped. The running flag, set only through
 * SetRunning, allows one engine run at a time, and Play is enabled only while the engine reports
 * Ready.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorsaDex.Updates;

namespace DorsaDex {
    /// <summary>
    /// The launcher's window. In smoke mode it shows only the artwork and closes itself once shown,
    /// with no config, engine, self-update or network.
    /// </summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// When true, OnShown closes the window right after it is first shown and skips all startup
        /// work.
        /// </summary>
        readonly bool smoke;
        readonly LauncherArtwork art = new LauncherArtwork();
        readonly Font heading;
        /// <summary>
        /// Cancelled in OnFormClosing. Every update and engine call receives its token, and the
        /// catch blocks test it so that errors caused by closing the window are not reported.
        /// </summary>
        readonly CancellationTokenSource closing = new CancellationTokenSource();
        readonly Label title, message, status;
        readonly ProgressBar bar;
        readonly Button play, check, repair, discord;
        /// <summary>
        /// config and engine stay null until OnShown parses the config file. Run returns early
        /// while engine is null, so a rejected config leaves the patch buttons with no effect.
        /// </summary>
        LauncherConfig config; PatchEngine engine; bool running;

        internal MainForm(bool smoke) {
            // Heading may substitute a serif font. The one font is shared by the title label and
            // the play button, and it is disposed in Dispose.
            this.smoke = smoke; heading = Heading(art.Fonts.Families[0]);
            Text = "DorsaDex Launcher"; Icon = art.Icon; ClientSize = new Size(960, 540); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackgroundImage = art.Hero; BackgroundImageLayout = ImageLayout.Stretch; ForeColor = Color.White;
            Controls.Add(new PictureBox { Image = art.Mark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Bounds = new Rectangle(32, 28, 72, 72) });
            Controls.Add(new PictureBox { Image = art.Wordmark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Bounds = new Rectangle(116, 28, 360, 72) });
            Controls.Add(new PictureBox { Image = art.BrandWordmark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Bounds = new Rectangle(32, 470, 240, 48) });
            Controls.Add(title = new Label { Font = heading, BackColor = Color.Transparent, Bounds = new Rectangle(32, 130, 600, 40) });
            Controls.Add(message = new Label { BackColor = Color.Transparent, Bounds = new Rectangle(32, 176, 600, 180) });
            Controls.Add(status = new Label { BackColor = Color.Transparent, Bounds = new Rectangle(32, 372, 700, 40) });
            Controls.Add(bar = new ProgressBar { Minimum = 0, Maximum = 100, Bounds = new Rectangle(32, 416, 700, 20) });
            // All buttons start disabled. discord is enabled once the config parses, and check,
            // repair and play change state only through SetRunning.
            Controls.Add(play = new Button { Text = "เล่นเกม", Font = heading, ForeColor = Color.Black, Enabled = false, Bounds = new Rectangle(756, 392, 172, 64) });
            Controls.Add(check = new Button { Text = "ตรวจสอบอัปเดต", ForeColor = Color.Black, Enabled = false, Bounds = new Rectangle(756, 470, 84, 48) });
            Controls.Add(repair = new Button { Text = "ซ่อมแซม", ForeColor = Color.Black, Enabled = false, Bounds = new Rectangle(844, 470, 84, 48) });
            Controls.Add(discord = new Button { Text = "Discord", ForeColor = Color.Black, Enabled = false, Bounds = new Rectangle(756, 28, 172, 36) });
            play.Click += delegate { Play(); };
            // Run(false) checks for updates and Run(true) repairs every file. Both pass the same
            // running guard, so a click during a run does nothing.
            check.Click += async delegate { await Run(false); };
            repair.Click += async delegate { await Run(true); };
            // This button is enabled only after config is set. Any failure to start the handler is
            // reported through Fail instead of escaping the click handler. The Process object is
            // disposed at once, while the started handler keeps running.
            discord.Click += delegate { try { using (Process.Start(UrlHandler(config.DiscordUrl))) { } } catch (Exception ex) { Fail("DISCORD_OPEN_FAILED", ex); } };
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            // BeginInvoke defers Close until the Shown event has returned, so the window is really
            // displayed once before it closes.
            if (smoke) { BeginInvoke(new Action(Close)); return; }
            status.Text = "กำลังเริ่มต้น...";
            // After "--updated" the updater waits for this acknowledgement and then for the commit;
            // both return at once otherwise. True from TryUpdateAsync means the updater took over.
            try {
                UpdateStartup.AcknowledgeWindow(); await UpdateStartup.WaitForCommitAsync(closing.Token);
                // The Progress is created on the UI thread, so Notice runs there and can set the
                // status label and bar directly.
                if (await new LauncherUpdateClient().TryUpdateAsync(new Progress<UpdateNotice>(Notice), closing.Token)) { Close(); return; }
            } catch (Exception ex) { if (closing.IsCancellationRequested) return; Fail("SELF_UPDATE_FAILED", ex); }
            // A failed self-update is only logged, and startup continues here with the current
            // launcher. If reading or parsing the config fails, engine stays null and startup
            // stops before news or any patch run.
            try { config = Json.Parse<LauncherConfig>(File.ReadAllText(Path.Combine(UpdateProtocol.Root, "dorsadex.config.json"), Encoding.UTF8)); discord.Enabled = true; engine = new PatchEngine(config, UpdateProtocol.Root); }
            catch (Exception ex) { Fail("CONFIG_REJECTED", ex); return; }
            // ShowNews is not awaited, so the news request and the first update check run at the
            // same time.
            ShowNews(); await Run(false);
        }

        /// <summary>
        /// Mono's libgdiplus cannot measure a font from a private collection, so there the heading
        /// falls back to the serif family instead of failing at the first paint.
        /// </summary>
        static Font Heading(FontFamily family) {
            Font font = new Font(family, 20f);
            // Reading Height forces a measurement. A zero height or an ArgumentException both lead
            // to disposing the private-family font and returning the generic serif.
            try { if (font.Height > 0) return font; } catch (ArgumentException) { }
            font.Dispose(); return new Font(FontFamily.GenericSerif, 20f);
        }

        /// <summary>
        /// The system's URL handler: the shell on Windows. Mono's shell execute cannot open a URL on
        /// Linux, so there the freedesktop handler xdg-open is started directly.
        /// </summary>
        static ProcessStartInfo UrlHandler(string url) {
            // The quotes keep the URL one argument for xdg-open. With UseShellExecute false the
            // program is looked up on PATH, which lets the Discord test put its own xdg-open
            // first.
            if (Environment.OSVersion.Platform == PlatformID.Unix) return new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false };
            return new ProcessStartInfo(url) { UseShellExecute = true };
        }

        /// <summary>
        /// Called only after engine is set in OnShown. The returned title and message go straight
        /// into the two labels.
        /// </summary>
        async void ShowNews() { News news = await engine.FetchNewsAsync(closing.Token); title.Text = news.title; message.Text = news.message; }

        async Task Run(bool repairAll) {
            // Returns without doing anything before the config is loaded or while another run is
            // in progress.
            if (engine == null || running) return;
            SetRunning(true);
            try { await engine.RunAsync(repairAll, new Progress<PatchProgress>(ShowProgress), closing.Token); }
            catch (Exception ex) { if (!closing.IsCancellationRequested) Fail(repairAll ? "REPAIR_FAILED" : "PATCH_FAILED", ex); }
            // Once closing is cancelled the form is going away, so no statistics are logged and
            // the buttons are left untouched.
            if (closing.IsCancellationRequested) return;
            // Also reached after a failed run, because the catch above does not return.
            UpdateProtocol.Log("VERIFY_STATISTICS", null, SmartVerification.Statistics(engine.GameRoot));
            SetRunning(false);
        }

        void Play() {
            try { using (Process.Start(engine.BuildGameStartInfo())) { } status.Text = "กำลังเปิดเกม..."; }
            catch (Exception ex) { Fail("GAME_START_FAILED", ex); }
        }

        /// <summary>
        /// play additionally requires engine.Ready, so after a failed or incomplete patch only
        /// check and repair can be used.
        /// </summary>
        void SetRunning(bool value) { running = value; check.Enabled = repair.Enabled = !value; play.Enabled = !value && engine.Ready; }
        void ShowProgress(PatchProgress p) {
            // Bytes are shown in units of 1048576 with one decimal: 5242880 of 10485760 reads "5.0
            // / 10.0 MB". When TotalBytes is zero, only the message is shown.
            status.Text = p.TotalBytes > 0 ? p.Message + " (" + (p.CompletedBytes / 1048576.0).ToString("0.0") + " / " + (p.TotalBytes / 1048576.0).ToString("0.0") + " MB)" : p.Message;
            // Clamped because ProgressBar throws for a Value outside Minimum and Maximum.
            bar.Value = Math.Max(0, Math.Min(100, p.Percent));
        }
        /// <summary>
        /// Completed * 100 / Total, so 3 of 12 gives 25. The result is capped at 100 and is 0 when
        /// Total is not positive.
        /// </summary>
        void Notice(UpdateNotice n) { status.Text = n.Message; bar.Value = n.Total > 0 ? (int)Math.Min(100, n.Completed * 100 / n.Total) : 0; }
        /// <summary>
        /// The code tags only the log entry, while the user sees just the exception message.
        /// </summary>
        void Fail(string code, Exception ex) { UpdateProtocol.Log(code, null, ex.Message); status.Text = ex.Message; }

        /// <summary>
        /// Cancels before the base handler runs, so pending awaits already see the cancelled token.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { closing.Cancel(); base.OnFormClosing(e); }
        protected override void Dispose(bool disposing) {
            // engine is null when the config never loaded.
            if (disposing) { if (engine != null) engine.Dispose(); heading.Dispose(); art.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
