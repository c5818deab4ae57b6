/*
 * HTTP request body that gzip-compresses a stream as it is written to the transport, with no
 * compressed copy held in memory.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace RemoteProxies
{
    /// <summary>Content for sending large files with GZip compression.</summary>
    internal class GZipStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly int bufferSize;

        public GZipStreamContent(Stream content, int bufferSize)
        {
            this.content = content;
            this.bufferSize = bufferSize;

            Headers.ContentEncoding.Add("gzip");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            if (content.CanSeek)
            {
                content.Position = 0;
            }

            GZipStream compressedContent = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true);
            return content
                .CopyToAsync(compressedContent, bufferSize)
                .ContinueWith(copy =>
                {
                    // Disposing writes the gzip trailer; leaveOpen keeps the transport stream open
                    // for HttpClient.
                    compressedContent.Dispose();
                    copy.GetAwaiter().GetResult(); // A failed read or write fails the upload.
                });
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            // An unknown length means no Content-Length header, so the body is sent chunked.
            return false;
        }
    }
}
