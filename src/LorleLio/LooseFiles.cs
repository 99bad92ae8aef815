/*
 * Fetches a manifest of client files, validates it, then brings each file under the install root
 * up to date one at a time. Install downloads the manifest into the cache under a unique name,
 * caps its size, parses it, deletes it, and passes the entries to InstallEntries. InstallEntries
 * skips any file whose size and SHA-256 already match. Otherwise it downloads the file into a
 * hash-named file in the cache, verifies it, and moves or replaces it into place. SafeTarget is
 * the shared path check, applied while parsing, before each download and again just before the
 * move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LorleLio
{
    /// <summary>Downloads modified client files individually, preserving untouched ones.</summary>
    internal static class LooseFiles
    {
        internal sealed class Entry
        {
            public string Path, Hash;
            public long Size;
        }

        /// <summary>
        /// Rejects empty paths, paths with backslashes, rooted paths, and any segment that is
        /// empty, "." or "..", ends in a dot or space, contains invalid file name characters, or is
        /// a reserved device name alone or before a dot, such as "NUL" or "COM1.txt".
        /// </summary>
        internal static string SafeTarget(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.StartsWith("/"))
                throw new InvalidDataException("Invalid client file path.");
            foreach (string part in relative.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe client path: " + relative);
            // The root is normalized to end in exactly one separator, so the prefix test cannot
            // accept a sibling such as "C:\Game2" for the root "C:\Game".
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes install folder.");
            // Walks from the target up through every ancestor to the drive root and rejects any
            // existing file or folder that is a reparse point, such as a symbolic link or
            // junction; levels that do not exist yet are skipped.
            for (string check = full; check != null; check = Path.GetDirectoryName(check))
                if ((File.Exists(check) || Directory.Exists(check)) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Install path contains a link: " + check);
            return full;
        }

        /// <summary>
        /// Expects a header line, then one row per file: a 64-hex-digit hash, a tab, a non-negative
        /// size, a tab, and the Base64 of the UTF-8 path. CR characters are stripped so CRLF files
        /// parse, a BOM on the header is ignored, and blank lines are skipped.
        /// </summary>
        internal static List<Entry> Parse(string text, string root)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length < 2 || lines[0].TrimStart('\uFEFF') != "GEMINI_FILES_V1")
                throw new InvalidDataException("Invalid client manifest.");
            List<Entry> entries = new List<Entry>();
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int n = 1; n < lines.Length; n++)
            {
                if (lines[n].Length == 0) continue;
                string[] p = lines[n].Split('\t');
                long size;
                if (p.Length != 3 || !Regex.IsMatch(p[0], "^[a-fA-F0-9]{64}$") ||
                    !long.TryParse(p[1], out size) || size < 0)
                    throw new InvalidDataException("Invalid manifest row " + n);
                // The encoding is created with throwOnInvalidBytes set, so malformed UTF-8 throws
                // instead of becoming replacement characters; bad Base64 throws FormatException
                // rather than InvalidDataException.
                string path = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(p[2]));
                // Called only to validate the path; the resolved path it returns is discarded.
                SafeTarget(root, path);
                if (path.StartsWith("_installer_download/", StringComparison.OrdinalIgnoreCase) || path.Equals("_installer_download", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Reserved installer path.");
                // The set ignores case, so "a.dat" and "A.DAT" count as duplicates, matching how
                // Windows treats file names.
                if (!paths.Add(path)) throw new InvalidDataException("Duplicate client path: " + path);
                // The hash is stored in lowercase for the later string comparison with computed
                // hashes.
                entries.Add(new Entry { Path = path, Size = size, Hash = p[0].ToLowerInvariant() });
            }
            if (entries.Count == 0) throw new InvalidDataException("Client manifest is empty.");
            return entries;
        }

        public static void Install(string manifestUrl, string root, string cache,
            Func<bool> cancelled, Action<string> phase, Action<string> detail,
            Action<double> progress, Action<string> log)
        {
            Uri u;
            // Fails when the URL does not parse, or when it is neither https nor http to a
            // loopback host (&& binds tighter than ||).
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out u) || u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))
                throw new InvalidDataException("The client manifest must use HTTPS.");
            Downloader dl = new Downloader { IsCancelled = cancelled, Status = detail };
            string manifest = Path.Combine(cache, "manifest-" + Guid.NewGuid().ToString("N") + ".txt");
            phase("Checking available client files");
            // A fresh random "check" value is added, joined with "&" if a query string already
            // exists and with "?" otherwise, so every fetch uses a distinct URL.
            dl.Download(new PackageInfo {
                Name = "client file list",
                Url = manifestUrl + (manifestUrl.Contains("?") ? "&" : "?") +
                    "check=" + Guid.NewGuid().ToString("N") }, manifest);
            List<Entry> entries;
            try
            {
                // A manifest larger than 16 MiB (16,777,216 bytes) is rejected before being read;
                // the finally block deletes the downloaded file whether parsing succeeds or
                // throws.
                if (new FileInfo(manifest).Length > 16 * 1024 * 1024)
                    throw new InvalidDataException("Manifest is too large.");
                entries = Parse(File.ReadAllText(manifest, Encoding.UTF8), root);
            }
            finally { File.Delete(manifest); }
            InstallEntries(u, entries, root, cache, cancelled, phase, detail, progress, log);
        }

        internal static void InstallEntries(Uri uri, List<Entry> entries, string root,
            string cache, Func<bool> cancelled, Action<string> phase,
            Action<string> detail, Action<double> progress, Action<string> log)
        {
            // The scheme check is repeated because this method accepts a Uri independently of
            // Install.
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
                throw new InvalidDataException("HTTPS required.");
            Downloader dl = new Downloader { IsCancelled = cancelled, Status = detail };
            long total = 0, completed = 0;
            // checked makes an overflowing total throw OverflowException instead of wrapping to a
            // negative value.
            foreach (Entry e in entries) total = checked(total + e.Size);
            Uri baseUri = new Uri(uri, ".");
            int index = 0;
            foreach (Entry entry in entries)
            {
                if (cancelled()) throw new DownloadCancelledException();
                string target = SafeTarget(root, entry.Path);
                index++;
                phase("Checking file " + index + " of " + entries.Count);
                detail(entry.Path);
                // Size is compared before hashing, so a file is hashed only when its length
                // already matches; the hash fraction f is scaled by the entry size into overall
                // byte progress.
                if (File.Exists(target) && new FileInfo(target).Length == entry.Size &&
                    Downloader.Sha256File(target, cancelled,
                        f => progress(total == 0 ? 0 : (completed + entry.Size * f) / total)) == entry.Hash)
                {
                    completed += entry.Size;
                    log("Up to date: " + entry.Path);
                    continue;
                }
                string part = Path.Combine(cache, entry.Hash + ".download");
                phase("Downloading file " + index + " of " + entries.Count);
                // Each segment is escaped on its own so that slashes stay as separators; for
                // example, "data/my file.pak" becomes "data/my%20file.pak".
                string relative = string.Join("/", Array.ConvertAll(entry.Path.Split('/'), Uri.EscapeDataString));
                dl.Progress = (done, length, speed) =>
                {
                    // done is capped at the entry size, so an oversized download cannot advance
                    // overall progress past this entry's share.
                    progress(total == 0 ? 0 : (completed + Math.Min(done, entry.Size)) / (double)total);
                    detail(entry.Path + "  " + Fmt.Bytes(done) + " / " +
                        Fmt.Bytes(entry.Size) + "  " + Fmt.Bytes((long)speed) + "/s");
                };
                bool verified = false;
                // Allows two attempts; each failed attempt deletes its part file, so a second
                // mismatch leads to the exception below.
                for (int attempt = 0; attempt < 2 && !verified; attempt++)
                {
                    dl.Download(new PackageInfo { Name = entry.Path, AllowHtmlContent = true,
                        Url = new Uri(baseUri, relative).AbsoluteUri + "?v=" + entry.Hash }, part);
                    phase("Verifying " + entry.Path);
                    verified = new FileInfo(part).Length == entry.Size &&
                        Downloader.Sha256File(part, cancelled, f => { }) == entry.Hash;
                    if (!verified) File.Delete(part);
                }
                if (!verified)
                    throw new InvalidDataException("File verification failed: " + entry.Path +
                        ". A release may be uploading; please retry later.");
                if (cancelled()) throw new DownloadCancelledException();
                // The path is checked again after the download, because a link under the root may
                // have appeared in the meantime.
                SafeTarget(root, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target))
                {
                    // The read-only flag is cleared so that File.Replace can overwrite the
                    // existing file; no backup is kept.
                    File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                    File.Replace(part, target, null);
                }
                else File.Move(part, target);
                completed += entry.Size;
                log("Installed: " + entry.Path);
            }
            // The final value of 1 also covers a zero total, where every earlier progress report
            // was 0.
            progress(1);
        }
    }
}
