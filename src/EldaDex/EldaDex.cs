/*
 * Checks a game folder against a downloaded cloud manifest and re-downloads files that are missing
 * or modified, all from one Windows Forms window. A scan downloads the manifest into a temporary
 * folder, parses it against the chosen root and hashes the listed files with RepairEngine.Scan. A
 * repair downloads only the findings marked repairable, then rescans. Both run through Work on a
 * background thread, which posts progress through Report into fields guarded by gate. A UI timer
 * copies those fields to the status label and progress bar. A repair works on the folder and
 * entries kept from the last completed scan.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace EldaDex
{
    sealed class RepairForm : Form
    {
        /// <summary>
        /// Taken from the ManifestUrl setting in the application config file when that setting
        /// exists, and from the built-in default otherwise. Repair also passes this value to new
        /// Uri, so it must be an absolute URL.
        /// </summary>
        static readonly string ManifestUrl = System.Configuration.ConfigurationManager.AppSettings["ManifestUrl"] ?? "https://downloads.example/client-manifest.txt";
        readonly TextBox folder = new TextBox { Dock = DockStyle.Fill };
        readonly Button browse = new Button { Text = "Browse...", AutoSize = true };
        readonly Button scan = new Button { Text = "Scan all files", AutoSize = true };
        readonly Button repair = new Button { Text = "Repair all missing / modified files", AutoSize = true, Enabled = false };
        readonly Button cancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = false, FullRowSelect = true, GridLines = true, ShowItemToolTips = true };
        readonly Label status = new Label { Dock = DockStyle.Fill, Text = "Choose your game folder, then click Scan all files.", AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        /// <summary>
        /// With a maximum of 1000, a 0..1 fraction shows in tenths of a percent; the timer and
        /// ShowResults both scale to this range.
        /// </summary>
        readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill, Maximum = 1000 };
        readonly TextBox hashes = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Polls the shared progress fields on the UI thread every 150 ms, so worker threads never
        /// touch controls directly.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
        /// <summary>
        /// Set by the Cancel button or by an attempt to close the window, and read by the worker
        /// through its IsCancelled callbacks. It is volatile so the background thread sees the
        /// change without a lock.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// Read and written only on the UI thread; it is true from the start of Work until its
        /// completion callback.
        /// </summary>
        bool busy;
        /// <summary>
        /// Guards liveStatus and liveProgress, which Report writes from the worker thread and the
        /// timer reads.
        /// </summary>
        readonly object gate = new object();
        string liveStatus = "";
        double liveProgress;
        /// <summary>
        /// Set to the absolute root when a scan starts; repair writes into this folder rather than
        /// into the current text box value.
        /// </summary>
        string scannedFolder;
        /// <summary>
        /// Null until a scan succeeds and again after any failure or folder edit, which keeps
        /// Repair disabled.
        /// </summary>
        List<LorleLio.LooseFiles.Entry> scannedEntries;

        public RepairForm()
        {
            Text = "EldaDex - Verify and restore client files";
            Size = new Size(980, 650);
            MinimumSize = new Size(800, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Eight rows: title, folder picker, notices, the result list taking all remaining
            // height, hash details, status, progress and buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(18) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            root.Controls.Add(new Label { Text = "ELDADEX", Font = new Font("Segoe UI", 19, FontStyle.Bold), AutoSize = true }, 0, 0);
            var pathPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            pathPanel.Controls.Add(folder, 0, 0);
            pathPanel.Controls.Add(browse, 1, 0);
            root.Controls.Add(pathPanel, 0, 1);

            var safety = new FlowLayoutPanel { Dock = DockStyle.Fill };
            safety.Controls.Add(new Label { Text = "Every manifest file is checked.", AutoSize = true, Margin = new Padding(0, 3, 0, 0) });
            safety.Controls.Add(new Label { Text = "Close the game and patcher before repairing.", AutoSize = true, Margin = new Padding(16, 3, 0, 0) });
            root.Controls.Add(safety, 0, 2);

            list.Columns.Add("File needing attention", 420);
            list.Columns.Add("Status", 200);
            list.Columns.Add("Download size", 140);
            root.Controls.Add(list, 0, 3);
            root.Controls.Add(hashes, 0, 4);
            root.Controls.Add(status, 0, 5);
            root.Controls.Add(progressBar, 0, 6);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            buttons.Controls.Add(scan);
            buttons.Controls.Add(repair);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 7);
            Controls.Add(root);

            string current = AppDomain.CurrentDomain.BaseDirectory;
            // Defaults to the program's own folder when a DATA.INI file is there, otherwise to a
            // fixed install path.
            folder.Text = File.Exists(Path.Combine(current, "DATA.INI")) ? current : @"C:\Games\Ragnarok Gemini";
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the existing Ragnarok Gemini game folder", ShowNewFolderButton = false })
                {
                    if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            // Any edit to the path discards the scan, so a repair cannot run against results from
            // another folder.
            folder.TextChanged += delegate { InvalidateScan(); };
            scan.Click += delegate { BeginScan(); };
            repair.Click += delegate { BeginRepair(); };
            // Only raises the flag. The running operation stops when it next checks the flag, and
            // this message stays until Work's callback replaces it.
            cancel.Click += delegate { cancelled = true; cancel.Enabled = false; status.Text = "Cancelling; waiting for the current operation..."; };
            list.SelectedIndexChanged += delegate
            {
                if (list.SelectedItems.Count == 0) return;
                Finding finding = (Finding)list.SelectedItems[0].Tag;
                // An empty ActualHash is shown as Not available, and any error text is appended on
                // its own line.
                hashes.Text = finding.Entry.Path + Environment.NewLine + "Cloud SHA-256: " + finding.Entry.Hash + Environment.NewLine +
                    "Local SHA-256: " + (finding.ActualHash.Length == 0 ? "Not available" : finding.ActualHash) +
                    (finding.Error.Length == 0 ? "" : Environment.NewLine + finding.Error);
            };
            timer.Tick += delegate
            {
                // Skipped after a cancel so the cancelling message is not overwritten by progress
                // reports that are already out of date.
                if (!busy || cancelled) return;
                lock (gate)
                {
                    status.Text = liveStatus;
                    // Clamped to 0..1 before scaling, so 0.4237 becomes 423 and 1.2 becomes 1000,
                    // and the bar never receives a value outside its range.
                    progressBar.Value = (int)(Math.Max(0, Math.Min(1, liveProgress)) * 1000);
                }
            };
            timer.Start();
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing while busy is refused and turned into a cancel request; the user has to
                // close the window again after the worker stops.
                if (busy) { cancelled = true; e.Cancel = true; status.Text = "Cancelling... Close this window once the operation stops."; }
            };
            FormClosed += delegate { timer.Dispose(); };
        }

        /// <summary>
        /// Drops all scan results and disables Repair; called before every scan and on every folder
        /// edit.
        /// </summary>
        void InvalidateScan()
        {
            scannedEntries = null;
            list.Items.Clear();
            repair.Enabled = false;
            hashes.Clear();
        }

        /// <summary>
        /// Called from worker threads. It only stores the values, which the timer shows on its next
        /// tick.
        /// </summary>
        void Report(string text, double fraction)
        {
            lock (gate) { liveStatus = text; liveProgress = fraction; }
        }

        void UpdateRepairButton()
        {
            // Repair stays disabled while work runs, before a scan succeeds, or when no listed
            // finding is repairable.
            bool repairable = false;
            foreach (ListViewItem item in list.Items) if (((Finding)item.Tag).Repairable) repairable = true;
            repair.Enabled = !busy && scannedEntries != null && repairable;
        }

        /// <summary>
        /// Lists only the findings passed in, while count is the total number checked, so an empty
        /// list means every file matched.
        /// </summary>
        void ShowResults(List<Finding> results, int count)
        {
            list.Items.Clear();
            hashes.Clear();
            foreach (Finding finding in results)
            {
                ListViewItem item = new ListViewItem(new string[] { finding.Entry.Path, finding.State, LorleLio.Fmt.Bytes(finding.Entry.Size) });
                item.Tag = finding;
                item.ToolTipText = finding.Error;
                list.Items.Add(item);
            }
            status.Text = results.Count == 0 ? "All " + count + " checked files match the cloud hashes." :
                results.Count + " of " + count + " files need attention. Repair restores all missing or modified files. Unreadable files must be unlocked and scanned again.";
            progressBar.Value = 1000;
        }

        /// <summary>
        /// Runs action on a background thread with the inputs locked, then returns to the UI thread
        /// through BeginInvoke to unlock them. finish runs only if action threw nothing. A
        /// DownloadCancelledException is reported as a plain cancel; any other exception also opens
        /// a warning dialog. Both failure paths clear scannedEntries, so a partial scan cannot be
        /// repaired.
        /// </summary>
        void Work(Action action, Action finish)
        {
            // Resetting cancelled here stops an earlier cancel from ending the new operation.
            busy = true; cancelled = false; scan.Enabled = browse.Enabled = folder.Enabled = list.Enabled = repair.Enabled = false; cancel.Enabled = true;
            progressBar.Value = 0; Report("Starting...", 0);
            // A background thread does not keep the process alive if the window is closed while it
            // runs.
            new Thread(delegate()
            {
                Exception error = null;
                try { action(); } catch (Exception ex) { error = ex; }
                BeginInvoke(new Action(delegate
                {
                    busy = false; scan.Enabled = browse.Enabled = folder.Enabled = list.Enabled = true; cancel.Enabled = false;
                    if (error == null) finish();
                    else
                    {
                        scannedEntries = null;
                        status.Text = error is LorleLio.DownloadCancelledException ? "Cancelled. Scan again to continue." : "Failed: " + error.Message;
                        if (!(error is LorleLio.DownloadCancelledException)) MessageBox.Show(this, error.Message + "\n\nClose the game and patcher. Check folder permissions and try scanning again.", "Repair could not finish", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    UpdateRepairButton();
                }));
            }) { IsBackground = true }.Start();
        }

        void BeginScan()
        {
            string root;
            try
            {
                // GetFullPath makes the root absolute; invalid path text throws and is reported
                // the same way as a missing folder.
                root = Path.GetFullPath(folder.Text);
                if (!Directory.Exists(root)) throw new IOException("Choose an existing game folder.");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); return; }
            InvalidateScan();
            scannedFolder = root;
            List<LorleLio.LooseFiles.Entry> entries = null;
            List<Finding> results = null;
            Work(delegate
            {
                // Each scan gets its own GUID-named temporary folder for the manifest; the finally
                // block deletes it and ignores delete errors.
                string directory = Path.Combine(Path.GetTempPath(), "EldaDex-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                try
                {
                    string manifest = Path.Combine(directory, "manifest.txt");
                    LorleLio.Downloader downloader = new LorleLio.Downloader();
                    downloader.IsCancelled = delegate { return cancelled; };
                    downloader.Status = delegate(string s) { Report(s, 0); };
                    // The random check value gives every manifest request a distinct URL.
                    downloader.Download(new LorleLio.PackageInfo { Name = "cloud file list", Url = ManifestUrl + "?check=" + Guid.NewGuid().ToString("N") }, manifest);
                    // Manifests over 16,777,216 bytes are rejected before being read into memory.
                    if (new FileInfo(manifest).Length > 16777216L) throw new InvalidDataException("Manifest too large.");
                    entries = LorleLio.LooseFiles.Parse(File.ReadAllText(manifest, Encoding.UTF8), root);
                    // An empty parse result counts as a failure, not as a clean scan.
                    if (entries.Count == 0) throw new InvalidDataException("No matching files in the cloud file list.");
                    // entries and results are assigned on the worker thread and read by the finish
                    // callback only after the thread has finished.
                    results = RepairEngine.Scan(entries, root, delegate { return cancelled; }, Report);
                }
                finally { try { Directory.Delete(directory, true); } catch { } }
            }, delegate
            {
                // Stored only after a successful scan, which is what lets UpdateRepairButton
                // enable Repair.
                scannedEntries = entries;
                ShowResults(results, entries.Count);
            });
        }

        void BeginRepair()
        {
            // Guards against a late click; Repair is normally disabled in both cases.
            if (scannedEntries == null || busy) return;
            List<LorleLio.LooseFiles.Entry> replacements = new List<LorleLio.LooseFiles.Entry>();
            foreach (ListViewItem item in list.Items) if (((Finding)item.Tag).Repairable) replacements.Add(((Finding)item.Tag).Entry);
            if (replacements.Count == 0) return;
            if (MessageBox.Show(this, "Download and replace " + replacements.Count + " missing or modified files with the published cloud versions?\n\nClose the game and patcher first. Modified settings files in the manifest will also be restored.", "Confirm repair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The scan state is copied to locals so the worker uses the scanned folder and entries
            // even if the fields change later.
            List<LorleLio.LooseFiles.Entry> entries = scannedEntries;
            string root = scannedFolder;
            List<Finding> results = null;
            Work(delegate
            {
                // The download staging folder is placed under the game root through SafeTarget.
                string temp = LorleLio.LooseFiles.SafeTarget(root, "_installer_download");
                Directory.CreateDirectory(temp);
                // detail and fraction hold the latest message and fraction, so each callback
                // reports both together; the last callback's text is ignored.
                string detail = ""; double fraction = 0;
                LorleLio.LooseFiles.InstallEntries(new Uri(ManifestUrl), replacements, root, temp,
                    delegate { return cancelled; },
                    delegate(string s) { detail = s; Report(s, fraction); },
                    delegate(string s) { Report(s, fraction); },
                    delegate(double f) { fraction = f; Report(detail, f); },
                    delegate(string s) { });
                // Every manifest entry is rescanned after installing, so the list then shows only
                // files that still need attention.
                results = RepairEngine.Scan(entries, root, delegate { return cancelled; }, Report);
            }, delegate { ShowResults(results, entries.Count); });
        }
    }

    static class RepairProgram
    {
        /// <summary>
        /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (RepairForm form = new RepairForm())
            {
                // With --snapshot and an output path, the shown form is painted once, copied from the
                // screen to an image file and closed without running the message loop.
                if (args.Length == 2 && args[0] == "--snapshot")
                {
                    form.Show(); form.Refresh(); Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) { using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(form.Location, Point.Empty, form.Size); bitmap.Save(args[1]); }
                    form.Close();
                }
                else Application.Run(form);
            }
        }
    }
}
