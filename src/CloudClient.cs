using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;

namespace DrunLauncher {
    /// <summary>
    /// The launcher's HTTP client for the cloud API. Each call sends one HTTP/1.1 request to
    /// BaseAddress, over TLS when its scheme is https, and reads the answer with BetaHttp.
    /// </summary>
    public static class CloudClient {
        public static string SessionToken;
        public static Uri BaseAddress;
        static int Send(string method,string path,string json,Stream output,Action<long,long> progress,Func<bool> cancelled){
            byte[] body=json==null?new byte[0]:Encoding.UTF8.GetBytes(json);
            var head=new StringBuilder(method+" "+path+" HTTP/1.1\r\nHost: "+BaseAddress.Authority+"\r\nConnection: close\r\n");
            if(!string.IsNullOrEmpty(SessionToken))head.Append("Authorization: Bearer "+SessionToken+"\r\n");
            if(json!=null)head.Append("Content-Type: application/json\r\nContent-Length: "+body.Length+"\r\n");
            byte[] request=Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
            using(TcpClient client=new TcpClient(BaseAddress.Host,BaseAddress.Port)){
                Stream stream=client.GetStream();
                if(BaseAddress.Scheme==Uri.UriSchemeHttps){var ssl=new SslStream(stream);ssl.AuthenticateAsClient(BaseAddress.Host);stream=ssl;}
                using(stream){stream.Write(request,0,request.Length);stream.Write(body,0,body.Length);stream.Flush();return BetaHttp.ReadResponse(stream,output,progress,cancelled);}
            }
        }
        // The body is returned whatever the status, so callers can show the message of a refusal.
        static string Text(string method,string path,string json){using(MemoryStream body=new MemoryStream()){Send(method,path,json,body,null,null);return Encoding.UTF8.GetString(body.ToArray());}}
        public static string GetString(string path){return Text("GET",path,null);}
        public static string PostJson(string path,string json){return Text("POST",path,json);}
        public static void DownloadToStream(string path,Stream output,Action<long,long> progress,Func<bool> cancelled){
            int code=Send("GET",path,null,output,progress,cancelled);
            if(code!=200)throw new IOException("Сервер ответил кодом "+code);
        }
    }
}
