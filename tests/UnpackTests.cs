/*
 * Checks Extractor.Extract on small zips written to temp files, covering wrapper-folder stripping,
 * overwriting, paths that escape the folder, and cancellation. It then checks the byte layout of a
 * shortcut made by Shortcuts.Create and a full uninstall through Uninstaller. The shortcut test
 * walks the .lnk bytes field by field, so its offsets must change with any change to what Create
 * writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LorleLio;
using Xunit;

namespace Tests
{
    public class UnpackTests
    {
        static string ZipFile(params string[] namesAndTexts)
        {
            string path = Path.Combine(TestServer.TempFolder(), "p.zip");
            File.WriteAllBytes(path, TestServer.Zip(namesAndTexts));
            return path;
        }

        [Fact]
        public void ExtractDropsTheOneWrappingFolderAndReplacesFiles()
        {
            string folder = TestServer.TempFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "old");
            double last = 0;
            // The third argument asks for a single top folder to be stripped. The progress
            // callback must end at 1.
            Extractor.Extract(ZipFile("Game/a.txt", "new", "Game/data/b.txt", "b"), folder, true, () => false, (name, f) => last = f);
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "data", "b.txt")));
            Assert.Equal(1, last);
        }

        [Fact]
        public void ExtractKeepsPathsWhenNoSingleFolderWrapsThem()
        {
            string folder = TestServer.TempFolder();
            // readme.txt sits beside Game/, so no single folder wraps every entry and the paths
            // are kept as they are.
            Extractor.Extract(ZipFile("Game/a.txt", "a", "readme.txt", "r"), folder, true, () => false, (name, f) => { });
            Assert.True(File.Exists(Path.Combine(folder, "Game", "a.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "readme.txt")));
        }

        [Fact]
        public void ExtractRefusesAnEntryOutsideTheFolderAndStopsWhenCancelled()
        {
            string parent = TestServer.TempFolder(), folder = Path.Combine(parent, "game");
            Assert.Throws<InvalidDataException>(() =>
                Extractor.Extract(ZipFile("../evil.txt", "x"), folder, false, () => false, (name, f) => { }));
            Assert.False(File.Exists(Path.Combine(parent, "evil.txt")));
            Assert.Throws<DownloadCancelledException>(() =>
                Extractor.Extract(ZipFile("a.txt", "a"), folder, false, () => true, (name, f) => { }));
        }

        [Fact]
        public void ShortcutHoldsTargetWorkingFolderAndArguments()
        {
            string folder = TestServer.TempFolder(), target = Path.Combine(folder, "game.exe"), lnk = Path.Combine(folder, "Game.lnk");
            File.WriteAllText(target, "exe");
            Shortcuts.Create(lnk, target, folder, "Play the game", "--uninstall");

            byte[] b = File.ReadAllBytes(lnk);
            // The file starts with its header size, 0x4C, and a fixed class id, so the link info
            // block begins at offset 76.
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            int flags = BitConverter.ToInt32(b, 20);
            // The flags must match the fields read below: the link info, then the name, working
            // folder and arguments strings.
            Assert.Equal(0x2 | 0x4 | 0x10 | 0x20 | 0x80, flags);
            Assert.Equal(3, BitConverter.ToInt32(b, 52));
            int info = 76, infoSize = BitConverter.ToInt32(b, info);
            // Offsets stored at +16 and +28 inside the link info point to the target path in ASCII
            // and in UTF-16. CString reads each one up to its terminating zero.
            Assert.Equal(target, CString(b, info + BitConverter.ToInt32(b, info + 16), Encoding.ASCII));
            Assert.Equal(target, CString(b, info + BitConverter.ToInt32(b, info + 28), Encoding.Unicode));
            int at = info + infoSize;
            foreach (string expected in new[] { "Play the game", folder, "--uninstall" })
            {
                // Each string is a 16-bit character count followed by that many UTF-16 units. For
                // example, "--uninstall" is 11 units, which is 22 bytes.
                int count = BitConverter.ToUInt16(b, at);
                Assert.Equal(expected, Encoding.Unicode.GetString(b, at + 2, count * 2));
                at += 2 + count * 2;
            }
            // A zero int closes the file, with nothing after it.
            Assert.Equal(0, BitConverter.ToInt32(b, at));
            Assert.Equal(at + 4, b.Length);
        }

        static string CString(byte[] b, int at, Encoding e)
        {
            int width = e == Encoding.Unicode ? 2 : 1, end = at;
            while (b[end] != 0 || (width == 2 && b[end + 1] != 0)) end += width;
            return e.GetString(b, at, end - at);
        }

        [Fact]
        public void UninstallRemovesRegistrationShortcutsAndFolder()
        {
            // A unique game name keeps the registration and shortcuts apart from other runs.
            Config cfg = Config.Load(TestServer.ConfigFile("[Game]\nName=Uninstall Test " + Guid.NewGuid().ToString("N") + "\n"));
            string folder = TestServer.TempFolder();
            File.WriteAllText(Path.Combine(folder, "game.dat"), "12345");
            string desktop = Shortcuts.DesktopPath(cfg.ShortcutName), menu = Shortcuts.StartMenuFolder(cfg.ShortcutName);
            Shortcuts.Create(desktop, Path.Combine(folder, "game.dat"), folder, cfg.GameName, null);
            Uninstaller.Register(cfg, folder, Path.Combine(folder, "Uninstall.exe"), Uninstaller.FolderSize(folder));
            // FolderSize counts file bytes, here game.dat's 5 bytes. The .lnk is written to the
            // desktop, not into the folder.
            Assert.Equal(5, Uninstaller.FolderSize(folder));

            string registered = Uninstaller.RegisteredFolder(cfg);
            Assert.Equal(folder, registered);
            // The folder comes from the registration, then everything is removed. Afterwards the
            // same lookup returns null.
            Uninstaller.RemoveEverything(cfg, registered);

            Assert.Null(Uninstaller.RegisteredFolder(cfg));
            Assert.False(Directory.Exists(folder));
            Assert.False(File.Exists(desktop));
            Assert.False(Directory.Exists(menu));
        }
    }
}
