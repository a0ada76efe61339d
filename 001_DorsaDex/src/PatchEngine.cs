/*
 * Brings a game folder in line with a manifest from a patch server, and then builds the process
 * start info that launches the game. The constructor checks the configuration, resolves the game
 * root and sets up an HTTP client. RunAsync fetches and checks the manifest and verifies each
 * listed file through SmartVerification and a cache. It downloads the files that fail into
 * temporary files checked by size and SHA-256, installs them, and rewrites verified.json.
 * BuildGameStartInfo works only after a RunAsync has finished and set Ready. All run state lives
 * under the .dorsadex folder in the game root: patch.lock, downloads, pending.json and
 * verified.json.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using DorsaDex.Updates;
namespace DorsaDex {
public sealed class PatchEngine:IDisposable {
 /// <summary>
 /// Passed unchanged as the game's command line by BuildGameStartInfo.
 /// </summary>
 public const string LaunchArguments="-stage -dev -lang en-eu-x-gm -noupdate -threads 4";
 /// <summary>
 /// GameRoot is fixed by the constructor. Ready is changed only by RunAsync.
 /// </summary>
 readonly LauncherConfig config;readonly Uri baseUrl;public string GameRoot{get;private set;}public bool Ready{get;private set;}readonly HttpClient http;readonly string stateDir;
 /// <summary>
 /// ManifestName is normalized here only so that a bad name throws early; the result is discarded
 /// and it is normalized again at fetch time. With redirects off, a 3xx reply fails
 /// EnsureSuccessStatusCode rather than being followed.
 /// </summary>
 public PatchEngine(LauncherConfig c,string launcherDir){config=c;GameRoot=SafePaths.Root(Path.Combine(launcherDir,c.GameDirectory));if(!Directory.Exists(GameRoot))throw new DirectoryNotFoundException("ไม่พบโฟลเดอร์เกม: "+GameRoot);baseUrl=HttpUri(c.PatchBaseUrl,true);SafePaths.NormalizeRelative(c.ManifestName);stateDir=Path.Combine(GameRoot,".dorsadex");UpdateProtocol.NoLinks(stateDir);http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(45);http.DefaultRequestHeaders.UserAgent.ParseAdd("ObdaTec/0.1.0");SmartVerification.FreshRequests(http);}
 static Uri HttpUri(string s,bool isBase){Uri u;if(!Uri.TryCreate(s,UriKind.Absolute,out u)||(u.Scheme!=Uri.UriSchemeHttp&&u.Scheme!=Uri.UriSchemeHttps)||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment)||!string.IsNullOrEmpty(u.Query))throw new InvalidDataException("กรุณาตั้ง URL ของ Patch Server เป็น http:// หรือ https:// ที่ถูกต้อง");if(isBase&&!u.AbsoluteUri.EndsWith("/"))u=new Uri(u.AbsoluteUri+"/");return u;}
 /// <summary>
 /// Each segment is escaped on its own, so "/" stays a separator while other characters are
 /// escaped, e.g. "files/a b" becomes "files/a%20b".
 /// </summary>
 Uri Resource(string path){return new Uri(baseUrl,string.Join("/",path.Split('/').Select(Uri.EscapeDataString)));}
 /// <summary>
 /// The Content-Length check fails early, but that header may be absent, so bytes are also counted
 /// while reading. A body of exactly limit bytes is accepted.
 /// </summary>
 async Task<byte[]> Fetch(Uri url,int limit,CancellationToken token){using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("ข้อมูลจาก Patch Server มีขนาดเกินกำหนด");using(var s=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var m=new MemoryStream()){var b=new byte[65536];int n;while((n=await ReadWithTimeout(s,b,token).ConfigureAwait(false))>0){if(m.Length+n>limit)throw new InvalidDataException("ข้อมูลจาก Patch Server มีขนาดเกินกำหนด");m.Write(b,0,n);}return m.ToArray();}}}
 /// <summary>
 /// Each read gets its own 45-second window. When the delay wins, the stream is disposed to abandon
 /// the pending read. Caller cancellation is rethrown as cancellation, and anything else becomes a
 /// TimeoutException.
 /// </summary>
 static async Task<int> ReadWithTimeout(Stream stream,byte[] b,CancellationToken token){using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)){linked.CancelAfter(TimeSpan.FromSeconds(45));var read=stream.ReadAsync(b,0,b.Length,linked.Token);var completed=await Task.WhenAny(read,Task.Delay(TimeSpan.FromSeconds(45),linked.Token)).ConfigureAwait(false);if(completed!=read){stream.Dispose();token.ThrowIfCancellationRequested();throw new TimeoutException("Patch Server ตอบช้าเกินไป กรุณาลองใหม่");}return await read.ConfigureAwait(false);}}
 /// <summary>
 /// Strict UTF-8 decoding throws on invalid bytes, and a leading BOM character is trimmed. Any
 /// failure, including cancellation, yields the fallback News, and a null parse result yields a
 /// title-only one.
 /// </summary>
 public async Task<News> FetchNewsAsync(CancellationToken token){try{var b=await Fetch(HttpUri(config.NewsUrl,false),262144,token).ConfigureAwait(false);return Json.Parse<News>(new UTF8Encoding(false,true).GetString(b).TrimStart('\uFEFF'))??new News{title="DorsaDex Vindictus Classic"};}catch{return new News{title="DorsaDex Vindictus Classic",message="ติดตามประกาศเพิ่มเติมได้ทาง Discord"};}}
 static void Progress(IProgress<PatchProgress> p,string text,long done=0,long total=0,int percent=0){SmartVerification.Report(p,text,done,total,percent);}
 /// <summary>
 /// Paths are normalized before the duplicate check, and duplicates are matched case-insensitively.
 /// Sizes may range from 0 to 128 GiB (2^37 bytes). Hashes are lowercased so they compare directly
 /// with UpdateProtocol.Hex output.
 /// </summary>
 static void CheckManifest(Manifest m){if(m==null||string.IsNullOrWhiteSpace(m.version)||m.files==null||m.files.Count>200000)throw new InvalidDataException("manifest.json ไม่ถูกต้อง");var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in m.files){if(f==null)throw new InvalidDataException("Manifest มีรายการว่าง");f.path=SafePaths.NormalizeRelative(f.path);if(!set.Add(f.path)||f.size<0||f.size>137438953472L||f.sha256==null||!Regex.IsMatch(f.sha256,@"\A[0-9a-fA-F]{64}\z"))throw new InvalidDataException("ข้อมูลไฟล์ใน manifest ไม่ถูกต้อง: "+f.path);f.sha256=f.sha256.ToLowerInvariant();}foreach(var path in set){var different=path;while(different.Contains("/")){different=different.Substring(0,different.LastIndexOf('/'));if(set.Contains(different))throw new InvalidDataException("Manifest ใช้ชื่อไฟล์ซ้อนเป็นโฟลเดอร์: "+path);}}}
 Cache LoadCache() => SmartVerification.Load(stateDir);
 /// <summary>
 /// As RunAsync uses it, a null result puts the file on the download list, and a non-null entry
 /// goes into the new cache.
 /// </summary>
 CacheEntry Verify(ManifestFile f,Dictionary<string,CacheEntry> cache,bool force,CancellationToken token) => SmartVerification.Verify(f,cache,force,token,GameRoot);
 /// <summary>
 /// Returns true as soon as a process with either name is found.
 /// </summary>
 public bool IsGameRunning(){foreach(var n in new[]{"vindictus","heroes"}){var ps=Process.GetProcessesByName(n);foreach(var p in ps){p.Dispose();return true;}}return false;}
 /// <summary>
 /// Does nothing if the file already exists. Otherwise the XML is written and flushed to a uniquely
 /// named temp file in the same folder, then moved into place. If the move fails but the file now
 /// exists, that file is kept. The finally block removes any leftover temp file.
 /// </summary>
 internal static void EnsureDefaultUiPositions(string gameRoot){var file=SmartVerification.Resolve(gameRoot,"cfg/uipos.cfg");if(File.Exists(file))return;var dir=Path.GetDirectoryName(file);Directory.CreateDirectory(dir);UpdateProtocol.NoLinks(file);var temp=Path.Combine(dir,".dorsadex-uipos-"+Guid.NewGuid().ToString("N")+".tmp");try{var bytes=new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<UIInfo><MovableUIPos></MovableUIPos><IconPos></IconPos></UIInfo>\n");using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}UpdateProtocol.NoLinks(file);try{File.Move(temp,file);}catch(IOException){if(!File.Exists(file))throw;}}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Checks run in this order: run completed, game not running, executable present, no unfinished
 /// patch.
 /// </summary>
 public ProcessStartInfo BuildGameStartInfo(){if(!Ready)throw new InvalidOperationException("กรุณาตรวจสอบอัปเดตให้เสร็จก่อน");if(IsGameRunning())throw new InvalidOperationException("เกมเปิดอยู่แล้ว");var exe=SmartVerification.Resolve(GameRoot,"vindictus.exe");if(!File.Exists(exe))throw new FileNotFoundException("ไม่พบ vindictus.exe กรุณาตรวจ GameDirectory หรือใช้ Repair");if(File.Exists(Path.Combine(stateDir,"pending.json")))throw new InvalidOperationException("ยังมีแพตช์ที่ติดตั้งไม่เสร็จ กรุณาลองใหม่");EnsureDefaultUiPositions(GameRoot);return new ProcessStartInfo(exe,LaunchArguments){WorkingDirectory=GameRoot,UseShellExecute=true};}
 /// <summary>
 /// Ready is cleared before the task starts, so launching is refused while a run is in progress.
 /// The token is also given to Task.Run, so an already cancelled token stops the body from running.
 /// </summary>
 public Task RunAsync(bool repair,IProgress<PatchProgress> progress,CancellationToken token){Ready=false;return Task.Run(async()=>{
  // patch.lock is held with FileShare.None for the whole run, so a second concurrent run fails to
  // open it. Stale download files are deleted only when their names match the 32-hex-digit pattern
  // this method generates.
  UpdateProtocol.NoLinks(stateDir);Directory.CreateDirectory(stateDir);using(var patchLock=new FileStream(Path.Combine(stateDir,"patch.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){if(IsGameRunning())throw new IOException("กรุณาปิดเกมก่อนตรวจสอบหรืออัปเดตไฟล์");SmartVerification.Begin(GameRoot);var download=Path.Combine(stateDir,"downloads");UpdateProtocol.NoLinks(download);Directory.CreateDirectory(download);foreach(var old in Directory.GetFiles(download)){UpdateProtocol.NoLinks(old);var n=Path.GetFileName(old);if(Regex.IsMatch(n,@"\A[0-9a-f]{32}\.(download|backup)\z"))File.Delete(old);}Progress(progress,repair?"กำลังตรวจสอบไฟล์...":"กำลังตรวจสอบอัปเดต...");
   // The manifest may be up to 64 MiB. Every path is passed to Resolve before anything is
   // downloaded or written, so an exception there stops the run with the game files untouched.
   var manifestBytes=await Fetch(Resource(SafePaths.NormalizeRelative(config.ManifestName)),64*1024*1024,token).ConfigureAwait(false);var manifest=Json.Parse<Manifest>(new UTF8Encoding(false,true).GetString(manifestBytes).TrimStart('\uFEFF'));CheckManifest(manifest);foreach(var f in manifest.files)SmartVerification.Resolve(GameRoot,f.path);
   // Null entries and entries without a path are skipped, and a later duplicate path overwrites an
   // earlier one.
   var oldCache=LoadCache();var cache=new Dictionary<string,CacheEntry>(StringComparer.OrdinalIgnoreCase);foreach(var e in oldCache.files??new List<CacheEntry>())if(e!=null&&e.path!=null)cache[e.path]=e;
   // A pending.json left by an interrupted run forces full verification, just as repair does.
   bool force=repair||File.Exists(Path.Combine(stateDir,"pending.json"));var verified=new List<CacheEntry>();var missing=new List<ManifestFile>();int scanned=0;
   // Files kept by PreserveExisting are neither verified nor cached. Percent uses integer
   // division: 1 of 3 gives 33, and an empty manifest gives 100.
   foreach(var f in manifest.files){token.ThrowIfCancellationRequested();if(!PlayerVideoSettings.PreserveExisting(GameRoot,f.path)){var e=Verify(f,cache,force,token);if(e==null)missing.Add(f);else verified.Add(e);}scanned++;Progress(progress,"กำลังตรวจสอบไฟล์... "+scanned+" / "+manifest.files.Count,0,0,manifest.files.Count==0?100:scanned*100/manifest.files.Count);}
   if(missing.Count>0){
    // pending.json is written before any download. If the run fails it remains, which blocks
    // launching and forces full verification next time.
    Progress(progress,"พบอัปเดต "+missing.Count+" ไฟล์");UpdateProtocol.NoLinks(Path.Combine(stateDir,"pending.json"));UpdateProtocol.Write(Path.Combine(stateDir,"pending.json"),new{version=manifest.version,files=missing.Select(x=>x.path).ToArray()});
    // Each manifest size is capped at 2^37 bytes and there are at most 200000 files, so this
    // checked sum stays far below the long range.
    long total=0;foreach(var f in missing)checked{total+=f.size;}long doneBefore=0;var temps=new Dictionary<string,string>();
    // All files are downloaded before any is installed, so a download failure leaves the game
    // folder untouched. Progress example: total 200, doneBefore 100 and local 50 give 75%.
    foreach(var f in missing){token.ThrowIfCancellationRequested();var temp=Path.Combine(download,Guid.NewGuid().ToString("N")+".download");long local=0;using(var response=await http.GetAsync(Resource("files/"+f.path),HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=f.size)throw new InvalidDataException("ขนาดไฟล์ดาวน์โหลดไม่ตรง: "+f.path);using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var temporary=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var hash=SHA256.Create()){var b=new byte[131072];int n;while((n=await ReadWithTimeout(stream,b,token).ConfigureAwait(false))>0){local+=n;if(local>f.size)throw new InvalidDataException("ไฟล์ดาวน์โหลดใหญ่เกินกำหนด: "+f.path);await temporary.WriteAsync(b,0,n,token).ConfigureAwait(false);hash.TransformBlock(b,0,n,b,0);Progress(progress,"กำลังดาวน์โหลด... "+f.path,doneBefore+local,total,total==0?100:(int)((doneBefore+local)*100.0/total));}
     // A temp file that fails the check stays in downloads and is cleared at the start of the next
     // run.
     hash.TransformFinalBlock(new byte[0],0,0);if(local!=f.size||UpdateProtocol.Hex(hash.Hash)!=f.sha256)throw new InvalidDataException("SHA-256 หรือขนาดไฟล์ไม่ตรง: "+f.path+" — ไฟล์เดิมยังไม่ถูกแทนที่");temporary.Flush(true);}
    }temps.Add(f.path,temp);doneBefore+=local;
   }
   // OrderBy is stable, so files whose path ends with this name go last while the rest keep
   // manifest order. Before each install the game is checked for again.
   foreach(var f in missing.OrderBy(x=>x.path.EndsWith("E608DF10F284E19AB75FD7D0D8AE9CCF87831041.hfs",StringComparison.OrdinalIgnoreCase)?1:0)){token.ThrowIfCancellationRequested();if(IsGameRunning())throw new IOException("เกมถูกเปิดระหว่างอัปเดต กรุณาปิดเกมแล้วลองใหม่");var destination=SmartVerification.Resolve(GameRoot,f.path);Directory.CreateDirectory(Path.GetDirectoryName(destination));UpdateProtocol.NoLinks(destination);var temp=temps[f.path];var backup=Path.Combine(download,Guid.NewGuid().ToString("N")+".backup");
     // For player files, InstallDefault decides whether the file is cached. Other existing files
     // are swapped in with File.Replace and the backup is discarded. The cache entry pairs the
     // manifest hash and size with a stamp read from the installed file.
     bool record=true;if(PlayerVideoSettings.IsPlayerFile(f.path))record=PlayerVideoSettings.InstallDefault(temp,destination);
     else if(File.Exists(destination)){File.Replace(temp,destination,backup);File.Delete(backup);}else File.Move(temp,destination);if(record){string stamp;using(var final=new FileStream(destination,FileMode.Open,FileAccess.Read,FileShare.Read))stamp=SmartVerification.ReadStamp(final);verified.Add(new CacheEntry{path=f.path,sha256=f.sha256,size=f.size,stamp=stamp});}Progress(progress,"กำลังติดตั้ง... "+f.path,total,total,100);}
   }
   // The new cache is written to verified.new first and then replaces verified.json, so the old
   // cache stays whole until the swap.
   token.ThrowIfCancellationRequested();var cacheFile=Path.Combine(stateDir,"verified.json");UpdateProtocol.NoLinks(cacheFile);var staged=Path.Combine(stateDir,"verified.new");UpdateProtocol.NoLinks(staged);SmartVerification.Save(staged,new Cache{files=verified});if(File.Exists(cacheFile))File.Replace(staged,cacheFile,null);else File.Move(staged,cacheFile);
   // pending.json is removed only after every install and the cache save have succeeded, and Ready
   // becomes true after that.
   var pending=Path.Combine(stateDir,"pending.json");UpdateProtocol.NoLinks(pending);if(File.Exists(pending))File.Delete(pending);SmartVerification.Complete(GameRoot);Ready=true;Progress(progress,"เกมเป็นเวอร์ชันล่าสุด",0,0,100);
  }
 },token);}
 public void Dispose(){SmartVerification.Close(GameRoot);http.Dispose();}
}
}
