/*
 * Checks for and installs a newer launcher build. TryUpdateAsync proceeds only when this process
 * is the installed target and was not started after an update. It fetches a size-limited manifest
 * over HTTPS and verifies it, then rejects same or older versions, blocked releases and a helper
 * whose hash differs from the signed one. The download is streamed into a per-job staging
 * directory, checked for length and image, renamed to new.exe and recorded as a job before the
 * helper starts with the job nonce. True is returned only once the helper writes an acceptance
 * file matching the nonce, its own process and the signed hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DorsaDex.Updates
{
    internal sealed class LauncherUpdateClient
    {
        /// <summary>
        /// Every update request is built here: non-HTTPS URLs throw, redirects are not followed
        /// (callers reject any status but 200), connections are not reused and caching is off, so
        /// each check sees the server's current bytes.
        /// </summary>
        private static HttpWebRequest Request(string url)
        {
            Uri uri = new Uri(url);
            if (uri.Scheme != "https") throw new InvalidDataException("HTTPS is required for launcher updates");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // Timeout limits getting the response; ReadWriteTimeout limits each read or write on
            // the body stream.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "ObdaTec-SelfUpdate";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        internal static async Task<byte[]> FetchManifest(CancellationToken cancellation)
        {
            HttpWebRequest request = Request(UpdateTrust.ManifestUrl);
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (linked.Token.Register(request.Abort))
            {
                // The linked source adds a 20 s overall limit to the caller's token; when either
                // fires, the registration aborts the request, ending a pending response wait or
                // read.
                linked.CancelAfter(20000);
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    // ContentLength is -1 when the header is absent, so this check passes and the
                    // limit inside the read loop applies instead.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > UpdateProtocol.MaxManifestBytes) throw new InvalidDataException("Launcher manifest unavailable or too large");
                    using (Stream source = response.GetResponseStream())
                    using (MemoryStream result = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192]; int n;
                        while ((n = await source.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                        {
                            // Checked before writing, so the buffer never holds more than
                            // MaxManifestBytes, however long the body runs.
                            if (result.Length + n > UpdateProtocol.MaxManifestBytes) throw new InvalidDataException("Launcher manifest too large");
                            result.Write(buffer, 0, n);
                        }
                        return result.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Progress may be null; done and total default to zero for notices that only carry text.
        /// </summary>
        private static void Report(IProgress<UpdateNotice> progress, string message, long done = 0, long total = 0)
        { if (progress != null) progress.Report(new UpdateNotice { Message = message, Completed = done, Total = total }); }

        internal async Task<bool> TryUpdateAsync(IProgress<UpdateNotice> progress, CancellationToken cancellation)
        {
            // Skip conditions return false rather than throwing, so the current launcher keeps
            // running.
            if (UpdateStartup.StartedAfterUpdate) return false;
            // The running executable's canonical path must equal Target, ignoring case; a copy run
            // from any other location never updates itself.
            using (Process current = Process.GetCurrentProcess()) if (!string.Equals(UpdateProtocol.CanonicalPath(current.MainModule.FileName), UpdateProtocol.Target, StringComparison.OrdinalIgnoreCase)) return false;
            Report(progress, "กำลังตรวจสอบ Launcher เวอร์ชันใหม่...");
            string envelopeText = UpdateProtocol.Utf8.GetString(await FetchManifest(cancellation).ConfigureAwait(false));
            ReleaseManifest manifest = UpdateProtocol.VerifyEnvelope(envelopeText);
            // A manifest older than the installed build gives a negative result and logs
            // DOWNGRADE_REJECTED; an equal one gives zero and logs CURRENT.
            int comparison = UpdateProtocol.Version(manifest.BuildVersion).CompareTo(UpdateProtocol.Version(UpdateProtocol.CurrentVersion));
            if (comparison <= 0) { UpdateProtocol.Log(comparison < 0 ? "DOWNGRADE_REJECTED" : "CURRENT", manifest.ReleaseId, "Keeping installed launcher"); return false; }
            if (UpdateProtocol.IsBlocked(manifest)) { UpdateProtocol.Log("RELEASE_BLOCKED_AFTER_ROLLBACK", manifest.ReleaseId, "Waiting for a different signed release"); return false; }
            // This client only drives updaters up to UpdaterVersion. A manifest that needs a newer
            // one must be installed another way.
            if (UpdateProtocol.Version(manifest.MinimumUpdaterVersion) > UpdateProtocol.Version(UpdateProtocol.UpdaterVersion)) throw new InvalidDataException("Updater รุ่นนี้ยังไม่รองรับรุ่นใหม่ กรุณารับชุด Bootstrap ใหม่");
            // A missing helper, or one whose hash differs from the signed UpdaterSha256, throws
            // before anything is downloaded or started.
            if (!File.Exists(UpdateProtocol.Helper) || UpdateProtocol.Sha256(UpdateProtocol.Helper) != manifest.UpdaterSha256) throw new CryptographicException("Updater ไม่ตรงกับข้อมูลที่ลงลายเซ็นไว้ กรุณารับชุด Bootstrap ที่ถูกต้อง");
            Report(progress, "พบการอัปเดต Launcher");
            // The parent's PID together with its start time in UTC ticks identifies this exact
            // process even if the PID is later reused.
            UpdateJob job; using (Process current = Process.GetCurrentProcess()) job = new UpdateJob { Nonce = Guid.NewGuid().ToString("N"), Phase = "Prepared", Envelope = envelopeText, ParentPid = current.Id, ParentStartTicks = current.StartTime.ToUniversalTime().Ticks, OriginalSha256 = UpdateProtocol.Sha256(UpdateProtocol.Target), OriginalVersion = UpdateProtocol.CurrentVersion };
            string staging = UpdateProtocol.JobDirectory(job);
            // NoLinks runs both before and after CreateDirectory, so the path is checked as found
            // and as created; a failure is logged with the release id and rethrown.
            try { UpdateProtocol.NoLinks(staging); Directory.CreateDirectory(staging); UpdateProtocol.NoLinks(staging); }
            catch (Exception exception) { UpdateProtocol.Log("STAGING_UNAVAILABLE", manifest.ReleaseId, exception.Message); throw; }
            string incoming = UpdateProtocol.JobFile(job, "incoming.part"); string candidate = UpdateProtocol.JobFile(job, "new.exe");
            try
            {
                HttpWebRequest request = Request(manifest.DownloadUrl);
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                using (linked.Token.Register(request.Abort))
                {
                    // The download gets a 180 s overall limit on top of the caller's token.
                    linked.CancelAfter(180000);
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        // A known length that differs from the signed Size is rejected before any
                        // byte is written; an unknown length (-1) is left to the loop.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength >= 0 && response.ContentLength != manifest.Size) throw new InvalidDataException("ขนาดไฟล์ Launcher ไม่ตรง");
                        using (Stream source = response.GetResponseStream())
                        using (FileStream destination = new FileStream(incoming, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536]; long copied = 0; int n;
                            // The count is checked before writing, so nothing beyond the signed
                            // Size reaches disk: with Size 100000 and 65536-byte reads, the second
                            // read brings copied to 131072 and throws before writing.
                            while ((n = await source.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                            { copied += n; if (copied > manifest.Size) throw new InvalidDataException("Launcher download exceeds signed size"); await destination.WriteAsync(buffer, 0, n, linked.Token).ConfigureAwait(false); Report(progress, "กำลังดาวน์โหลด Launcher...", copied, manifest.Size); }
                            // Flush(true) pushes the bytes to disk before verification; a body
                            // shorter than Size throws here.
                            destination.Flush(true); if (copied != manifest.Size) throw new EndOfStreamException("Launcher ดาวน์โหลดไม่ครบ");
                        }
                    }
                }
                cancellation.ThrowIfCancellationRequested(); Report(progress, "กำลังตรวจสอบความถูกต้อง...");
                // The job is saved only after the image is verified and renamed, so the saved job
                // refers to a verified new.exe.
                UpdateProtocol.VerifyImage(incoming, manifest); File.Move(incoming, candidate); UpdateProtocol.Save(job);
                Report(progress, "กำลังติดตั้ง Launcher...");
                // The helper gets only the job nonce as its argument and runs with Root as its
                // working directory and no window.
                ProcessStartInfo startup = new ProcessStartInfo(UpdateProtocol.Helper, "--install " + UpdateProtocol.Quote(job.Nonce)) { UseShellExecute = false, WorkingDirectory = UpdateProtocol.Root, CreateNoWindow = true };
                using (Process updater = Process.Start(startup))
                {
                    if (updater == null) throw new IOException("Updater ไม่เริ่มทำงาน");
                    Stopwatch wait = Stopwatch.StartNew();
                    // Polls every 40 ms for up to 6 s for the helper's acceptance file.
                    while (wait.ElapsedMilliseconds < 6000)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        string ackPath = UpdateProtocol.JobFile(job, "accepted.json");
                        if (File.Exists(ackPath))
                        {
                            StartupAck ack = UpdateProtocol.Read<StartupAck>(ackPath);
                            // All four checks must pass; a stale or mismatched acceptance file is
                            // ignored and polling continues.
                            if (ack.Nonce == job.Nonce && ack.Pid == updater.Id && ack.Sha256 == manifest.UpdaterSha256 && UpdateProtocol.MatchesProcess(ack.Pid, ack.StartTicks, UpdateProtocol.Helper))
                            { UpdateProtocol.Log("HANDOFF", manifest.ReleaseId, "Updater authenticated; graceful exit requested"); return true; }
                        }
                        // A helper that exits without a matching acceptance has refused the job.
                        if (updater.HasExited) throw new IOException("Updater ปฏิเสธการติดตั้ง กรุณาอ่าน update.log");
                        await Task.Delay(40, cancellation).ConfigureAwait(false);
                    }
                    throw new TimeoutException("Updater ไม่ตอบรับภายในเวลาที่กำหนด");
                }
            }
            finally { if (File.Exists(incoming)) { UpdateProtocol.NoLinks(incoming); File.Delete(incoming); } }
        }
    }
}
