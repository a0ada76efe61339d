/*
 * Verifies, checks and journals launcher updates for the installation that holds the running
 * executable. A signed envelope is size-checked and its RSA signature is verified against
 * UpdateTrust before the inner manifest is parsed and validated field by field. A downloaded image
 * is then matched against the manifest's size, SHA-256, architecture and build version. Job and
 * block records are stored as JSON under a hidden State folder and are committed through a flushed
 * temp file plus a rename or replace. Every path derives from Root, which the static constructor
 * resolves once, and file access first rejects paths that pass through reparse points.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace DorsaDex.Updates {
    /// <summary>
    /// VerifyEnvelope continues only if KeyId equals UpdateTrust.KeyId, and it expects Payload and
    /// Signature as Base64 text.
    /// </summary>
    internal sealed class SignedEnvelope { public string KeyId; public string Payload; public string Signature; }
    /// <summary>
    /// JavaScriptSerializer fills these fields from the verified payload, and VerifyEnvelope checks
    /// each one before the manifest is returned.
    /// </summary>
    internal sealed class ReleaseManifest {
        public int Protocol; public string BuildVersion; public string ReleaseId; public string DownloadUrl;
        public string Sha256; public string ReleasedUtc; public string MinimumUpdaterVersion;
        public string UpdaterSha256; public long Size;
    }
    /// <summary>
    /// Save stores this record as the Active journal. JobDirectory requires Nonce to be 32
    /// lowercase hex digits. Each PID is kept with its UTC start ticks, so MatchesProcess can tell
    /// a live process from a reused ID.
    /// </summary>
    internal sealed class UpdateJob {
        public string Nonce; public string Phase; public string Envelope; public string OriginalSha256;
        public string OriginalVersion; public string Error; public int ParentPid; public int UpdaterPid;
        public int ChildPid; public long ParentStartTicks; public long UpdaterStartTicks; public long ChildStartTicks;
    }
    internal sealed class StartupAck {
        public string Nonce; public string ReleaseId; public string Sha256; public int Pid; public long StartTicks;
    }
    /// <summary>
    /// IsBlocked compares a release to this record by both ReleaseId and Sha256.
    /// </summary>
    internal sealed class BlockedRelease { public string ReleaseId; public string Sha256; public string Reason; }

    internal sealed class UpdateNotice { public string Message; public long Completed; public long Total; }

    internal static class UpdateProtocol {
        internal const string UpdaterVersion = "1.0.0.0";
        internal const string LauncherName = "ObdaTec.exe";
        internal const string UpdaterName = "MiroRex.exe";
        /// <summary>
        /// The limit counts UTF-8 bytes of the whole envelope and is checked before any parsing.
        /// </summary>
        internal const int MaxManifestBytes = 65536;
        // Validate bytes to avoid lossy UTF-16 substitution before SHA comparison and transaction journaling.
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        // Resolve the executable path to the physical file, so an injected App directory link
        // cannot make the fixed Target/Helper/State names describe some different installation.
        internal static readonly string Root;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path,
            uint length, uint flags);
        /// <summary>
        /// The path is checked for links, then opened with no access rights just to obtain a
        /// handle. Windows is asked for the final path behind that handle, and the result is
        /// checked for links again. The backup-semantics flag lets this open directories such as
        /// BaseDirectory. An invalid handle or a failed lookup throws IOException.
        /// </summary>
        internal static string CanonicalPath(string path) {
            NoLinks(path); string full = Path.GetFullPath(path);
            using (SafeFileHandle h = CreateFile(full.TrimEnd('\\'), 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) {
                var sb = new StringBuilder(32768);
                // A return value at or above the buffer capacity means the buffer was too small,
                // so the result is rejected instead of being used truncated.
                uint n = h.IsInvalid ? 0 : GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
                if (n == 0 || n >= sb.Capacity) throw new IOException("ตรวจตำแหน่งไฟล์ Launcher ไม่สำเร็จ");
                string final = sb.ToString();
                // For example, \\?\C:\Apps\Dex becomes C:\Apps\Dex.
                if (final.StartsWith(@"\\?\")) final = final.Substring(4);
                NoLinks(final); return final;
            }
        }
        /// <summary>
        /// These paths are rebuilt from Root on each access. Active sits inside State, and job
        /// folders sit under State\jobs.
        /// </summary>
        internal static string Target { get { return Path.Combine(Root, LauncherName); } }
        internal static string Helper { get { return Path.Combine(Root, UpdaterName); } }
        internal static string State { get { return Path.Combine(Root, ".dorsadex-launcher-update"); } }
        internal static string Active { get { return Path.Combine(State, "active.json"); } }
        internal static string JobDirectory(UpdateJob job) {
            // The anchored pattern allows no separators or dots, so the returned directory is
            // always a direct child of State\jobs.
            if (job == null || !Regex.IsMatch(job.Nonce ?? "", @"\A[0-9a-f]{32}\z"))
                throw new InvalidDataException("Invalid update transaction");
            return Path.Combine(State, "jobs", job.Nonce);
        }
        internal static string JobFile(UpdateJob job, string name) { return Path.Combine(JobDirectory(job), name); }
        internal static T Parse<T>(string text) {
            // These limits bound the text accepted from disk or network, and the serializer throws
            // when the input exceeds them.
            var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 150000; serializer.RecursionLimit = 12;
            return serializer.Deserialize<T>(text);
        }
        internal static T Read<T>(string path) {
            NoLinks(path);
            // The size is checked before the file is opened. Sharing ReadWrite and Delete lets a
            // reader work while Write replaces the file. The strict Utf8 encoding throws on
            // invalid bytes.
            if (new FileInfo(path).Length > 150000) throw new InvalidDataException("Update state is too large");
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(input, Utf8)) return Parse<T>(reader.ReadToEnd());
        }
        /// <summary>
        /// Walks from the full path up through every parent, throwing if any existing component is
        /// a reparse point. Components that do not exist yet are skipped, so the check can run
        /// before files are created. For example, C:\A\B checks C:\A\B, then C:\A, then C:\, and
        /// stops when GetDirectoryName returns null. UNC paths and bare roots such as C:\ are
        /// refused.
        /// </summary>
        internal static void NoLinks(string path) {
            string full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\") || full.Length < 4) throw new InvalidDataException("Local install directory required");
            for (string cursor = full; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)) {
                try { if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Update path contains a link"); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            }
        }
        internal static void Write(string path, object value) {
            // The second check covers directories that CreateDirectory has just made.
            NoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); NoLinks(path);
            // The temp file sits beside the target, so the final rename or replace stays on the
            // same volume.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] bytes = Utf8.GetBytes(new JavaScriptSerializer().Serialize(value));
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Flush(true) pushes the bytes to disk before the rename, so the committed name
                // does not point at buffered, unwritten data.
                output.Write(bytes, 0, bytes.Length); output.Flush(true);
            }
            // A verifier/shell can open the journal briefly without sharing writes. Commit with an
            // atomic replacement instead of deleting the only recovery source first.
            for (int attempt = 0; ; attempt++) {
                try {
                    // Replace with a null backup name discards the old contents. Move is used when
                    // no file exists yet, because Replace needs an existing target.
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    break;
                } catch (IOException) { if (attempt >= 25) throw; System.Threading.Thread.Sleep(20); }
            }
        }
        internal static void Save(UpdateJob job) {
            // All jobs share the single Active file, so each save overwrites the previous job.
            Write(Active, job);
        }
        internal static string Sha256(string path) {
            NoLinks(path);
            // The output format matches the 64-lowercase-hex pattern that VerifyEnvelope enforces,
            // so the two hashes compare as plain strings.
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(input));
        }
        /// <summary>
        /// For example, bytes AB 01 become "AB-01" and then "ab01".
        /// </summary>
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        internal static Version Version(string text) {
            if (!Regex.IsMatch(text ?? "", @"\A[0-9]{1,5}(\.[0-9]{1,5}){3}\z"))
                throw new InvalidDataException("Invalid launcher build version");
            return new Version(text);
        }
        internal static string CurrentVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        /// <summary>
        /// The checks run in order: envelope size, key ID, Base64 decoding, lengths, then the
        /// signature. The payload is parsed only after the signature verifies.
        /// </summary>
        internal static ReleaseManifest VerifyEnvelope(string envelope) {
            if (Utf8.GetByteCount(envelope) > MaxManifestBytes) throw new InvalidDataException("Manifest too large");
            var signed = Parse<SignedEnvelope>(envelope);
            if (signed == null || signed.KeyId != UpdateTrust.KeyId)
                throw new CryptographicException("Untrusted manifest key");
            // Malformed Base64 throws FormatException from Convert.
            byte[] payload = Convert.FromBase64String(signed.Payload ?? ""); byte[] signature = Convert.FromBase64String(signed.Signature ?? "");
            // A signature must be exactly 384 bytes, which is the size an RSA key with a 3072-bit
            // modulus produces.
            if (payload.Length > 32000 || signature.Length != 384)
                throw new CryptographicException("Invalid manifest signature length");
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdateTrust.PublicKeyXml);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Manifest signature verification failed");
            }
            var manifest = Parse<ReleaseManifest>(Utf8.GetString(payload));
            // ReleaseId must start with a letter or digit, is at most 64 characters, and contains
            // no "..", so as a URL segment it cannot climb out of releases/.
            if (manifest == null || manifest.Protocol != 1 || !Regex.IsMatch(manifest.ReleaseId ?? "", @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,63}\z") || manifest.ReleaseId.Contains(".."))
                throw new InvalidDataException("Invalid release ID/protocol");
            Version(manifest.BuildVersion); Version(manifest.MinimumUpdaterVersion);
            if (!Regex.IsMatch(manifest.Sha256 ?? "", @"\A[0-9a-f]{64}\z") || !Regex.IsMatch(manifest.UpdaterSha256 ?? "", @"\A[0-9a-f]{64}\z")
                    || manifest.Size < 4096 || manifest.Size > 67108864)
                throw new InvalidDataException("Invalid release hash/size");
            // The timestamp must match the exact yyyy-MM-ddTHH:mm:ssZ form. Values more than five
            // minutes ahead of the local UTC clock are rejected, which allows for small clock
            // skew.
            DateTime released; if (!DateTime.TryParseExact(manifest.ReleasedUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out released) || released > DateTime.UtcNow.AddMinutes(5))
                throw new InvalidDataException("Invalid release timestamp");
            var root = new Uri(UpdateTrust.ManifestUrl);
            // The relative URI replaces the last segment of the root, giving
            // .../launcher/releases/<ReleaseId>/ObdaTec.exe. DownloadUrl must equal this
            // exactly.
            var download = new Uri(root, "releases/" + manifest.ReleaseId + "/" + LauncherName);
            // DownloadUrl must equal the rebuilt AbsoluteUri as an exact ordinal string.
            if (root.Scheme != "https" || manifest.DownloadUrl != download.AbsoluteUri || download.Scheme != "https" || !string.IsNullOrEmpty(download.UserInfo))
                throw new InvalidDataException("Download URL is outside the trusted release origin");
            return manifest;
        }
        internal static void VerifyImage(string path, ReleaseManifest release) {
            NoLinks(path);
            // Size and hash are checked before any assembly metadata is read. GetAssemblyName
            // throws for a file that is not a .NET assembly.
            if (new FileInfo(path).Length != release.Size || Sha256(path) != release.Sha256)
                throw new CryptographicException("Launcher SHA-256 or size mismatch");
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            if (name.ProcessorArchitecture != ProcessorArchitecture.Amd64 || name.Version != Version(release.BuildVersion))
                throw new InvalidDataException("Launcher build/architecture mismatch");
        }
        /// <summary>
        /// Returns true only when the process is alive, its UTC start ticks equal startTicks, and
        /// its canonical image path equals the canonical path given, ignoring case. A missing
        /// process, an exited process or denied access returns false.
        /// </summary>
        internal static bool MatchesProcess(int pid, long startTicks, string path) {
            try { using (Process p = Process.GetProcessById(pid))
                return !p.HasExited && p.StartTime.ToUniversalTime().Ticks == startTicks
                    && string.Equals(CanonicalPath(p.MainModule.FileName), CanonicalPath(path), StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; }
        }
        internal static bool OtherTargetRunning(int exceptPid) {
            // Processes are found by LauncherName without its extension. Apart from exceptPid, one
            // whose module path cannot be read counts as running, while one that exits during the
            // check is ignored.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherName))) using (p) {
                if (p.Id == exceptPid) continue;
                try { if (!p.HasExited && string.Equals(CanonicalPath(p.MainModule.FileName), Target, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (System.ComponentModel.Win32Exception) { return true; } catch (InvalidOperationException) { }
            }
            return false;
        }
        internal static string MutexName(string purpose) {
            // The name is scoped to the session and differs per installation. For example, "log"
            // gives Local\DorsaDex.Update.log. followed by 64 hex digits of the upper-cased Root
            // hash.
            using (var sha = SHA256.Create()) return "Local\\DorsaDex.Update." + purpose + "." + Hex(sha.ComputeHash(Utf8.GetBytes(Root.ToUpperInvariant())));
        }
        internal static void Log(string code, string release, string detail) {
            // Carriage returns and newlines become spaces, so each entry stays on one line.
            string line = DateTime.UtcNow.ToString("o") + " " + code + " release=" + (release ?? "-") + " " + detail.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
            try { NoLinks(State); Directory.CreateDirectory(State); string log = Path.Combine(State, "update.log"); NoLinks(log);
                // Once the log passes 1 MiB, it is renamed with a GUID suffix and a fresh file is
                // started.
                if (File.Exists(log) && new FileInfo(log).Length > 1024 * 1024) File.Move(log, log + "." + Guid.NewGuid().ToString("N") + ".previous");
                File.AppendAllText(log, line, Utf8);
            } catch {
                try {
                    // The fallback folder is named after the last dot-separated part of MutexName,
                    // which is the Root hash, so each installation writes to its own folder.
                    // Failures here are swallowed.
                    string fallbackDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DorsaDex", "LauncherLogs", MutexName("log").Split('.').Last());
                    NoLinks(fallbackDir); Directory.CreateDirectory(fallbackDir);
                    string fallback = Path.Combine(fallbackDir, "update.log");
                    NoLinks(fallback); File.AppendAllText(fallback, line, Utf8);
                } catch { }
            }
        }
        /// <summary>
        /// The text is returned unchanged after it is required to be exactly 32 lowercase hex
        /// digits; any other value throws.
        /// </summary>
        internal static string Quote(string text) { if (!Regex.IsMatch(text ?? "", @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Invalid transaction argument"); return text; }
        /// <summary>
        /// These three phases are the ones treated as final.
        /// </summary>
        internal static bool Terminal(UpdateJob job) { return job.Phase == "Completed" || job.Phase == "RolledBack" || job.Phase == "Rejected"; }
        internal static void Block(ReleaseManifest release, string reason) {
            string path = Path.Combine(State, "blocked.json");
            // blocked.json holds a single record, so blocking a release replaces any earlier
            // block.
            Write(path, new BlockedRelease { ReleaseId = release.ReleaseId, Sha256 = release.Sha256, Reason = reason });
        }
        internal static bool IsBlocked(ReleaseManifest release) {
            string path = Path.Combine(State, "blocked.json");
            if (!File.Exists(path)) return false;
            BlockedRelease b = Read<BlockedRelease>(path);
            // A release with the same ReleaseId but a different Sha256 is not treated as blocked.
            return b.ReleaseId == release.ReleaseId && b.Sha256 == release.Sha256;
        }
        internal static void TestStop(string phase) {
        }
        /// <summary>
        /// Root is resolved once, and the trailing backslash is trimmed so Path.Combine and the
        /// mutex hash see one form. If CanonicalPath throws here, the first use of the class fails
        /// with TypeInitializationException.
        /// </summary>
        static UpdateProtocol() { Root = CanonicalPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'); }
    }
}
