using System;
using System.IO;
using System.IO.Compression;

namespace LorleLio
{
    /// <summary>Unpacks a zip package into the game folder, replacing files that are there.</summary>
    internal static class Extractor
    {
        public static void Extract(string zipPath, string folder, bool stripTopFolder,
            Func<bool> isCancelled, Action<string, double> progress)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // The top folder is dropped only when one folder wraps every entry.
                string top = null;
                if (stripTopFolder)
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string name = entry.FullName.Replace('\\', '/');
                        int slash = name.IndexOf('/');
                        string first = slash > 0 ? name.Substring(0, slash + 1) : null;
                        if (first == null || (top != null && top != first)) { top = null; break; }
                        top = first;
                    }
                }

                int done = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (isCancelled()) throw new DownloadCancelledException();
                    string name = entry.FullName.Replace('\\', '/');
                    if (top != null) name = name.Substring(top.Length);
                    done++;
                    if (name.Length == 0) continue;
                    progress(name, (double)done / zip.Entries.Count);
                    if (name.EndsWith("/"))
                    {
                        Directory.CreateDirectory(LooseFiles.SafeTarget(folder, name.TrimEnd('/')));
                        continue;
                    }
                    string target = LooseFiles.SafeTarget(folder, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
