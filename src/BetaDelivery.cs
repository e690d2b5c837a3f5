/*
 * Fetches a signed release manifest, downloads the client in hash-checked chunks and keeps it in
 * an encrypted, MAC-protected per-user vault from which the mods jar is restored. EnsureClient
 * runs FetchBuild and tries Decrypt on the existing vault. Only if that fails does it download,
 * check the whole file, run Encrypt and decrypt again as a round-trip test. Manifest and lease
 * fields are read only after VerifyEnvelope checks their signature against the embedded RSA key.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace DrunLauncher {
    public static class BetaDelivery {
        /// <summary>
        /// Vault header; Decrypt rejects a file whose first nine bytes differ.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("DRUNBETA2");
        /// <summary>
        /// DPAPI entropy; Unprotect needs the same bytes to read beta-vault.key.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drun Beta vault v2");
        /// <summary>
        /// Base64url RSA public key, the only key VerifyEnvelope checks against.
        /// </summary>
        const string Modulus="6WWXtmUWB3ygan0LYeenXVO3N5cw8acj7kEScXCKPnyhPGCbI3V5-k6JYGvVworycWh_H--8RmNY3gdk6pfc53DK-ApxygljBVXBC9TFg1iOwTu0ocHmZ1J2l2x_6KriYlEiMG2zMlqc1IPlUnZiS1CKEdfRDGtYJiReJK7YgZIP7Oa3nQMxE-oQbQNMQ_qZCg12GS3lsGd6W8odIn3CvYVogt2cG_lO450wAF6GIklOujzcpoGz0ZaaYQKPhiRFiXbakFqvxcwdjB8y9zHRPsddYKs3JR17u43TzvI-kGxIWwOyG6DXYNfd07Jenymko-Le_3l9kl7PnQ6QFPJxnw", Exponent="AQAB";
        static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=32};}
        public static string ReleaseEnvelope = "";
        /// <summary>
        /// Base64url becomes base64 with the padding restored: 6 characters pad to (6+3)/4*4 = 8,
        /// with two '=' added.
        /// </summary>
        public static byte[] Decode(string value){
            value = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4,'='));
        }
        /// <summary>
        /// Scans to the longer length, using zeros for missing bytes and folding in the length
        /// difference, so it never exits early and is true only for identical arrays.
        /// </summary>
        static bool Equal(byte[] a,byte[] b){int d=a.Length^b.Length;for(int i=0;i<Math.Max(a.Length,b.Length);i++)d|=(i<a.Length?a[i]:0)^(i<b.Length?b[i]:0);return d==0;}
        /// <summary>
        /// The signature covers the UTF-8 bytes of the payload string as sent; only after it passes
        /// is that string base64url-decoded and parsed as JSON.
        /// </summary>
        public static Dictionary<string,object> VerifyEnvelope(object value){
            var outer=value as Dictionary<string,object>;
            if(outer==null || !outer.ContainsKey("algorithm") || Convert.ToString(outer["algorithm"])!="RS256")throw new Exception("Неверная подпись сборки Beta");
            string payload=Convert.ToString(outer["payload"]);
            using(var rsa=new RSACryptoServiceProvider()){
                rsa.PersistKeyInCsp=false;
                rsa.ImportParameters(new RSAParameters{Modulus=Decode(Modulus),Exponent=Decode(Exponent)});
                if(!rsa.VerifyData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256"),Decode(Convert.ToString(outer["signature"]))))throw new Exception("Подпись Beta не прошла проверку");
            }
            return Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(payload)));
        }
        /// <summary>
        /// Requires a session token, then verifies the manifest and rejects any field outside the
        /// limits below.
        /// </summary>
        public static BetaBuild FetchBuild(){
            if(string.IsNullOrEmpty(CloudClient.SessionToken))throw new Exception("Войдите в Drun Launcher");
            var response=Json().Deserialize<Dictionary<string,object>>(CloudClient.GetString("/api/v2/client/manifest"));
            if(!response.ContainsKey("manifest"))throw new Exception(response.ContainsKey("message")?Convert.ToString(response["message"]):"Манифест Beta недоступен");
            var m=VerifyEnvelope(response["manifest"]);
            if(Convert.ToString(m["product"])!="Drun DLC Beta")throw new Exception("Сервер вернул другой клиент");
            // The array may come back as object[] or ArrayList; both are accepted.
            var chunks=m["chunks"] as object[]; if(chunks==null&&m["chunks"] is ArrayList)chunks=((ArrayList)m["chunks"]).ToArray();
            if(chunks==null)throw new Exception("Отсутствует список частей Beta");
            // Envelope stores the whole signed envelope, not the decoded payload.
            var build=new BetaBuild{ReleaseId=Convert.ToString(m["releaseId"]),Version=Convert.ToString(m["version"]),Sha256=Convert.ToString(m["sha256"]),Size=Convert.ToInt64(m["size"]),Envelope=Json().Serialize(response["manifest"]),Chunks=chunks};
            // Release id is 1–100 letters, digits, dots, underscores or hyphens; the hash is
            // lowercase hex as HashFile makes it; size is at most 1 GiB; there are 1 to 128
            // chunks.
            if(!Regex.IsMatch(build.ReleaseId,"^[A-Za-z0-9._-]{1,100}$")||!Regex.IsMatch(build.Sha256,"^[a-f0-9]{64}$")||build.Size<=0||build.Size>1073741824||build.Chunks.Length<1||build.Chunks.Length>128)throw new Exception("Некорректный манифест Beta");
            // Each chunk is 1 byte to 24 MiB; 128 such chunks could reach 3 GiB, so the 1 GiB cap
            // and the sum check bound the total.
            long total=0; foreach(Dictionary<string,object> c in build.Chunks){long s=Convert.ToInt64(c["size"]);if(s<=0||s>25165824||!Regex.IsMatch(Convert.ToString(c["sha256"]),"^[a-f0-9]{64}$"))throw new Exception("Некорректная часть Beta");total+=s;}
            if(total!=build.Size)throw new Exception("Несогласованный размер Beta");
            return build;
        }
        /// <summary>
        /// The token is replaced only after the lease verifies with the expected audience, this
        /// hwid and an expiry later than now in Unix seconds.
        /// </summary>
        public static void RefreshLease(string hwid){
            var response=Json().Deserialize<Dictionary<string,object>>(CloudClient.PostJson("/api/v2/session/lease",Json().Serialize(new{hwid=hwid})));
            if(!response.ContainsKey("lease"))throw new Exception(response.ContainsKey("message")?Convert.ToString(response["message"]):"Сессия Beta недоступна");
            var l=VerifyEnvelope(response["lease"]);long now=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;
            if(Convert.ToString(l["aud"])!="drun-alpha-client" || Convert.ToString(l["hwid"])!=hwid || Convert.ToInt64(l["exp"])<=now)throw new Exception("Сессия Beta не прошла проверку");
            CloudClient.SessionToken=Convert.ToString(response["session_token"]);
        }
        /// <summary>
        /// Per-user 32-byte random key, created and DPAPI-stored on first use; a file from another
        /// Windows user makes Unprotect throw.
        /// </summary>
        static byte[] VaultKey(string clients){
            string p=Path.Combine(clients,"beta-vault.key");
            if(File.Exists(p))return ProtectedData.Unprotect(File.ReadAllBytes(p),Entropy,DataProtectionScope.CurrentUser);
            byte[] key=new byte[32];using(RandomNumberGenerator rng=RandomNumberGenerator.Create())rng.GetBytes(key);
            File.WriteAllBytes(p,ProtectedData.Protect(key,Entropy,DataProtectionScope.CurrentUser));return key;
        }
        static string HashFile(string file){using(SHA256 sha=SHA256.Create())using(FileStream input=File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// The HMAC key is SHA-256 of the vault key plus ASCII MAC, which keeps it apart from the
        /// AES key.
        /// </summary>
        static byte[] MacKey(byte[] key){using(SHA256 sha=SHA256.Create()){var data=new byte[key.Length+3];Buffer.BlockCopy(key,0,data,0,key.Length);Encoding.ASCII.GetBytes("MAC").CopyTo(data,key.Length);return sha.ComputeHash(data);}}
        /// <summary>
        /// HMACs exactly length bytes from the current position, throwing if the stream ends first;
        /// the stream is left just past those bytes.
        /// </summary>
        static byte[] HashPrefix(Stream input,long length,byte[] key){using(HMACSHA256 hmac=new HMACSHA256(MacKey(key))){byte[] buffer=new byte[65536];while(length>0){int read=input.Read(buffer,0,(int)Math.Min(buffer.Length,length));if(read<=0)throw new EndOfStreamException();hmac.TransformBlock(buffer,0,read,buffer,0);length-=read;}hmac.TransformFinalBlock(new byte[0],0,0);return hmac.Hash;}}
        static void Replace(string temporary,string final){if(File.Exists(final))File.Replace(temporary,final,null);else File.Move(temporary,final);}
        /// <summary>
        /// Vault layout is magic, random IV, AES ciphertext, then a 32-byte HMAC over everything
        /// before it, built in a .tmp file and swapped in.
        /// </summary>
        static void Encrypt(string source,string destination,byte[] key){
            string temporary=destination+".tmp";
            try{using(Aes aes=Aes.Create()){aes.Key=key;aes.GenerateIV();using(FileStream output=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){output.Write(Magic,0,Magic.Length);output.Write(aes.IV,0,16);using(CryptoStream crypto=new CryptoStream(output,aes.CreateEncryptor(),CryptoStreamMode.Write,true))using(FileStream input=File.OpenRead(source))input.CopyTo(crypto);} }
            // The MAC is taken by reading the finished file back, so it covers the exact bytes on
            // disk.
            byte[] mac;using(FileStream input=File.OpenRead(temporary))mac=HashPrefix(input,input.Length,key);using(FileStream output=new FileStream(temporary,FileMode.Append,FileAccess.Write))output.Write(mac,0,mac.Length);Replace(temporary,destination);}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        /// <summary>
        /// Caps reads at length bytes so the decryptor never sees the trailing MAC.
        /// </summary>
        sealed class BoundedStream:Stream{
            private readonly Stream source;
            private long remaining;
            public BoundedStream(Stream source,long length){this.source=source;this.remaining=length;}
            public override int Read(byte[] b,int o,int n){int a=source.Read(b,o,(int)Math.Min(n,remaining));remaining-=a;return a;}
            public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}public override long Length{get{throw new NotSupportedException();}}public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
            public override void Flush(){}public override long Seek(long o,SeekOrigin s){throw new NotSupportedException();}public override void SetLength(long l){throw new NotSupportedException();}public override void Write(byte[] b,int o,int n){throw new NotSupportedException();}
        }
        /// <summary>
        /// True only when MAC, magic and plaintext hash all match; exceptions give false, and the
        /// finally deletes any destination whose hash differs.
        /// </summary>
        static bool Decrypt(string source,string destination,byte[] key,string expected){
            if(!File.Exists(source))return false;
            try{using(FileStream input=File.OpenRead(source)){
                // The minimum is 9 magic + 16 IV + one 16-byte block + 32 MAC = 73 bytes.
                if(input.Length<Magic.Length+16+16+32)return false;
                // The MAC is checked before decrypting. For 100 plaintext bytes there are 112
                // cipher bytes, a 169-byte file and a dataLength of 137, so 137-25 = 112 bytes are
                // decrypted.
                long dataLength=input.Length-32;byte[] calculated=HashPrefix(input,dataLength,key);byte[] signature=new byte[32];input.Read(signature,0,32);if(!Equal(calculated,signature))return false;input.Position=0;byte[] magic=new byte[Magic.Length],iv=new byte[16];input.Read(magic,0,magic.Length);input.Read(iv,0,16);if(!Equal(magic,Magic))return false;
                using(Aes aes=Aes.Create())using(CryptoStream crypto=new CryptoStream(new BoundedStream(input,dataLength-input.Position),aes.CreateDecryptor(key,iv),CryptoStreamMode.Read))using(FileStream output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None))crypto.CopyTo(output);}
            return HashFile(destination)==expected;}
            catch{return false;}
            finally{if(File.Exists(destination) && HashFile(destination)!=expected)File.Delete(destination);}
        }
        /// <summary>
        /// The finally removes the partial and temporary files and zeroes the key whatever the
        /// outcome.
        /// </summary>
        public static BetaBuild EnsureClient(string gameDirectory,Func<bool> cancelled,Action<long,long> progress){
            var build=FetchBuild();string clients=Path.Combine(gameDirectory,"clients"),mods=Path.Combine(gameDirectory,"mods");Directory.CreateDirectory(clients);Directory.CreateDirectory(mods);
            string vault=Path.Combine(clients,"drundlc_beta.dat"),jar=Path.Combine(mods,"drundlc.jar"),clientTemporary=jar+".beta.tmp",partial=Path.Combine(clients,"beta.downloading");
            byte[] key=VaultKey(clients);
            try{
                // A missing vault, an older release's hash or a damaged file falls through to a
                // fresh download.
                if(!Decrypt(vault,clientTemporary,key,build.Sha256)){
                    using(FileStream output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None)){
                        long completed=0;
                        for(int index=0;index<build.Chunks.Length;index++){
                            if(cancelled())throw new OperationCanceledException("Загрузка отменена");
                            var chunk=(Dictionary<string,object>)build.Chunks[index];byte[] data=null;
                            // Each chunk gets three attempts, 500 ms apart; progress is the bytes
                            // already written plus the current chunk, out of Size.
                            for(int attempt=0;attempt<3;attempt++){try{using(MemoryStream buffer=new MemoryStream()){CloudClient.DownloadToStream("/api/v2/client/chunk?release="+Uri.EscapeDataString(build.ReleaseId)+"&i="+index,buffer,delegate(long cur,long total){progress(completed+cur,build.Size);},cancelled);data=buffer.ToArray();}
                                    // Chunks are appended in manifest order and only once size and
                                    // hash match; the third failure, or any failure while
                                    // cancelled, is rethrown.
                                    if(data.LongLength!=Convert.ToInt64(chunk["size"]))throw new Exception("Размер загруженной части не совпадает");using(SHA256 sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant()!=Convert.ToString(chunk["sha256"]))throw new Exception("Хеш загруженной части не совпадает");break;}catch{if(cancelled()||attempt==2)throw;System.Threading.Thread.Sleep(500);}}
                            output.Write(data,0,data.Length);completed+=data.Length;
                        }
                    }
                    if(new FileInfo(partial).Length!=build.Size||HashFile(partial)!=build.Sha256)throw new Exception("Beta не прошла проверку целостности");
                    Encrypt(partial,vault,key);
                    // Reading the new vault back also yields the jar at clientTemporary.
                    if(!Decrypt(vault,clientTemporary,key,build.Sha256))throw new Exception("Контейнер Beta не прошёл проверку");
                }
                Replace(clientTemporary,jar);ReleaseEnvelope=build.Envelope;File.WriteAllText(Path.Combine(clients,"beta-release.json"),build.Envelope,new UTF8Encoding(false));
                // Old jar names are removed from both folders; a locked file is left in place
                // rather than failing the install.
                foreach(string directory in new[]{clients,mods})foreach(string name in new[]{"drundlc_beta.jar","Drun-DLC-Beta-26.2.jar"}){string stale=Path.Combine(directory,name);if(File.Exists(stale))try{File.Delete(stale);}catch(IOException){}}
                return build;
            }finally{if(File.Exists(partial))File.Delete(partial);if(File.Exists(clientTemporary))File.Delete(clientTemporary);Array.Clear(key,0,key.Length);}
        }
    }
}
