using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LorleLio;
using Xunit;

namespace Tests
{
    /// <summary>The programs started as their users start them, under Mono on the test's X display.</summary>
    public class ProgramTests
    {
        static Process Start(string exe, string args)
        {
            // The exe path is quoted so that folders with spaces stay one argument.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
                { UseShellExecute = false });
        }

        static int Run(string exe, string args)
        {
            using (Process p = Start(exe, args))
            {
                // Two minutes allows for mono start-up. A timeout fails with the command line in
                // its message.
                Assert.True(p.WaitForExit(120000), exe + " " + args + " did not exit");
                return p.ExitCode;
            }
        }

        static bool WaitFor(string file)
        {
            // 600 polls of 100 ms give about one minute. The final check reports whether the file
            // arrived.
            for (int i = 0; i < 600 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.Exists(file);
        }

        /// <summary>A server with a package holding the stand-in game, and a configuration for it.</summary>
        static string GameConfig(TestServer server, string name)
        {
            byte[] game = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInGame.exe"));
            MemoryStream zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed.
            // Disposing writes the zip directory, which ToArray must include.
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
            // Every pixel is compared with the top-left one, and the loop returns at the first
            // difference.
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
            // Each file is named page-N-name.png, with N counting from 1 in this order.
            string[] pages = { "welcome", "license", "location", "install", "finish", "uninstall" };
            for (int i = 0; i < pages.Length; i++)
                using (Image page = Image.FromFile(Path.Combine(dir, "page-" + (i + 1) + "-" + pages[i] + ".png")))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, page.RawFormat.Guid);
                    Assert.Equal(new Size(1000, 620), page.Size);
                    AssertNotOneColour(page);
                }

