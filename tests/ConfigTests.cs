/*
 * Checks that Config.Load turns installer INI text into typed settings, falls back to a built-in
 * configuration when given no path, and rejects bad text with an InvalidDataException or a
 * FileNotFoundException. Each case writes its text through TestServer.ConfigFile into a fresh temp
 * folder, so relative files such as the logo are looked up beside that INI file.
 */
using System;
using System.Drawing;
using System.IO;
using LorleLio;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadReadsSectionsListsLinksColoursAndPackages()
        {
            // Package2 has no Name or Sha256, so the last asserts show that a later package takes
            // the game name and an empty hash. The License text holds a backslash followed by n,
            // which Load turns into a real newline.
            string path = TestServer.ConfigFile(
                "; comment\n[Game]\nName=Test Game\nExe=game.exe\n[Welcome]\nLine=First\nLine=Second\n" +
                "[Links]\nWebsite=https://a.example/\nForum=https://b.example/\n[License]\nText=One\\nTwo\n" +
                "[Theme]\nAccent=#102030\nLogo=logo.png\n[Install]\nStripTopFolder=yes\nRequiredSpaceBytes=1024\n" +
                "[Package]\nName=Base\nUrl=https://a.example/base.zip\nSha256=ab\n[Package2]\nUrl=https://a.example/hd.zip\n");
            // The logo must exist beside the INI before Load runs, because a Logo file that does
            // not exist makes Load throw, as the theory below checks.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), "logo.png"), new byte[] { 1, 2, 3 });
            Config c = Config.Load(path);

            Assert.Equal("Test Game", c.GameName);
            // The text sets no window title, so this assert shows the title is derived as the game
            // name plus " Setup".
            Assert.Equal("Test Game Setup", c.WindowTitle);
            Assert.Equal(new[] { "First", "Second" }, c.WelcomeLines);
            Assert.Empty(c.Features);
            Assert.Equal("Website", c.Links[0].Key);
            Assert.Equal("https://b.example/", c.Links[1].Value);
            Assert.Equal("One\nTwo", c.EulaText);
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30).ToArgb(), c.Accent.ToArgb());
            Assert.Equal(new byte[] { 1, 2, 3 }, c.LogoBytes);
            Assert.Null(c.FontBytes);
            Assert.True(c.StripTopFolder);
            // The text has no desktop setting, so this assert pins the default to true.
            Assert.True(c.DesktopShortcut);
            Assert.Equal(1024, c.RequiredSpaceBytes);
            Assert.Equal("game.exe", c.Get("Game.Exe", ""));
            Assert.Equal("", c.Get("Package.ManifestUrl", ""));
            Assert.Equal(2, c.Packages.Count);
            Assert.Equal("ab", c.Packages[0].Sha256);
            Assert.Equal("", c.Packages[1].Sha256);
            Assert.Equal("Test Game", c.Packages[1].Name);
        }

        [Fact]
        public void BuiltInConfigurationLoadsWithoutAPath()
        {
            Config c = Config.Load(null);
            Assert.NotEmpty(c.GameName);
            Assert.NotEmpty(c.Packages);
        }

        [Theory]
        [InlineData("[Game]\nName\n")]
        [InlineData("Name=Outside a section\n")]
        [InlineData("[Theme]\nAccent=#notacolour\n")]
        [InlineData("[Install]\nKeepArchives=maybe\n")]
        [InlineData("[Theme]\nLogo=missing.png\n")]
        public void BadConfigurationThrowsReadableMessage(string text)
        {
            // ThrowsAny together with the type check accepts either exception type, because a
            // missing logo file and malformed text fail in different ways.
            Exception ex = Assert.ThrowsAny<Exception>(() => Config.Load(TestServer.ConfigFile(text)));
            Assert.True(ex is InvalidDataException || ex is FileNotFoundException, ex.ToString());
        }

        [Fact]
        public void MissingFileThrows()
        {
            Exception ex = Assert.Throws<FileNotFoundException>(() => Config.Load("/nonexistent/installer.ini"));
            Assert.Contains("/nonexistent/installer.ini", ex.Message);
        }

        [Fact]
        public void SafeNameDropsCharactersWindowsRefuses()
        {
            // Colons, question marks and trailing dots are dropped, and the space is kept. A name
            // that is left empty after this falls back to Game.
            Assert.Equal("A B", Config.SafeName("A: B?."));
            Assert.Equal("Game", Config.SafeName("..."));
        }
    }
}
