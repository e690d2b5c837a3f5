using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DrunLauncher.Tests {
    /// <summary>The library's jobs against the stand-in cloud, started in-process on a free loopback port.</summary>
    public class CloudTests {
        /// <summary>
        /// Port 0 makes the OS choose a free port; the listener is returned still listening.
        /// </summary>
        static TcpListener FreePort(){var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();return listener;}
        static readonly Uri StandIn=Start();
        /// <summary>
        /// The chosen port is released so HttpListener can bind it; this runs once, when StandIn is
        /// first read.
        /// </summary>
        static Uri Start(){var free=FreePort();int port=((IPEndPoint)free.LocalEndpoint).Port;free.Stop();var address="http://127.0.0.1:"+port+"/";CloudStandIn.Start(address);return new Uri(address);}
        static string Refusal(Action job,string token){CloudClient.BaseAddress=StandIn;CloudClient.SessionToken=token;return Assert.ThrowsAny<Exception>(job).Message;}
        [Fact]
        public void FetchBuildWithTokenEndsWithTheRefusal(){
            Assert.Equal("Доступ к Beta запрещён",Refusal(()=>BetaDelivery.FetchBuild(),"token"));
        }
        [Fact]
        public void RefreshLeaseWithoutTokenEndsWithTheRefusalAndKeepsTheToken(){
            Assert.Equal("Требуется вход в Drun Launcher",Refusal(()=>BetaDelivery.RefreshLease("hwid"),null));
            Assert.Null(CloudClient.SessionToken);
        }
        [Fact]
        public void EnsureClientEndsWithTheRefusalAndWritesNothing(){
            string game=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(game);
            try{
                Assert.Equal("Доступ к Beta запрещён",Refusal(()=>BetaDelivery.EnsureClient(game,()=>false,(done,total)=>{}),"token"));
                // The refusal must come before any file or folder is created in the game
                // directory.
                Assert.Empty(Directory.GetFileSystemEntries(game));
            }finally{Directory.Delete(game,true);}
        }
        [Fact]
        public void DownloadToStreamThrowsOnTheRefusal(){
            Assert.Equal("Сервер ответил кодом 403",Refusal(()=>CloudClient.DownloadToStream("/api/v2/client/chunk?release=r&i=0",new MemoryStream(),null,()=>false),"token"));
        }
        [Fact]
        public void DownloadToStreamHandsOnAChunkedBody(){
            var server=FreePort();
            var thread=new Thread(delegate(){
                using(TcpClient client=server.AcceptTcpClient())using(NetworkStream stream=client.GetStream()){
                    // Reads request lines until the blank line that ends the headers, then replies
                    // with a chunked body.
                    var reader=new StreamReader(stream,Encoding.ASCII);while(reader.ReadLine().Length>0){}
                    byte[] response=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nhel\r\n2\r\nlo\r\n0\r\n\r\n");stream.Write(response,0,response.Length);
                }
            });thread.Start();
            try{
                CloudClient.BaseAddress=new Uri("http://127.0.0.1:"+((IPEndPoint)server.LocalEndpoint).Port+"/");
                var output=new MemoryStream();long lastDone=0,lastTotal=0;
                CloudClient.DownloadToStream("/api/v2/client/chunk?release=r&i=0",output,(done,total)=>{lastDone=done;lastTotal=total;},()=>false);
                // A chunked body has no declared length, so the total reported is -1.
                Assert.Equal("hello",Encoding.ASCII.GetString(output.ToArray()));Assert.Equal(5,lastDone);Assert.Equal(-1,lastTotal);
            }finally{thread.Join();server.Stop();}
        }
    }
}
