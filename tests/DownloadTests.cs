/*
 * Exercises downloading against a local TestServer. InstallJob fetches a zip package, checks its
 * SHA-256 and unpacks it, or fetches a manifest of loose files and skips the files already
 * present. The Downloader is also tested on its own for cancel and resume, for servers that ignore
 * Range, for HTML and error responses, and for Sha256File. Each test works in a fresh temp folder
 * and reads back the files, the server's request log or the job's recent log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LorleLio;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// The i*7 values wrap at 256, so comparing byte for byte after a resume catches chunks
        /// that were misplaced or repeated.
        /// </summary>
        static readonly byte[] Body = Enumerable.Range(0, 600000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Builds a configuration that strips the top folder and skips uninstaller registration,
        /// then appends the caller's [Package] section.
        /// </summary>
        static Config JobConfig(TestServer server, string package)
        {
            return Config.Load(TestServer.ConfigFile("[Game]\nName=Download Test\n[Install]\nStripTopFolder=true\n" +
                "RegisterUninstaller=false\n" + package));
        }

        [Fact]
        public void InstallJobDownloadsVerifiesAndUnpacksThePackage()
        {
            using (TestServer server = new TestServer())
            {
                // The single Game/ wrapper is what StripTopFolder removes, so the files land
                // directly in the folder, as the asserts check.
                byte[] zip = TestServer.Zip("Game/DATA.INI", "[Client]", "Game/data/a.txt", "a");
                server.Files["/game.zip"] = zip;
                string folder = TestServer.TempFolder();
                // The hash is upper-cased to show that the comparison ignores case.
                InstallJob job = new InstallJob(JobConfig(server, "[Package]\nUrl=" + server.Url + "game.zip\nSha256=" + TestServer.Sha256(zip).ToUpperInvariant() + "\n"),
                    new InstallOptions { Folder = folder });
                job.Run();

                Assert.False(job.Failed, job.Error);
                Assert.True(job.Finished);
                Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "data", "a.txt")));
                Assert.True(File.Exists(Path.Combine(folder, "DATA.INI")));
                // After a successful install, the download folder inside the game folder is gone.
                Assert.False(Directory.Exists(Path.Combine(folder, "_installer_download")));
                Assert.Contains("Checksum OK", job.RecentLog(50));
            }
        }

        [Fact]
        public void InstallJobFailsOnAWrongChecksumAndDropsTheFile()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["/game.zip"] = TestServer.Zip("a.txt", "a");
                string folder = TestServer.TempFolder();
                // A well-formed 64-character hash that differs from the zip's real hash, so
                // verification fails.
                InstallJob job = new InstallJob(JobConfig(server, "[Package]\nUrl=" + server.Url + "game.zip\nSha256=" + new string('0', 64) + "\n"),
                    new InstallOptions { Folder = folder });
                job.Run();

                Assert.True(job.Failed);
                Assert.Contains("checksum", job.Error);
                // The failed archive must not stay in _installer_download under the name
                // package1.zip.
                Assert.False(File.Exists(Path.Combine(folder, "_installer_download", "package1.zip")));
            }
        }

        [Fact]
        public void InstallJobInstallsLooseFilesAndSkipsUpToDateOnes()
        {
            using (TestServer server = new TestServer())
            {
                byte[] a = Encoding.UTF8.GetBytes("alpha"), b = Encoding.UTF8.GetBytes("beta beta");
                server.Files["/v1/a.txt"] = a;
                server.Files["/v1/sub%20dir/b.txt"] = b;
                // Each manifest row is a hash, a byte length and a Base64 path, separated by tabs.
                // Base64 lets the path hold a space, which the server sees percent-encoded as
                // sub%20dir.
                server.Files["/v1/files.txt"] = Encoding.UTF8.GetBytes("GEMINI_FILES_V1\n" +
                    TestServer.Sha256(a) + "\t5\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("a.txt")) + "\n" +
                    TestServer.Sha256(b) + "\t9\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sub dir/b.txt")) + "\n");
                Config cfg = JobConfig(server, "[Package]\nManifestUrl=" + server.Url + "v1/files.txt\n");
                string folder = TestServer.TempFolder();

                InstallJob first = new InstallJob(cfg, new InstallOptions { Folder = folder });
                first.Run();
                Assert.False(first.Failed, first.Error);
                Assert.Equal("beta beta", File.ReadAllText(Path.Combine(folder, "sub dir", "b.txt")));

                // Clearing the log before the second run lets the assert prove that only the
                // manifest was fetched, because both files already match their hashes.
                server.Requests.Clear();
                InstallJob second = new InstallJob(cfg, new InstallOptions { Folder = folder });
                second.Run();
                Assert.False(second.Failed, second.Error);
                Assert.Equal(new[] { "/v1/files.txt" }, server.Requests);
                Assert.Contains("Up to date: sub dir/b.txt", second.RecentLog(50));
            }
        }

        [Fact]
        public void CancelKeepsThePartialFileAndTheNextDownloadResumesIt()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["/big.bin"] = Body;
                string local = Path.Combine(TestServer.TempFolder(), "big.bin");
                PackageInfo pkg = new PackageInfo { Name = "big", Url = server.Url + "big.bin" };
                // The cancel check turns true as soon as the .part file holds any bytes, so the
                // first download stops partway and leaves that file behind.
                Downloader dl = new Downloader { IsCancelled = () => File.Exists(local + ".part") && new FileInfo(local + ".part").Length > 0 };
                Assert.Throws<DownloadCancelledException>(() => dl.Download(pkg, local));
                Assert.False(File.Exists(local));
                long kept = new FileInfo(local + ".part").Length;

                string status = null;
                long lastDone = 0, lastTotal = 0;
                // status keeps only the first message, which must announce the resume. The asserts
                // show that Progress reports counts from the start of the file, not from the
                // resumed offset.
                new Downloader { IsCancelled = () => false, Status = s => status = status ?? s, Progress = (d, t, speed) => { lastDone = d; lastTotal = t; } }.Download(pkg, local);

                // The last request carries a Range starting exactly at the kept length, for
                // example bytes=N- where N is the size of the .part file.
                Assert.Equal("/big.bin bytes=" + kept + "-", server.Requests.Last());
                Assert.StartsWith("Resuming", status);
                Assert.Equal(Body.Length, lastDone);
                Assert.Equal(Body.Length, lastTotal);
                Assert.Equal(Body, File.ReadAllBytes(local));
                Assert.False(File.Exists(local + ".part"));
            }
        }

        [Fact]
        public void AServerThatIgnoresTheRangeMakesTheDownloadStartOver()
        {
            // With IgnoreRange the server answers a Range request with the full body, so the 1000
            // stale bytes must be discarded rather than added to.
            using (TestServer server = new TestServer { IgnoreRange = true })
            {
                server.Files["/big.bin"] = Body;
                string local = Path.Combine(TestServer.TempFolder(), "big.bin");
                File.WriteAllBytes(local + ".part", new byte[1000]);
                new Downloader().Download(new PackageInfo { Name = "big", Url = server.Url + "big.bin" }, local);
                Assert.Equal(Body, File.ReadAllBytes(local));
            }
        }

        [Fact]
        public void HtmlPagesAreRefusedUnlessAllowed()
        {
            // Every response is labelled as HTML here, so any path served counts as a web page.
            using (TestServer server = new TestServer { ContentType = "text/html; charset=utf-8" })
            {
                server.Files["/page"] = Encoding.UTF8.GetBytes("<html>Not found</html>");
                string local = Path.Combine(TestServer.TempFolder(), "pkg.zip");
                Exception ex = Assert.Throws<IOException>(() =>
                    new Downloader().Download(new PackageInfo { Name = "Main package", Url = server.Url + "page" }, local));
                Assert.Contains("Main package", ex.Message);
                // After the refusal, neither the target file nor its .part file may remain.
                Assert.False(File.Exists(local) || File.Exists(local + ".part"));

                // AllowHtmlContent lets the same response through.
                new Downloader().Download(new PackageInfo { Name = "page", Url = server.Url + "page", AllowHtmlContent = true }, local);
                Assert.Equal("<html>Not found</html>", File.ReadAllText(local));
            }
        }

        [Fact]
        public void AnHttpErrorNamesThePackage()
        {
            // With Status 503 the server answers every path with that code, including unknown
            // paths.
            using (TestServer server = new TestServer { Status = 503 })
            {
                Exception ex = Assert.Throws<IOException>(() => new Downloader().Download(
                    new PackageInfo { Name = "Main package", Url = server.Url + "x.zip" }, Path.Combine(TestServer.TempFolder(), "x.zip")));
                Assert.Contains("Main package", ex.Message);
                Assert.Contains("503", ex.Message);
            }
        }

        [Fact]
        public void Sha256FileReturnsLowercaseHexAndStopsWhenCancelled()
        {
            string path = Path.Combine(TestServer.TempFolder(), "abc.txt");
            File.WriteAllText(path, "abc");
            double fraction = 0;
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                Downloader.Sha256File(path, () => false, f => fraction = f));
            // The progress callback ends at exactly 1. The cancelled call throws instead of
            // returning a hash.
            Assert.Equal(1, fraction);
            Assert.Throws<DownloadCancelledException>(() => Downloader.Sha256File(path, () => true, f => { }));
        }
    }
}
