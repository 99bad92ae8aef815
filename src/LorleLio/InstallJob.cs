/*
 * Runs a game install on a background thread and publishes its progress as public fields that a UI
 * can poll. Start launches Run, which either hands the work to LooseFiles when a manifest URL is
 * configured, or downloads, verifies and extracts each configured zip package. It then removes the
 * downloads, creates shortcuts, registers an uninstaller and copies the log. Callbacks from
 * Downloader, Extractor and LooseFiles write Phase, Detail and Fraction directly, and only
 * LogLines is guarded by a lock. Fmt formats the byte counts and remaining times shown in Detail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LorleLio
{
    /// <summary>
    /// Install process seen by the GUI: a background thread publishes progress, the
    /// UI polls it.
    /// </summary>
    internal sealed class InstallJob
    {
        public readonly Config Cfg;
        public readonly InstallOptions Options;
        /// <summary>
        /// Written by Cancel on the calling thread and read by the worker through IsCancelled. It
        /// is volatile so the worker sees the change without taking a lock.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Phase, Detail and Fraction are plain fields written by the worker with no lock. In each
        /// exit path of Run, Finished is set after Error, Failed or Cancelled.
        /// </summary>
        public string Phase = "Preparing...";
        public string Detail = "";
        public double Fraction;
        public bool Finished, Failed, Cancelled;
        public string Error = "";
        /// <summary>
        /// Say caps this list at 200 entries. RecentLog copies it under gate, because the worker
        /// keeps adding to it.
        /// </summary>
        public readonly List<string> LogLines = new List<string>();
        readonly object gate = new object();

        public InstallJob(Config cfg, InstallOptions options)
        {
            Cfg = cfg;
            Options = options;
        }

        public void Cancel() { cancel = true; }
        bool IsCancelled() { return cancel; }

        /// <summary>
        /// Writes the line to the persistent log, then appends it to the in-memory list. Dropping
        /// index 0 once the count passes 200 keeps only the newest 200 lines.
        /// </summary>
        void Say(string line)
        {
            Log.Write(line);
            lock (gate)
            {
                LogLines.Add(line);
                if (LogLines.Count > 200) LogLines.RemoveAt(0);
            }
        }

        public string[] RecentLog(int count)
        {
            lock (gate)
            {
                int start = Math.Max(0, LogLines.Count - count);
                return LogLines.GetRange(start, LogLines.Count - start).ToArray();
            }
        }

        public void Start()
        {
            Thread t = new Thread(Run);
            // A background thread does not keep the process alive after the foreground threads
            // end.
            t.IsBackground = true;
            t.Name = "install";
            t.Start();
        }

        /// <summary>
        /// Every exception is caught at the bottom of this method and turned into Cancelled or
        /// Failed, so nothing escapes the thread.
        /// </summary>
        public void Run()
        {
            try
            {
                // Resolving the full path here lets the later path comparison for Uninstall.exe
                // work on absolute paths.
                string folder = Path.GetFullPath(Options.Folder);
                Say("Installing " + Cfg.GameName + " " + Cfg.Version + " to " + folder);
                Directory.CreateDirectory(folder);

                string downloadDir = Path.Combine(folder, "_installer_download");
                if (Cfg.Get("Package.ManifestUrl", "").Length > 0)
                    LooseFiles.SafeTarget(folder, "_installer_download");
                Directory.CreateDirectory(downloadDir);

                // In manifest mode, LooseFiles performs the download and placement itself and
                // reports through lambdas that set Phase, Detail and Fraction. The package
                // download, verify and extract steps below are skipped.
                if (Cfg.Get("Package.ManifestUrl", "").Length > 0)
                {
                    LooseFiles.Install(Cfg.Get("Package.ManifestUrl", ""), folder, downloadDir,
                        IsCancelled, s => Phase = s, s => Detail = s, f => Fraction = f, Say);
                }
                else
                {
                    List<PackageInfo> packages = Cfg.Packages;
                    // Having neither a manifest nor any package is reported as a failed install.
                    if (packages.Count == 0)
                        throw new Exception("This installer has no download package configured.");

                    // ---- download -------------------------------------------------
                    Downloader dl = new Downloader();
                    dl.IsCancelled = IsCancelled;
                    dl.Status = s => Detail = s;
                    List<string> archives = new List<string>();
                    for (int i = 0; i < packages.Count; i++)
                    {
                        PackageInfo pkg = packages[i];
                        // Local names follow package position, not package name, so the second
                        // package is always package2.zip. This lets a rerun find the earlier
                        // download.
                        string local = Path.Combine(downloadDir, "package" + (i + 1) + ".zip");
                        archives.Add(local);
                        string label = packages.Count > 1 ? pkg.Name + " (" + (i + 1) + " of " + packages.Count + ")" : pkg.Name;
                        Phase = "Downloading " + label;
                        Fraction = 0;

                        // A file left by an earlier run is reused when no hash is configured or
                        // its hash matches. Otherwise it is downloaded again.
                        if (File.Exists(local) && (pkg.Sha256.Length == 0 || VerifyHash(local, pkg.Sha256)))
                        {
                            Say("Using previously downloaded " + Path.GetFileName(local));
                            continue;
                        }
                        Say("Downloading " + label);

                        // One Downloader serves every package, and its Progress callback is
                        // replaced for each one so the label stays correct.
                        dl.Progress = (done, total, speed) =>
                        {
                            // When the total is unknown (0 or less), the fraction stays at 0.
                            Fraction = total > 0 ? (double)done / total : 0;
                            // For example, 5 MiB done of 10 MiB at 2 MiB/s gives "5.0 MB / 10.0 MB
                            // - 2.0 MB/s - 2 s left". The ETA appears only when the total is known
                            // and the speed exceeds 1000 B/s.
                            Detail = Fmt.Bytes(done) + (total > 0 ? " / " + Fmt.Bytes(total) : "")
                                   + "   -   " + Fmt.Bytes((long)speed) + "/s"
                                   + (total > 0 && speed > 1000 ? "   -   " + Fmt.Eta((total - done) / speed) + " left" : "");
                        };
                        dl.Download(pkg, local);
                        Say("Downloaded " + Path.GetFileName(local) + " (" + Fmt.Bytes(new FileInfo(local).Length) + ")");

                        // ---- verify ------------------------------------------------
                        if (pkg.Sha256.Length > 0)
                        {
                            Phase = "Verifying " + label;
                            Detail = "Checking SHA-256...";
                            Fraction = 0;
                            if (!VerifyHash(local, pkg.Sha256))
                            {
                                // The mismatched file is deleted so that a rerun downloads it
                                // fresh instead of re-hashing it.
                                try { File.Delete(local); } catch { }
                                throw new Exception("The downloaded file is corrupted (checksum mismatch). Please run the installer again.");
                            }
                            Say("Checksum OK");
                        }
                    }

                    // ---- extract --------------------------------------------------
                    for (int i = 0; i < archives.Count; i++)
                    {
                        // The flag is checked between archives. Within a single archive, Extractor
                        // polls IsCancelled itself.
                        if (cancel) throw new DownloadCancelledException();
                        string archive = archives[i];
                        Phase = archives.Count > 1 ? "Extracting package " + (i + 1) + " of " + archives.Count : "Extracting game files";
                        Fraction = 0;
                        Say("Extracting " + Path.GetFileName(archive));
                        Extractor.Extract(archive, folder, Cfg.StripTopFolder, IsCancelled,
                            (name, frac) =>
                            {
                                Fraction = frac;
                                // Names longer than 70 characters keep their last 67 characters
                                // behind "..." to total 70. A 100-character name shows characters
                                // 33 to 99.
                                Detail = name.Length > 70 ? "..." + name.Substring(name.Length - 67) : name;
                            });
                    }
                }
                // ---- clean up archives ----------------------------------------
                if (!Cfg.KeepArchives)
                {
                    Phase = "Cleaning up";
                    Detail = "";
                    try { Directory.Delete(downloadDir, true); }
                    catch (Exception ex) { Say("Cleanup skipped: " + ex.Message); }
                }

                // ---- shortcuts + uninstaller ----------------------------------
                Phase = "Finishing";
                // Fraction is set to 1 for the final steps.
                Fraction = 1;
                string gameExe = Path.Combine(folder, Cfg.GameExe);
                // Shortcuts need a configured executable that exists. A missing executable is
                // logged as a warning, not as a failure, and each shortcut's error is logged on
                // its own.
                if (Cfg.GameExe.Length > 0 && File.Exists(gameExe))
                {
                    if (Options.DesktopShortcut)
                    {
                        try { Shortcuts.Create(Shortcuts.DesktopPath(Cfg.ShortcutName), gameExe, folder, Cfg.GameName, null); Say("Desktop shortcut created"); }
                        catch (Exception ex) { Say("Desktop shortcut failed: " + ex.Message); }
                    }
                    if (Options.StartMenuShortcut)
                    {
                        try
                        {
                            string menu = Shortcuts.StartMenuFolder(Cfg.ShortcutName);
                            Shortcuts.Create(Path.Combine(menu, Cfg.ShortcutName + ".lnk"), gameExe, folder, Cfg.GameName, null);
                            Say("Start Menu shortcut created");
                        }
                        catch (Exception ex) { Say("Start Menu shortcut failed: " + ex.Message); }
                    }
                }
                else Say("Warning: game executable not found: " + Cfg.GameExe);

                if (Cfg.RegisterUninstaller)
                {
                    try
                    {
                        string selfCopy = Path.Combine(folder, "Uninstall.exe");
                        string self = Application.ExecutablePath;
                        // Copying is skipped when the installer already runs from Uninstall.exe in
                        // this folder, using a case-insensitive path comparison, because a file
                        // cannot be copied over itself.
                        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(selfCopy), StringComparison.OrdinalIgnoreCase))
                            File.Copy(self, selfCopy, true);
                        // The folder is measured after the copy, so the reported size includes
                        // Uninstall.exe.
                        Uninstaller.Register(Cfg, folder, selfCopy, Uninstaller.FolderSize(folder));
                        if (Options.StartMenuShortcut)
                        {
                            string menu = Shortcuts.StartMenuFolder(Cfg.ShortcutName);
                            // The uninstall shortcut starts the copied executable with the
                            // argument "--uninstall".
                            Shortcuts.Create(Path.Combine(menu, "Uninstall " + Cfg.ShortcutName + ".lnk"), selfCopy, folder,
                                "Uninstall " + Cfg.GameName, "--uninstall");
                        }
                        Say("Uninstaller registered");
                    }
                    catch (Exception ex) { Say("Uninstaller registration failed: " + ex.Message); }
                }

                // Copying the log into the game folder is best effort, and any error is ignored.
                try { if (Log.Path != null) File.Copy(Log.Path, Path.Combine(folder, "installer.log"), true); } catch { }
                Say("Installation complete");
                Detail = "";
                Finished = true;
            }
            catch (DownloadCancelledException)
            {
                // This handler catches cancellation raised from any stage, including inside
                // Downloader, Extractor or LooseFiles.
                Say("Cancelled by user");
                Cancelled = true;
                Finished = true;
            }
            catch (Exception ex)
            {
                Say("ERROR: " + ex.Message);
                // The full exception, including the stack trace, goes to the log file, while only
                // its message is shown through Error.
                Log.Write(ex.ToString());
                Error = ex.Message;
                Failed = true;
                Finished = true;
            }
        }

        /// <summary>
        /// Hashes the file with cancellation support, driving Fraction as it goes, and logs both
        /// values. The comparison ignores case, so "AB12" matches "ab12".
        /// </summary>
        bool VerifyHash(string file, string expected)
        {
            string actual = Downloader.Sha256File(file, IsCancelled, f => Fraction = f);
            Log.Write("SHA-256 " + Path.GetFileName(file) + " = " + actual + " (expected " + expected + ")");
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class Fmt
    {
        /// <summary>
        /// Uses 1024-based units. For example, 1536 gives "1.5 KB", 3221225472 gives "3.00 GB", and
        /// a negative count gives "?".
        /// </summary>
        public static string Bytes(long b)
        {
            if (b < 0) return "?";
            if (b < 1024L) return b + " B";
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0.0") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1024.0 / 1024).ToString("0.0") + " MB";
            return (b / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
        }
        /// <summary>
        /// Truncates rather than rounds. For example, 125.9 gives "2 min 5 s" and 3725 gives "1 h 2
        /// min".
        /// </summary>
        public static string Eta(double seconds)
        {
            if (seconds < 60) return ((int)seconds) + " s";
            if (seconds < 3600) return ((int)(seconds / 60)) + " min " + ((int)(seconds % 60)) + " s";
            return ((int)(seconds / 3600)) + " h " + ((int)((seconds % 3600) / 60)) + " min";
        }
    }
}
