/*
 * Feeds canned responses from a MemoryStream to BetaHttp.ReadResponse and checks the returned
 * status, the body written out, the last progress report and the exceptions.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DrunLauncher.Tests {
    public class BetaHttpTests {
        static int Read(string response,MemoryStream output,Action<long,long> progress=null,Func<bool> cancel=null){
            return BetaHttp.ReadResponse(new MemoryStream(Encoding.ASCII.GetBytes(response)),output,progress,cancel);
        }
        /// <summary>
        /// Each case must write exactly "hello": a length of 5 stops before "EXTRA" and reports
        /// total 5. Chunked bodies with extensions and trailers, bodies read to close and the
        /// unparseable length "12abc" report total -1.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhelloEXTRA", 5L)]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3;name=x\r\nhel\r\n2\r\nlo\r\n0\r\nX-Trailer: 1\r\n\r\n", -1L)]
        [InlineData("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\nhello", -1L)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 12abc\r\n\r\nhello", -1L)]
        public void BodyArrivesWholeWithItsProgressTotal(string response,long total){
            var output=new MemoryStream();long lastDone=0,lastTotal=0;
            Assert.Equal(200,Read(response,output,(done,all)=>{lastDone=done;lastTotal=all;}));
            Assert.Equal("hello",Encoding.ASCII.GetString(output.ToArray()));
            Assert.Equal(5,lastDone);Assert.Equal(total,lastTotal);
        }
        /// <summary>
        /// The first has no status line; the second sends "helXX" where CRLF must follow the 3-byte
        /// chunk.
        /// </summary>
        [Theory]
        [InlineData("garbage\r\n\r\n")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nhelXX\r\n0\r\n\r\n")]
        public void MalformedResponseThrows(string response){
            Assert.Throws<IOException>(()=>Read(response,new MemoryStream()));
        }
        [Fact]
        public void CancelStopsTheBody(){
            // A cancel callback that is already true raises OperationCanceledException, not
            // IOException.
            Assert.Throws<OperationCanceledException>(()=>Read("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello",new MemoryStream(),null,()=>true));
        }
    }
}
