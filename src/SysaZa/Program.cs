/*
 * Starts the updater and holds the trust rules for its signed update data. Main either runs a
 * headless verification that writes its result to a file, or reads the embedded player config,
 * applies optional local test servers, takes a per-install named mutex and runs the download
 * window. UpdateTrust checks a signed manifest envelope against one fixed RSA key. It stores the
 * accepted version and digest per user under DPAPI so an older or swapped manifest is refused, and
 * keeps a DPAPI-protected file cache tied to the manifest digest. UpdateEnrollment uses the
 * trusted manifest's policy to load or enroll a native resource credential bundle.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text; using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SysaZa
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args) {
            // TLS 1.2 is set process-wide first, because ServicePointManager settings apply to
            // connections created afterwards.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                // With --verify-only and at least four more arguments, a Downloader is built from
                // arguments 1 to 3 with a no-op progress callback. It is run once, repairing when
                // --repair appears anywhere in args, and the serialized result goes to
                // Downloader.Atomic with argument 4 as the path. No window or mutex is used in
                // that mode. Otherwise the embedded player-config.json is read as UTF-8.
                if (args.Length>=5 && args[0]=="--verify-only"){using(var d=new Downloader(args[1],args[2],args[3],delegate(string r,long g,long n){},null))Downloader.Atomic(args[4],d.Json.Serialize(d.Run(Array.IndexOf(args,"--repair")>=0)));return 0;}{string c;using(Stream resource=typeof(Program).Assembly.GetManifestResourceStream("player-config.json"))using(var reader=new StreamReader(resource,Encoding.UTF8))c=reader.ReadToEnd();
                // The config is a flat JSON object whose server entry may be replaced below by a
                // tested --update-server value.
                var cfg=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(c);
                // Any argument other than a leading --local-launch is rejected, so a normal launch
                // takes none. A --verify-only call with fewer than five arguments also lands here
                // and exits with code 1 through the catch block.
                bool local = args.Length>0 && args[0]=="--local-launch"; if(args.Length>0 && !local)throw new ArgumentException("未知启动参数。");
                // root stays null for a normal launch. In local mode it is the executable's
                // folder, and leading --update-server or --test-server pairs are consumed, each
                // needing a value. The update server result overrides cfg server, the test server
                // result becomes gameServer, and the remaining arguments go into rest. Example:
                // --local-launch --test-server X a b sets gameServer from X and rest to {a, b}.
                string root = local ? Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) : null; string gameServer = null; int i = local?1:0;
                while(local && i<args.Length && (args[i]=="--update-server"||args[i]=="--test-server")){string k=args[i++]; if(i==args.Length)throw new ArgumentException("缺少测试地址。");string v=args[i++]; if(k=="--update-server")cfg["server"]=Downloader.TestUpdateServer(v);else gameServer=Downloader.TestGameServer(v);} string[] rest=new string[local?args.Length-i:0]; if(local)Array.Copy(args,i,rest,0,rest.Length);
                // The install path loses any trailing separator and is upper-cased, so paths
                // differing only in case share one mutex.
                string scope = System.IO.Path.GetFullPath(root ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
                // Hashing gives a fixed 64-character hex name with no backslashes, whatever the
                // path length.
                using (var digest = System.Security.Cryptography.SHA256.Create()) scope = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(scope))).Replace("-","");
                // Only the first process for a given install folder creates this session-local
                // mutex, and a second one gets created false and fails with a message. The mutex
                // is released in finally after the window closes, on the same STA thread that took
                // it.
                bool created; using(var mutex=new Mutex(true,"Local\\ACSecureClient51-"+scope,out created)){if(!created)throw new IOException("此客户端的更新或游戏会话已经打开。");try{Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new DownloadWindow(Convert.ToString(cfg["server"]),Convert.ToString(cfg["channel"]),root,rest,gameServer));}finally{mutex.ReleaseMutex();}}return 0;}
            }
            catch(Exception e)
            {
                // Headless runs print the full exception to stderr for the calling process, while
                // interactive runs show only the message.
                if(args.Length>0 && args[0]=="--verify-only"){Console.Error.WriteLine(e);return 1;}
                MessageBox.Show(e.Message,"AC 游戏下载与更新");return 1;
            }
        }
    }

    /// <summary>
    /// Result of UpdateTrust.Verify: the parsed signed payload, its lowercase hex SHA-256, the raw
    /// envelope text and the payload version.
    /// </summary>
    public sealed  class TrustedManifest { public System.Collections.Generic.Dictionary<string,object> Data; public string PayloadDigest,Envelope; public long Version; }

    public static class UpdateTrust
    {
        /// <summary>
        /// Verify refuses versions below 51. The decoded payload may be at most 32 MiB, half of the
        /// 64 MiB envelope limit.
        /// </summary>
        public const long MinimumVersion = 51; public const int MaximumPayload = 32 * 1024 * 1024;
        /// <summary>
        /// Must equal the envelope's key_id, and it also names the registry path and lock-file
        /// folder, so stored state is kept per signing key.
        /// </summary>
        public const string KeyId = "fa1e0c220856e6854aacce08cc0a3a20d512452a9ffe45eeb1512d89403d3a15";
        /// <summary>
        /// Verify loads this key and additionally requires it to report 3072 bits.
        /// </summary>
        private const string PublicXml = "<RSAKeyValue><Modulus>v1f5YIT/1R6r00iMOcAz273z+EkCc6RXguT4tsADBKPZytRObgtdZr+Zn2wI1YtagUTNTxcIlfkKP2Qe9cqRByiOIIjq4NPjNKQFCM56rezuY7wfkKkupOsXiPEb+K2/Ql73zkzvTVKVSv1bMtoxMLtK+sb4+CXGCv8qOLO/X/RzM0511tVp5HUmYZylCICkg7PnR1Fq6ieuUW4xiPPc2zfy5i3Ki51TXHvJ6rawiKWBts40EVzXLTifXAuH3tl57qoUZP27T1cLRbL+1iO0+G4uPElKCpGvW5R+ptQyghD8ysLSKjzXtjeyYihXBY1UjD1Gl8AXC/SVvisy6S1lssHhabj++TS3YroFZ6H9dVC7i4F5W+ACHKi1HfZIzzh/1osfpd46M1Tds6k3YWkwUDojIGuBNkzxw8sPXGKjOf/p60okHRPQjqRrx5A4VrHl5QCvDm9OyCrc4+WbayBjqshsbfw38GVW8Q+kPgv3hA+I054LZAz12WQuFnKZq7Ch</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Purpose must match the payload's purpose field and is mixed into DPAPI entropy.
        /// Algorithm must match the envelope's algorithm field.
        /// </summary>
        private const string Purpose="AC-EP8-WINDOWS-UPDATE-v2"; private const string Algorithm="RS3072-SHA256-PKCS1-v1_5";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, and RegistryPath appends the key id and channel.
        /// </summary>
        private const string VersionStateRoot="Software\\ACGameSecurity\\Updates51\\";
        /// <summary>
        /// Shared settings for every manifest, version record and cache parsed here: a 64 MiB
        /// string limit and a nesting depth of 24.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer()
            {
                MaxJsonLength=64 * 1024 * 1024,
                RecursionLimit=24
            };
        }
        /// <summary>
        /// Reads 16 KiB chunks and throws once the total would exceed limit. Comparing m.Length
        /// with limit-r avoids overflowing m.Length+r. Example: limit 20000 with 16384 buffered and
        /// r=4000 gives 16384 &gt; 16000, so it throws. The strict decoder throws on invalid UTF-8
        /// instead of substituting characters.
        /// </summary>
        public static string ReadBounded(Stream stream,int limit)
        {
            using(MemoryStream m=new MemoryStream()){byte[] b=new byte[16384];int r;while((r=stream.Read(b,0,b.Length))>0){if(m.Length>limit-r)throw new IOException("更新清单超过安全上限。");m.Write(b,0,r);}return new UTF8Encoding(false,true).GetString(m.ToArray());}
        }
        /// <summary>
        /// JSON integers arrive as int or long, and any other type, including fractional numbers or
        /// strings, is rejected.
        /// </summary>
        private static long Integer(object v){if(v is int)return(int)v;if(v is long)return(long)v;throw new IOException("清单整数类型无效。");}
        /// <summary>
        /// Missing keys and non-string values, null included, both throw.
        /// </summary>
        private static string Text(System.Collections.Generic.Dictionary<string,object> d,string k){object v;if(!d.TryGetValue(k,out v)||!(v is string))throw new IOException("清单字段类型无效。");return(string)v;}
        /// <summary>
        /// Checks the envelope shape, then the RSA signature over the SHA-256 of the decoded
        /// payload bytes, and only then parses the payload. A TrustedManifest is returned only
        /// after every check passes.
        /// </summary>
        public static TrustedManifest Verify(string envelope,string channel)
        {
            // Only the x64 channel is accepted, and the envelope is size-checked in UTF-8 bytes
            // before parsing.
            if(channel!="x64" || envelope==null || Encoding.UTF8.GetByteCount(envelope)>64 * 1024 * 1024)throw new IOException("清单通道或长度无效。");
            var s=Serializer();var e=s.Deserialize<System.Collections.Generic.Dictionary<string,object>>(envelope);
            // Exactly these five keys are required. The regex over the raw text also requires each
            // quoted key name to appear once followed by a colon, because the parsed dictionary
            // cannot show whether the text repeated a key.
            if(e==null||e.Count!=5)throw new IOException("签名清单结构无效。");foreach (string f in new[]{"schema","algorithm","key_id","payload","signature"}) if (!e.ContainsKey(f) || Regex.Matches(envelope,"\\\""+f+"\\\"\\s*:").Count!=1) throw new IOException("清单字段缺失或重复。");
            // Schema 2, the fixed algorithm name and the fixed key id are required before anything
            // is decoded.
            if(Integer(e["schema"])!=2||Text(e,"algorithm")!=Algorithm||Text(e,"key_id")!=KeyId)throw new System.Security.Cryptography.CryptographicException("更新发布者或算法不受信任。");
            // Bad base64 is rethrown as CryptographicException, so every decoding failure of the
            // envelope has one exception type.
            byte[] payload,sig;try{payload=Convert.FromBase64String(Text(e,"payload"));sig=Convert.FromBase64String(Text(e,"signature"));}catch(FormatException x){throw new System.Security.Cryptography.CryptographicException("签名清单编码无效。",x);}
            // 384 bytes is the signature size for a 3072-bit RSA key (3072 / 8), and the payload
            // must be 1 byte to 32 MiB.
            if(payload.Length<1||payload.Length>MaximumPayload||sig.Length!=384)throw new System.Security.Cryptography.CryptographicException("签名清单长度无效。");byte[] hashBytes;using(var hash=System.Security.Cryptography.SHA256.Create())hashBytes=hash.ComputeHash(payload);
            // Provider type 24 is the RSA provider with SHA-256 support, and the key is not
            // persisted. VerifyHash checks a PKCS#1 v1.5 signature over the precomputed digest.
            using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters(24))){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicXml);if(rsa.KeySize!=3072||!rsa.VerifyHash(hashBytes,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),sig))throw new System.Security.Cryptography.CryptographicException("更新清单验签失败，已停止更新。");}
            // The payload is parsed only after its signature passed, using strict UTF-8 decoding.
            var m=s.Deserialize<System.Collections.Generic.Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(payload));
            // Binds the signed purpose, channel and game to the expected values. A missing schema
            // key surfaces as KeyNotFoundException from the indexer.
            if(m==null||Integer(m["schema"])!=2||Text(m,"purpose")!=Purpose||Text(m,"channel")!=channel||Text(m,"game")!="mir3.exe")throw new IOException("已签名清单用途或客户端不匹配。");
            // Version must be at least 51 and below long.MaxValue, and files must exist and be
            // enumerable. PayloadDigest is lowercase hex, the form that CheckVersion, the registry
            // record and the cache compare.
            long vv=Integer(m["version"]);if(vv<MinimumVersion||vv==long.MaxValue)throw new IOException("客户端清单版本低于安全基线。");if(!m.ContainsKey("files") || !(m["files"] is System.Collections.IEnumerable))throw new IOException("已签名清单缺少文件列表。");return new TrustedManifest(){Data=m,PayloadDigest=BitConverter.ToString(hashBytes).Replace("-","").ToLowerInvariant(),Envelope=envelope,Version=vv};
        }
        private static string ScopeName(string scope)
        {
            // Null or empty means the default scope. Otherwise only local- plus 64 lowercase hex
            // digits is allowed, so the value cannot hold path separators.
            if(string.IsNullOrEmpty(scope))return "";if(!System.Text.RegularExpressions.Regex.IsMatch(scope,"^local-[0-9a-f]{64}$"))throw new IOException("无效本地测试更新范围。");return scope;
        }
        private static string RegistryPath(string c,string scope)
        {
            // Example: x64 with no scope gives Software\ACGameSecurity\Updates51\<KeyId>\x64, and
            // a scope appends \LocalTesting\<scope>.
            if(c!="x64")throw new IOException("无效通道。");string s=ScopeName(scope);return VersionStateRoot+KeyId+"\\"+c+(s.Length==0?"":"\\LocalTesting\\"+s);
        }

        /// <summary>
        /// Default DPAPI entropy tying protected blobs to this purpose and key. Accept extends it
        /// per scope, while ReadCache and SaveCache use it unchanged.
        /// </summary>
        private static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes(Purpose+"/"+KeyId);
        /// <summary>
        /// Holds an exclusive handle on a per-channel, per-scope lock file under local app data for
        /// as long as the object lives.
        /// </summary>
        private sealed class VersionLease:IDisposable
        {
            private FileStream file;
            public VersionLease(string c,string scope)
            {
                // FileShare.None makes a concurrent open fail with Win32 error 32 or 33 (sharing
                // or lock violation). In that case it retries every 50 ms for up to 30 seconds,
                // while any other IOException is rethrown at once.
                if(c!="x64")throw new IOException("无效通道。");string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ArchLord","Security51","UpdateLocks",KeyId);Directory.CreateDirectory(d);string s=ScopeName(scope);string p=Path.Combine(d,c+(s.Length==0?"":"-"+s)+".lock");var w=System.Diagnostics.Stopwatch.StartNew();while(true)try{file=new FileStream(p,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);break;}catch(IOException x){int raw=System.Runtime.InteropServices.Marshal.GetHRForException(x)&0xffff;if((raw!=32&&raw!=33)||w.ElapsedMilliseconds>=30000)throw;System.Threading.Thread.Sleep(50);}
            }
            public void Dispose()
            {
                // Closing the handle releases the lock, and a second Dispose does nothing.
                if(file!=null){file.Dispose();file=null;}
            }
        }

        /// <summary>
        /// Construction can block up to 30 seconds, and the lock lasts until the returned object is
        /// disposed.
        /// </summary>
        public static IDisposable VersionLock(string channel,string scope=null) { return new VersionLease(channel,scope); }
        public static void CheckVersion(TrustedManifest manifest,long highest,string acceptedDigest)
        {
            // Example: with stored version 52 and digest D, a manifest of 52 with D passes, while
            // 52 with another digest or 51 throws.
            if(manifest.Version<highest||(manifest.Version==highest&&acceptedDigest!=manifest.PayloadDigest))throw new System.Security.Cryptography.CryptographicException("检测到清单回滚或同版本内容替换，已停止更新。");
        }
        public static void Accept(TrustedManifest manifest,string channel,string scope=null)
        {
            // A local scope adds its name to the entropy, so a record written under one scope
            // cannot be unprotected under another.
            string scopeName=ScopeName(scope);byte[] entropy=scopeName.Length==0?Entropy:System.Text.Encoding.UTF8.GetBytes(Purpose+"/"+KeyId+"/"+scopeName);
            // Opens the per-key, per-channel key, creating it on first use.
            using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath(channel,scope)))
            {
                var old=key.GetValue("Accepted",null,Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                // No stored value means first acceptance, so no rollback check is made.
                if(old!=null)
                {
                    // A stored value that is not binary is treated as corrupt and stops the
                    // update.
                    byte[] encoded=old as byte[]; if(encoded==null)throw new System.Security.Cryptography.CryptographicException("更新版本记录损坏。");
                    System.Collections.Generic.Dictionary<string,object> d;
                    // Unprotect succeeds only for the same Windows user and entropy, and any
                    // failure there or in parsing becomes a CryptographicException.
                    try{d=Serializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(ProtectedData.Unprotect(encoded,entropy,DataProtectionScope.CurrentUser)));}
                    catch(System.Exception ex){throw new System.Security.Cryptography.CryptographicException("更新版本记录无法验证，已停止更新。", ex);}
                    // The record must name the same key and channel before its version and digest
                    // are passed to CheckVersion.
                    long last=Integer(d["version"]);if(Text(d,"key_id")!=KeyId||Text(d,"channel")!=channel)throw new System.Security.Cryptography.CryptographicException("更新版本记录用途不匹配。");CheckVersion(manifest,last,Text(d,"digest"));
                }
                // Replaces the previous record with this manifest's version and digest.
                var record=new System.Collections.Generic.Dictionary<string,object>{{"version",manifest.Version},{"digest",manifest.PayloadDigest},{"key_id",KeyId},{"channel",channel}};
                // Stored as a DPAPI-protected binary value readable only by the current user.
                key.SetValue("Accepted",ProtectedData.Protect(Encoding.UTF8.GetBytes(Serializer().Serialize(record)),entropy,DataProtectionScope.CurrentUser),Microsoft.Win32.RegistryValueKind.Binary);
                // Asks the registry to write the key to disk now instead of lazily.
                key.Flush();
            }
        }
        // Cache is keyed by the signed manifest digest.
        public static System.Collections.Generic.Dictionary<string,object> ReadCache(string path,string digest)
        {
            // A missing file yields an empty file map.
            if(!File.Exists(path))return new System.Collections.Generic.Dictionary<string,object>();
            // An oversized file (over 64 MiB), failed unprotection, bad JSON, a digest from
            // another manifest or a non-object files entry all give an empty map. None of these
            // throws, so a bad cache is just ignored.
            try{byte[] b=File.ReadAllBytes(path);if(b.Length>67108864)return new System.Collections.Generic.Dictionary<string,object>();var d=Serializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(b,Entropy,DataProtectionScope.CurrentUser)));if(Text(d,"manifest_digest")!=digest)return new System.Collections.Generic.Dictionary<string,object>();return(System.Collections.Generic.Dictionary<string,object>)d["files"];}catch{return new System.Collections.Generic.Dictionary<string,object>();}
        }
        public static void SaveCache(string path,string digest,System.Collections.Generic.Dictionary<string,object> files)
        {
            // Writes path.tmp first, then swaps it in with File.Replace or File.Move, so this
            // method never leaves path half written. A leftover .tmp is overwritten.
            var r=new System.Collections.Generic.Dictionary<string,object>{{"manifest_digest",digest},{"files",files}};byte[] b=ProtectedData.Protect(Encoding.UTF8.GetBytes(Serializer().Serialize(r)),Entropy,DataProtectionScope.CurrentUser);string tmp=path+".tmp";File.WriteAllBytes(tmp,b);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
        }
    }
    public static class UpdateEnrollment
    {
        [System.Runtime.InteropServices.DllImport("kernel32",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]private static extern IntPtr LoadLibraryEx(string name,IntPtr file,uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32",CharSet=System.Runtime.InteropServices.CharSet.Ansi,SetLastError=true)]private static extern IntPtr GetProcAddress(IntPtr module,string name);
        [System.Runtime.InteropServices.DllImport("kernel32")]private static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// Resolves an export by name and wraps it as a delegate of type t, throwing when the
        /// export is absent.
        /// </summary>
        private static Delegate Function(IntPtr module,string name,Type t){IntPtr p=GetProcAddress(module,name);if(p==IntPtr.Zero)throw new IOException("安全组件版本不完整。");return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(p,t);}
        /// <summary>
        /// Needs exactly 2*length lowercase hex digits, and uppercase is rejected. Example: length
        /// 16 needs a 32-character string.
        /// </summary>
        private static byte[] Hex(object input,int length){string s=input as string;if(s==null||s.Length!=length*2)throw new IOException("已签名安全策略长度无效。");byte[] b=new byte[length];for(int i=0;i<length;i++){int h="0123456789abcdef".IndexOf(s[2*i]),l="0123456789abcdef".IndexOf(s[2*i+1]);if(h<0||l<0)throw new IOException("已签名安全策略编码无效。");b[i]=(byte)(h*16+l);}return b;}
        /// <summary>
        /// Throws unless the field exists and is a nested JSON object.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,object> Object(System.Collections.Generic.Dictionary<string,object> d,string field){object v;if(!d.TryGetValue(field,out v) || !(v is System.Collections.Generic.Dictionary<string,object>))throw new IOException("缺少已签名安全策略。");return(System.Collections.Generic.Dictionary<string,object>)v;}
        /// <summary>
        /// Same int-or-long rule as UpdateTrust.Integer, with the policy error message.
        /// </summary>
        private static long Number(object v){if(v is int)return(int)v;if(v is long)return(long)v;throw new IOException("已签名安全策略整数无效。");}
        /// <summary>
        /// Offline mode only loads the stored bundle against the signed policy. Otherwise a new
        /// 232-byte bundle is fetched over HTTPS or the native transport, enrolled to disk, then
        /// loaded.
        /// </summary>
        public static void Ensure(string root,TrustedManifest trusted,bool offline,bool localUpdate=false)
        {
            // Publisher hash is 32 bytes and key id 16 bytes, and min_version must be at least 51.
            var policy=Object(trusted.Data,"resource_policy"); byte[] pub=Hex(policy["publisher_sha256"],32), keyId=Hex(policy["key_id"],16); long minimum=Number(policy["min_version"]); if(minimum<51)throw new IOException("资源安全版本低于基线。");
            // Per-user bundle file under local app data, and its folder is created if absent.
            string bundle=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ArchLord","Security51","resource-reader.dpapi");string dir=Path.GetDirectoryName(bundle);Directory.CreateDirectory(dir);
            // b holds the 232-byte bundle and is zeroed in finally.
            IntPtr resource=IntPtr.Zero,transport=IntPtr.Zero;byte[] b=new byte[232];
            // Flags 0x100 and 0x800 limit the library's dependency search to its own folder and
            // System32. The library path comes from Downloader.SafePath under root.
            const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR=0x100,LOAD_LIBRARY_SEARCH_SYSTEM32=0x800,flags=LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR|LOAD_LIBRARY_SEARCH_SYSTEM32;try{
                resource=LoadLibraryEx(Downloader.SafePath(root,"ACSecurityResource64.dll"),IntPtr.Zero,flags);if(resource==IntPtr.Zero)throw new IOException("无法加载已验证的资源安全组件。");
                // The resource exports return 1 on success. Offline, the existing bundle must load
                // against publisher, key id and minimum, and nothing is fetched.
                var load=(LoadPolicy)Function(resource,"ACSR_LoadPolicyKeyring",typeof(LoadPolicy)); if(offline){if(load(bundle,pub,keyId,(ulong)minimum)!=1)throw new IOException("离线资源凭据不存在或不符合已签名策略。");return;}
                // takedown is the 32-byte manifest digest, passed with each fetch and enrollment.
                var enrollment=Object(trusted.Data,"enrollment");byte[] takedown=Hex(trusted.PayloadDigest,32);object blockUrl;
                // HTTPS is used only for non-local updates whose enrollment names a bundle base
                // URL, and the pinned native transport below handles the rest.
                if(!localUpdate && enrollment.TryGetValue("https_bundle_base_url",out blockUrl)){
                    // The URL is base plus the hex digest. It must be absolute https on port 443
                    // to the one allowed host, with no user info, query or fragment.
                    Uri blocked;if(!(blockUrl is string)||!Uri.TryCreate((string)blockUrl+trusted.PayloadDigest,UriKind.Absolute,out blocked)||blocked.Scheme!="https"||blocked.Host!="downloads.example"||blocked.Port!=443||blocked.UserInfo.Length!=0||blocked.Query.Length!=0||blocked.Fragment.Length!=0)throw new IOException("已签名资源授权网址无效。");
                    // Redirects are off and both timeouts are 20 s. The loop tolerates short
                    // reads, the body must be exactly 232 bytes, and a following ReadByte must hit
                    // end of stream.
                    var http=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(blocked);http.Proxy=System.Net.WebRequest.DefaultWebProxy;http.AllowAutoRedirect=false;http.Timeout=20000;http.ReadWriteTimeout=20000;using(var r=http.GetResponse())using(var s=r.GetResponseStream()){int offset=0,read;while(offset<b.Length && (read=s.Read(b,offset,b.Length-offset))>0)offset+=read;if(offset!=232||s.ReadByte()!=-1)throw new IOException("资源授权包长度无效。");}
                    // Enrollment writes the bundle to the bundle path, and loading it afterwards
                    // confirms the result. Either call not returning 1 fails.
                    var enroll=(Enroll)Function(resource,"ACSR_EnrollClientBundle",typeof(Enroll));if(enroll(b,232,(ulong)trusted.Version,takedown,bundle)!=1 || load(bundle,pub,keyId,(ulong)minimum)!=1)throw new IOException("资源授权签名、清单绑定或最低版本验证失败。");return;
                }
                // host_ip must be a literal IP address, server_name 1 to 253 characters (the DNS
                // name limit), and port 1 to 65535.
                string host=enrollment["host_ip"] as string,name=enrollment["server_name"] as string;System.Net.IPAddress ignored;long port=Number(enrollment["port"]);if(!System.Net.IPAddress.TryParse(host,out ignored) || string.IsNullOrEmpty(name) || name.Length>253 || port<1 || port>65535)throw new IOException("已签名安全服务地址无效。");
                // The embedded certificate must be 1 to 16384 bytes and hash to leaf_sha256.
                // Differences are ORed over all 32 bytes, so timing does not depend on where they
                // differ.
                byte[] leaf=Convert.FromBase64String((string)enrollment["leaf_der_base64"]);if(leaf.Length<1||leaf.Length>16384)throw new IOException("已签名服务证书长度无效。");byte[] pin=Hex(enrollment["leaf_sha256"],32);using(var one=System.Security.Cryptography.SHA256.Create()){byte[] x=one.ComputeHash(leaf);int d=0;for(int i=0;i<32;i++)d|=x[i]^pin[i];if(d!=0)throw new IOException("已签名证书与固定指纹不匹配。");}
                // Loaded with the same restricted search flags.
                transport=LoadLibraryEx(Downloader.SafePath(root,"ACSecurityTransport64.dll"),IntPtr.Zero,flags);if(transport==IntPtr.Zero)throw new IOException("无法加载已验证的安全连接组件。");var fetch=(Fetch)Function(transport,"ACST_FetchEnrollment",typeof(Fetch));
                // Unlike the resource exports, fetch reports success as 0. It writes the 232-byte
                // bundle into b and is given 15000 ms.
                if(fetch(host,(ushort)port,name,leaf,(uint)leaf.Length,pin,(ulong)trusted.Version,takedown,b,15000)!=0)throw new IOException("安全资源授权未通过，已停止启动。");
                // The fetched bundle is then enrolled and loaded just as on the HTTPS path.
                var installEnrollment=(Enroll)Function(resource,"ACSR_EnrollClientBundle",typeof(Enroll));if(installEnrollment(b,232,(ulong)trusted.Version,takedown,bundle)!=1 || load(bundle,pub,keyId,(ulong)minimum)!=1)throw new IOException("资源授权签名或最低版本验证失败。");
            }finally{Array.Clear(b,0,b.Length);if(transport!=IntPtr.Zero)FreeLibrary(transport);if(resource!=IntPtr.Zero)FreeLibrary(resource);}
        }
        /// <summary>
        /// Host and server name go as ANSI strings, and the bundle array is marshaled out with a
        /// fixed size of 232.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]private delegate int Fetch([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string host,ushort port,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string name,[System.Runtime.InteropServices.In]byte[] leaf,uint leafBytes,[System.Runtime.InteropServices.In]byte[] pin,ulong release,[System.Runtime.InteropServices.In]byte[] manifest,[System.Runtime.InteropServices.Out][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeConst=232)]byte[] bundle,uint timeout);
        /// <summary>
        /// Path is passed as a wide string, and the export returns 1 when the keyring loads.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]private delegate int LoadPolicy([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string path,[System.Runtime.InteropServices.In]byte[] publisher,[System.Runtime.InteropServices.In]byte[] keyId,ulong minimum);
        /// <summary>
        /// Takes the bundle, its size, the manifest version, the manifest digest and the target
        /// file path as a wide string.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]private delegate int Enroll([System.Runtime.InteropServices.In]byte[] bundle,uint size,ulong version,[System.Runtime.InteropServices.In]byte[] manifest,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string target);
    }
}
