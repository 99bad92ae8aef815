/*
 * Provides the shared fixtures: a loopback HTTP server that serves byte arrays from Files by path
 * and records every request, plus helpers that build zips, temp folders, config files and
 * lowercase SHA-256 strings. The server answers requests one at a time on a single background
 * thread. Tests set Files, Status, ContentType or IgnoreRange to shape the answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>An HttpListener on 127.0.0.1 serving byte arrays by path, with Range support.</summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each entry is the request path, followed by a space and the Range header when one was
        /// sent, for example "/big.bin bytes=1000-". Entries are added under a lock on this list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public string ContentType = "application/octet-stream";
        public bool IgnoreRange;
        public int Status = 200;

        public TestServer()
        {
            // Binding port 0 lets the system pick a free port, which is then released and given to
            // the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and that ends the thread.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                string range = c.Request.Headers["Range"];
                lock (Requests) Requests.Add(c.Request.Url.AbsolutePath + (range == null ? "" : " " + range));
                byte[] body;
                // A non-200 Status answers every request with that code. Otherwise an unknown path
                // gets 404.
                if (Status != 200 || !Files.TryGetValue(c.Request.Url.AbsolutePath, out body))
                {
                    c.Response.StatusCode = Status != 200 ? Status : 404;
                    c.Response.Close();
                    continue;
                }
                int from = 0;
                if (range != null && !IgnoreRange)
                {
                    // Only the open-ended form bytes=N- is parsed. For example, bytes=1000- on a
                    // 600000-byte body sends 206 with Content-Range bytes 1000-599999/600000 and a
                    // 599000-byte body.
                    from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                }
                c.Response.ContentType = ContentType;
                c.Response.ContentLength64 = body.Length - from;
                // Write errors, such as a client that stops reading after a cancel, are swallowed
                // so the loop keeps serving.
                try { c.Response.OutputStream.Write(body, from, body.Length - from); c.Response.Close(); }
                catch (Exception) { }
            }
        }

        public void Dispose() { listener.Close(); }

        public static byte[] Zip(params string[] namesAndTexts)
        {
            MemoryStream m = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(m, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                        w.Write(namesAndTexts[i + 1]);
            return m.ToArray();
        }

        public static string TempFolder()
        {
            // A GUID in the name gives each call its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "lorlelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes an installer configuration to a temp file and returns its path.</summary>
        public static string ConfigFile(string text)
        {
            string path = Path.Combine(TempFolder(), "installer.ini");
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }

        public static string Sha256(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
