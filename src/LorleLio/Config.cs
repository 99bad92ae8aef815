using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;

namespace LorleLio
{
    /// <summary>
    /// Installer settings read from an INI-style file: [Section] headers, Key=Value lines, blank
    /// lines and lines starting with ';' or '#'. A value is found by its section-qualified name,
    /// such as "Package.Url". A list is every value of one section, in file order.
    /// </summary>
    internal sealed class Config
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string[]> rows = new List<string[]>();
        string folder;

        public string GameName, Version, WindowTitle, Publisher, Tagline, Requirements;
        public string EulaTitle, EulaText, DefaultFolder, GameExe, ShortcutName;
        public List<string> WelcomeLines, Features;
        public List<KeyValuePair<string, string>> Links;
        public Color Accent;
        public byte[] LogoBytes, BackgroundBytes, FontBytes;
        public bool DesktopShortcut, StartMenuShortcut, LaunchAfterInstall, RegisterUninstaller, KeepArchives, StripTopFolder;
        public long RequiredSpaceBytes, TotalSizeBytes;
        public List<PackageInfo> Packages = new List<PackageInfo>();

        /// <summary>
        /// Reads the file at path, or the installer.ini built into the executable when path is
        /// null. Throws with a readable message when the file is missing or a line or value is bad.
        /// </summary>
        public static Config Load(string path)
        {
            Config c = new Config();
            string text;
            if (path == null)
            {
                byte[] embedded = Resource("installer.ini");
                if (embedded == null) throw new FileNotFoundException("This installer has no built-in configuration.");
                text = Encoding.UTF8.GetString(embedded);
            }
            else
            {
                if (!File.Exists(path)) throw new FileNotFoundException("Configuration file not found: " + path);
                text = File.ReadAllText(path, Encoding.UTF8);
                c.folder = Path.GetDirectoryName(Path.GetFullPath(path));
            }

            string section = "";
            string[] lines = text.TrimStart('\uFEFF').Replace("\r", "").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0)
                    throw new InvalidDataException("Line " + (n + 1) + " of the configuration is not [Section] or Key=Value: " + line);
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                c.values[section + "." + key] = value;
                c.rows.Add(new string[] { section, key, value });
            }

            c.GameName = c.Get("Game.Name", "Game");
            c.Version = c.Get("Game.Version", "1.0");
            c.WindowTitle = c.Get("Game.WindowTitle", c.GameName + " Setup");
            c.Publisher = c.Get("Game.Publisher", c.GameName);
            c.Tagline = c.Get("Game.Tagline", "");
            c.Requirements = c.Get("Game.Requirements", "");
            c.GameExe = c.Get("Game.Exe", "");
            c.ShortcutName = c.Get("Game.ShortcutName", c.GameName);
            c.WelcomeLines = c.List("Welcome");
            c.Features = c.List("Features");
            c.Links = new List<KeyValuePair<string, string>>();
            foreach (string[] row in c.rows)
                if (row[0].Equals("Links", StringComparison.OrdinalIgnoreCase)) c.Links.Add(new KeyValuePair<string, string>(row[1], row[2]));
            c.EulaTitle = c.Get("License.Title", "License Agreement");
            c.EulaText = c.Get("License.Text", "").Replace("\\n", "\n");

            c.Accent = c.Colour("Theme.Accent", "#8B5CF6");
            c.LogoBytes = c.Bytes("Theme.Logo");
            c.BackgroundBytes = c.Bytes("Theme.Background");
            c.FontBytes = c.Bytes("Theme.Font");

            string folderSetting = c.Get("Install.DefaultFolder", "");
            c.DefaultFolder = folderSetting.Length > 0 ? Environment.ExpandEnvironmentVariables(folderSetting) :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", SafeName(c.GameName));
            c.DesktopShortcut = c.Flag("Install.DesktopShortcut", true);
            c.StartMenuShortcut = c.Flag("Install.StartMenuShortcut", true);
            c.LaunchAfterInstall = c.Flag("Install.LaunchAfterInstall", false);
            c.RegisterUninstaller = c.Flag("Install.RegisterUninstaller", true);
            c.KeepArchives = c.Flag("Install.KeepArchives", false);
            c.StripTopFolder = c.Flag("Install.StripTopFolder", false);
            c.RequiredSpaceBytes = c.Number("Install.RequiredSpaceBytes");
            c.TotalSizeBytes = c.Number("Install.TotalSizeBytes");

            // Every section named Package, Package2, Package3 ... that has a Url is one package.
            foreach (string[] row in c.rows)
                if (row[0].StartsWith("Package", StringComparison.OrdinalIgnoreCase) && row[1].Equals("Url", StringComparison.OrdinalIgnoreCase))
                    c.Packages.Add(new PackageInfo { Name = c.Get(row[0] + ".Name", c.GameName), Url = row[2], Sha256 = c.Get(row[0] + ".Sha256", "") });
            return c;
        }

        public string Get(string name, string fallback)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : fallback;
        }

        List<string> List(string section)
        {
            List<string> list = new List<string>();
            foreach (string[] row in rows)
                if (row[0].Equals(section, StringComparison.OrdinalIgnoreCase)) list.Add(row[2]);
            return list;
        }

        bool Flag(string name, bool fallback)
        {
            string v = Get(name, "").ToLowerInvariant();
            if (v.Length == 0) return fallback;
            if (v == "1" || v == "true" || v == "yes") return true;
            if (v == "0" || v == "false" || v == "no") return false;
            throw new InvalidDataException(name + " must be true or false, not \"" + v + "\".");
        }

        long Number(string name)
        {
            long n;
            string v = Get(name, "0");
            if (!long.TryParse(v, out n) || n < 0) throw new InvalidDataException(name + " must be a number of bytes, not \"" + v + "\".");
            return n;
        }

        Color Colour(string name, string fallback)
        {
            string v = Get(name, fallback);
            try { return ColorTranslator.FromHtml(v); }
            catch (Exception) { throw new InvalidDataException(name + " is not a colour: \"" + v + "\"."); }
        }

        /// <summary>A file named by the setting, beside the configuration file or built into the executable.</summary>
        byte[] Bytes(string name)
        {
            string file = Get(name, "");
            if (file.Length == 0) return null;
            byte[] bytes = folder != null && File.Exists(Path.Combine(folder, file)) ? File.ReadAllBytes(Path.Combine(folder, file)) : Resource(file);
            if (bytes == null) throw new FileNotFoundException(name + " names a file that was not found: " + file);
            return bytes;
        }

        static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>The game name without the characters that Windows refuses in a folder or key name.</summary>
        public static string SafeName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in name ?? "")
                if (ch >= ' ' && "\\/:*?\"<>|".IndexOf(ch) < 0) sb.Append(ch);
            string safe = sb.ToString().Trim().TrimEnd('.');
            return safe.Length > 0 ? safe : "Game";
        }
    }

    internal sealed class InstallOptions
    {
        public string Folder;
        public bool DesktopShortcut, StartMenuShortcut, Launch;
    }

    /// <summary>The installer's log file in the temp folder, new for each run; Write is safe from any thread.</summary>
    internal static class Log
    {
        static readonly object gate = new object();
        public static string Path;

        public static void Init(string gameName)
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Config.SafeName(gameName) + "-installer.log");
                File.WriteAllText(path, "");
                Path = path;
            }
            catch (Exception) { Path = null; }
        }

        public static void Write(string line)
        {
            lock (gate)
            {
                if (Path == null) return;
                try { File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine); }
                catch (Exception) { }
            }
        }
    }
}
