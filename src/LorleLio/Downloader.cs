using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorleLio
{
    /// <summary>One file to download; Sha256 is "" when no checksum is configured.</summary>
    internal sealed class PackageInfo
    {
        public string Name = "", Url = "", Sha256 = "";
        public bool AllowHtmlContent;
    }

    /// <summary>Thrown wherever a download, hash or unpack stops because the user cancelled.</summary>
    internal sealed class DownloadCancelledException : Exception
    {
        public DownloadCancelledException() : base("Cancelled by user.") { }
    }

    /// <summary>
    /// HTTP download into a partial file beside the target, resumed with a Range request on the
    /// next run and moved into place only once complete.
    /// </summary>
    internal sealed class Downloader
    {
        public Func<bool> IsCancelled;
        public Action<string> Status;
        public Action<long, long, double> Progress;

        public void Download(PackageInfo pkg, string localPath)
        {
            string part = localPath + ".part";
            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            Say(existing > 0 ? "Resuming download of " + pkg.Name + "..." : "Connecting...");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pkg.Url);
            if (existing > 0) request.AddRange(existing);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex)
            {
                HttpWebResponse error = ex.Response as HttpWebResponse;
                if (error == null) throw new IOException("Could not download " + pkg.Name + ": " + ex.Message, ex);
                error.Close();
                throw new IOException("Could not download " + pkg.Name + ": the server answered " + (int)error.StatusCode + " " + error.StatusDescription + ".");
            }
            using (response)
            {
                if (!pkg.AllowHtmlContent && response.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Could not download " + pkg.Name + ": the server sent a web page instead of the file.");
                // A server that ignores the Range header sends the whole file again with 200.
                if (response.StatusCode != HttpStatusCode.PartialContent) existing = 0;
                long total = response.ContentLength >= 0 ? existing + response.ContentLength : -1;
                long done = existing;
                Stopwatch clock = Stopwatch.StartNew();
                long lastReport = -1000;
                byte[] buffer = new byte[81920];
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    int read;
                    while (true)
                    {
                        if (IsCancelled != null && IsCancelled()) throw new DownloadCancelledException();
                        read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                        done += read;
                        if (Progress != null && clock.ElapsedMilliseconds - lastReport >= 200)
                        {
                            lastReport = clock.ElapsedMilliseconds;
                            Progress(done, total, (done - existing) / Math.Max(0.001, clock.Elapsed.TotalSeconds));
                        }
                    }
                }
                if (Progress != null) Progress(done, total, (done - existing) / Math.Max(0.001, clock.Elapsed.TotalSeconds));
                if (total >= 0 && done < total)
                    throw new IOException("The download of " + pkg.Name + " stopped early. Please try again to resume it.");
            }
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(part, localPath);
        }

        void Say(string text)
        {
            if (Status != null) Status(text);
        }

        /// <summary>Lowercase hex SHA-256 of a file, reporting the fraction read.</summary>
        public static string Sha256File(string path, Func<bool> cancelled, Action<double> fraction)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[1 << 20];
                long length = input.Length, done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancelled != null && cancelled()) throw new DownloadCancelledException();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    fraction(length == 0 ? 1 : (double)done / length);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                StringBuilder hex = new StringBuilder(64);
                foreach (byte b in sha.Hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
