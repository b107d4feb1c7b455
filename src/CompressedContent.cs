/*
 * Wraps a response body so it is gzip- or deflate-compressed while it is sent. The constructor
 * copies the inner headers and marks the encoding, and serializing pipes the inner content through
 * a compressing stream.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BxServiceBroker
{
    /// <summary>The content gzip or deflate compressed as asked, with Content-Encoding; any other encoding leaves it as it is.</summary>
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent originalContent;
        private readonly string encodingType;

        public CompressedContent(HttpContent content, string encodingType)
        {
            originalContent = content;
            // Lower-cased so that "GZIP" matches "gzip"; a null encodingType throws here.
            this.encodingType = encodingType.ToLowerInvariant();

            foreach (var header in originalContent.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            // The copied length would be the uncompressed size, so it is cleared.
            Headers.ContentLength = null;
            if (this.encodingType == "gzip" || this.encodingType == "deflate")
                Headers.ContentEncoding.Add(this.encodingType);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            Stream target = stream;
            if (encodingType == "gzip")
                target = new GZipStream(stream, CompressionMode.Compress, leaveOpen: true);
            else if (encodingType == "deflate")
                target = new DeflateStream(stream, CompressionMode.Compress, leaveOpen: true);

            await originalContent.CopyToAsync(target);
            // Disposing the compressor writes its final block, and leaveOpen keeps the response
            // stream open afterwards.
            if (target != stream)
                target.Dispose();
        }
    }
}
