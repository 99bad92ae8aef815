using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using LorleLio;
using Xunit;

namespace Tests
{
    /// <summary>The programs started as their users start them, under Mono on the test's X display.</summary>
    public class ProgramTests
    {
        static Process Start(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
                { UseShellExecute = false });
        }

        static int Run(string exe, string args)
        {
            using (Process p = Start(exe, args))
            {
                Assert.True(p.WaitForExit(120000), exe + " " + args + " did not exit");
                return p.ExitCode;
            }
        }

        static bool WaitFor(string file)
        {
            for (int i = 0; i < 600 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.Exists(file);
        }

        /// <summary>A server with a package holding the stand-in game, and a configuration for it.</summary>
        static string GameConfig(TestServer server, string name)
        {
            byte[] game = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInGame.exe"));
            MemoryStream zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
            using (Stream s = archive.CreateEntry("Game/Game.exe").Open()) s.Write(game, 0, game.Length);
            server.Files["/game.zip"] = zip.ToArray();
            return TestServer.ConfigFile("[Game]\nName=" + name + "\nExe=Game.exe\n[Install]\nStripTopFolder=true\n" +
                "RegisterUninstaller=false\nLaunchAfterInstall=true\n[Package]\nUrl=" + server.Url + "game.zip\n");
        }

        /// <summary>A blank capture is all one colour; a drawn window is not.</summary>
        static void AssertNotOneColour(Image image)
        {
            Bitmap bitmap = (Bitmap)image;
            Color first = bitmap.GetPixel(0, 0);
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y) != first) return;
            Assert.Fail("the picture is all one colour");
        }

        [Fact]
        public void SnapshotWritesSixPagesOfTheWindowsSize()
        {
            string dir = TestServer.TempFolder();
            Assert.Equal(0, Run("LorleLio.exe", "--snapshot \"" + dir + "\""));
            string[] pages = { "welcome", "license", "location", "install", "finish", "uninstall" };
            for (int i = 0; i < pages.Length; i++)
                using (Image page = Image.FromFile(Path.Combine(dir, "page-" + (i + 1) + "-" + pages[i] + ".png")))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, page.RawFormat.Guid);
                    Assert.Equal(new Size(1000, 620), page.Size);
                    AssertNotOneColour(page);
                }
        }

        [Fact]
        public void SilentInstallLaunchesTheGameAndFailsWhenTheServerIsDown()
        {
            string folder = TestServer.TempFolder(), config;
            using (TestServer server = new TestServer())
            {
                config = GameConfig(server, "Silent Test");
                Assert.Equal(0, Run("LorleLio.exe", "--silent --no-shortcuts --config \"" + config + "\" --dir \"" + folder + "\""));
            }
            Assert.True(WaitFor(Path.Combine(folder, "played.log")), "the game was not started");
            Assert.Contains("in " + folder, File.ReadAllText(Path.Combine(folder, "played.log")));
            Assert.True(File.Exists(Path.Combine(folder, "installer.log")));

            Assert.Equal(1, Run("LorleLio.exe", "--silent --no-shortcuts --no-launch --config \"" + config + "\" --dir \"" + TestServer.TempFolder() + "\""));
        }

        [Fact]
        public void ResumeInstallsStraightAwayWithTheGivenOptions()
        {
            string folder = TestServer.TempFolder(), name = "Resume Test " + Guid.NewGuid().ToString("N");
            using (TestServer server = new TestServer())
            using (Process p = Start("LorleLio.exe", "--config \"" + GameConfig(server, name) + "\" --resume \"" + folder + "\" --desktop 0 --startmenu 1 --launch 0"))
            {
                bool finished = WaitFor(Path.Combine(folder, "installer.log"));
                p.Kill();
                Assert.True(finished, "the install did not finish");
            }
            string menu = Shortcuts.StartMenuFolder(name);
            Assert.True(File.Exists(Path.Combine(menu, name + ".lnk")));
            Assert.False(File.Exists(Shortcuts.DesktopPath(name)));
            Assert.False(File.Exists(Path.Combine(folder, "played.log")));
            Directory.Delete(menu, true);
        }

        [Fact]
        public void EldaDexSnapshotDrawsTheWindow()
        {
            string png = Path.Combine(TestServer.TempFolder(), "eldadex.png");
            Assert.Equal(0, Run("EldaDex.exe", "--snapshot \"" + png + "\""));
            using (Image image = Image.FromFile(png))
            {
                Assert.Equal(new Size(980, 650), image.Size);
                AssertNotOneColour(image);
            }
        }
    }
}
