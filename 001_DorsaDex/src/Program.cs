/*
 * Starts the launcher as a single instance, writes a default configuration when none exists, and
 * checks installed game files against manifest entries. Main holds a named mutex across update
 * preparation and the form's lifetime, and the UI smoke flag skips it entirely. SmartVerification
 * keeps one Session per game root in a locked dictionary that Resolve, Verify, Load, Complete and
 * Statistics share. Resolve confines paths to the root, Verify hashes each file or reuses a cached
 * result keyed by an NTFS change stamp, and Load and Save persist those results encrypted with
 * DPAPI. Begin resets a root's session before a pass, and Complete afterwards throws if the
 * volume's change journal was replaced meanwhile.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace DorsaDex {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The smoke flag opens the form before any mutex, update preparation or config write,
            // so it can run beside a real instance.
            if (Array.Exists(args, delegate(string arg) { return string.Equals(arg, "--ui-smoke", StringComparison.OrdinalIgnoreCase); })) { Application.Run(new MainForm(true)); return; }
            bool owns = false;
            // The mutex is created without initial ownership, so this process owns it only if
            // WaitOne below succeeds.
            using (Mutex mutex = new Mutex(false, DorsaDex.Updates.UpdateProtocol.MutexName("launcher"))) {
                // Any startup failure is logged and shown as a warning box rather than crashing.
                // The finally block releases only when owned, because ReleaseMutex from a thread
                // that does not own the mutex throws.
                try {
                    // A relaunch after an update passes exactly two arguments starting with
                    // "--updated" and waits up to 3000 ms for the old process to let go; a normal
                    // launch tests once with no wait.
                    bool updated = args.Length == 2 && args[0] == "--updated";
                    // An abandoned mutex means the previous holder exited without releasing it,
                    // and this thread still receives ownership in that case.
                    try { owns = mutex.WaitOne(updated ? 3000 : 0); }
                    catch (AbandonedMutexException) { owns = true; }
                    // Exit code 10 marks a duplicate launch; returning here still runs finally,
                    // which skips the release because owns is false.
                    if (!owns) { DorsaDex.Updates.UpdateProtocol.Log("INSTANCE_ALREADY_RUNNING", null, "Ignoring duplicate launch"); Environment.ExitCode = 10; return; }
                    // A false result from Prepare ends startup without showing the form, and the
                    // mutex is still released.
                    if (!DorsaDex.Updates.UpdateStartup.Prepare(args)) return;
                    EnsureInitialConfig();
                    Application.Run(new MainForm(false));
                } catch (Exception ex) { DorsaDex.Updates.UpdateProtocol.Log("STARTUP_FAILED", null, ex.Message); MessageBox.Show(ex.Message, "DorsaDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Writes the default config only when none exists. The file is written to a uniquely named
        /// temp file in the same directory and then moved into place, so the final path never holds
        /// a half-written file.
        /// </summary>
        internal static void EnsureInitialConfig() {
            string path = Path.Combine(DorsaDex.Updates.UpdateProtocol.Root, "dorsadex.config.json");
            if (File.Exists(path)) return;
            string temporary = Path.Combine(DorsaDex.Updates.UpdateProtocol.Root, ".dorsadex-initial-config-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                LauncherConfig config = new LauncherConfig { GameDirectory=".", PatchBaseUrl="https://patch.launcher.example/", ManifestName="manifest.json", NewsUrl="https://patch.launcher.example/news.json", DiscordUrl="https://discord.gg/example" };
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(config));
                // CreateNew refuses an existing temp name, and Flush(true) forces the bytes to
                // disk before the move.
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                // If another process created the config first, its copy is kept; the IOException
                // is rethrown only when the config still does not exist. The finally block removes
                // any leftover temp file.
                try { File.Move(temporary, path); } catch (IOException) { if (!File.Exists(path)) throw; }
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Treats config_material.txt, at the game root or under bin, as a player-owned file: an
    /// existing copy is kept, and a default is placed only if none appears meanwhile.
    /// </summary>
    internal static class PlayerVideoSettings {
        internal static bool IsPlayerFile(string relative) {
            return string.Equals(relative, "bin/config_material.txt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(relative, "config_material.txt", StringComparison.OrdinalIgnoreCase);
        }
        internal static bool PreserveExisting(string gameRoot, string relative) {
            // Manifest paths use '/', which is converted to the platform separator before the
            // existence check.
            return IsPlayerFile(relative) && File.Exists(Path.Combine(gameRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        /// <summary>
        /// Returns true when the default was moved into place. If the move fails because the
        /// destination now exists, the temp file is deleted and false is returned, leaving the
        /// player's file untouched; other IO failures propagate.
        /// </summary>
        internal static bool InstallDefault(string temporary, string destination) {
            try { File.Move(temporary, destination); return true; }
            catch (IOException) { if (!File.Exists(destination)) throw; if (File.Exists(temporary)) File.Delete(temporary); return false; }
        }
    }

    public static class SmartVerification {
        /// <summary>
        /// Gate guards the Sessions dictionary and is also used by ReadStamp when choosing a
        /// session.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-root state: the root normalized by SafePaths.Root, an open handle on its volume,
        /// that volume's change journal identifier, counters for Statistics, a reusable 1 MiB read
        /// buffer, and caches of resolved paths and of directories already checked for reparse
        /// points.
        /// </summary>
        private sealed class Session : IDisposable {
            public string Root; public SafeFileHandle Volume; public ulong Journal;
            public long Hits, HashedFiles, HashedBytes, CriticalHashes, StampFailures;
            public readonly byte[] Buffer = new byte[1048576];
            public readonly Dictionary<string, string> Paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string CacheState = "NOT_LOADED";
            /// <summary>
            /// CreateFile with no access rights, full sharing, OPEN_EXISTING (3) and
            /// FILE_FLAG_BACKUP_SEMANTICS opens the volume root directory only for control queries.
            /// Journal is 0 when no journal can be read.
            /// </summary>
            public Session(string root) { Root = SafePaths.Root(root); Volume = CreateFile(Path.GetPathRoot(Root), 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero); Journal = JournalId(Volume); }
            public void Dispose() { if (Volume != null) { Volume.Dispose(); Volume=null; } }
        }

        /// <summary>
        /// Mirrors BY_HANDLE_FILE_INFORMATION; Volume is the volume serial number that goes into
        /// the stamp.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Info { public uint Attr; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
        [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);
        [DllImport("kernel32.dll", SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr ov);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern SafeFileHandle CreateFile(string n, uint a, uint s, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder p, uint length, uint flags);

        /// <summary>
        /// Sets no-cache and no-store on every request the client sends by default.
        /// </summary>
        public static void FreshRequests(HttpClient client) { client.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true}; }
        /// <summary>
        /// 0x000900f4 is FSCTL_QUERY_USN_JOURNAL, and the first 8 bytes of its reply are the
        /// journal identifier. An invalid handle, a failed query or a reply under 56 bytes gives 0,
        /// which turns stamps off.
        /// </summary>
        static ulong JournalId(SafeFileHandle h) {
            if (h == null || h.IsInvalid || h.IsClosed) return 0;
            byte[] bytes=new byte[128]; int returned;
            if (!DeviceIoControl(h,0x000900f4,IntPtr.Zero,0,bytes,bytes.Length,out returned,IntPtr.Zero) || returned < 56) return 0;
            return BitConverter.ToUInt64(bytes,0);
        }
        /// <summary>
        /// Creates a session lazily on first use of a root and keeps it until Begin replaces it or
        /// Close removes it.
        /// </summary>
        static Session Get(string root) {
            lock(Gate) { Session s; if (!Sessions.TryGetValue(root,out s)) { s=new Session(root); Sessions[root]=s; } return s; }
        }
        /// <summary>
        /// Disposes any existing session and starts a fresh one, which resets counters, path caches
        /// and the recorded journal identifier.
        /// </summary>
        public static void Begin(string root) { lock(Gate){ Session old; if(Sessions.TryGetValue(root,out old)) old.Dispose(); Sessions[root]=new Session(root);} }
        public static void Close(string root) { lock(Gate){ Session old; if(Sessions.TryGetValue(root,out old)) { old.Dispose(); Sessions.Remove(root);} } }
        /// <summary>
        /// A different journal identifier means the journal was deleted or recreated during the
        /// pass, so earlier stamps can no longer be compared. The check is skipped when no journal
        /// was available.
        /// </summary>
        public static void Complete(string root) { Session s=Get(root); if (s.Journal != 0 && JournalId(s.Volume)!=s.Journal) throw new IOException("สถานะดิสก์เปลี่ยนระหว่างตรวจไฟล์ กรุณาตรวจสอบใหม่"); }

        /// <summary>
        /// Maps a manifest path to an absolute path inside the root, cached by the original string.
        /// For root C:\G, "bin/a.dll" gives C:\G\bin\a.dll after checking C:\G\bin and then C:\G,
        /// the walk stopping at the root. Missing directories or files pass here, and verification
        /// reports them later.
        /// </summary>
        public static string Resolve(string root, string relative) {
            Session s=Get(root); string cached; if (s.Paths.TryGetValue(relative,out cached)) return cached;
            string normalized=SafePaths.NormalizeRelative(relative); string full=Path.GetFullPath(Path.Combine(s.Root,normalized.Replace('/',Path.DirectorySeparatorChar)));
            // Requiring the root plus a separator as prefix rejects the root itself and siblings
            // such as C:\G2.
            if(!full.StartsWith(s.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ไฟล์อยู่นอก GameRoot");
            string current=Path.GetDirectoryName(full); var missing=new List<string>();
            while(current!=null && !s.Directories.Contains(current)) { missing.Add(current); if(current.Equals(s.Root,StringComparison.OrdinalIgnoreCase)) break; current=Path.GetDirectoryName(current); }
            // A directory is recorded as checked even when it does not exist yet, so later calls
            // do not test it again.
            foreach(string d in missing) { try { if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("ไม่อนุญาต junction/symlink"); } catch(FileNotFoundException){} catch(DirectoryNotFoundException){} s.Directories.Add(d); }
            try { if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("ไม่อนุญาต junction/symlink"); } catch(FileNotFoundException){} catch(DirectoryNotFoundException){}
            s.Paths[relative]=full; return full;
        }

        /// <summary>
        /// Compares the path the open handle actually refers to with the resolved path, so a swap
        /// made between Resolve and the open is caught. A result of 0, or one that does not fit in
        /// 1024 characters, counts as failure; the \\?\ prefix is stripped before comparing.
        /// </summary>
        static void FinalPath(FileStream file,string expected) {
            var sb=new StringBuilder(1024); uint n=GetFinalPathNameByHandle(file.SafeFileHandle,sb,(uint)sb.Capacity,0);
            if(n==0||n>=sb.Capacity) throw new IOException("ตรวจสอบตำแหน่งไฟล์ไม่สำเร็จ");
            string value=sb.ToString(); if(value.StartsWith(@"\\?\"))value=value.Substring(4);
            if(!value.Equals(expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ตำแหน่งไฟล์เปลี่ยนระหว่างตรวจสอบ");
        }
        /// <summary>
        /// Builds a stamp from the volume serial, journal identifier, file identity, the file's
        /// last USN, its length and last-write time. Any change to the file raises its USN, so an
        /// equal stamp lets Verify skip hashing. 0x000900eb is FSCTL_READ_FILE_USN_DATA, and null
        /// is returned when it or the info query fails.
        /// </summary>
        static string Stamp(FileStream file,Session s) {
            if(s.Journal==0) return null; Info info; int returned; byte[] fid=new byte[512];
            if(!GetFileInformationByHandle(file.SafeFileHandle,out info)||!DeviceIoControl(file.SafeFileHandle,0x000900eb,IntPtr.Zero,0,fid,fid.Length,out returned,IntPtr.Zero)||returned<32) return null;
            // Version 2 records carry an 8-byte file reference and the USN at offset 24; version 3
            // uses a 16-byte reference and the USN at 40. Other versions, or a non-positive USN,
            // give no stamp.
            int version=BitConverter.ToUInt16(fid,4); if(version!=2&&version!=3) return null; if(version==3 && returned<48) return null;
            long usn=BitConverter.ToInt64(fid,version==2?24:40); if(usn<=0) return null;
            byte[] identity=new byte[version==2?8:16]; Array.Copy(fid,8,identity,0,identity.Length);
            // Each FILETIME half is cast through uint so the low part is not sign-extended into
            // the high bits.
            long modified=((long)(uint)info.Write.dwHighDateTime<<32)|(uint)info.Write.dwLowDateTime;
            return "v2:"+info.Volume+":"+s.Journal+":"+DorsaDex.Updates.UpdateProtocol.Hex(identity)+":"+usn+":"+file.Length+":"+modified;
        }
        public static string ReadStamp(FileStream file) {
            // Picks the registered root that is the longest prefix of the file's path. Otherwise a
            // temporary session rooted at the file's directory is used and then disposed.
            Session session=null; lock(Gate) { foreach(var pair in Sessions) if(file.Name.StartsWith(pair.Key+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) && (session==null||pair.Key.Length>session.Root.Length)) session=pair.Value; }
            if(session!=null) return Stamp(file,session);
            using(Session temp=new Session(Path.GetDirectoryName(file.Name))) return Stamp(file,temp);
        }
        /// <summary>
        /// Executables, scripts, ini and gfx files and one named hfs file are critical, so Verify
        /// hashes them even when the cache matches.
        /// </summary>
        static bool Critical(string path) { string e=Path.GetExtension(path).ToLowerInvariant(); return e==".exe"||e==".dll"||e==".asi"||e==".sys"||e==".com"||e==".scr"||e==".bat"||e==".cmd"||e==".ps1"||e==".ini"||e==".gfx"||path.EndsWith("E608DF10F284E19AB75FD7D0D8AE9CCF87831041.hfs",StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns an entry when the file matches the manifest, and null when it is missing, the
        /// wrong size, or hashes differently. A cached entry is reused only when not forced, not
        /// critical, a stamp exists, and the stamp, hash and size all match. A matching .dat file
        /// counts a hit without being read, while a .dll is always hashed.
        /// </summary>
        public static CacheEntry Verify(ManifestFile entry,Dictionary<string,CacheEntry> cache,bool force,CancellationToken token,string root) {
            token.ThrowIfCancellationRequested(); Session session=Get(root); string full=Resolve(root,entry.path);
            try {
                // FileShare.Read lets other readers in but refuses writers while the file is open.
                using(FileStream file=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.SequentialScan)) {
                    FinalPath(file,full); if(file.Length!=entry.size) return null; string stamp=Stamp(file,session); CacheEntry old; bool critical=Critical(entry.path);
                    if(!force && !critical && stamp!=null && cache.TryGetValue(entry.path,out old) && old!=null && old.stamp==stamp && old.sha256==entry.sha256 && old.size==entry.size) { session.Hits++; return old; }
                    if(stamp==null) session.StampFailures++;
                    // Uses the CNG implementation of SHA-256, falling back to SHA256.Create when
                    // CNG cannot be initialized.
                    session.HashedFiles++; if(critical) session.CriticalHashes++; string digest; SHA256 sha; try { sha=new SHA256Cng(); } catch(CryptographicException) { sha=SHA256.Create(); }
                    using(sha) {
                        int n;
                        while((n=file.Read(session.Buffer,0,session.Buffer.Length))>0) { token.ThrowIfCancellationRequested(); session.HashedBytes+=n; sha.TransformBlock(session.Buffer,0,n,session.Buffer,0); }
                        sha.TransformFinalBlock(new byte[0],0,0); digest=DorsaDex.Updates.UpdateProtocol.Hex(sha.Hash);
                    }
                    // Taking the stamp again after hashing catches writes made during the read,
                    // which throws instead of returning a result.
                    string after=Stamp(file,session); if(stamp!=after || file.Length!=entry.size) throw new IOException("ไฟล์เปลี่ยนระหว่างตรวจสอบ กรุณาลองใหม่");
                    // Compared ordinally, so the manifest hash must use the same letter case as
                    // DorsaDex.Updates.UpdateProtocol.Hex.
                    if(digest!=entry.sha256) return null; return new CacheEntry{path=entry.path,size=entry.size,sha256=digest,stamp=after};
                }
            } catch(FileNotFoundException) { return null; } catch(DirectoryNotFoundException) { return null; }
        }

        // The cache is protected with current-user DPAPI and includes an absolute root scope.
        sealed class StoredCache { public int Schema; public string Root; public List<CacheEntry> Files; }
        /// <summary>
        /// Binds the protected cache to one game root. For example, "C:\Games\Obre\" gives
        /// "DorsaDex.VerifyCache.v2|C:\GAMES\OBRE", and a cache copied elsewhere fails to unprotect.
        /// </summary>
        static byte[] Entropy(string root) { return Encoding.UTF8.GetBytes("DorsaDex.VerifyCache.v2|"+Path.GetFullPath(root).TrimEnd('\\','/').ToUpperInvariant()); }
        /// <summary>
        /// The game root is the parent of stateDir. A missing, oversized (over 64 MiB), unprefixed,
        /// undecryptable or out-of-scope cache gives an empty Cache, with the reason left in
        /// CacheState, so every file is hashed again.
        /// </summary>
        public static Cache Load(string stateDir) {
            string root=Path.GetDirectoryName(stateDir); Session session=Get(root); string path=Path.Combine(stateDir,"verified.json");
            try {
                DorsaDex.Updates.UpdateProtocol.NoLinks(path); if(!File.Exists(path)||new FileInfo(path).Length>64*1024*1024L) { session.CacheState="MISSING_OR_OVERSIZE"; return new Cache(); }
                string text=File.ReadAllText(path,Encoding.UTF8); if(!text.StartsWith("DORSADEX-VERIFY-2\n",StringComparison.Ordinal)) { session.CacheState="LEGACY_CACHE_REVALIDATED"; return new Cache(); }
                byte[] protectedBytes=Convert.FromBase64String(text.Substring("DORSADEX-VERIFY-2\n".Length));
                byte[] json=ProtectedData.Unprotect(protectedBytes,Entropy(root),DataProtectionScope.CurrentUser);
                StoredCache value=Json.Parse<StoredCache>(Encoding.UTF8.GetString(json));
                // Only schema 2, a root equal to the current uppercased full root, and at most
                // 200000 entries are accepted.
                if(value==null || value.Schema!=2 || value.Root!=Path.GetFullPath(root).ToUpperInvariant() || value.Files==null || value.Files.Count>200000) throw new InvalidDataException("Invalid cache scope");
                session.CacheState="AUTHENTICATED_CACHE";
                return new Cache{ files=value.Files };
            } catch(Exception ex) { if(!(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is CryptographicException||ex is FormatException||ex is ArgumentException||ex is InvalidOperationException)) throw; session.CacheState="INVALID_CACHE_REVALIDATED"; return new Cache(); }
        }
        /// <summary>
        /// Writes the fixed header line followed by base64 DPAPI ciphertext, the layout Load
        /// expects. The root is the parent of the file's directory, and any value other than a
        /// Cache throws.
        /// </summary>
        public static void Save(string path,object value) {
            Cache cache=value as Cache; if(cache==null) throw new InvalidDataException("Invalid verification cache");
            string stateDir=Path.GetDirectoryName(path), root=Path.GetDirectoryName(stateDir);
            var stored=new StoredCache{Schema=2,Root=Path.GetFullPath(root).ToUpperInvariant(),Files=cache.files};
            string json=new JavaScriptSerializer { MaxJsonLength=64*1024*1024 }.Serialize(stored);
            byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(json),Entropy(root),DataProtectionScope.CurrentUser);
            File.WriteAllText(path,"DORSADEX-VERIFY-2\n"+Convert.ToBase64String(encrypted),new UTF8Encoding(false));
        }
        /// <summary>
        /// Holds the time of the last report sent to each progress sink.
        /// </summary>
        static readonly Dictionary<object,long> LastProgress=new Dictionary<object,long>();
        public static void Report(IProgress<PatchProgress> p,string text,long done,long total,int percent) {
            // Percentages from 1 to 99 reported within 80 ms of the previous one for the same sink
            // are dropped, while 0 and 100 always pass. Reports at 0 ms and 50 ms send only the
            // first, and one at 90 ms is sent. The table is cleared once it holds more than 256
            // sinks.
            if(p==null) return; lock(LastProgress) { long now=Stopwatch.GetTimestamp(); long old; if(percent>0&&percent<100&&LastProgress.TryGetValue(p,out old)&&(now-old)*1000/Stopwatch.Frequency<80) return; if(LastProgress.Count>256) LastProgress.Clear(); LastProgress[p]=now; }
            p.Report(new PatchProgress{Message=text,CompletedBytes=done,TotalBytes=total,Percent=percent});
        }
        /// <summary>
        /// When JournalAvailable is false, Stamp always returned null, so no cached entry was
        /// reused and every file was hashed.
        /// </summary>
        public static string Statistics(string root) {
            Session s=Get(root); return new JavaScriptSerializer().Serialize(new Dictionary<string,object>{
                {"CacheHits",s.Hits},{"HashedFiles",s.HashedFiles},{"HashedBytes",s.HashedBytes},{"CriticalHashes",s.CriticalHashes},{"StampFailures",s.StampFailures},{"CacheState",s.CacheState},{"JournalAvailable",s.Journal!=0}});
        }
    }
}
