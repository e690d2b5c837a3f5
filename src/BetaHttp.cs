/*
 * Parses an HTTP/1.x response from a raw stream: status line, headers, then a body copied to
 * output. The body is read as chunked, bounded by Content-Length, or read until the connection
 * closes. ReadLine and Copy are the two primitives; progress gets the running byte count and the
 * declared length, or -1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace DrunLauncher {
    public static class BetaHttp {
        /// <summary>
        /// Reads bytes until CR LF and returns them as ASCII without the pair; a bare LF does not
        /// end a line. More than 65536 bytes or the end of the stream throws.
        /// </summary>
        static string ReadLine(Stream stream) {
            using (MemoryStream line = new MemoryStream()) {
                int previous = -1;
                for (int i = 0; i < 65536; i++) {
                    int b = stream.ReadByte();
                    if (b < 0) throw new EndOfStreamException();
                    if (previous == 13 && b == 10) {
                        byte[] data = line.ToArray();
                        return Encoding.ASCII.GetString(data, 0, data.Length - 1);
                    }
                    line.WriteByte((byte)b);
                    previous = b;
                }
                throw new IOException("HTTP header too large");
            }
        }
        /// <summary>
        /// Copies exactly count bytes, checking cancel before each 64 KiB read; completed is shared
        /// across calls so chunked bodies report a running total.
        /// </summary>
        static void Copy(Stream input, Stream output, long count, Func<bool> cancel, Action<long> update, ref long completed) {
            byte[] buffer = new byte[65536];
            while (count > 0) {
                if (cancel != null && cancel()) throw new OperationCanceledException("Загрузка отменена");
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0) throw new EndOfStreamException();
                output.Write(buffer, 0, read);
                completed += read;
                count -= read;
                update(completed);
            }
        }
        public static int ReadResponse(Stream input, Stream output, Action<long,long> progress, Func<bool> cancel) {
            string status=ReadLine(input);string[] statusParts=status.Split(' ');int code;
            // The code is the second space-separated token, e.g. 200 from HTTP/1.1 200 OK.
            if(statusParts.Length<2 || !int.TryParse(statusParts[1],out code))throw new IOException("Invalid HTTP status");
            var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);string line;int headerBytes=0;
            // Header text is capped at 64 KiB; lines with no name before a colon are skipped, and
            // a repeated header keeps its last value.
            while((line=ReadLine(input)).Length>0){headerBytes+=line.Length;if(headerBytes>65536)throw new IOException("HTTP headers too large");int separator=line.IndexOf(':');if(separator>0)headers[line.Substring(0,separator)]=line.Substring(separator+1).Trim();}
            long length=-1;string value;long completed=0;
            // A Content-Length that does not parse leaves length at -1, so the body runs until the
            // connection closes, as when no length is given.
            if(headers.TryGetValue("Content-Length",out value)&&!long.TryParse(value,out length))length=-1;
            Action<long> update=delegate(long n){if(progress!=null)progress(n,length);};
            // Chunked encoding takes precedence over Content-Length.
            if(headers.TryGetValue("Transfer-Encoding",out value) && value.IndexOf("chunked",StringComparison.OrdinalIgnoreCase)>=0){
                while(true){
                    string sizeLine=ReadLine(input).Split(';')[0];long size;
                    // The size is hex with any extensions after ; dropped, limited to 1 GiB; a
                    // zero chunk ends the body after skipping trailers.
                    if(!long.TryParse(sizeLine,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out size) || size<0 || size>1073741824)throw new IOException("Invalid HTTP chunk");
                    if(size==0){while(ReadLine(input).Length>0){}break;}
                    Copy(input,output,size,cancel,update,ref completed);
                    if(ReadLine(input).Length!=0)throw new IOException("Invalid chunk delimiter");
                }
            }else if(length>=0){
                Copy(input,output,length,cancel,update,ref completed);
            }else{
                byte[] buffer=new byte[65536];int read;
                while((read=input.Read(buffer,0,buffer.Length))>0){if(cancel!=null&&cancel())throw new OperationCanceledException();output.Write(buffer,0,read);completed+=read;update(completed);}
            }
            // Any status is returned, and the body is written to output whatever the code.
            return code;
        }
    }
}
