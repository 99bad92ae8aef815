using System;
using System.IO;
using System.Text;

namespace LorleLio
{
    /// <summary>
    /// Writes Windows .lnk files directly in the Shell Link binary format, with no COM: a header,
    /// a LinkInfo holding the target's local path, and string data for the description, working
    /// folder and arguments.
    /// </summary>
    internal static class Shortcuts
    {
        const int HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;

        public static void Create(string lnkPath, string target, string workingFolder, string description, string arguments)
        {
            int flags = HasLinkInfo | IsUnicode;
            if (!string.IsNullOrEmpty(description)) flags |= HasName;
            if (!string.IsNullOrEmpty(workingFolder)) flags |= HasWorkingDir;
            if (!string.IsNullOrEmpty(arguments)) flags |= HasArguments;

            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            // ShellLinkHeader: size, the shell link class id, flags, attributes, three file times,
            // file size, icon index, show command (normal), hot key and reserved fields.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(0x20);
            long now = DateTime.UtcNow.ToFileTimeUtc();
            w.Write(now); w.Write(now); w.Write(now);
            w.Write(File.Exists(target) ? (int)new FileInfo(target).Length : 0);
            w.Write(0);
            w.Write(1);
            w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0);

            // LinkInfo with a VolumeID (fixed drive, empty label) and the local base path, in the
            // code page form and, from the 0x24 header on, in Unicode.
            byte[] ansiPath = Encoding.ASCII.GetBytes(target + "\0");
            byte[] unicodePath = Encoding.Unicode.GetBytes(target + "\0");
            const int headerSize = 0x24, volumeSize = 0x11;
            int localBase = headerSize + volumeSize, suffix = localBase + ansiPath.Length;
            int localBaseUnicode = suffix + 1, suffixUnicode = localBaseUnicode + unicodePath.Length;
            w.Write(suffixUnicode + 2);
            w.Write(headerSize);
            w.Write(1);
            w.Write(headerSize);
            w.Write(localBase);
            w.Write(0);
            w.Write(suffix);
            w.Write(localBaseUnicode);
            w.Write(suffixUnicode);
            w.Write(volumeSize); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(ansiPath);
            w.Write((byte)0);
            w.Write(unicodePath);
            w.Write((short)0);

            // StringData: a character count, then UTF-16 text without a terminator.
            foreach (string text in new string[] { description, workingFolder, arguments })
            {
                if (string.IsNullOrEmpty(text)) continue;
                w.Write((short)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
            }
            w.Write(0);
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
            File.WriteAllBytes(lnkPath, stream.ToArray());
        }

        public static string DesktopPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
        }

        /// <summary>The user's Start Menu Programs folder plus name, created when missing.</summary>
        public static string StartMenuFolder(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
