/*
 * Brings a local game client folder into line with a signed manifest from an update server, then
 * launches the game from it. `Run` fetches and verifies the manifest, falling back to a stored
 * copy when the server cannot be reached. It then checks every listed file by size and SHA-256,
 * downloads missing or changed files with resume and retries, and keeps read leases open on the
 * verified executables. Only after `Run` succeeds does `ready` allow a single `StartGame` call.
 * `Dispose` releases the leases and blocks any later launch. A hash cache, keyed to the manifest
 * digest, lets later runs skip re-hashing unchanged non-executable files.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Net;using System.Net.Sockets;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Threading;namespace SysaZa{
/// <summary>
/// `CacheFile` gets a separate name for each LAN scope, so a test server's cache never mixes with
/// the production one. `executableLeases` holds open read streams that keep verified files from
/// being rewritten until `Dispose` runs.
/// </summary>
public sealed class Downloader:IDisposable{public volatile bool Cancel;string CacheFile{get{return Path.Combine(root,localScope==null?".ac-verified.dpapi":".ac-verified-"+localScope+".dpapi");}}public readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=104857600};readonly string server,channel,root,localScope,testServer;readonly Action<string,long,long>progress;Dictionary<string,object>cache=new Dictionary<string,object>();bool authenticated,ready,disposed;string manifestDigest="";int launched;readonly List<FileStream>executableLeases=new List<FileStream>();public void Dispose(){ready=false;disposed=true;foreach(var lease in executableLeases)lease.Dispose();executableLeases.Clear();}
static bool Executable(string path){var extension=Path.GetExtension(path);return extension.Equals(".exe",StringComparison.OrdinalIgnoreCase)||extension.Equals(".dll",StringComparison.OrdinalIgnoreCase)||extension.Equals(".manifest",StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// Each executable is hashed through the same stream that is kept open as its lease. The bytes that
/// were checked are therefore the bytes that stay locked. On any mismatch or I/O error, `Dispose`
/// releases every lease taken so far before the exception propagates.
/// </summary>
void HoldVerifiedExecutables(List<Dictionary<string,object>>files,Dictionary<string,string>paths){try{foreach(var file in files){string path=Convert.ToString(file["path"]);if(!Executable(path))continue;string destination=SafePath(root,path);var lease=new FileStream(destination,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,FileOptions.SequentialScan);executableLeases.Add(lease);string digest;using(SHA256 sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(lease)).Replace("-","").ToLowerInvariant();if(lease.Length!=Convert.ToInt64(file["size"])||digest!=Convert.ToString(file["sha256"]))throw new IOException("可执行组件验证失败，已停止启动。");}}catch{Dispose();throw;}}
/// <summary>
/// The manifest file is reread and compared with the verified envelope text. On a match its stream
/// joins the leases; otherwise the stream is closed here.
/// </summary>
void HoldTrustedManifest(string path,string expected){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("本地签名清单不能是文件链接。");var lease=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);try{if(UpdateTrust.ReadBounded(lease,64<<20)!=expected)throw new IOException("本地签名清单已发生变化，已停止启动。");executableLeases.Add(lease);}catch{lease.Dispose();throw;}}
public static bool PrivateAddress(string address){
 if(String.Equals(address,"localhost",StringComparison.OrdinalIgnoreCase))return true;IPAddress parsed;if(!IPAddress.TryParse(address,out parsed))return false;if(IPAddress.IsLoopback(parsed))return true;var b=parsed.GetAddressBytes();if(b.Length==4)return b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168);return false;
}
public static string LocalScope(string endpoint){Uri u;if(!Uri.TryCreate(endpoint,UriKind.Absolute,out u)||!PrivateAddress(u.Host))return null;using(SHA256 sha=SHA256.Create())return "local-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(u.GetLeftPart(UriPartial.Authority).ToLowerInvariant()))).Replace("-","").ToLowerInvariant();}
public static string TestUpdateServer(string endpoint){Uri u;if(!Uri.TryCreate(endpoint,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https")||!PrivateAddress(u.Host)||u.UserInfo.Length!=0||u.Query.Length!=0||u.Fragment.Length!=0||u.AbsolutePath!="/")throw new ArgumentException("测试更新地址必须是本机或局域网 IP 的 HTTP/HTTPS 根地址。");return u.GetLeftPart(UriPartial.Authority);}
public static string TestGameServer(string address){IPAddress parsed;if(!IPAddress.TryParse(address,out parsed)||parsed.AddressFamily!=AddressFamily.InterNetwork||!PrivateAddress(address))throw new ArgumentException("测试游戏地址必须是本机或局域网 IPv4。");return parsed.ToString();}
/// <summary>
/// `localScope` and `testServer` are fixed here. A bad game server address therefore fails at
/// construction, before any download starts.
/// </summary>
public Downloader(string endpoint,string id,string folder,Action<string,long,long>report,string gameServer=null){server=endpoint.TrimEnd('/');channel=id;root=Path.GetFullPath(folder);progress=report;localScope=LocalScope(server);testServer=gameServer==null?null:TestGameServer(gameServer);
 if(channel!="x64")throw new ArgumentException("无效客户端通道。");Uri u;if(!Uri.TryCreate(server,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https"))throw new ArgumentException("无效更新服务器。");}
void CheckCancel(){if(Cancel)throw new OperationCanceledException("已暂停，重新点击可继续下载。");}
/// <summary>
/// Each thread reuses its own 1 MiB buffer, so parallel callers never share one.
/// </summary>
[ThreadStatic]static byte[] hashBuffer;static string Hash(string file){if(hashBuffer==null)hashBuffer=new byte[1<<20];using(SHA256Cng sha=new SHA256Cng())using(FileStream fs=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,1<<20,FileOptions.SequentialScan)){int n;while((n=fs.Read(hashBuffer,0,hashBuffer.Length))>0)sha.TransformBlock(hashBuffer,0,n,hashBuffer,0);sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}}
internal static HttpWebRequest Request(string url){
 // A proxy is used only for HTTPS. Redirects are refused, so every response must come from the
 // configured server itself.
 var r=(HttpWebRequest)WebRequest.Create(url);r.Proxy=r.RequestUri.Scheme=="https"?WebRequest.DefaultWebProxy:null;r.AllowAutoRedirect=false;r.Timeout=20000;r.ReadWriteTimeout=30000;r.UserAgent="AC-SingleFile-Launcher/1";return r;}
public static string SafePath(string folder,string name){return SafePathCore(folder,name,null);}
/// <summary>
/// Names use '/' as the separator. The ".ac-" prefix is rejected so that manifest entries cannot
/// overwrite the launcher's own lock, cache and manifest files.
/// </summary>
static string SafePathCore(string folder,string name,HashSet<string>checkedParents){if(String.IsNullOrEmpty(name)||name.Contains("\\")||Path.IsPathRooted(name)||name.StartsWith(".ac-",StringComparison.OrdinalIgnoreCase))throw new IOException("更新路径无效。");
 // The device check looks only at the text before the first dot. This rejects "nul.txt" and
 // "COM1.log", while "COM0" passes.
 foreach(string part in name.Split('/')){string device=part.Split('.')[0].ToUpperInvariant();if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||device=="CON"||device=="PRN"||device=="AUX"||device=="NUL"||Regex.IsMatch(device,"^(COM|LPT)[1-9]$"))throw new IOException("更新路径无效："+name);}
 // The trailing separator on `baseFull` stops a sibling folder such as "game2" from passing a
 // prefix test against "game".
 string baseFull=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string full=Path.GetFullPath(Path.Combine(baseFull,name.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(baseFull,StringComparison.OrdinalIgnoreCase))throw new IOException("更新路径越界。");
 // Walks up from the file's folder to the root and rejects any existing directory link on the way.
 // With `checkedParents` shared across calls, the walk stops at a parent already checked, so each
 // folder is inspected once per manifest.
 string parent=Path.GetDirectoryName(full);for(;parent!=null&&parent.Length>=baseFull.TrimEnd(Path.DirectorySeparatorChar).Length;parent=Path.GetDirectoryName(parent)){if(checkedParents!=null&&checkedParents.Contains(parent))break;if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("安装路径包含目录链接，请选择普通文件夹。");if(checkedParents!=null)checkedParents.Add(parent);}if(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("目标文件是链接。");return full;
}
/// <summary>
/// Nothing is saved before a manifest has been verified. Save errors are ignored because the cache
/// only speeds up later runs.
/// </summary>
void SaveCache(){if(!authenticated)return;try{UpdateTrust.SaveCache(CacheFile,manifestDigest,cache);}catch{}}
/// <summary>
/// Writes UTF-8 without a BOM to a ".tmp" sibling, then swaps it in. Readers see either the old or
/// the new content, never a partial file.
/// </summary>
public static void Atomic(string file,string text){string tmp=file+".tmp";File.WriteAllText(tmp,text,new UTF8Encoding(false));if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);}
/// <summary>
/// `CreateNew` never overwrites a player's existing settings. If another writer creates the file
/// first, the resulting error is ignored as long as the file now exists.
/// </summary>
void CreatePlayerDefault(string name,string content){string file=SafePath(root,name);if(File.Exists(file))return;try{using(FileStream stream=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){byte[]bytes=new UTF8Encoding(false).GetBytes(content);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}}catch(IOException){if(!File.Exists(SafePath(root,name)))throw;}}
void EnsurePlayerDefaults(){CreatePlayerDefault("Language.ini","[Client]\r\nLanguage=zh-CN\r\n");CreatePlayerDefault("Graphics.ini","[Graphics]\r\nBackend=d3d9\r\nSkinning=gpu\r\n");}
public Process StartGame(string[] arguments){
 // Throws unless `Run` has succeeded and no launch has happened yet. The `Interlocked` exchange
 // makes concurrent callers race for one launch.
 if(!ready||disposed||Interlocked.CompareExchange(ref launched,1,0)!=0)throw new InvalidOperationException("游戏必须先完成验证，且只能启动一次。");var path=SafePath(root,"mir3.exe");var info=new ProcessStartInfo(path){WorkingDirectory=root,UseShellExecute=false,Arguments=GameArguments(arguments,testServer)};
 info.EnvironmentVariables["AC64_GRAPHICS_BACKEND"]="d3d9";info.EnvironmentVariables["AC64_CPU_WORKERS"]="4";info.EnvironmentVariables["AC64_SKINNING"]="gpu";info.EnvironmentVariables["AC64_NATIVE12_PROFILE"]="0";info.EnvironmentVariables["AC64_NATIVE12_GPU_PROFILE"]="0";var process=Process.Start(info);if(process==null)throw new IOException("无法启动游戏。");return process;}
public static string GameArguments(string[] arguments,string gameServer){return QuoteArguments(arguments)+(gameServer==null?"":" /L"+TestGameServer(gameServer));}
/// <summary>
/// Follows the Windows command-line escaping rules. Backslashes before a quote are doubled plus
/// one, and trailing backslashes are doubled. For example, `a\"b` becomes `"a\\\"b"`, and `C:\d\`
/// becomes `"C:\d\\"`.
/// </summary>
public static string QuoteArguments(string[] arguments){var b=new StringBuilder();foreach(string a in arguments??new string[0]){if(a==null||a.IndexOf('\0')>=0)throw new ArgumentException("启动参数无效。");if(b.Length>0)b.Append(' ');b.Append('"');int slashes=0;foreach(char c in a){if(c=='\\')slashes++;else if(c=='"'){b.Append('\\',slashes*2+1);b.Append('"');slashes=0;}else{b.Append('\\',slashes);slashes=0;b.Append(c);}}b.Append('\\',slashes*2);b.Append('"');if(b.Length>30000)throw new ArgumentException("启动参数过长。");}return b.ToString();}
public Dictionary<string,object> Run(bool repair){
// Each instance runs at most once. The exclusive lock file makes a second launcher on the same
// folder fail while this run holds it.
if(disposed||ready||executableLeases.Count!=0)throw new InvalidOperationException("请重新创建更新会话。");Directory.CreateDirectory(root);using(FileStream installLock=new FileStream(Path.Combine(root,".ac-install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))using(var versionLock=UpdateTrust.VersionLock(channel,localScope))try{
 Dictionary<string,object>manifest=null;TrustedManifest trusted=null;bool offline=false;
 string trustedPath=Path.Combine(root,".ac-trusted-manifest.json");string scopePath=Path.Combine(root,localScope==null?".ac-production-manifest.json":".ac-"+localScope+"-manifest.json");var requestTimer=Stopwatch.StartNew();
 while(manifest==null){
  if(requestTimer.ElapsedMilliseconds>300000L)throw new IOException("服务器准备清单超时，请稍后重试。");
  CheckCancel();progress("正在获取客户端清单…",0,0);string raw;
  try{using(var response=(HttpWebResponse)Request(server+"/client-manifest/"+channel+"/manifest.json").GetResponse()){
// A 202 means the manifest is not ready yet. The loop waits about 5 s (20 × 250 ms, still
// cancellable) and asks again, within the 300 s overall limit.
if(response.StatusCode==HttpStatusCode.Accepted){progress("服务器正在准备客户端清单，请稍候…",0,0);for(int retry=0;retry<20;retry++){CheckCancel();Thread.Sleep(250);}continue;}
// Only connection, DNS and timeout failures fall back to the stored scope manifest. HTTP error
// statuses and other failures are rethrown.
raw=UpdateTrust.ReadBounded(response.GetResponseStream(),64<<20);}}catch(WebException ex){if((ex.Status==WebExceptionStatus.ConnectFailure||ex.Status==WebExceptionStatus.NameResolutionFailure||ex.Status==WebExceptionStatus.Timeout) && File.Exists(scopePath)){using(var stream=File.OpenRead(scopePath))raw=UpdateTrust.ReadBounded(stream,64<<20);offline=true;}else throw;}
 // When offline the hash cache starts empty, so every file is fully hashed. The scope copy is
 // refreshed only from the server, while the trusted copy is rewritten on every run for the lease
 // check later.
 trusted=UpdateTrust.Verify(raw,channel);manifest=trusted.Data;manifestDigest=trusted.PayloadDigest;UpdateTrust.Accept(trusted,channel,localScope);authenticated=true;cache=offline?new Dictionary<string,object>():UpdateTrust.ReadCache(CacheFile,manifestDigest);if(!offline)Atomic(scopePath,raw);Atomic(trustedPath,raw);}
 if(Convert.ToInt32(manifest["schema"])!=2||Convert.ToString(manifest["channel"])!=channel)throw new IOException("客户端清单通道不匹配。");
 // Paths are resolved and checked before anything is downloaded. The size total uses checked
 // arithmetic, so an overflowing manifest throws instead of wrapping.
 var files=new List<Dictionary<string,object>>();long expected=0;var paths=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var checkedParents=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(object o in (System.Collections.IEnumerable)manifest["files"]){var item=(Dictionary<string,object>)o;string path=Convert.ToString(item["path"]);paths[path]=SafePathCore(root,path,checkedParents);long size=Convert.ToInt64(item["size"]);if(size<0)throw new IOException("无效文件大小。");if(!Regex.IsMatch(Convert.ToString(item["sha256"]),"^[0-9a-f]{64}$"))throw new IOException("无效文件校验值。");files.Add(item);if(files.Count>200000)throw new IOException("清单文件数量超过上限。");expected=checked(expected+size);}
 // `paths` would silently keep only the last of two entries that differ only in case, so
 // duplicates are rejected here.
 var unique=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(Dictionary<string,object>item in files)if(!unique.Add(Convert.ToString(item["path"])))throw new IOException("清单存在重复路径。");
 // Moves "LocalPatchState.ini" to the end so it is written only after every other file.
 files.Sort((a,b)=>{int ai=Convert.ToString(a["path"])=="LocalPatchState.ini"?1:0;int bi=Convert.ToString(b["path"])=="LocalPatchState.ini"?1:0;return ai.CompareTo(bi);});
 long done=0,downloaded=0;int changed=0;foreach(var item in files){CheckCancel();string path=Convert.ToString(item["path"]);string local=paths[path];string hash=Convert.ToString(item["sha256"]);long size=Convert.ToInt64(item["size"]);progress("检查："+path,done,expected);
 // A preserved file that already exists is neither hashed nor cached, so local edits survive.
 if(File.Exists(local)&&item.ContainsKey("preserve")&&Convert.ToBoolean(item["preserve"])){done+=size;continue;}
 // The cache shortcut needs `repair` off, a non-executable file, and a matching stored hash and
 // write time. Executables are always fully hashed.
 bool ok=false;if(File.Exists(local)&&new FileInfo(local).Length==size){object cachedObject;if(!repair&&!Executable(path)&&cache.TryGetValue(path,out cachedObject)){var cached=cachedObject as Dictionary<string,object>;ok=cached!=null&&Convert.ToString(cached["sha256"])==hash&&Convert.ToInt64(cached["ticks"])==File.GetLastWriteTimeUtc(local).Ticks;}if(!ok)ok=Hash(local)==hash;}
 if(!ok){
  if(offline)throw new IOException("离线缓存缺少通过签名清单授权的完整文件。");
  // Partial downloads are named by content hash. A retry, or a later run, can therefore resume the
  // same bytes whatever the file's path.
  string part=SafePath(root,"downloads/"+hash+".part");Directory.CreateDirectory(Path.GetDirectoryName(part));Exception last=null;
  for(int attempt=0;attempt<3;attempt++){CheckCancel();try{
   // For example, a 400-byte part of a 1000-byte file requests the range from 400. It appends only
   // on a 206 reply; any other reply rewrites the file from zero. Writing past the expected size
   // throws.
   long offset=File.Exists(part)?new FileInfo(part).Length:0;if(offset>size){File.Delete(part);offset=0;}if(offset<size){var request=Request(server+"/client-file/"+channel+"/"+hash);if(offset>0)request.AddRange(offset);using(var response=(HttpWebResponse)request.GetResponse()){bool append=offset>0&&response.StatusCode==HttpStatusCode.PartialContent;if(!append)offset=0;using(var output=new FileStream(part,append?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.Read))using(var input=response.GetResponseStream()){byte[]buffer=new byte[1<<18];int n;while((n=input.Read(buffer,0,buffer.Length))>0){CheckCancel();if(output.Length+n>size)throw new IOException("下载文件超过预期大小。");output.Write(buffer,0,n);downloaded+=n;progress("下载："+path,done+output.Length,expected);}}}}else if(size==0&&!File.Exists(part))File.WriteAllBytes(part,new byte[0]);
   // The path is resolved again after the folder is created, so the link checks also cover folders
   // that now exist.
   if(new FileInfo(part).Length!=size)throw new IOException("文件未下载完整，请重试。");if(Hash(part)!=hash){File.Delete(part);throw new IOException("文件校验失败，请重试。");}Directory.CreateDirectory(Path.GetDirectoryName(local));local=SafePath(root,path);if(File.Exists(local))File.Replace(part,local,null);else File.Move(part,local);last=null;changed++;break;
  }catch(OperationCanceledException){throw;}catch(Exception ex){last=ex;Thread.Sleep(300);}}
  // After three failed attempts, 300 ms apart, the last error is kept as the inner exception.
  if(last!=null)throw new IOException("无法更新 "+path+"。请关闭游戏及原版登录器后重试。\n"+last.Message,last);
 }
 // Records the write time after any replacement, so the next run's cache check matches this file.
 cache[path]=new Dictionary<string,object>{{"sha256",hash},{"ticks",File.GetLastWriteTimeUtc(local).Ticks}};
 done+=size;
}
 // The manifest's signature alone is not enough; these five components must also be listed.
 if(!paths.ContainsKey("ACSecurityResource64.dll")||!paths.ContainsKey("ACSecurityTransport64.dll")||!paths.ContainsKey("ACRender64.dll")||!paths.ContainsKey("flare.exe")||!paths.ContainsKey("mir3.exe"))throw new IOException("已签名清单缺少必要的安全组件。");
 if(Convert.ToString(manifest["game"])!="mir3.exe")throw new IOException("已签名清单的游戏入口不匹配。");
 // Leases are taken only after every file is in place, so nothing is locked while files are still
 // being replaced.
 HoldVerifiedExecutables(files,paths);
 HoldTrustedManifest(trustedPath,trusted.Envelope);
 UpdateEnrollment.Ensure(root,trusted,offline,localScope!=null);
 EnsurePlayerDefaults();
 ready=true;
 progress("客户端已准备好。",expected,expected);
 // `enrollment_route` is "cached" when offline, "public_https" with no LAN scope, and
 // "pinned_lan_tls" otherwise.
 return new Dictionary<string,object>{{"passed",true},{"changed",changed},{"downloaded",downloaded},{"files",files.Count},{"game",manifest["game"]},{"version",manifest["version"]},{"offline_verified",offline},{"update_scope",localScope??"production"},{"enrollment_route",offline?"cached":localScope==null?"public_https":"pinned_lan_tls"}};
 }finally{SaveCache();}
}}}
