// A stand-in for the launcher's cloud API, a sign-in and licence server that cannot be had here.
// It always refuses: 401 without a bearer token, 403 with one. It serves no manifest, lease or part,
// and holds no key, so nothing it answers can pass the vendor's release signature.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace DrunLauncher {
    public static class CloudStandIn {
        public static HttpListener Start(string prefix){
            var listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();
            new Thread(delegate(){
                while(listener.IsListening){
                    HttpListenerContext context;try{context=listener.GetContext();}catch(Exception){break;}
                    string auth=context.Request.Headers["Authorization"];bool token=auth!=null&&auth.StartsWith("Bearer ")&&auth.Length>7;
                    byte[] body=Encoding.UTF8.GetBytes(token?"{\"message\":\"Доступ к Beta запрещён\"}":"{\"message\":\"Требуется вход в Drun Launcher\"}");
                    context.Response.StatusCode=token?403:401;context.Response.ContentType="application/json; charset=utf-8";context.Response.ContentLength64=body.Length;
                    context.Response.OutputStream.Write(body,0,body.Length);context.Response.Close();
                }
            }){IsBackground=true}.Start();
            return listener;
        }
        static void Main(string[] args){
            Start(args[0]);Console.WriteLine("Заглушка облака отвечает отказом на "+args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
