using System; using System.Collections.Generic; using System.IO; using System.Web.Script.Serialization;
namespace DorsaDex {
public sealed class LauncherConfig{public string GameDirectory,PatchBaseUrl,ManifestName,NewsUrl,DiscordUrl;}
public sealed class News{public string title,message;}
public sealed class PatchProgress{public string Message;public long CompletedBytes,TotalBytes;public int Percent;}
public sealed class Manifest{public string version;public List<ManifestFile> files;}
public sealed class ManifestFile{public string path,sha256;public long size;}
public sealed class Cache{public List<CacheEntry> files;}
public sealed class CacheEntry{public string path,sha256,stamp;public long size;}
public static class SafePaths{
 public static string Root(string path){return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
 /// <summary>
 /// Gives a '/'-separated path that stays inside the root: a rooted path, a drive, or an empty, "." or
 /// ".." segment is refused.
 /// </summary>
 public static string NormalizeRelative(string relative){var parts=(relative??"").Replace('\\','/').Split('/');if(relative==null||Path.IsPathRooted(relative)||relative.Contains(":")||Array.Exists(parts,p=>p.Length==0||p=="."||p==".."))throw new InvalidDataException("ตำแหน่งไฟล์ไม่ถูกต้อง: "+relative);return string.Join("/",parts);}
}
public static class Json{
 /// <summary>
 /// Takes documents up to the 64 MiB that PatchEngine.Fetch allows for a manifest.
 /// </summary>
 public static T Parse<T>(string text){return new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<T>(text);}
}
}
