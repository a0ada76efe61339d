/*
 * Runs the launcher self-update as a separate process. Main takes the named installer mutex, loads
 * the active job, checks its transaction ID against the command line, verifies the job's envelope
 * and then either installs or rolls back. Install moves the job through the phases Accepted,
 * BackupReady, Installed, Starting and Completed, saving the job at each step so that a later run
 * with --recover can roll back from what is on disk. Any failure lands in Main's handler, which
 * either rejects the job or restores the verified backup, and shows a manual-recovery message if
 * that also fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using DorsaDex.Updates;

internal static class UpdaterProgram {
 /// <summary>
 /// Saves the phase before logging it and before calling TestStop, so the job on disk names the
 /// latest step reached; the release ID is taken from the envelope again on each call.
 /// </summary>
 private static void SavePhase(UpdateJob job,string phase){job.Phase=phase;UpdateProtocol.Save(job);UpdateProtocol.Log(phase,UpdateProtocol.VerifyEnvelope(job.Envelope).ReleaseId,job.Nonce);UpdateProtocol.TestStop(phase);} 
 /// <summary>
 /// Process.Start may return null here; Install checks for that, while Rollback only disposes the
 /// result.
 /// </summary>
 private static Process StartLauncher(string argument){ProcessStartInfo info=new ProcessStartInfo(UpdateProtocol.Target,argument);info.UseShellExecute=false;info.WorkingDirectory=UpdateProtocol.Root;return Process.Start(info);} 
 /// <summary>
 /// Runs before Terminal is checked, so even a finished job must pass these checks: the helper must
 /// hash to UpdaterSha256, and this updater's version must be at least MinimumUpdaterVersion.
 /// </summary>
 private static void Validate(UpdateJob job,ReleaseManifest release){
   UpdateProtocol.JobDirectory(job);UpdateProtocol.NoLinks(UpdateProtocol.Target);UpdateProtocol.NoLinks(UpdateProtocol.Helper);
   if(UpdateProtocol.Sha256(UpdateProtocol.Helper)!=release.UpdaterSha256||UpdateProtocol.Version(release.MinimumUpdaterVersion)>UpdateProtocol.Version(UpdateProtocol.UpdaterVersion))throw new CryptographicException("Updater hash/protocol mismatch");
   // Only a strictly newer build is accepted: with OriginalVersion 2.1.0, a BuildVersion of 2.1.0
   // is refused as a reinstall and 2.0.9 as a downgrade.
   UpdateProtocol.Version(job.OriginalVersion);if(UpdateProtocol.Version(release.BuildVersion)<=UpdateProtocol.Version(job.OriginalVersion))throw new InvalidDataException("Downgrade/reinstall rejected");
   // Needs exactly 64 lowercase hex digits; \A and \z also refuse a trailing newline, and
   // uppercase digests fail.
   if(job.OriginalSha256==null||!Regex.IsMatch(job.OriginalSha256,"\\A[0-9a-f]{64}\\z"))throw new InvalidDataException("Invalid original hash");
 }
 private static void WaitForParent(UpdateJob job){
  // Waits only while the recorded PID and start time still match the target EXE. If the process is
  // already gone, GetProcessById throws ArgumentException, which is ignored. After 15 s this
  // throws rather than killing the launcher.
  if(UpdateProtocol.MatchesProcess(job.ParentPid,job.ParentStartTicks,UpdateProtocol.Target)){try{using(Process parent=Process.GetProcessById(job.ParentPid)){if(!parent.WaitForExit(15000))throw new IOException("Launcher ยังปิดไม่สำเร็จ ไม่มีการบังคับปิดโปรเซส");}}catch(ArgumentException){}}
  WaitForOtherLaunchers();
 }
 /// <summary>
 /// Polls every 40 ms for up to 2 s while any target EXE is running, then checks once more and
 /// throws if one remains.
 /// </summary>
 private static void WaitForOtherLaunchers(){Stopwatch s=Stopwatch.StartNew();while(UpdateProtocol.OtherTargetRunning(-1)&&s.ElapsedMilliseconds<2000)Thread.Sleep(40);if(UpdateProtocol.OtherTargetRunning(-1))throw new IOException("มี Launcher อีกโปรเซสใช้ EXE เป้าหมายอยู่");}
 private static bool WaitForStartup(UpdateJob job,ReleaseManifest release,Process child){
   // The new launcher shows that it started by writing startup-ack.json into the job directory
   // within 15 s.
   Stopwatch s=Stopwatch.StartNew();string path=UpdateProtocol.JobFile(job,"startup-ack.json");
   while(s.ElapsedMilliseconds<15000){ if(child.HasExited) return false;
     // Every field must match this job and the child recorded after launch. The 500 ms pause lets
     // an early crash show up, so a child that exits right after acknowledging still counts as
     // failed.
     if(File.Exists(path)){StartupAck ack=UpdateProtocol.Read<StartupAck>(path);if(ack.Nonce==job.Nonce&&ack.ReleaseId==release.ReleaseId&&ack.Sha256==release.Sha256&&ack.Pid==job.ChildPid&&ack.StartTicks==job.ChildStartTicks&&UpdateProtocol.MatchesProcess(ack.Pid,ack.StartTicks,UpdateProtocol.Target)){Thread.Sleep(500);return !child.HasExited;}}
     Thread.Sleep(40);
   }return false;
 }
 private static void Install(UpdateJob job,ReleaseManifest release){
   // Only a job left in Prepared is installed; any other phase throws into Main's handler.
   if(job.Phase!="Prepared")throw new InvalidDataException("Transaction is not prepared");
   UpdateProtocol.VerifyImage(UpdateProtocol.JobFile(job,"new.exe"),release);
   // Stops if the installed EXE no longer hashes to the value recorded when the job was prepared,
   // or if the launcher that started the job is no longer running.
   if(UpdateProtocol.Sha256(UpdateProtocol.Target)!=job.OriginalSha256)throw new CryptographicException("Installed launcher changed before handoff");
   if(!UpdateProtocol.MatchesProcess(job.ParentPid,job.ParentStartTicks,UpdateProtocol.Target))throw new IOException("Launcher process identity differs");
   // Stores this updater's PID and UTC start ticks so they are saved with the Accepted phase and
   // written to accepted.json.
   using(Process me=Process.GetCurrentProcess()){job.UpdaterPid=me.Id;job.UpdaterStartTicks=me.StartTime.ToUniversalTime().Ticks;}
   SavePhase(job,"Accepted");string accepted=UpdateProtocol.JobFile(job,"accepted.json");UpdateProtocol.Write(accepted,new StartupAck{Nonce=job.Nonce,Pid=job.UpdaterPid,StartTicks=job.UpdaterStartTicks,Sha256=release.UpdaterSha256,ReleaseId=release.ReleaseId});
   // The backup is taken only after the old launcher has exited. Overwrite is false, so an
   // existing original.exe makes the copy fail. Flush(true) forces the copy to disk before its
   // hash is compared with OriginalSha256.
   WaitForParent(job);string backup=UpdateProtocol.JobFile(job,"original.exe");UpdateProtocol.NoLinks(backup);File.Copy(UpdateProtocol.Target,backup,false);using(FileStream flush=new FileStream(backup,FileMode.Open,FileAccess.Write,FileShare.Read))flush.Flush(true);if(UpdateProtocol.Sha256(backup)!=job.OriginalSha256)throw new CryptographicException("Original backup verification failed");
   // new.exe is checked again just before File.Replace and the target after it, so a file changed
   // between checks is never started. Replace is given no backup name because original.exe already
   // holds the backup.
   SavePhase(job,"BackupReady");WaitForOtherLaunchers();UpdateProtocol.VerifyImage(UpdateProtocol.JobFile(job,"new.exe"),release);File.Replace(UpdateProtocol.JobFile(job,"new.exe"),UpdateProtocol.Target,null);SavePhase(job,"Installed");UpdateProtocol.VerifyImage(UpdateProtocol.Target,release);SavePhase(job,"Starting");Process child=StartLauncher("--updated "+UpdateProtocol.Quote(job.Nonce));
   // The child's PID and start ticks are saved at once, so Main's handler can find and close this
   // child if a later step fails.
   try{if(child==null)throw new IOException("Launcher ใหม่ไม่เริ่มทำงาน");job.ChildPid=child.Id;job.ChildStartTicks=child.StartTime.ToUniversalTime().Ticks;UpdateProtocol.Save(job);
    // A failed startup throws whether or not the child could be closed; once the old launcher is
    // gone, this sends Main's handler down its rollback branch.
    if(!WaitForStartup(job,release,child)){ if(!child.HasExited){child.CloseMainWindow();child.WaitForExit(5000);} if(!child.HasExited)throw new IOException("Launcher ใหม่ไม่ตอบรับและยังปิดไม่สำเร็จ เก็บ Backup ไว้แล้ว");throw new IOException("Launcher ใหม่ไม่ยืนยันว่าเปิดหน้าต่างสำเร็จ");}
   }finally{if(child!=null)child.Dispose();}
   // Once Completed is saved the update stands, so a failure to write last-result.json is only
   // logged.
   SavePhase(job,"Completed");try{UpdateProtocol.Write(Path.Combine(UpdateProtocol.State,"last-result.json"),new {Success=true,release.ReleaseId,release.BuildVersion,Backup=backup});}catch(Exception e){UpdateProtocol.Log("COMMITTED_RECEIPT_UNAVAILABLE",release.ReleaseId,e.Message);}
 }
 private static bool Rollback(UpdateJob job,ReleaseManifest release,string reason){
   // The release is blocked with the reason before any file is touched.
   job.Error=reason;UpdateProtocol.Log("ROLLBACK",release.ReleaseId,reason);UpdateProtocol.Block(release,reason);
   // Gives running target processes up to 5 s to exit. The code refuses to restore over a running
   // EXE and leaves the backup in place.
   Stopwatch limit=Stopwatch.StartNew();while(UpdateProtocol.OtherTargetRunning(-1)&&limit.ElapsedMilliseconds<5000)Thread.Sleep(40);
   if(UpdateProtocol.OtherTargetRunning(-1))throw new IOException("ยังมี Launcher เป้าหมายทำงานอยู่ จึงยังคืนไฟล์ไม่ได้ Backup ยังคงอยู่");
   // If the target already hashes to the original, no copy is made and only the final check runs.
   string backup=UpdateProtocol.JobFile(job,"original.exe");bool targetOriginal=File.Exists(UpdateProtocol.Target)&&UpdateProtocol.Sha256(UpdateProtocol.Target)==job.OriginalSha256;
   // The backup is copied to restore.exe and verified first, so original.exe itself is never
   // consumed. File.Replace keeps the rejected EXE as failed.exe, and File.Move covers a missing
   // target.
   if(!targetOriginal){if(!File.Exists(backup)||UpdateProtocol.Sha256(backup)!=job.OriginalSha256)throw new IOException("ไม่พบ Backup ที่ตรวจสอบผ่าน กรุณากู้คืนด้วยตนเอง");string restore=UpdateProtocol.JobFile(job,"restore.exe");UpdateProtocol.NoLinks(restore);if(File.Exists(restore))File.Delete(restore);File.Copy(backup,restore,false);using(FileStream flush=new FileStream(restore,FileMode.Open,FileAccess.Write,FileShare.Read))flush.Flush(true);if(UpdateProtocol.Sha256(restore)!=job.OriginalSha256)throw new CryptographicException("Rollback copy mismatch");if(File.Exists(UpdateProtocol.Target))File.Replace(restore,UpdateProtocol.Target,UpdateProtocol.JobFile(job,"failed.exe"));else File.Move(restore,UpdateProtocol.Target);}
   if(UpdateProtocol.Sha256(UpdateProtocol.Target)!=job.OriginalSha256)throw new CryptographicException("Rollback verification failed");
   SavePhase(job,"RolledBack");UpdateProtocol.Write(Path.Combine(UpdateProtocol.State,"last-result.json"),new {Success=false,release.ReleaseId,Error=reason,Restored=true,Backup=backup});
   // Starts the restored launcher with no arguments and releases the handle at once; using also
   // accepts a null result.
   using(StartLauncher("")){}
   return true;
 }
 /// <summary>
 /// Exit codes are 12 when another updater holds the mutex, 0 for success or an already terminal
 /// job, and 1 for any failure.
 /// </summary>
 [STAThread] private static int Main(string[] args) {
   UpdateJob job=null;ReleaseManifest release=null;
   // An abandoned mutex, whose previous owner exited without releasing it, still counts as owned.
   using(Mutex guard=new Mutex(false,UpdateProtocol.MutexName("installer"))){bool own=false;try{try{own=guard.WaitOne(0);}catch(AbandonedMutexException){own=true;}if(!own)return 12;
   if(args.Length!=2||(args[0]!="--install"&&args[0]!="--recover"))throw new InvalidDataException("Updater requires a valid transaction");
   // The second argument, after passing through Quote, must equal the active job's nonce.
   job=UpdateProtocol.Read<UpdateJob>(UpdateProtocol.Active);if(job.Nonce!=UpdateProtocol.Quote(args[1]))throw new InvalidDataException("Transaction ID differs");
   release=UpdateProtocol.VerifyEnvelope(job.Envelope);Validate(job,release);
   // Checked after Validate, so a finished job exits with 0 without redoing any step.
   if(UpdateProtocol.Terminal(job))return 0;
   // If anything fails, the handler rejects the job when it is still Prepared or the old launcher
   // is still running, and leaves files alone. Otherwise it closes a matching child and rolls
   // back. If that also fails, it saves both messages and shows the manual recovery dialog.
   if(args[0]=="--recover")Rollback(job,release,"Interrupted installation recovered after restart");else Install(job,release);return 0;
   }catch(Exception exception){UpdateProtocol.Log("INSTALL_FAILED",release==null?null:release.ReleaseId,exception.GetType().Name+": "+exception.Message);if(job!=null&&release!=null){try{if(job.Phase=="Prepared"||UpdateProtocol.MatchesProcess(job.ParentPid,job.ParentStartTicks,UpdateProtocol.Target)){job.Error=exception.Message;SavePhase(job,"Rejected");} else {if(UpdateProtocol.MatchesProcess(job.ChildPid,job.ChildStartTicks,UpdateProtocol.Target)){using(Process child=Process.GetProcessById(job.ChildPid)){child.CloseMainWindow();child.WaitForExit(5000);}} Rollback(job,release,exception.Message);} }catch(Exception recoveryException){job.Error=exception.Message+" / "+recoveryException.Message;try{UpdateProtocol.Save(job);}catch{}UpdateProtocol.Log("MANUAL_RECOVERY_REQUIRED",release.ReleaseId,job.Error);ShowRecovery(job);}}return 1;}finally{if(own)guard.ReleaseMutex();}}
 }
 /// <summary>
 /// Shows the error, the backup path and the nonce in Thai, telling the user to close the launcher
 /// and run again with --recover.
 /// </summary>
 private static void ShowRecovery(UpdateJob job){MessageBox.Show("อัปเดต Launcher ไม่สำเร็จ และยังคืนไฟล์อัตโนมัติไม่ได้\r\n"+job.Error+"\r\nBackup: "+UpdateProtocol.JobFile(job,"original.exe")+"\r\nปิด Launcher แล้วเปิด MiroRex.exe --recover "+job.Nonce,"DorsaDex — กู้คืน Launcher",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
}
