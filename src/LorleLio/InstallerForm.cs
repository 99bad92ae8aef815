/*
 * A borderless, owner-drawn Windows Forms wizard takes the user from welcome, licence and folder
 * choice through a download-and-install progress page to a finish page, and it also has a separate
 * two-page uninstall flow. The current page lives in one field. SetPage shows the child controls
 * for that page and relabels the shared Back/Next buttons through UpdateButtons, while OnPaint
 * draws everything else for the page. On the location page, Next runs BeginInstall: it validates
 * the folder, probes write access, relaunches elevated when it cannot write, and checks free
 * space. StartJob then creates an InstallJob and starts a 100 ms timer whose OnTick polls the job
 * and moves pages. Snapshot drives the same pages with staged job state and captures each one to a
 * PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorleLio
{
    /// <summary>
    /// The form owns every wizard control and paints the window chrome itself. Hit rectangles for
    /// the close, minimise and link areas are rebuilt on each paint and read by the mouse and
    /// hit-test handlers.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// Configuration that supplies all titles, texts, images, sizes, links and the game
        /// executable name; it is only read here.
        /// </summary>
        private readonly Config cfg;
        /// <summary>
        /// DPI factor fixed in the constructor as DpiX / 96. Every S and Sf call multiplies by it,
        /// so at 144 dpi it is 1.5 and S(1000) gives 1500.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Current wizard page. Only SetPage assigns it, and UpdateButtons, OnNext, OnBack, OnPaint
        /// and PaintRail all switch on it.
        /// </summary>
        private Page page = Page.Welcome;
        /// <summary>
        /// Logo after transparent margins are cropped, or null. When it is null, PaintTopBar draws
        /// the game name as text instead.
        /// </summary>
        private Image logo;
        /// <summary>
        /// Decoded background artwork at its own size, kept so the scaled cache can be rebuilt when
        /// the client size changes.
        /// </summary>
        private Image background;
        /// <summary>
        /// Background scaled to cover the current client area. PaintBackdrop rebuilds it when its
        /// size no longer matches and disposes the old bitmap.
        /// </summary>
        private Image backgroundScaled;
        /// <summary>
        /// Current install job. It is null before the first install, after a cancelled job is seen
        /// in OnTick, and after Snapshot. While it is set, InstallFolder reads the job's folder
        /// instead of the text box.
        /// </summary>
        private InstallJob job;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls. StartJob
        /// starts it and OnTick stops it once the job reports Finished.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        // Layout constants (96 dpi sizes before scaling)
        private const int kTop = 64;
        /// <summary>
        /// X position of the vertical divider between the step rail and the content, in 96 dpi
        /// units.
        /// </summary>
        private const int kRail = 250;
        private const int kBottom = 84;
        /// <summary>
        /// Right margin of the Next button, also reused as the gap above the install log panel.
        /// </summary>
        private const int kPad = 40;

        // Controls
        private GlowButton nextBtn = new GlowButton();
        /// <summary>
        /// Back starts in the secondary style. UpdateButtons switches only Next's Primary flag
        /// between pages.
        /// </summary>
        private GlowButton backBtn = new GlowButton { Primary = false };

        // Page 2 - licence
        private RichTextBox eulaBox = new RichTextBox();
        /// <summary>
        /// Container for the licence text box, which is docked to fill it. PaintLicense draws a
        /// one-pixel outline around the frame's bounds.
        /// </summary>
        private Panel eulaFrame = new Panel();
        /// <summary>
        /// Ticking or clearing this re-runs UpdateButtons, which enables ACCEPT only while it is
        /// checked.
        /// </summary>
        private DarkCheck acceptCheck = new DarkCheck();

        // Page 3 - location
        private TextBox pathBox = new TextBox();
        /// <summary>
        /// Padding insets the borderless text box, so the frame looks like a taller input field.
        /// </summary>
        private Panel pathFrame = new Panel();
        /// <summary>
        /// Opens the folder dialog through Browse, which may append the game's folder name to the
        /// choice.
        /// </summary>
        private GlowButton browseBtn = new GlowButton { Primary = false };
        /// <summary>
        /// The three option boxes are read by BeginInstall and RelaunchElevated, and StartJob
        /// writes the job's options back into them.
        /// </summary>
        private DarkCheck desktopCheck = new DarkCheck();
        private DarkCheck startMenuCheck = new DarkCheck();
        private DarkCheck launchCheck = new DarkCheck();

        // Page 4 - install
        private NeonProgress progress = new NeonProgress();

        // Page 6 - uninstall
        private string uninstallFolder;

        // Chrome
        private Rectangle closeRect, minRect;
        /// <summary>
        /// URL of the link under the mouse, or null. PaintBottomBar compares each link's URL with
        /// it to pick the highlight colour and underline.
        /// </summary>
        private string hoverLink;
        /// <summary>
        /// Hover state of the close and minimise boxes, used to paint their highlight backgrounds.
        /// </summary>
        private bool hoverClose, hoverMin;
        /// <summary>
        /// Link hit areas from the last PaintBottomBar call, paired with their URLs. Mouse move and
        /// click test against these, so they match what was last drawn.
        /// </summary>
        private List<KeyValuePair<Rectangle, string>> linkRects = new List<KeyValuePair<Rectangle, string>>();
        /// <summary>
        /// When set, closing the form does not cancel a running job, so Snapshot's staged jobs are
        /// left alone.
        /// </summary>
        private bool preview;

        /// <summary>
        /// Order matters here: scale must be set before any S() call sizes a control, and DoLayout
        /// must run before SetPage hides the controls that belong to other pages.
        /// </summary>
        public InstallerForm(Config cfg, bool previewMode)
        {
            this.cfg = cfg;
            this.preview = previewMode;

            // All drawing happens in OnPaint into an off-screen buffer. OnPaintBackground is
            // overridden to do nothing, so the background is not erased separately.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // DPI is read once here. Scale is read-only, so sizes stay fixed for the life of the
            // form.
            using (Graphics g = CreateGraphics())
            {
                // For example, 120 dpi gives 1.25, and the 1000 × 620 window becomes 1250 × 775
                // pixels.
                scale = g.DpiX / 96f;
            }

            Text = cfg.WindowTitle;
            // Without a system border, PaintTopBar draws the title bar, WndProc makes it
            // draggable, and OnMouseClick handles close and minimise.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Logical size 1000 × 620; ContentRect and DoLayout derive their rectangles from this
            // client size.
            ClientSize = new Size(S(1000), S(620));
            BackColor = Theme.Bg;
            DoubleBuffered = true;

            // If the icon cannot be extracted from the executable, the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // TryImage returns null for bytes that do not decode, and CropTransparent passes null
            // straight through, so a bad logo falls back to text.
            if (cfg.LogoBytes != null) logo = CropTransparent(TryImage(cfg.LogoBytes));
            // The background is not cropped; PaintBackdrop scales it lazily on the first paint.
            if (cfg.BackgroundBytes != null) background = TryImage(cfg.BackgroundBytes);

            // Buttons
            nextBtn.Size = new Size(S(170), S(44));
            backBtn.Size = new Size(S(120), S(44));
            // Both buttons route to handlers that switch on the current page, so one pair of
            // buttons serves every page.
            nextBtn.Click += delegate { OnNext(); };
            backBtn.Click += delegate { OnBack(); };
            Controls.Add(nextBtn);
            Controls.Add(backBtn);

            // Licence
            eulaFrame.BackColor = Theme.Alpha(Color.White, 0);
            eulaFrame.Padding = new Padding(1);

            eulaBox.BorderStyle = BorderStyle.None;
            eulaBox.ReadOnly = true;
            eulaBox.BackColor = Color.FromArgb(16, 19, 30);
            eulaBox.ForeColor = Theme.Text;
            eulaBox.Font = Theme.Body(9.5f, false);
            eulaBox.Dock = DockStyle.Fill;
            // URL detection turns links in the licence text into clickable ranges, and OpenUrl
            // hands them to the shell.
            eulaBox.DetectUrls = true;
            eulaBox.Text = cfg.EulaText;
            eulaBox.LinkClicked += delegate(object sender, LinkClickedEventArgs e) { OpenUrl(e.LinkText); };

            eulaFrame.BackColor = Color.FromArgb(16, 19, 30);
            eulaFrame.Controls.Add(eulaBox);
            Controls.Add(eulaFrame);

            acceptCheck.Text = "I have read and accept the " + cfg.EulaTitle;
            // The handler uses delegate syntax without parameters, and UpdateButtons re-evaluates
            // whether ACCEPT is enabled.
            acceptCheck.CheckedChanged += delegate { UpdateButtons(); };
            Controls.Add(acceptCheck);

            // Location
            pathFrame.BackColor = Color.FromArgb(16, 19, 30);
            // With the 40-unit browse button height, the 9-unit top and bottom padding leaves
            // about 22 units for the text line.
            pathFrame.Padding = new Padding(S(10), S(9), S(10), S(9));
            pathBox.BorderStyle = BorderStyle.None;
            pathBox.BackColor = pathFrame.BackColor;
            pathBox.ForeColor = Theme.Text;
            pathBox.Font = Theme.Body(10.5f, false);
            pathBox.Dock = DockStyle.Fill;
            // The default folder comes from config. Each keystroke invalidates the whole form, so
            // PaintLocation recomputes free space and the existing-folder note.
            pathBox.Text = cfg.DefaultFolder;
            pathBox.TextChanged += delegate { Invalidate(); };
            pathFrame.Controls.Add(pathBox);
            Controls.Add(pathFrame);

            browseBtn.Text = "BROWSE";
            browseBtn.Size = new Size(S(110), S(40));
            // Browse writes its result into the path box, which in turn triggers a repaint.
            browseBtn.Click += delegate { Browse(); };
            Controls.Add(browseBtn);

            desktopCheck.Text = "Create a Desktop shortcut";
            // The initial option states come from config. StartJob overwrites them later with the
            // options a job was started with.
            desktopCheck.Checked = cfg.DesktopShortcut;
            startMenuCheck.Text = "Create a Start Menu entry";
            startMenuCheck.Checked = cfg.StartMenuShortcut;
            launchCheck.Text = "Launch " + cfg.GameName + " when the installation finishes";
            launchCheck.Checked = cfg.LaunchAfterInstall;
            Controls.Add(desktopCheck);
            Controls.Add(startMenuCheck);
            Controls.Add(launchCheck);

            // The progress bar is visible only on the Install page. OnTick feeds it the job's
            // fraction.
            Controls.Add(progress);

            // Each tick polls the job, because the job's state is only read here.
            timer.Tick += delegate { OnTick(); };

            // Positions are computed once from the initial client size, and this is the only place
            // in the class that calls DoLayout.
            DoLayout();
            // Hides every page control except the welcome page's and sets the EXIT / INSTALL NOW
            // labels.
            SetPage(Page.Welcome);
        }

        // ----- layout ------------------------------------------------------

        private int S(int v) { return (int)Math.Round(v * scale); }
        /// <summary>
        /// Keeps the fraction, for pen widths, where rounding 1.4 × 1.25 would lose precision.
        /// </summary>
        private float Sf(float v) { return v * scale; }

        /// <summary>Removes the transparent margin PNGs are usually shipped with so the
        /// logo can be placed precisely. Whitespace would otherwise shrink the apparent
        /// size on screen.</summary>
        private static Image CropTransparent(Image src)
        {
            // Null in gives null out, so a failed decode in TryImage needs no separate check.
            if (src == null) return null;
            try
            {
                // LockBits runs on a copy, and the using statement disposes only that copy; src
                // itself is returned untouched when nothing is cropped or an error occurs.
                using (Bitmap bmp = new Bitmap(src))
                {
                    // Left and top start past the far edges and right and bottom start at -1, so
                    // the first visible pixel sets all four. If right is still -1 after the scan,
                    // no pixel was visible.
                    int left = bmp.Width, top = bmp.Height, right = -1, bottom = -1;
                    // Requesting Format32bppArgb gives four bytes per pixel in blue, green, red,
                    // alpha order, which is why alpha is read at offset x * 4 + 3.
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int stride = data.Stride;
                        // One row of stride bytes is copied at a time. Stride can be larger than
                        // Width × 4 because of row padding, so only the first Width pixels are
                        // examined.
                        byte[] row = new byte[stride];
                        for (int y = 0; y < bmp.Height; y++)
                        {
                            // The row address is computed in 64 bits, so y × stride cannot
                            // overflow on a very tall image.
                            Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + y * (long)stride), row, 0, stride);
                            for (int x = 0; x < bmp.Width; x++)
                            {
                                // Alpha above 12 out of 255 counts as visible, so near-invisible
                                // haze around the artwork is trimmed along with fully clear
                                // pixels.
                                if (row[x * 4 + 3] > 12)
                                {
                                    if (x < left) left = x;
                                    if (x > right) right = x;
                                    if (y < top) top = y;
                                    if (y > bottom) bottom = y;
                                }
                            }
                        }
                    }
                    finally { bmp.UnlockBits(data); }

                    // Returns the original image when every pixel is transparent or when the
                    // visible box already spans the whole image, because there is nothing to crop.
                    if (right < 0 || (left == 0 && top == 0 && right == bmp.Width - 1 && bottom == bmp.Height - 1))
                        return src;

                    // Bounds are inclusive, hence the + 1. For example, left 10 and right 89 give
                    // a width of 80.
                    Rectangle crop = new Rectangle(left, top, right - left + 1, bottom - top + 1);
                    // A separate bitmap is needed because bmp is disposed when the using block
                    // ends. Drawing the crop rectangle at 0,0 copies just the visible region.
                    Bitmap result = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(result))
                        g.DrawImage(bmp, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
                    return result;
                }
            }
            catch { return src; }
        }

        /// <summary>
        /// The memory stream is left open, since Image.FromStream needs its stream for the lifetime
        /// of the image. Any decode failure yields null.
        /// </summary>
        private static Image TryImage(byte[] bytes)
        {
            try { return Image.FromStream(new MemoryStream(bytes)); }
            catch { return null; }
        }

        /// <summary>
        /// Page body area right of the rail and between the bars: left 290, top 92, a 40-unit right
        /// margin and a 94-unit bottom margin. At 1000 × 620 this gives 290, 92, 670, 434.
        /// </summary>
        private Rectangle ContentRect
        {
            get
            {
                return new Rectangle(S(290), S(92), ClientSize.Width - S(330), ClientSize.Height - S(186));
            }
        }

        /// <summary>
        /// Places every page's controls at once, whether or not they are visible. Hidden controls
        /// simply keep their positions for later pages.
        /// </summary>
        private void DoLayout()
        {
            Rectangle c = ContentRect;
            // Centres the buttons vertically in the bottom bar. At 96 dpi the offset is 620 − 84 +
            // (84 − 44) / 2, so the top is at 556.
            int bottomY = ClientSize.Height - S(kBottom) + (S(kBottom) - nextBtn.Height) / 2;
            // Next is right-aligned, kPad from the edge, and Back sits 12 units to its left.
            nextBtn.Location = new Point(ClientSize.Width - S(kPad) - nextBtn.Width, bottomY);
            backBtn.Location = new Point(nextBtn.Left - backBtn.Width - S(12), bottomY);

            // The first 100 units of the content area are left to the Title block drawn by
            // PaintLicense and PaintLocation.
            int y = S(100);
            // Licence page
            eulaFrame.Bounds = new Rectangle(c.X, c.Y + y, c.Width, c.Height - y - S(46));
            acceptCheck.Bounds = new Rectangle(c.X, eulaFrame.Bottom + S(12), c.Width, S(26));

            // Location page
            int py = c.Y + y + S(26);
            browseBtn.Location = new Point(c.Right - browseBtn.Width, py);
            // The path field takes the content width minus the browse button and a 12-unit gap,
            // and shares the button's height so the two line up.
            pathFrame.Bounds = new Rectangle(c.X, py, c.Width - browseBtn.Width - S(12), browseBtn.Height);
            // The 96-unit gap leaves room for the space-required line, the existing-folder note
            // and the OPTIONS heading that PaintLocation draws 30 units above the first checkbox.
            py += browseBtn.Height + S(96);
            // Option rows are 26 units tall and 34 apart.
            desktopCheck.Bounds = new Rectangle(c.X, py, c.Width, S(26));
            py += S(34);
            startMenuCheck.Bounds = new Rectangle(c.X, py, c.Width, S(26));
            py += S(34);
            launchCheck.Bounds = new Rectangle(c.X, py, c.Width, S(26));

            // Install page
            progress.Bounds = new Rectangle(c.X, c.Y + y + S(44), c.Width, S(24));
        }

        /// <summary>
        /// The only place the page changes. It toggles which real controls are visible; everything
        /// else on the page is drawn in OnPaint.
        /// </summary>
        public void SetPage(Page p)
        {
            page = p;
            bool license = p == Page.License;
            bool location = p == Page.Location;
            bool install = p == Page.Install;

            eulaFrame.Visible = license;
            acceptCheck.Visible = license;

            pathFrame.Visible = location;
            browseBtn.Visible = location;
            desktopCheck.Visible = location;
            startMenuCheck.Visible = location;
            launchCheck.Visible = location;

            progress.Visible = install;

            // Must run after page is assigned, because UpdateButtons switches on it. Invalidate
            // then redraws the painted parts for the new page.
            UpdateButtons();
            Invalidate();
        }

        /// <summary>
        /// Resets both buttons to visible and enabled first, so each page case only states what
        /// differs. It is called on page change, on licence checkbox changes and when OnTick sees a
        /// failure.
        /// </summary>
        private void UpdateButtons()
        {
            backBtn.Visible = true;
            nextBtn.Visible = true;
            nextBtn.Enabled = true;

            switch (page)
            {
                case Page.Welcome:
                    backBtn.Text = "EXIT";
                    nextBtn.Text = "INSTALL NOW";
                    break;
                case Page.License:
                    backBtn.Text = "BACK";
                    nextBtn.Text = "ACCEPT";
                    // ACCEPT stays disabled until the checkbox is ticked; OnNext checks the same
                    // flag again.
                    nextBtn.Enabled = acceptCheck.Checked;
                    break;
                case Page.Location:
                    backBtn.Text = "BACK";
                    nextBtn.Text = "INSTALL";
                    break;
                case Page.Install:
                    // A failed job offers RETRY and BACK. A running or just-started job hides Back
                    // and turns Next into a secondary-styled CANCEL.
                    if (job != null && job.Failed)
                    {
                        backBtn.Text = "BACK";
                        nextBtn.Text = "RETRY";
                    }
                    else
                    {
                        backBtn.Visible = false;
                        nextBtn.Text = "CANCEL";
                        nextBtn.Primary = false;
                    }
                    break;
                case Page.Finish:
                    backBtn.Text = "CLOSE";
                    nextBtn.Text = "PLAY NOW";
                    // PLAY NOW is enabled only when an executable name is configured and that file
                    // exists under InstallFolder; an empty GameExe keeps it disabled.
                    nextBtn.Enabled = cfg.GameExe.Length > 0 &&
                                      File.Exists(Path.Combine(InstallFolder, cfg.GameExe));
                    break;
                case Page.Uninstall:
                    backBtn.Text = "CANCEL";
                    nextBtn.Text = "UNINSTALL";
                    break;
                case Page.Uninstalled:
                    backBtn.Visible = false;
                    nextBtn.Text = "CLOSE";
                    break;
            }
            // Every page except Install restores the primary style. On Install after a failure,
            // Primary is left as it was set while the job ran.
            if (page != Page.Install) nextBtn.Primary = true;
            nextBtn.Invalidate();
            backBtn.Invalidate();
        }

        /// <summary>
        /// While a job exists this is the folder that job was started with, already made absolute
        /// by BeginInstall; otherwise it is the trimmed text box content.
        /// </summary>
        private string InstallFolder
        {
            get { return job != null ? job.Options.Folder : pathBox.Text.Trim(); }
        }

        /// <summary>
        /// Next advances or acts, depending on the page. Install-page results move pages later,
        /// through OnTick, rather than here.
        /// </summary>
        private void OnNext()
        {
            switch (page)
            {
                case Page.Welcome:
                    SetPage(Page.License);
                    break;
                case Page.License:
                    // Repeats the enable check, so an accidental click cannot skip the licence.
                    if (acceptCheck.Checked) SetPage(Page.Location);
                    break;
                case Page.Location:
                    BeginInstall();
                    break;
                case Page.Install:
                    // RETRY restarts through BeginInstall, which reuses the failed job's folder.
                    // For a running job, answering Yes only asks the job to cancel; OnTick moves
                    // back to Location once the job reports Cancelled.
                    if (job != null && job.Failed) BeginInstall();
                    else if (job != null && !job.Finished)
                    {
                        if (MessageBox.Show(this,
                            "Cancel the installation?\n\nThe downloaded part is kept so you can resume later.",
                            cfg.WindowTitle,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            job.Cancel();
                    }
                    break;
                case Page.Finish:
                    // Closes even when LaunchGame fails, after its error box has been dismissed.
                    LaunchGame();
                    Close();
                    break;
                case Page.Uninstall:
                    // DoUninstall switches to the Uninstalled page only on success, so a failure
                    // leaves the page as it was.
                    DoUninstall();
                    break;
                case Page.Uninstalled:
                    Close();
                    break;
            }
        }

        /// <summary>
        /// The Uninstalled page has no case here because its Back button is hidden.
        /// </summary>
        private void OnBack()
        {
            switch (page)
            {
                case Page.Welcome: Close(); break;
                case Page.License: SetPage(Page.Welcome); break;
                case Page.Location: SetPage(Page.License); break;
                case Page.Install:
                    // While a job is running, Back does nothing; it is hidden in that state
                    // anyway.
                    if (job == null || job.Failed || job.Finished) SetPage(Page.Location);
                    break;
                case Page.Finish: Close(); break;
                case Page.Uninstall: Close(); break;
            }
        }

        private void Browse()
        {
            // The dialog is disposed when the using block ends, whether or not a folder was
            // picked.
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Choose where to install " + cfg.GameName;
                dlg.ShowNewFolderButton = true;
                try
                {
                    // Preselects the current folder only if it exists. Any failure while doing so
                    // is ignored, and the dialog opens at its own default.
                    if (Directory.Exists(pathBox.Text)) dlg.SelectedPath = pathBox.Text;
                }
                catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string picked = dlg.SelectedPath;
                    // Appends the game's folder name unless the picked path already ends with it,
                    // compared case-insensitively after trailing backslashes are removed. Picking
                    // D:\Games gives D:\Games plus the name as a subfolder.
                    string leaf = Config.SafeName(cfg.GameName);
                    if (!picked.TrimEnd('\\').EndsWith(leaf, StringComparison.OrdinalIgnoreCase))
                        picked = Path.Combine(picked, leaf);
                    pathBox.Text = picked;
                }
            }
        }

        public void BeginInstall()
        {
            // Starts from the trimmed text box. Every failed check below returns without changing
            // the page, so the user stays where they were.
            string folder = pathBox.Text.Trim();
            // A retry reuses the failed job's folder rather than whatever is now in the box. After
            // BACK the Location page is showing, and the box's folder is used.
            if (page == Page.Install && job != null && job.Failed) folder = job.Options.Folder;
            try
            {
                // GetFullPath turns a relative entry into an absolute path and throws on an empty
                // or malformed one. That exception, or an unrooted result, shows the warning. An
                // empty box is one such case.
                folder = Path.GetFullPath(folder);
                if (!Path.IsPathRooted(folder)) throw new Exception();
            }
            catch
            {
                MessageBox.Show(this, "Please enter a valid installation folder.", cfg.WindowTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // CanWrite also creates the folder as a side effect, so it exists from here on.
            if (!CanWrite(folder))
            {
                // If the elevated copy was started, this instance closes and the new process
                // receives the folder and options through its arguments. A declined prompt falls
                // through to the message.
                if (RelaunchElevated(folder)) { Close(); return; }
                MessageBox.Show(this,
                    "This folder needs administrator rights. Please choose another folder " +
                    "(for example C:\\Games) or run the installer as administrator.",
                    cfg.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // FreeSpace returns -1 when the drive cannot be found. Then, or when
            // RequiredSpaceBytes is 0, the space check is skipped rather than blocking the
            // install.
            long free = FreeSpace(folder);
            if (free >= 0 && cfg.RequiredSpaceBytes > 0 && free < cfg.RequiredSpaceBytes)
            {
                if (MessageBox.Show(this,
                    "Only " + Fmt.Bytes(free) + " is free on this drive but about " + Fmt.Bytes(cfg.RequiredSpaceBytes) +
                    " is needed.\n\nContinue anyway?",
                    cfg.WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            // Options come from the checkboxes as they are at this moment.
            StartJob(new InstallOptions
            {
                Folder = folder,
                DesktopShortcut = desktopCheck.Checked,
                StartMenuShortcut = startMenuCheck.Checked,
                Launch = launchCheck.Checked
            });
        }

        /// <summary>
        /// Public, so an install can be started directly with ready-made options. The options are
        /// copied back into the controls first, so BACK after a failure shows what was actually
        /// used.
        /// </summary>
        public void StartJob(InstallOptions options)
        {
            pathBox.Text = options.Folder;
            desktopCheck.Checked = options.DesktopShortcut;
            startMenuCheck.Checked = options.StartMenuShortcut;
            launchCheck.Checked = options.Launch;

            job = new InstallJob(cfg, options);
            progress.Value = 0;
            // SetPage runs before Start, so UpdateButtons sees an unfailed job and shows CANCEL.
            // The timer starts last, after the job is already running.
            SetPage(Page.Install);
            job.Start();
            timer.Start();
        }

        /// <summary>
        /// Creates the folder, then writes and deletes a probe file. Any exception, such as access
        /// being denied, counts as not writable.
        /// </summary>
        private static bool CanWrite(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The GUID in N format is 32 hex digits, so the probe name will not clash with a
                // file already in the folder.
                string probe = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns free bytes for the drive whose name equals the path root, or -1. For example, a
        /// UNC root that is not among the listed drives, or a drive that is not ready, gives -1.
        /// </summary>
        private static long FreeSpace(string folder)
        {
            try
            {
                string root = Path.GetPathRoot(folder); // e.g. "C:\"
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase) && d.IsReady)
                        return d.AvailableFreeSpace;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Shell execution with the runas verb asks Windows to run the executable with
        /// administrator rights. If the user refuses or the start fails, an exception is thrown,
        /// which is logged and turned into false.
        /// </summary>
        private bool RelaunchElevated(string folder)
        {
            try
            {
                // The folder is quoted to survive spaces, and a trailing backslash is doubled so it
                // does not escape the closing quote. Each flag is passed as 0 or 1.
                string args = "--resume \"" + folder + (folder.EndsWith("\\") ? "\\" : "") + "\" --desktop " + (desktopCheck.Checked ? 1 : 0) +
                              " --startmenu " + (startMenuCheck.Checked ? 1 : 0) +
                              " --launch " + (launchCheck.Checked ? 1 : 0);
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, args);
                info.UseShellExecute = true;
                info.Verb = "runas";
                Process.Start(info);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Elevation declined: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs every 100 ms while a job is active and is the only place job completion is noticed.
        /// </summary>
        private void OnTick()
        {
            if (job == null) return;
            // The bar follows the job's fraction on every tick, including the final one.
            progress.Value = job.Fraction;

            if (job.Finished)
            {
                timer.Stop();
                // A cancelled job returns to Location and clears job, so InstallFolder and the
                // next BeginInstall read the text box again.
                if (job.Cancelled)
                {
                    SetPage(Page.Location);
                    job = null;
                    return;
                }
                // A failure stays on the Install page. UpdateButtons swaps in RETRY and BACK, and
                // the stopped timer restarts only through StartJob.
                if (job.Failed)
                {
                    UpdateButtons();
                    Invalidate();
                    return;
                }
                // On success the Finish page is shown. With launch selected and the executable
                // present, the game starts and the installer closes straight away.
                SetPage(Page.Finish);
                if (job.Options.Launch && cfg.GameExe.Length > 0 &&
                    File.Exists(Path.Combine(job.Options.Folder, cfg.GameExe)))
                {
                    LaunchGame();
                    Close();
                }
            }
            else
            {
                // Only the content area is repainted while running, so the phase, percentage,
                // detail and log text refresh without redrawing the chrome.
                Invalidate(ContentRect);
            }
        }

        /// <summary>
        /// Starts the game with the install folder as its working directory. A failure is logged
        /// and shown; nothing is rethrown.
        /// </summary>
        private void LaunchGame()
        {
            try
            {
                string exe = Path.Combine(InstallFolder, cfg.GameExe);
                ProcessStartInfo info = new ProcessStartInfo(exe);
                info.WorkingDirectory = InstallFolder;
                info.UseShellExecute = true;
                Process.Start(info);
                Log.Write("Launched " + exe);
            }
            catch (Exception ex)
            {
                Log.Write("Launch failed: " + ex.Message);
                MessageBox.Show(this, "Could not start the game: " + ex.Message, cfg.WindowTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the folder before SetPage, so the first paint of the uninstall page can show it.
        /// </summary>
        public void ShowUninstall(string folder)
        {
            uninstallFolder = folder;
            SetPage(Page.Uninstall);
        }

        /// <summary>
        /// On an exception the message is shown and the page stays on Uninstall, so the user can
        /// try again or cancel.
        /// </summary>
        private void DoUninstall()
        {
            try
            {
                Uninstaller.RemoveEverything(cfg, uninstallFolder);
                SetPage(Page.Uninstalled);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, cfg.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Hands the URL to the shell. Failures are ignored, so a bad link does nothing visible.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // ----- window chrome -----------------------------------------------

        protected override CreateParams CreateParams
        {
            // Adds the drop-shadow class style to the base parameters, so the borderless window
            // still casts a shadow.
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        /// Native call from the Windows theme library; its return code is not checked.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);

        protected override void OnHandleCreated(EventArgs e)
        {
            // Base runs first, so the form's handle exists. Reading eulaBox.Handle creates the
            // text box's handle if needed, and any failure of the native call is ignored.
            base.OnHandleCreated(e);
            // Dark scrollbars on the licence text box instead of the stock light ones
            try { SetWindowTheme(eulaBox.Handle, "DarkMode_Explorer", null); } catch { }
        }

        /// <summary>
        /// After default processing of WM_NCHITTEST, a client-area hit inside the top bar is
        /// reported as caption, so Windows drags the window. The close and minimise boxes are
        /// excluded, so their clicks still reach OnMouseClick.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x84 && (int)m.Result == 1) // HTCLIENT -> allow dragging the top bar
            {
                // LParam packs screen coordinates, x in the low 16 bits and y in the high 16 bits.
                // The short casts keep negative values from monitors left of or above the primary
                // one.
                Point p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
                if (p.Y < S(kTop) && !closeRect.Contains(p) && !minRect.Contains(p))
                    m.Result = (IntPtr)2; // HTCAPTION
            }
        }

        /// <summary>
        /// Works out the new hover targets and repaints only when one changed, so moving within the
        /// same area causes no repaint. If link rectangles overlap, the last match wins.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool c = closeRect.Contains(e.Location);
            bool m = minRect.Contains(e.Location);
            string link = null;
            foreach (KeyValuePair<Rectangle, string> kv in linkRects)
                if (kv.Key.Contains(e.Location)) link = kv.Value;
            if (c != hoverClose || m != hoverMin || link != hoverLink)
            {
                hoverClose = c; hoverMin = m; hoverLink = link;
                Cursor = (c || m || link != null) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hoverClose = hoverMin = false;
            hoverLink = null;
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Only left clicks on the painted chrome are handled here. Everything else goes on to the
        /// base handler.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (closeRect.Contains(e.Location))
                {
                    // Closing during a running job asks first. No keeps the window open; Yes
                    // requests cancellation before closing.
                    if (job != null && !job.Finished)
                    {
                        if (MessageBox.Show(this, "The installation is still running. Cancel it?",
                            cfg.WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        job.Cancel();
                    }
                    Close();
                    return;
                }
                if (minRect.Contains(e.Location))
                {
                    WindowState = FormWindowState.Minimized;
                    return;
                }
                foreach (KeyValuePair<Rectangle, string> kv in linkRects)
                    if (kv.Key.Contains(e.Location)) { OpenUrl(kv.Value); return; }
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// A user-initiated close while a job is still running requests cancellation, except in
        /// preview mode.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!preview && job != null && !job.Finished && e.CloseReason == CloseReason.UserClosing)
                job.Cancel();
            base.OnFormClosing(e);
        }

        // ----- painting ----------------------------------------------------

        protected override void OnPaintBackground(PaintEventArgs e) { /* handled by OnPaint */ }

        /// <summary>
        /// Painting order sets the layering: backdrop, top bar, rail, bottom bar, page body, then a
        /// faint border. PaintTopBar and PaintBottomBar also refresh the hit rectangles used for
        /// mouse handling.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            int W = ClientSize.Width, H = ClientSize.Height;

            PaintBackdrop(g, W, H);
            PaintTopBar(g, W);
            PaintRail(g, H);
            PaintBottomBar(g, W, H);

            Rectangle c = ContentRect;
            switch (page)
            {
                case Page.Welcome: PaintWelcome(g, c); break;
                case Page.License: PaintLicense(g, c); break;
                case Page.Location: PaintLocation(g, c); break;
                case Page.Install: PaintInstall(g, c); break;
                case Page.Finish: PaintFinish(g, c); break;
                case Page.Uninstall: PaintUninstall(g, c, false); break;
                case Page.Uninstalled: PaintUninstall(g, c, true); break;
            }

            // Draws a faint one-pixel frame at alpha 28 around the client area, so the borderless
            // window has a visible edge.
            using (Pen p = new Pen(Theme.Alpha(Color.White, 28)))
                g.DrawRectangle(p, 0, 0, W - 1, H - 1);
        }

        /// <summary>
        /// Fills the base colour, then the artwork or a fallback gradient, then darkening fades, a
        /// violet halo and a thin accent line along the top edge.
        /// </summary>
        private void PaintBackdrop(Graphics g, int W, int H)
        {
            using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, 0, 0, W, H);
            if (background != null)
            {
                // The scaled cache is built on the first paint and rebuilt only when the client
                // size differs from it.
                if (backgroundScaled == null || backgroundScaled.Width != W || backgroundScaled.Height != H)
                {
                    if (backgroundScaled != null) backgroundScaled.Dispose();
                    backgroundScaled = CoverScale(background, W, H);
                }
                g.DrawImageUnscaled(backgroundScaled, 0, 0);
            }
            else
            {
                // Without artwork, a 65-degree gradient runs from a dark violet to the base
                // colour.
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, W, H),
                    Color.FromArgb(22, 18, 40), Theme.Bg, 65f))
                    g.FillRectangle(b, 0, 0, W, H);
            }

            // Fade the artwork towards the content so the text stays readable
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, W, 1),
                Theme.Alpha(Theme.Bg, 240), Theme.Alpha(Theme.Bg, 150), LinearGradientMode.Horizontal))
                g.FillRectangle(b, 0, 0, W, H);
            // Lower-half fade from fully transparent at mid-height to alpha 200 at the bottom,
            // darkening the area behind the bottom bar.
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, H / 2, 1, H / 2),
                Theme.Alpha(Theme.Bg, 0), Theme.Alpha(Theme.Bg, 200), LinearGradientMode.Vertical))
                g.FillRectangle(b, 0, H / 2, W, H / 2);

            // Violet halo behind the logo
            using (GraphicsPath path = new GraphicsPath())
            {
                // The ellipse extends past the top-left corner. Its centre is at (110, −0) in
                // logical units, so only its lower part glows behind the logo.
                path.AddEllipse(-S(200), -S(260), S(620), S(520));
                using (PathGradientBrush pg = new PathGradientBrush(path))
                {
                    // Colour goes from alpha 70 at the centre to 0 at the edge, so the halo has no
                    // visible rim.
                    pg.CenterColor = Theme.Alpha(Theme.Accent, 70);
                    pg.SurroundColors = new Color[] { Theme.Alpha(Theme.Accent, 0) };
                    g.FillPath(pg, path);
                }
            }

            // Accent runner along the top edge
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, W, 3),
                Theme.AccentLight, Theme.Alpha(Theme.Accent, 0), LinearGradientMode.Horizontal))
                g.FillRectangle(b, 0, 0, W, S(3));
        }

        /// <summary>
        /// Scales by the larger of the two ratios, so the image covers both dimensions, then
        /// centres it so the overflow is cut evenly. For example, 1920 × 1080 into 1000 × 620 uses
        /// ratio 0.574, giving 1102 × 620 drawn at x −51.
        /// </summary>
        private static Bitmap CoverScale(Image src, int W, int H)
        {
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                float ratio = Math.Max(W / (float)src.Width, H / (float)src.Height);
                float w = src.Width * ratio, h = src.Height * ratio;
                g.DrawImage(src, (W - w) / 2f, (H - h) / 2f, w, h);
            }
            return bmp;
        }

        private void PaintTopBar(Graphics g, int W)
        {
            int x = S(28);
            if (logo != null)
            {
                int h = S(42);
                // The logo gets a fixed 42-unit height with width from its aspect ratio. Wider
                // than 220, the width is capped and the height recomputed. A 600 × 100 logo gives
                // 252 wide, so it is capped to 220 × 36.
                int w = (int)((float)logo.Width * h / logo.Height);
                if (w > S(220)) { w = S(220); h = (int)((float)logo.Height * w / logo.Width); }
                // Centred vertically in the top bar; the version text then starts 14 units to its
                // right.
                g.DrawImage(logo, x, (S(kTop) - h) / 2, w, h);
                x += w + S(14);
            }
            else
            {
                using (Font f = Theme.Display(15f, true))
                using (SolidBrush b = new SolidBrush(Theme.Text))
                {
                    g.DrawString(cfg.GameName.ToUpperInvariant(), f, b, x, S(18));
                    // Without a logo, the upper-case game name is drawn and x advances by its
                    // measured width, so the version text follows it.
                    x += (int)g.MeasureString(cfg.GameName.ToUpperInvariant(), f).Width + S(14);
                }
            }
            using (Font f = Theme.Body(9f, false))
            using (SolidBrush b = new SolidBrush(Theme.Muted))
                g.DrawString("INSTALLER  v" + cfg.Version, f, b, x, S(kTop) / 2 - S(8));

            // Close / minimise buttons
            int bw = S(46), bh = S(kTop) - S(14);
            // Close sits 8 units from the right edge with minimise directly to its left, each 46
            // wide and 50 tall at 96 dpi. Both rectangles are recomputed on every paint.
            closeRect = new Rectangle(W - bw - S(8), S(7), bw, bh);
            minRect = new Rectangle(closeRect.Left - bw, S(7), bw, bh);
            if (hoverClose) using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Danger, 170))) g.FillRectangle(b, closeRect);
            if (hoverMin) using (SolidBrush b = new SolidBrush(Theme.Alpha(Color.White, 25))) g.FillRectangle(b, minRect);
            using (Pen p = new Pen(Theme.Text, Sf(1.4f)))
            {
                // The close glyph is two diagonals of radius 5 through the box centre. The
                // minimise glyph is a 10-unit horizontal line just below centre.
                Point c = new Point(closeRect.X + closeRect.Width / 2, closeRect.Y + closeRect.Height / 2);
                int r = S(5);
                g.DrawLine(p, c.X - r, c.Y - r, c.X + r, c.Y + r);
                g.DrawLine(p, c.X - r, c.Y + r, c.X + r, c.Y - r);
                Point m = new Point(minRect.X + minRect.Width / 2, minRect.Y + minRect.Height / 2);
                g.DrawLine(p, m.X - r, m.Y + S(1), m.X + r, m.Y + S(1));
            }
        }

        /// <summary>
        /// Draws a five-step progress list for the install flow and a single heading on the
        /// uninstall pages.
        /// </summary>
        private void PaintRail(Graphics g, int H)
        {
            string[] steps = { "WELCOME", "LICENSE", "LOCATION", "INSTALL", "FINISH" };
            int current;
            switch (page)
            {
                case Page.Welcome: current = 0; break;
                case Page.License: current = 1; break;
                case Page.Location: current = 2; break;
                case Page.Install: current = 3; break;
                case Page.Finish: current = 4; break;
                // Pages outside the install flow map to -1. They return early below, so no step is
                // highlighted.
                default: current = -1; break;
            }

            int x = S(28);
            int y = S(104);
            // Divider runs from 84 units, the kBottom value, down to 104 units above the bottom
            // edge.
            using (Pen p = new Pen(Theme.Alpha(Color.White, 25)))
                g.DrawLine(p, S(kRail), S(kBottom), S(kRail), H - S(104));

            if (page == Page.Uninstall || page == Page.Uninstalled)
            {
                using (Font f = Theme.Display(10f, true)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                    g.DrawString("UNINSTALL", f, b, x, y);
                return;
            }

            using (Font small = Theme.Display(9f, true))
            using (Font bold = Theme.Display(10.5f, true))
            using (Font reg = Theme.Display(10.5f, false))
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    // Steps before the current one count as done and show a check mark in the
                    // success colour. On Location (index 2), WELCOME and LICENSE are done.
                    bool on = i == current, done = i < current;
                    int h = S(48);
                    // The highlight spans from 10 units left of the text to 14 units short of the
                    // divider, which is 218 × 40 units at 96 dpi.
                    Rectangle bar = new Rectangle(x - S(10), y - S(8), S(kRail) - x + S(10) - S(14), h - S(8));
                    if (on)
                    {
                        using (GraphicsPath gp = Theme.RoundRect(new RectangleF(bar.X, bar.Y, bar.Width, bar.Height), 6))
                        using (LinearGradientBrush b = new LinearGradientBrush(bar,
                            Theme.Alpha(Theme.Accent, 110), Theme.Alpha(Theme.Accent, 0), LinearGradientMode.Horizontal))
                            g.FillPath(b, gp);
                        using (SolidBrush b = new SolidBrush(Theme.AccentLight))
                            g.FillRectangle(b, bar.X, bar.Y + S(6), S(3), bar.Height - S(12));
                    }
                    Color numC = on ? Theme.AccentLight : (done ? Theme.Success : Theme.Dim);
                    Color txtC = on ? Theme.Text : (done ? Theme.Muted : Theme.Dim);
                    using (SolidBrush b = new SolidBrush(numC))
                        g.DrawString(done ? "✓" : ("0" + (i + 1)), small, b, x + S(6), y + S(3));
                    using (SolidBrush b = new SolidBrush(txtC))
                        g.DrawString(steps[i], on || done ? bold : reg, b, x + S(36), y);
                    // Each step takes 48 units vertically, so the five steps cover 240 units from
                    // y 104.
                    y += h;
                }
            }

            // Download size at the bottom of the rail
            if (cfg.TotalSizeBytes > 0)
            {
                using (Font f = Theme.Body(8.5f, false))
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString("Download size: ~" + Fmt.Bytes(cfg.TotalSizeBytes), f, b, x, H - S(120));
            }
        }

        private void PaintBottomBar(Graphics g, int W, int H)
        {
            int y = H - S(kBottom);
            using (Pen p = new Pen(Theme.Alpha(Color.White, 25)))
                g.DrawLine(p, S(kRail), y, W - 1, y);

            // Cleared before redrawing, so hit areas never outlive the links drawn on this paint.
            linkRects.Clear();
            int x = S(290);
            int cy = y + S(kBottom) / 2 - S(9);
            using (Font f = Theme.Body(9.5f, false))
            {
                List<KeyValuePair<string, string>> links = cfg.Links;
                for (int i = 0; i < links.Count; i++)
                {
                    string t = links[i].Key.ToUpperInvariant();
                    SizeF size = g.MeasureString(t, f);
                    // Highlighting compares URLs, so two links sharing a URL light up together.
                    bool hot = hoverLink == links[i].Value;
                    using (SolidBrush b = new SolidBrush(hot ? Theme.AccentLight : Theme.Muted))
                        g.DrawString(t, f, b, x, cy);
                    Rectangle r = new Rectangle(x, cy, (int)size.Width, (int)size.Height);
                    linkRects.Add(new KeyValuePair<Rectangle, string>(r, links[i].Value));
                    if (hot)
                        using (Pen p = new Pen(Theme.AccentLight))
                            g.DrawLine(p, r.Left, r.Bottom, r.Right, r.Bottom);
                    // A 10-unit gap, then a bullet and a further 16 units, except after the last
                    // link.
                    x += (int)size.Width + S(10);
                    if (i < links.Count - 1)
                    {
                        using (SolidBrush b = new SolidBrush(Theme.Dim))
                            g.DrawString("•", f, b, x, cy);
                        x += S(16);
                    }
                }
            }
            using (Font f = Theme.Body(8f, false))
            using (SolidBrush b = new SolidBrush(Theme.Dim))
                g.DrawString("© " + DateTime.Now.Year + " " + cfg.Publisher, f, b, S(28), y + S(kBottom) / 2 - S(7));
        }

        // ----- pages -------------------------------------------------------

        private void Title(Graphics g, Rectangle c, string kicker, string title, string subtitle)
        {
            // Stacks an optional accent kicker, a large title 22 units lower, and an optional
            // subtitle 44 units below the title, wrapped in a 40-unit-tall box. Pages start their
            // own content about 100 units down to clear it.
            int y = c.Y;
            if (!string.IsNullOrEmpty(kicker))
            {
                using (Font k = Theme.Display(8.5f, true))
                using (SolidBrush b = new SolidBrush(Theme.AccentLight))
                    g.DrawString(kicker.ToUpperInvariant(), k, b, c.X - S(2), y);
                y += S(22);
            }
            using (Font t = Theme.Display(23f, true))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            {
                g.DrawString(title, t, b, c.X - S(3), y - S(4));
                y += S(44);
            }
            if (!string.IsNullOrEmpty(subtitle))
            {
                using (Font f = Theme.Body(10f, false))
                using (SolidBrush b = new SolidBrush(Theme.Muted))
                    g.DrawString(subtitle, f, b, new RectangleF(c.X, y, c.Width, S(40)));
            }
        }

        private void PaintWelcome(Graphics g, Rectangle c)
        {
            // The welcome title is the upper-case game name, and the config tagline is the
            // subtitle.
            Title(g, c, "Welcome, adventurer", cfg.GameName.ToUpperInvariant(), cfg.Tagline);

            int y = c.Y + S(104);
            using (Font f = Theme.Body(10f, false))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            {
                foreach (string line in cfg.WelcomeLines)
                {
                    // Measuring with the content width gives the wrapped height, so multi-line
                    // paragraphs stack. Each is drawn in a box 2 units taller than measured, with
                    // 6 units between paragraphs.
                    SizeF sz = g.MeasureString(line, f, c.Width);
                    g.DrawString(line, f, b, new RectangleF(c.X, y, c.Width, sz.Height + 2));
                    y += (int)sz.Height + S(6);
                }
            }

            // Bullet features
            y += S(14);
            List<string> feats = cfg.Features;
            // The heading and bullets appear only when config lists features, at 24 units per
            // line.
            if (feats.Count > 0)
            {
                using (Font k = Theme.Display(9f, true)) using (SolidBrush b = new SolidBrush(Theme.AccentLight))
                    g.DrawString("WHAT'S INCLUDED", k, b, c.X - S(1), y);
                y += S(26);
                using (Font f = Theme.Body(10f, false)) using (SolidBrush b = new SolidBrush(Theme.Text))
                using (SolidBrush dot = new SolidBrush(Theme.AccentLight))
                {
                    foreach (string ft in feats)
                    {
                        // The 6-unit dot is offset 7 units down so it sits about mid-height of the
                        // text line.
                        g.FillEllipse(dot, c.X + S(2), y + S(7), S(6), S(6));
                        g.DrawString(ft, f, b, c.X + S(18), y);
                        y += S(24);
                    }
                }
            }

            // The banner is drawn only for a non-empty requirements string, with its text centred
            // vertically inside the rounded box.
            if (cfg.Requirements.Length > 0)
            {
                // Footer banner inside the content area so it clears the installer's
                // Back/Next bottom bar at every window size.
                // The banner is pinned 44 units above the content bottom and can overlap the
                // feature list if that runs long.
                Rectangle req = new Rectangle(c.X, c.Bottom - S(44), c.Width, S(40));
                using (GraphicsPath gp = Theme.RoundRect(new RectangleF(req.X, req.Y, req.Width, req.Height), 6))
                {
                    using (SolidBrush b = new SolidBrush(Theme.Alpha(Color.White, 12))) g.FillPath(b, gp);
                    using (Pen p = new Pen(Theme.Alpha(Color.White, 30))) g.DrawPath(p, gp);
                }
                using (Font f = Theme.Body(9f, false)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                using (StringFormat fmt = new StringFormat { LineAlignment = StringAlignment.Center })
                {
                    g.DrawString("SYSTEM REQUIREMENTS   " + cfg.Requirements, f, b, new RectangleF(req.X + S(14), req.Y, req.Width - S(28), req.Height), fmt);
                }
            }
        }

        /// <summary>
        /// The licence text itself is the real RichTextBox, so this page paints only the title and
        /// an outline.
        /// </summary>
        private void PaintLicense(Graphics g, Rectangle c)
        {
            Title(g, c, "Step 2", cfg.EulaTitle.ToUpperInvariant(),
                "Please read the agreement carefully. You must accept the terms to continue.");

            // Frame around the licence box
            Rectangle f = eulaFrame.Bounds;
            // The outline is drawn one pixel outside the frame, so it does not cover the box's
            // edge.
            using (Pen p = new Pen(Theme.Alpha(Color.White, 40)))
                g.DrawRectangle(p, f.X - 1, f.Y - 1, f.Width + 1, f.Height + 1);
        }

        /// <summary>
        /// Recomputed on every paint. Because each keystroke in the path box invalidates, the space
        /// figures follow the typed path.
        /// </summary>
        private void PaintLocation(Graphics g, Rectangle c)
        {
            Title(g, c, "Step 3", "INSTALL LOCATION", "Choose where " + cfg.GameName + " will be installed.");

            // Folder field frame
            Rectangle f = pathFrame.Bounds;
            using (Pen p = new Pen(Theme.Alpha(Color.White, 50)))
                g.DrawRectangle(p, f.X - 1, f.Y - 1, f.Width + 1, f.Height + 1);

            string folder = pathBox.Text.Trim();
            // Free space is looked up only for entries longer than 2 characters. "C:" shows
            // nothing, while "C:\x" is checked.
            long free = folder.Length > 2 ? FreeSpace(folder) : -1;
            int y = f.Bottom + S(16);
            using (Font small = Theme.Body(9f, false))
            {
                string need = cfg.RequiredSpaceBytes > 0 ? "Space required: " + Fmt.Bytes(cfg.RequiredSpaceBytes) : "";
                string have = free >= 0 ? "Space available: " + Fmt.Bytes(free) : "";
                // Available space turns red only when both figures are known and space falls
                // short, and green otherwise.
                bool shortOfSpace = free >= 0 && cfg.RequiredSpaceBytes > 0 && free < cfg.RequiredSpaceBytes;
                using (SolidBrush b = new SolidBrush(Theme.Muted)) g.DrawString(need, small, b, c.X, y);
                using (SolidBrush b = new SolidBrush(shortOfSpace ? Theme.Danger : Theme.Success)) g.DrawString(have, small, b, c.X + S(220), y);

                // This runs on every paint. A folder that exists but cannot be read makes
                // Directory.GetFileSystemEntries throw, and it then counts as empty.
                bool occupied = false;
                try { occupied = Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0; }
                catch { }
                if (occupied)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Muted))
                        g.DrawString("The folder already exists - existing files with the same name will be replaced.",
                            small, b, c.X, y + S(20));
                }
            }

            // The heading sits 30 units above the first checkbox, inside the gap DoLayout leaves.
            using (Font small = Theme.Display(9f, true)) using (SolidBrush b = new SolidBrush(Theme.AccentLight))
                g.DrawString("OPTIONS", small, b, c.X - S(1), desktopCheck.Top - S(30));
        }

        /// <summary>
        /// Draws the phase and percentage above the bar, the detail line below it, and a log panel
        /// that shows either the failure text or the newest log lines.
        /// </summary>
        private void PaintInstall(Graphics g, Rectangle c)
        {
            string phase = job != null ? job.Phase : "Preparing...";
            Title(g, c, "Step 4", "INSTALLING", "Sit tight - " + cfg.GameName + " is being downloaded and installed.");

            int y = progress.Top - S(28);
            using (Font f = Theme.Display(10.5f, true))
            using (SolidBrush b = new SolidBrush(Theme.Text))
                g.DrawString(phase, f, b, c.X - S(1), y);
            // Truncates rather than rounds, so 0.999 shows 99% and 100% appears only when Fraction
            // reaches 1.
            string pct = job != null ? ((int)(job.Fraction * 100)) + "%" : "";
            using (Font f = Theme.Display(10.5f, true))
            using (SolidBrush b = new SolidBrush(Theme.AccentLight))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Far })
                g.DrawString(pct, f, b, new RectangleF(c.X, y, c.Width, S(24)), sf);

            y = progress.Bottom + S(6);
            using (Font f = Theme.Body(9.5f, false)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                g.DrawString(job != null ? job.Detail : "", f, b, new RectangleF(c.X, y, c.Width, S(22)));

            // Log panel
            Rectangle log = new Rectangle(c.X, y + S(kPad), c.Width, c.Bottom - (y + S(kPad)));
            // The panel runs from kPad below the detail line down to the content bottom.
            using (GraphicsPath gp = Theme.RoundRect(new RectangleF(log.X, log.Y, log.Width, log.Height), 6))
            {
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Color.Black, 110))) g.FillPath(b, gp);
                using (Pen p = new Pen(Theme.Alpha(Color.White, 25))) g.DrawPath(p, gp);
            }

            if (job != null)
            {
                if (job.Failed)
                {
                    using (Font f = Theme.Body(10f, true)) using (SolidBrush b = new SolidBrush(Theme.Danger))
                        g.DrawString("Installation failed: " + job.Error, f, b,
                            new RectangleF(log.X + S(14), log.Y + S(12), log.Width - S(28), S(60)));
                    using (Font f = Theme.Body(9f, false)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                        g.DrawString("Press RETRY to continue the download, or BACK to change the options." +
                                     (Log.Path != null ? "\nLog: " + Log.Path : ""),
                            f, b, new RectangleF(log.X + S(14), log.Y + S(70), log.Width - S(28), S(60)));
                }
                else
                {
                    int lh = S(18);
                    // Computes how many 18-unit rows fit after 20 units of padding, with at least
                    // one. A 200-unit panel gives 10 rows, and the job is asked for that many
                    // recent lines.
                    int rows = Math.Max(1, (log.Height - S(20)) / lh);
                    string[] lines = job.RecentLog(rows);
                    // The fixed-width font with no wrapping and an ellipsis keeps each log entry
                    // on exactly one row.
                    using (Font f = new Font("Consolas", 8.5f)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                    using (StringFormat sf = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
                    {
                        int ty = log.Y + S(10);
                        foreach (string ln in lines)
                        {
                            g.DrawString(ln, f, b, new RectangleF(log.X + S(14), ty, log.Width - S(28), lh), sf);
                            ty += lh;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a glowing check badge, the install folder beside it, and a bullet list built from
        /// the job's options and config flags.
        /// </summary>
        private void PaintFinish(Graphics g, Rectangle c)
        {
            Title(g, c, "All set", "INSTALLATION COMPLETE", cfg.GameName + " is ready. Have fun in Midgard!");

            int y = c.Y + S(108);
            // Success check mark
            int r = S(34);
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The badge is a circle of diameter 2r at the content's top left. The glow fills
                // an ellipse twice that size, centred on the same point.
                gp.AddEllipse(c.X, y, r * 2, r * 2);
                using (PathGradientBrush pg = new PathGradientBrush(gp))
                {
                    pg.CenterColor = Theme.Alpha(Theme.Success, 90);
                    pg.SurroundColors = new Color[] { Theme.Alpha(Theme.Success, 0) };
                    g.FillEllipse(pg, c.X - r, y - r, r * 4, r * 4);
                }
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Success, 40))) g.FillPath(b, gp);
                using (Pen p = new Pen(Theme.Success, Sf(2f))) g.DrawPath(p, gp);
                // Check stroke points are fractions of r, so the mark scales with the badge.
                using (Pen p = new Pen(Theme.Success, Sf(3.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new PointF[] {
                        new PointF(c.X + r * 0.62f, y + r), new PointF(c.X + r * 0.9f, y + r * 1.3f),
                        new PointF(c.X + r * 1.42f, y + r * 0.68f) });
            }

            // Text starts 24 units right of the badge and wraps within the rest of the content
            // width.
            int tx = c.X + r * 2 + S(24);
            using (Font f = Theme.Body(10f, false))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            using (SolidBrush m = new SolidBrush(Theme.Muted))
            {
                g.DrawString("Installed to", f, m, tx, y + S(4));
                g.DrawString(InstallFolder, f, b, new RectangleF(tx, y + S(24), c.Right - tx, S(40)));

                int ty = y + r * 2 + S(30);
                List<string> notes = new List<string>();
                // Shortcut notes come from the finished job's options and appear only while a job
                // is set. The uninstaller note follows the config flag.
                if (job != null && job.Options.DesktopShortcut) notes.Add("Desktop shortcut \"" + cfg.ShortcutName + "\" created");
                if (job != null && job.Options.StartMenuShortcut) notes.Add("Start Menu entry created");
                if (cfg.RegisterUninstaller) notes.Add("Uninstaller registered in Windows Settings > Apps");
                notes.Add("Press PLAY NOW to launch the game and get the latest updates");
                using (SolidBrush dot = new SolidBrush(Theme.Success))
                    foreach (string nt in notes)
                    {
                        g.FillEllipse(dot, c.X + S(2), ty + S(7), S(6), S(6));
                        g.DrawString(nt, f, b, c.X + S(18), ty);
                        ty += S(24);
                    }
            }
        }

        /// <summary>
        /// With done false it shows the folder to be removed; with done true it shows the removal
        /// message.
        /// </summary>
        private void PaintUninstall(Graphics g, Rectangle c, bool done)
        {
            if (done)
            {
                Title(g, c, "Uninstall", "REMOVED", cfg.GameName + " has been removed from this computer.");
                using (Font f = Theme.Body(10f, false)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                    g.DrawString("The game folder is being deleted in the background. Thank you for playing - we hope to see you again!",
                        f, b, new RectangleF(c.X, c.Y + S(100), c.Width, S(60)));
                return;
            }
            Title(g, c, "Uninstall", "REMOVE " + cfg.GameName.ToUpperInvariant(),
                "This removes the game, its shortcuts and the uninstall entry.");
            using (Font f = Theme.Body(10f, false))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            using (SolidBrush m = new SolidBrush(Theme.Muted))
            {
                g.DrawString("The following folder and everything inside it will be deleted:", f, m, c.X, c.Y + S(100));
                g.DrawString(uninstallFolder ?? "", f, b, new RectangleF(c.X, c.Y + S(124), c.Width, S(40)));
                g.DrawString("Your account and characters live on the server and are not affected.",
                    f, m, c.X, c.Y + S(172));
            }
        }

        // ----- preview ------------------------------------------------------

        public void Snapshot(string dir)
        {
            // Shows each page in turn, with staged state such as fake jobs that are never started,
            // then screen-captures the window into a PNG per page in dir.
            Directory.CreateDirectory(dir);
            foreach (Page p in new Page[] { Page.Welcome, Page.License, Page.Location, Page.Install, Page.Finish, Page.Uninstall })
            {
                if (p == Page.Install)
                {
                    // The job's phase, fraction, detail and log lines are set directly, so the
                    // Install page paints mid-download without any work running.
                    job = new InstallJob(cfg, new InstallOptions { Folder = cfg.DefaultFolder, DesktopShortcut = true, StartMenuShortcut = true, Launch = true });
                    job.Phase = "Downloading Full client";
                    job.Fraction = 0.42;
                    job.Detail = "1.47 GB / 3.50 GB   -   12.4 MB/s   -   2 min 48 s left";
                    job.LogLines.Add("Installing " + cfg.GameName + " " + cfg.Version + " to " + cfg.DefaultFolder);
                    job.LogLines.Add("Downloading Full client");
                    job.LogLines.Add("Resuming download...");
                }
                else if (p == Page.Uninstall) uninstallFolder = cfg.DefaultFolder;
                else if (p == Page.Finish)
                {
                    job = new InstallJob(cfg, new InstallOptions { Folder = cfg.DefaultFolder, DesktopShortcut = true, StartMenuShortcut = true, Launch = false });
                }
                else job = null;

                // Ticking the box enables ACCEPT, so the captured licence page shows it active.
                if (p == Page.License) acceptCheck.Checked = true;
                SetPage(p);
                // Set after SetPage so the bar shows 42%, matching the staged job's fraction.
                if (p == Page.Install) progress.Value = 0.42;
                // Refresh paints synchronously, and DoEvents drains pending messages before the
                // short wait and the capture.
                Refresh();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(this.Width, this.Height))
                {
                    // Give the UI thread a moment to paint before capturing.
                    System.Threading.Thread.Sleep(150);
                    // Copies screen pixels at the window's location, so whatever is actually on
                    // screen there ends up in the image.
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(Location, Point.Empty, Size);
                    // The file name uses the page's enum value plus one and its lower-case name.
                    bmp.Save(Path.Combine(dir, "page-" + ((int)p + 1) + "-" + p.ToString().ToLowerInvariant() + ".png"),
                        ImageFormat.Png);
                }
            }
            // Clears the last staged job so it does not outlive the snapshot run.
            job = null;
        }
    }
}
