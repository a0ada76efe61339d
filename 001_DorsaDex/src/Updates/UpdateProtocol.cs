/*
 * Runs a signed self-update handshake between the launcher and a separate updater executable that
 * sits in the same install directory. A release manifest arrives inside a signed envelope:
 * VerifyEnvelope checks the RSA signature and every manifest field before any of it is used, and
 * VerifyImage ties a file on disk to that manifest by size, SHA-256, architecture and assembly
 * version. Job progress is kept in active.json under a hidden state folder and written atomically
 * through a temp file, and each process is pinned by PID, start time and canonical image path. At
 * startup the launcher calls Prepare, then AcknowledgeWindow, then WaitForCommitAsync, which polls
 * until the updater marks the job Completed.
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
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace DorsaDex.Updates
{
    /// <summary>
    /// JSON wrapper whose KeyId must equal the trusted key id; Payload and Signature are base64,
    /// and the signature covers the decoded payload bytes.
    /// </summary>
    internal sealed class SignedEnvelope { public string KeyId, Payload, Signature; }

    /// <summary>
    /// Signed release description; every field is range- or format-checked in VerifyEnvelope before
    /// it reaches any other method.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        public int Protocol;
        public string BuildVersion, ReleaseId, DownloadUrl, Sha256;
        public long Size;
        public string ReleasedUtc;
        public string MinimumUpdaterVersion;
        public string UpdaterSha256;
    }

    /// <summary>
    /// Persisted transaction record. Each Pid/StartTicks pair identifies a process through
    /// MatchesProcess, and Phase values used here are Starting, Completed, RolledBack and Rejected.
    /// </summary>
    internal sealed class UpdateJob
    {
        public string Nonce, Phase, Envelope, OriginalSha256, OriginalVersion, Error;
        public int ParentPid, UpdaterPid, ChildPid;
        public long ParentStartTicks, UpdaterStartTicks, ChildStartTicks;
    }

    /// <summary>
    /// Proof written into the job directory by the newly started launcher, binding its PID and
    /// start time to the verified release.
    /// </summary>
    internal sealed class StartupAck
    {
        public string Nonce, ReleaseId, Sha256;
        public int Pid;
        public long StartTicks;
    }

    /// <summary>
    /// Only one blocked release is recorded, because Block overwrites the whole file each time.
    /// </summary>
    internal sealed class BlockedRelease { public string ReleaseId, Sha256, Reason; }

    internal sealed class UpdateNotice { public string Message; public long Completed, Total; }

    internal static class UpdateProtocol
    {
        internal const string UpdaterVersion = "1.0.0.0";
        internal const string LauncherName = "ObdaTec.exe";
        internal const string UpdaterName = "MiroRex.exe";
        internal const int MaxManifestBytes = 65536;
        /// <summary>
        /// No BOM is emitted, and invalid bytes throw on decode instead of being silently replaced.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Computed once at type initialisation; if CanonicalPath throws here, every later use of
        /// the class fails with a TypeInitializationException.
        /// </summary>
        internal static readonly string Root = CanonicalPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,StringBuilder path,uint length,uint flags);

        /// <summary>
        /// Resolves a path to its final on-disk form through an opened handle, rejecting links both
        /// before and after resolution. The flags mean share read/write/delete, open existing only,
        /// and backup semantics, which lets directories be opened as well as files.
        /// </summary>
        internal static string CanonicalPath(string path)
        {
            NoLinks(path);
            using (SafeFileHandle h=CreateFile(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),0,0x7,IntPtr.Zero,3,0x02000000,IntPtr.Zero))
            {
                StringBuilder b=new StringBuilder(32768);
                // An invalid handle counts as failure; a return value of at least the capacity
                // means the buffer was too small, because the API then reports the size it needs.
                uint n=h.IsInvalid?0:GetFinalPathNameByHandle(h,b,(uint)b.Capacity,0);
                if(n==0||n>=b.Capacity)throw new IOException("ตรวจตำแหน่งไฟล์ Launcher ไม่สำเร็จ");
                string r=b.ToString(); if(r.StartsWith(@"\\?\"))r=r.Substring(4); NoLinks(r); return r;
            }
        }
        internal static string Target { get { return Path.Combine(Root,LauncherName); } }
        internal static string Helper { get { return Path.Combine(Root,UpdaterName); } }
        internal static string State { get { return Path.Combine(Root,".dorsadex-launcher-update"); } }
        internal static string Active { get { return Path.Combine(State,"active.json"); } }
        internal static string JobDirectory(UpdateJob job)
        {
            // Requiring exactly 32 lowercase hex characters means the nonce cannot carry
            // separators or "..", so the job directory always stays under State\jobs.
            if(job==null||!Regex.IsMatch(job.Nonce??"",@"\A[0-9a-f]{32}\z"))throw new InvalidDataException("Invalid update transaction");
            return Path.Combine(State,"jobs",job.Nonce);
        }
        internal static string JobFile(UpdateJob job,string name){return Path.Combine(JobDirectory(job),name);}
        /// <summary>
        /// Caps JSON length and nesting depth so an oversized or deeply nested state file is
        /// rejected during parsing.
        /// </summary>
        internal static T Parse<T>(string text){return new JavaScriptSerializer{MaxJsonLength=150000,RecursionLimit=12}.Deserialize<T>(text);}
        internal static T Read<T>(string path)
        {
            NoLinks(path);
            // The size is checked before opening; a missing file throws FileNotFoundException
            // here.
            if(new FileInfo(path).Length>150000)throw new InvalidDataException("Update state is too large");
            using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
            using(StreamReader r=new StreamReader(f,Utf8))return Parse<T>(r.ReadToEnd());
        }

        /// <summary>
        /// Walks from the full path up to the drive root and rejects any existing component that is
        /// a reparse point. Components that do not exist yet are skipped, so callers can check a
        /// path before creating it. Paths starting with two backslashes and drive roots such as
        /// "C:\" (length 3) are refused.
        /// </summary>
        internal static void NoLinks(string path)
        {
            string full=Path.GetFullPath(path);
            if(full.StartsWith(@"\\")||full.Length<4)throw new InvalidDataException("Local install directory required");
            string cur=full;
            while(!string.IsNullOrEmpty(cur))
            {
                try{if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Update path contains a link");}
                catch(FileNotFoundException){}
                catch(DirectoryNotFoundException){}
                // GetDirectoryName returns null at the root, which ends the loop.
                cur=Path.GetDirectoryName(cur);
            }
        }
        /// <summary>
        /// Atomic replace: serialise to a uniquely named temp file in the same directory, flush it
        /// to disk, then swap it into place so readers never see a half-written file.
        /// </summary>
        internal static void Write(string path,object value)
        {
            NoLinks(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Checked again because directory creation may have changed what exists along the
            // path.
            NoLinks(path);
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            byte[] b=Utf8.GetBytes(new JavaScriptSerializer().Serialize(value));
            using(FileStream s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(b,0,b.Length);s.Flush(true);}
            // Allows 26 attempts with 25 pauses of 20 ms (about half a second) while another
            // process holds the target; the final IOException is rethrown.
            for(int i=0;;i++)
            {
                try{if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);break;}
                catch(IOException){if(i==25)throw;Thread.Sleep(20);}
            }
        }
        internal static void Save(UpdateJob job){Write(Active,job);}
        internal static string Sha256(string path)
        {
            NoLinks(path);
            using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var h=SHA256.Create())return Hex(h.ComputeHash(s));
        }
        internal static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
        internal static Version Version(string text)
        {
            if(!Regex.IsMatch(text??"",@"\A[0-9]{1,5}(\.[0-9]{1,5}){3}\z"))throw new InvalidDataException("Invalid launcher build version");
            return new Version(text);
        }
        internal static string CurrentVersion{get{return Assembly.GetExecutingAssembly().GetName().Version.ToString();}}
        /// <summary>
        /// Checks run in order: size, key id, signature over the raw payload, then each manifest
        /// field, so nothing unsigned is ever parsed as a manifest.
        /// </summary>
        internal static ReleaseManifest VerifyEnvelope(string envelope)
        {
            if(Utf8.GetByteCount(envelope)>MaxManifestBytes)throw new InvalidDataException("Manifest too large");
            SignedEnvelope e=Parse<SignedEnvelope>(envelope);
            if(e==null||e.KeyId!=UpdateTrust.KeyId)throw new CryptographicException("Untrusted manifest key");
            byte[] payload=Convert.FromBase64String(e.Payload??""),sig=Convert.FromBase64String(e.Signature??"");
            // The payload may be at most 32000 decoded bytes, and the signature must be exactly
            // 384 bytes.
            if(payload.Length>32000||sig.Length!=384)throw new CryptographicException("Invalid manifest signature length");
            // PersistKeyInCsp=false keeps the imported public key out of the machine key store.
            using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(UpdateTrust.PublicKeyXml);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))throw new CryptographicException("Manifest signature verification failed");}
            ReleaseManifest m=Parse<ReleaseManifest>(Utf8.GetString(payload));
            // The ID must start alphanumeric, be 1 to 64 characters, and contain no "..", because
            // it is later used as a URL path segment.
            if(m==null||m.Protocol!=1||!Regex.IsMatch(m.ReleaseId??"",@"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,63}\z")||m.ReleaseId.Contains(".."))throw new InvalidDataException("Invalid release ID/protocol");
            Version(m.BuildVersion);Version(m.MinimumUpdaterVersion);
            // The size must fall between 4096 bytes and 64 MiB, and both hashes must be 64
            // lowercase hex characters.
            if(!Regex.IsMatch(m.Sha256??"",@"\A[0-9a-f]{64}\z")||!Regex.IsMatch(m.UpdaterSha256??"",@"\A[0-9a-f]{64}\z")||m.Size<4096||m.Size>67108864)throw new InvalidDataException("Invalid release hash/size");
            // Only the exact UTC format is accepted, and a time more than five minutes in the
            // future is rejected.
            DateTime rel;if(!DateTime.TryParseExact(m.ReleasedUtc,"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out rel)||rel>DateTime.UtcNow.AddMinutes(5))throw new InvalidDataException("Invalid release timestamp");
            // The expected URL resolves relative to the manifest URL's directory, so the download
            // must live at releases/<id>/<launcher name> on the same origin and match exactly,
            // string for string.
            Uri origin=new Uri(UpdateTrust.ManifestUrl),expected=new Uri(origin,"releases/"+m.ReleaseId+"/"+LauncherName);
            if(origin.Scheme!="https"||m.DownloadUrl!=expected.AbsoluteUri||expected.Scheme!="https"||!string.IsNullOrEmpty(expected.UserInfo))throw new InvalidDataException("Download URL is outside the trusted release origin");
            return m;
        }

        /// <summary>
        /// The cheap size check runs before hashing; GetAssemblyName reads metadata without loading
        /// the assembly, and the file must be x64 with a version equal to BuildVersion.
        /// </summary>
        internal static void VerifyImage(string path,ReleaseManifest release)
        {
            NoLinks(path);
            if(new FileInfo(path).Length!=release.Size||Sha256(path)!=release.Sha256)throw new CryptographicException("Launcher SHA-256 or size mismatch");
            AssemblyName actual=AssemblyName.GetAssemblyName(path);
            if(actual.ProcessorArchitecture!=ProcessorArchitecture.Amd64||actual.Version!=Version(release.BuildVersion))throw new InvalidDataException("Launcher build/architecture mismatch");
        }

        /// <summary>
        /// Comparing start ticks guards against a reused PID; the image path is compared
        /// case-insensitively after canonicalisation. A missing, exited or inaccessible process
        /// yields false.
        /// </summary>
        internal static bool MatchesProcess(int pid,long startTicks,string path)
        {
            try{using(Process p=Process.GetProcessById(pid))return !p.HasExited&&p.StartTime.ToUniversalTime().Ticks==startTicks&&string.Equals(CanonicalPath(p.MainModule.FileName),CanonicalPath(path),StringComparison.OrdinalIgnoreCase);}
            catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}catch(System.ComponentModel.Win32Exception){return false;}
        }
        /// <summary>
        /// Looks for another launcher process at Target. Access denied (Win32Exception) counts as
        /// running, while a process that exits mid-check is ignored.
        /// </summary>
        internal static bool OtherTargetRunning(int exceptPid)
        {
            string name=Path.GetFileNameWithoutExtension(LauncherName);
            foreach(var p in Process.GetProcessesByName(name))using(p)
            {
                if(p.Id==exceptPid)continue;
                try{if(!p.HasExited&&string.Equals(CanonicalPath(p.MainModule.FileName),Target,StringComparison.OrdinalIgnoreCase))return true;}
                catch(System.ComponentModel.Win32Exception){return true;}catch(InvalidOperationException){}
            }
            return false;
        }
        internal static string MutexName(string purpose)
        {
            // Hashing the upper-cased Root gives one name per install directory regardless of path
            // casing; the Local\ prefix scopes it to the current session.
            using(var h=SHA256.Create())return "Local\\DorsaDex.Update."+purpose+"."+Hex(h.ComputeHash(Utf8.GetBytes(Root.ToUpperInvariant())));
        }
        internal static void Log(string code,string release,string detail)
        {
            // Carriage returns and newlines in the detail are flattened so every entry stays on a
            // single line.
            string line=DateTime.UtcNow.ToString("o")+" "+code+" release="+(release??"-")+" "+detail.Replace('\r',' ').Replace('\n',' ')+Environment.NewLine;
            try
            {
                NoLinks(State);Directory.CreateDirectory(State);string file=Path.Combine(State,"update.log");NoLinks(file);
                // Past 1 MiB the log is renamed with a random suffix, and a fresh file is started.
                if(File.Exists(file)&&new FileInfo(file).Length>1048576)File.Move(file,file+"."+Guid.NewGuid().ToString("N")+".previous");
                File.AppendAllText(file,line,Utf8);
            }
            catch
            {
                // Fallback under LocalApplicationData, in a folder named by the hex hash segment
                // of MutexName("log"); any failure here is swallowed.
                try{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorsaDex","LauncherLogs",MutexName("log").Split('.').Last());NoLinks(dir);Directory.CreateDirectory(dir);string file=Path.Combine(dir,"update.log");NoLinks(file);File.AppendAllText(file,line,Utf8);}catch{}
            }
        }
        /// <summary>
        /// Returns the text unchanged after requiring 32 lowercase hex characters, so it can go on
        /// a command line without any quoting.
        /// </summary>
        internal static string Quote(string text){if(!Regex.IsMatch(text??"",@"\A[0-9a-f]{32}\z"))throw new InvalidDataException("Invalid transaction argument");return text;}
        internal static bool Terminal(UpdateJob job){return job.Phase=="Completed"||job.Phase=="RolledBack"||job.Phase=="Rejected";}
        internal static void Block(ReleaseManifest release,string reason){Write(Path.Combine(State,"blocked.json"), new BlockedRelease{ReleaseId=release.ReleaseId,Sha256=release.Sha256,Reason=reason});}
        /// <summary>
        /// A release is blocked only when both its ID and its SHA-256 match the stored record.
        /// </summary>
        internal static bool IsBlocked(ReleaseManifest release){string file=Path.Combine(State,"blocked.json");if(!File.Exists(file))return false;var b=Read<BlockedRelease>(file);return b.ReleaseId==release.ReleaseId&&b.Sha256==release.Sha256;}

        internal static void TestStop(string phase){}
    }

    /// <summary>
    /// Holds the nonce of the update this process was started for; it is set only by Prepare, and
    /// the two later methods do nothing while it is null.
    /// </summary>
    internal static class UpdateStartup
    {
        private static string startupNonce;
        internal static bool StartedAfterUpdate{get{return startupNonce!=null;}}
        /// <summary>
        /// Returns true when startup should continue and false when this process should exit. With
        /// no active job or a terminal job it continues. Otherwise it continues only as the
        /// launcher the live updater started, stays out of the way while that updater runs, or
        /// starts the updater in recovery mode.
        /// </summary>
        internal static bool Prepare(string[] args)
        {
            UpdateProtocol.NoLinks(UpdateProtocol.Root);
            if(!File.Exists(UpdateProtocol.Active))return true;
            UpdateJob job=UpdateProtocol.Read<UpdateJob>(UpdateProtocol.Active);UpdateProtocol.JobDirectory(job);
            if(UpdateProtocol.Terminal(job))return true;ReleaseManifest release=UpdateProtocol.VerifyEnvelope(job.Envelope);
            // The updater binary must match the signed hash before its PID is trusted or it is
            // started.
            if(UpdateProtocol.Sha256(UpdateProtocol.Helper)!=release.UpdaterSha256)throw new CryptographicException("Updater identity does not match signed release");
            // For example, args {"--updated", nonce} with phase Starting and the recorded updater
            // still alive means this is the freshly installed launcher, so its image is verified
            // before startup continues.
            if(args.Length==2&&args[0]=="--updated"&&args[1]==job.Nonce&&job.Phase=="Starting"&&UpdateProtocol.MatchesProcess(job.UpdaterPid,job.UpdaterStartTicks,UpdateProtocol.Helper))
            {
                UpdateProtocol.VerifyImage(UpdateProtocol.Target,release);startupNonce=job.Nonce;return true;
            }
            if(UpdateProtocol.MatchesProcess(job.UpdaterPid,job.UpdaterStartTicks,UpdateProtocol.Helper))
            {
                UpdateProtocol.Log("UPDATE_IN_PROGRESS",release.ReleaseId,"Ignoring duplicate launch during installation");
                return false;
            }
            // The updater is gone but the job is not terminal, so recovery is handed to the helper
            // and this launcher exits.
            Process.Start(new ProcessStartInfo(UpdateProtocol.Helper,"--recover "+UpdateProtocol.Quote(job.Nonce)){UseShellExecute=false,WorkingDirectory=UpdateProtocol.Root,CreateNoWindow=true});
            return false;
        }
        /// <summary>
        /// Re-reads and re-verifies the job, then records this process's PID and start time so the
        /// updater can confirm that the new launcher actually came up.
        /// </summary>
        internal static void AcknowledgeWindow()
        {
            if(startupNonce==null)return;
            UpdateJob job=UpdateProtocol.Read<UpdateJob>(UpdateProtocol.Active);ReleaseManifest release=UpdateProtocol.VerifyEnvelope(job.Envelope);
            if(job.Nonce!=startupNonce||job.Phase!="Starting")throw new InvalidDataException("Startup transaction changed");
            UpdateProtocol.VerifyImage(UpdateProtocol.Target,release);
            using(Process p=Process.GetCurrentProcess()) UpdateProtocol.Write(UpdateProtocol.JobFile(job,"startup-ack.json"), new StartupAck{Nonce=job.Nonce,ReleaseId=release.ReleaseId,Sha256=release.Sha256,Pid=p.Id,StartTicks=p.StartTime.ToUniversalTime().Ticks});
        }
        /// <summary>
        /// Polls every 40 ms for up to 20 seconds. It returns once the phase is Completed and
        /// throws if the nonce changes, the phase leaves Starting, the updater process disappears,
        /// or time runs out.
        /// </summary>
        internal static async System.Threading.Tasks.Task WaitForCommitAsync(System.Threading.CancellationToken cancellation)
        {
            if(startupNonce==null)return;
            Stopwatch timer=Stopwatch.StartNew();
            while(timer.ElapsedMilliseconds<20000)
            {
                cancellation.ThrowIfCancellationRequested();
                UpdateJob job=UpdateProtocol.Read<UpdateJob>(UpdateProtocol.Active);
                if(job.Nonce!=startupNonce)throw new InvalidDataException("Update transaction changed before commit");
                if(job.Phase=="Completed")return;
                if(job.Phase!="Starting"||!UpdateProtocol.MatchesProcess(job.UpdaterPid,job.UpdaterStartTicks,UpdateProtocol.Helper))throw new IOException("Updater หยุดก่อนยืนยันการติดตั้ง กรุณาเปิด Launcher อีกครั้งเพื่อกู้คืน");
                await System.Threading.Tasks.Task.Delay(40,cancellation).ConfigureAwait(false);
            }
            throw new TimeoutException("Updater ยังไม่ยืนยันการติดตั้งภายในเวลาที่กำหนด");
        }
    }
}
