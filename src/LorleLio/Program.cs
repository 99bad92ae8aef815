/*
 * Installer entry point: parses command-line switches, loads the configuration, then runs the
 * first matching mode among uninstall, snapshot, silent install and the interactive form. Exit
 * code 2 means the configuration failed to load. Silent modes return 1 on failure and 3 on
 * cancellation. Every other path returns 0.
 */
using System;
using System.Windows.Forms;

namespace LorleLio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string configPath = null;
            string snapshotPath = null;
            string resumeFolder = null;
            string targetFolder = null;
            bool silent = false;
            bool uninstall = false;
            bool noShortcuts = false;
            bool noLaunch = false;
            // -1 means the switch was not given; these values are only ever compared with 0, so an
            // unset switch counts as on.
            int desktop = -1, startMenu = -1, launch = -1;
            // Switches ignore case and unknown arguments are skipped. A switch that takes a value
            // always consumes the next argument, even a missing one, and for --desktop,
            // --startmenu and --launch any value other than "1" means off.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (a.ToLowerInvariant())
                {
                    case "--config": configPath = value; i++; break;
                    case "--snapshot": snapshotPath = value; i++; break;
                    case "--resume": resumeFolder = value; i++; break;
                    case "--dir": targetFolder = value; i++; break;
                    case "--desktop": desktop = value == "1" ? 1 : 0; i++; break;
                    case "--startmenu": startMenu = value == "1" ? 1 : 0; i++; break;
                    case "--launch": launch = value == "1" ? 1 : 0; i++; break;
                    case "--silent": silent = true; break;
                    case "--uninstall": uninstall = true; break;
                    case "--no-shortcuts": noShortcuts = true; break;
                    case "--no-launch": noLaunch = true; break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Config config;
            // A load failure is shown in a message box before Log.Init runs, so it never reaches
            // the log.
            try { config = Config.Load(configPath); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load the installer configuration:\n" + ex.Message,
                    "Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            Log.Init(config.GameName);
            Log.Write("---- " + config.WindowTitle + " started: " + string.Join(" ", args));
            Theme.Init(config.Accent, config.FontBytes);

            if (uninstall)
            {
                string folder = Uninstaller.RegisteredFolder(config);
                // Falls back to the folder of the running executable when no registered folder is
                // found.
                if (folder == null) folder = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                // A silent uninstall reports only through its exit code, 0 or 1, and writes the
                // error message to the log.
                if (silent)
                {
                    try { Uninstaller.RemoveEverything(config, folder); return 0; }
                    catch (Exception ex) { Log.Write("Uninstall failed: " + ex.Message); return 1; }
                }
                using (InstallerForm form = new InstallerForm(config, false))
                {
                    form.ShowUninstall(folder);
                    Application.Run(form);
                }
                return 0;
            }

            // The form is placed at screen position 40,40 and shown, DoEvents lets it paint before
            // the capture, and it is then closed without running a message loop.
            if (snapshotPath != null)
            {
                using (InstallerForm form = new InstallerForm(config, true))
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(40, 40);
                    form.Show();
                    Application.DoEvents();
                    form.Snapshot(snapshotPath);
                    form.Close();
                }
                return 0;
            }

            // --dir overrides the default folder, and --no-shortcuts and --no-launch can only turn
            // off options that the configuration enables. Failure is checked before cancellation,
            // so it takes precedence.
            if (silent)
            {
                InstallOptions opts = new InstallOptions
                {
                    Folder = targetFolder ?? config.DefaultFolder,
                    DesktopShortcut = !noShortcuts && config.DesktopShortcut,
                    StartMenuShortcut = !noShortcuts && config.StartMenuShortcut,
                    Launch = !noLaunch && config.LaunchAfterInstall
                };
                InstallJob job = new InstallJob(config, opts);
                job.Run();
                if (job.Failed) return 1;
                if (job.Cancelled) return 3;
                if (opts.Launch && config.GameExe.Length > 0)
                {
                    // A launch failure is ignored, and the exit code stays 0.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        System.IO.Path.Combine(opts.Folder, config.GameExe)) { WorkingDirectory = opts.Folder,
                        UseShellExecute = true }); }
                    catch { }
                }
                return 0;
            }

            using (InstallerForm form = new InstallerForm(config, false))
            {
                // With --resume, the job starts as soon as the form is first shown; the shortcut
                // and launch options come from their own switches rather than from --no-shortcuts
                // or --no-launch.
                if (resumeFolder != null)
                    form.Shown += delegate
                    {
                        form.StartJob(new InstallOptions
                        {
                            Folder = resumeFolder,
                            DesktopShortcut = desktop != 0,
                            StartMenuShortcut = startMenu != 0,
                            Launch = launch != 0
                        });
                    };
                Application.Run(form);
            }
            return 0;
        }
    }
}
