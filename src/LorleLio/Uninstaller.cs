using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorleLio
{
    /// <summary>The per-user uninstall registration and the removal of an install.</summary>
    internal static class Uninstaller
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static string KeyName(Config cfg) { return UninstallKey + Config.SafeName(cfg.GameName); }

        public static void Register(Config cfg, string folder, string uninstallExe, long sizeBytes)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(cfg)))
            {
                key.SetValue("DisplayName", cfg.GameName);
                key.SetValue("DisplayVersion", cfg.Version);
                key.SetValue("Publisher", cfg.Publisher);
                key.SetValue("InstallLocation", folder);
                key.SetValue("UninstallString", "\"" + uninstallExe + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstallExe + "\" --uninstall --silent");
                string gameExe = Path.Combine(folder, cfg.GameExe);
                key.SetValue("DisplayIcon", cfg.GameExe.Length > 0 && File.Exists(gameExe) ? gameExe : uninstallExe);
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024), RegistryValueKind.DWord);
            }
        }

        /// <summary>The registered InstallLocation, or null when there is no entry.</summary>
        public static string RegisteredFolder(Config cfg)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(cfg)))
            {
                string folder = key == null ? null : key.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(folder) ? null : folder;
            }
        }

        public static long FolderSize(string folder)
        {
            long total = 0;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                total += new FileInfo(file).Length;
            return total;
        }

        public static void RemoveEverything(Config cfg, string folder)
        {
            Log.Write("Uninstalling " + cfg.GameName + " from " + folder);
            string desktop = Shortcuts.DesktopPath(cfg.ShortcutName);
            if (File.Exists(desktop)) File.Delete(desktop);
            Directory.Delete(Shortcuts.StartMenuFolder(cfg.ShortcutName), true);
            Registry.CurrentUser.DeleteSubKeyTree(KeyName(cfg), false);
            if (!Directory.Exists(folder)) return;
            try { Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Windows locks the running executable, so when it lives in the folder what is
                // left goes once this process has exited.
                string self = Path.GetFullPath(Application.ExecutablePath);
                if (!self.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw;
                string command = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                    "Remove-Item -LiteralPath '" + folder.Replace("'", "''") + "' -Recurse -Force";
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + command + "\"")
                    { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                Log.Write("The rest of " + folder + " is removed after exit");
            }
        }
    }
}
