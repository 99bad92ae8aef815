/*
 * Tests repair: LooseFiles.Parse reads a manifest into entries, RepairEngine.Scan compares those
 * entries with a game folder and reports findings, and LooseFiles.InstallEntries downloads the
 * repairable ones. BrokenGame builds one folder with each kind of damage, so a scan, a repair and
 * a rescan can be checked in turn. The last test lists manifests and relative paths that Parse and
 * SafeTarget must refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EldaDex;
using LorleLio;
using Xunit;

namespace Tests
{
    public class RepairTests
    {
        static readonly string[] Texts = { "ok", "missing", "modified", "folder" };

        static string Row(string path, string text)
        {
            // A row is the SHA-256 of the text, its length and the Base64 of the path, separated
            // by tabs. The length is counted in chars, which equals bytes here because the texts
            // are ASCII.
            return TestServer.Sha256(Encoding.UTF8.GetBytes(text)) + "\t" + text.Length + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
        }

        /// <summary>A game folder where one file is fine, one missing, one changed and one a folder.</summary>
        static List<LooseFiles.Entry> BrokenGame(out string folder)
        {
            folder = TestServer.TempFolder();
            File.WriteAllText(Path.Combine(folder, "DATA.INI"), "[Client]");
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "data", "ok.txt"), "ok");
            File.WriteAllText(Path.Combine(folder, "data", "modified.txt"), "MODIFIED");
            // A folder sitting where a file is expected makes that entry unreadable rather than
            // missing.
            Directory.CreateDirectory(Path.Combine(folder, "data", "folder.txt"));
            return LooseFiles.Parse("GEMINI_FILES_V1\n" + string.Join("\n", Texts.Select(t => Row("data/" + t + ".txt", t))) + "\n", folder);
        }

        [Fact]
        public void ScanListsMissingModifiedAndUnreadableFiles()
        {
            string folder;
            List<Finding> findings = RepairEngine.Scan(BrokenGame(out folder), folder, () => false, (s, f) => { });
            // Only damaged entries are reported, in manifest order. ok.txt matches and is left
            // out.
            Assert.Equal(new[] { "data/missing.txt Missing", "data/modified.txt Modified or corrupted", "data/folder.txt Cannot read" },
                findings.Select(f => f.Entry.Path + " " + f.State));
            Assert.Equal(TestServer.Sha256(Encoding.UTF8.GetBytes("MODIFIED")), findings[1].ActualHash);
            // The entry blocked by a folder is not repairable, so it survives the repair, as the
            // rescan shows.
            Assert.Equal(new[] { true, true, false }, findings.Select(f => f.Repairable));
            Assert.Throws<DownloadCancelledException>(() => RepairEngine.Scan(BrokenGame(out folder), folder, () => true, (s, f) => { }));
        }

        [Fact]
        public void RepairDownloadsTheRepairableFilesAndTheRescanShowsTheRest()
        {
            using (TestServer server = new TestServer())
            {
                foreach (string t in Texts) server.Files["/client/data/" + t + ".txt"] = Encoding.UTF8.GetBytes(t);
                string folder;
                List<LooseFiles.Entry> entries = BrokenGame(out folder);
                List<LooseFiles.Entry> repairable = RepairEngine.Scan(entries, folder, () => false, (s, f) => { })
                    .Where(f => f.Repairable).Select(f => f.Entry).ToList();
                string temp = LooseFiles.SafeTarget(folder, "_installer_download");
                Directory.CreateDirectory(temp);
                // Each file's URL is resolved relative to the manifest URL, so data/missing.txt is
                // fetched from /client/data/missing.txt.
                LooseFiles.InstallEntries(new Uri(server.Url + "client/client-manifest.txt"), repairable, folder, temp,
                    () => false, s => { }, s => { }, f => { }, s => { });

                Assert.Equal("missing", File.ReadAllText(Path.Combine(folder, "data", "missing.txt")));
                Assert.Equal("modified", File.ReadAllText(Path.Combine(folder, "data", "modified.txt")));
                Assert.Equal(new[] { "data/folder.txt" }, RepairEngine.Scan(entries, folder, () => false, (s, f) => { }).Select(f => f.Entry.Path));
                // The same entries against a base URL on another host must throw
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => LooseFiles.InstallEntries(new Uri("http://downloads.example/m.txt"),
                    repairable, folder, temp, () => false, s => { }, s => { }, f => { }, s => { }));
            }
        }

        [Fact]
        public void ParseRefusesBadManifestsAndUnsafePaths()
        {
            string root = TestServer.TempFolder();
            // A leading byte-order mark, CRLF line ends and a blank line are all tolerated, and
            // two rows parse.
            Assert.Equal(2, LooseFiles.Parse("\uFEFFGEMINI_FILES_V1\r\n" + Row("a.txt", "a") + "\r\n\r\n" + Row("b/c.txt", "c") + "\r\n", root).Count);
            // Each of these is refused: a wrong header, a malformed row, two paths equal apart
            // from case, a path inside the download folder, a parent step, a reserved device name,
            // and a header with no rows.
            foreach (string bad in new[] {
                "NOT_A_MANIFEST\n" + Row("a.txt", "a"),
                "GEMINI_FILES_V1\nnot a row",
                "GEMINI_FILES_V1\n" + Row("a.txt", "a") + "\n" + Row("A.TXT", "a"),
                "GEMINI_FILES_V1\n" + Row("_installer_download/a.txt", "a"),
                "GEMINI_FILES_V1\n" + Row("../a.txt", "a"),
                "GEMINI_FILES_V1\n" + Row("data/COM1.txt", "a"),
                "GEMINI_FILES_V1\n" })
                Assert.Throws<InvalidDataException>(() => LooseFiles.Parse(bad, root));
            Assert.Equal(Path.Combine(root, "data", "a.txt"), LooseFiles.SafeTarget(root, "data/a.txt"));
            // SafeTarget refuses absolute paths, backslashes, dot segments, a trailing slash or
            // dot, and device names.
            foreach (string unsafePath in new[] { "/etc/passwd", "a\\b", "a/./b", "a/", "name.", "LPT1" })
                Assert.Throws<InvalidDataException>(() => LooseFiles.SafeTarget(root, unsafePath));
        }
    }
}