            // A default folder that exists but cannot be read; root reads every folder unless it drops that right.
            string locked = Path.Combine(dir, "locked");
            Directory.CreateDirectory(Path.Combine(locked, "game"));
            // chmod 000 removes all access, so the location page must still draw when the default
            // folder cannot be listed.
            Process.Start("chmod", "000 \"" + locked + "\"").WaitForExit();
            string config = TestServer.ConfigFile("[Game]\nName=Locked Test\n[Install]\nDefaultFolder=" + locked + "\n");
            // setpriv drops the two capabilities that would let root read the folder anyway. Only
            // page 3, the location page, is checked from this run.
            using (Process p = Process.Start("setpriv", "--bounding-set=-dac_override,-dac_read_search mono \"" +
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorleLio.exe") + "\" --config \"" + config + "\" --snapshot \"" + locked + "-pages\""))
                Assert.True(p.WaitForExit(120000));
            using (Image page = Image.FromFile(Path.Combine(locked + "-pages", "page-3-location.png")))
                AssertNotOneColour(page);
        }

        [Fact]
        public void SilentInstallLaunchesTheGameAndFailsWhenTheServerIsDown()
        {
            string folder = TestServer.TempFolder(), config;
            using (TestServer server = new TestServer())
            {
                config = GameConfig(server, "Silent Test");
                // Run waits for the installer to exit before the server closes. The game, started
                // because of LaunchAfterInstall, may write its log later, which is why WaitFor is
                // used.
                Assert.Equal(0, Run("LorleLio.exe", "--silent --no-shortcuts --config \"" + config + "\" --dir \"" + folder + "\""));
            }
            Assert.True(WaitFor(Path.Combine(folder, "played.log")), "the game was not started");
            Assert.Contains("in " + folder, File.ReadAllText(Path.Combine(folder, "played.log")));
            Assert.True(File.Exists(Path.Combine(folder, "installer.log")));

            // With the server now closed, the same install must exit with code 1.
            Assert.Equal(1, Run("LorleLio.exe", "--silent --no-shortcuts --no-launch --config \"" + config + "\" --dir \"" + TestServer.TempFolder() + "\""));
        }

        [Fact]
        public void ResumeInstallsStraightAwayWithTheGivenOptions()
        {
            // A unique name keeps this Start Menu folder apart from other runs, and the folder is
            // deleted at the end.
            string folder = TestServer.TempFolder(), name = "Resume Test " + Guid.NewGuid().ToString("N");
            using (TestServer server = new TestServer())
            using (Process p = Start("LorleLio.exe", "--config \"" + GameConfig(server, name) + "\" --resume \"" + folder + "\" --desktop 0 --startmenu 1 --launch 0"))
            {
                // The appearance of installer.log marks the end of the install. The process is
                // then killed rather than waited for.
                bool finished = WaitFor(Path.Combine(folder, "installer.log"));
                p.Kill();
                Assert.True(finished, "the install did not finish");
            }
            string menu = Shortcuts.StartMenuFolder(name);
            Assert.True(File.Exists(Path.Combine(menu, name + ".lnk")));
            // --desktop 0 --startmenu 1 --launch 0 must give a Start Menu link, no desktop link
            // and no game start.
            Assert.False(File.Exists(Shortcuts.DesktopPath(name)));
            Assert.False(File.Exists(Path.Combine(folder, "played.log")));
            Directory.Delete(menu, true);
        }

        /// <summary>Pumps the window's messages, which run its timer, until the condition holds.</summary>
        static void Pump(Func<bool> done)
        {
            // DoEvents runs the queued messages, including the form's timer, on this thread
            // between 50 ms sleeps.
            for (int i = 0; i < 600 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(done(), "the window did not get there");
        }

        [Fact]
        public void BackAfterAFailedInstallInstallsIntoTheNewlyChosenFolder()
        {
            string first = TestServer.TempFolder(), second = TestServer.TempFolder();
            using (TestServer server = new TestServer())
            using (InstallerForm form = new InstallerForm(Config.Load(TestServer.ConfigFile("[Game]\nName=Back Test\n[Install]\n" +
                "StripTopFolder=true\nRegisterUninstaller=false\n[Package]\nUrl=" + server.Url + "game.zip\n")), false))
            {
                // The same button changes its caption as the install moves on (INSTALL NOW, RETRY,
                // PLAY NOW), so it is found once by its first caption.
                GlowButton next = form.Controls.OfType<GlowButton>().First(b => b.Text == "INSTALL NOW");
                form.Show();
                form.StartJob(new InstallOptions { Folder = first });
                // game.zip is not on the server yet, so the first install fails and the button
                // reads RETRY.
                Pump(() => next.Text == "RETRY");
                // OnBack and OnNext are private, so reflection calls them in place of the Back and
                // Next clicks.
                typeof(InstallerForm).GetMethod("OnBack", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                // Single asserts that the pages hold exactly one text box, the folder field.
                TextBox box = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<TextBox>()).Single();
                box.Text = second;
                server.Files["/game.zip"] = TestServer.Zip("Game/a.txt", "a");
                typeof(InstallerForm).GetMethod("OnNext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                Pump(() => next.Text == "PLAY NOW");
                // The folder field still shows the second choice once the install finishes.
                Assert.Equal(second, box.Text);
            }
            Assert.True(File.Exists(Path.Combine(second, "a.txt")));
            // Nothing lands in the first folder, so the retry used the newly typed folder rather
            // than the failed job's options.
            Assert.False(File.Exists(Path.Combine(first, "a.txt")));
        }

        [Fact]
        public void EldaDexSnapshotDrawsTheWindow()
        {
            string png = Path.Combine(TestServer.TempFolder(), "eldadex.png");
            Assert.Equal(0, Run("EldaDex.exe", "--snapshot \"" + png + "\""));
            using (Image image = Image.FromFile(png))
            {
                // The EldaDex snapshot must be exactly 980 by 650.
                Assert.Equal(new Size(980, 650), image.Size);
                AssertNotOneColour(image);
            }
        }
    }
}
