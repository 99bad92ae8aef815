/*
 * Compares each manifest entry with the file under a folder and returns only the entries whose
 * file is missing, has the wrong size or SHA-256 hash, or cannot be read. Progress is reported as
 * a fraction of the entry count, with hashing progress inside an entry folded in between.
 * Cancellation is checked before each entry and during hashing, and it surfaces as an exception
 * rather than as a partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace EldaDex
{
    internal sealed class Finding
    {
        public LorleLio.LooseFiles.Entry Entry;
        public string State, ActualHash, Error;
        /// <summary>
        /// Only "Missing" and "Modified or corrupted" count as repairable, so a "Cannot read"
        /// finding, such as a folder occupying the file path, is reported but not offered for
        /// repair.
        /// </summary>
        public bool Repairable { get { return State == "Missing" || State == "Modified or corrupted"; } }
    }

    internal static class RepairEngine
    {
        internal static List<Finding> Scan(List<LorleLio.LooseFiles.Entry> entries, string folder,
            Func<bool> cancelled, Action<string, double> progress)
        {
            List<Finding> findings = new List<Finding>();
            int index = 0;
            foreach (LorleLio.LooseFiles.Entry entry in entries)
            {
                if (cancelled()) throw new LorleLio.DownloadCancelledException();
                // SafeTarget throws InvalidDataException for an unsafe path, and this method does
                // not catch it, so a single bad entry aborts the whole scan.
                string target = LorleLio.LooseFiles.SafeTarget(folder, entry.Path);
                Finding finding = new Finding { Entry = entry, ActualHash = "", Error = "" };
                progress(entry.Path, (double)index / entries.Count);
                if (Directory.Exists(target)) { finding.State = "Cannot read"; finding.Error = "A folder occupies this file path."; }
                else if (!File.Exists(target)) finding.State = "Missing";
                else
                {
                    try
                    {
                        // The hash fraction f runs from 0 to 1 and is added to index, so entry 2
                        // of 4 half hashed reports (2 + 0.5) / 4 = 0.625.
                        finding.ActualHash = LorleLio.Downloader.Sha256File(target, cancelled, f => progress(entry.Path, (index + f) / entries.Count));
                        finding.State = new FileInfo(target).Length == entry.Size && finding.ActualHash == entry.Hash ? "OK" : "Modified or corrupted";
                    }
                    catch (LorleLio.DownloadCancelledException) { throw; }
                    catch (IOException ex) { finding.State = "Cannot read"; finding.Error = ex.Message; }
                    catch (UnauthorizedAccessException ex) { finding.State = "Cannot read"; finding.Error = ex.Message; }
                }
                // Matching files are dropped, so an empty result means every entry matched.
                if (finding.State != "OK") findings.Add(finding);
                index++;
            }
            progress("Scan complete", 1);
            return findings;
        }
    }
}
