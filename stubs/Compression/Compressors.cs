// Stand-in for the WebApi compression packages, not served here.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Extensions;
using System.Net.Http.Extensions.Compression.Core.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http.Extensions.Compression.Core.Interfaces
{
    /// <summary>
    /// The library's ICompressor compresses and decompresses through asynchronous Compress and
    /// Decompress methods over a source and a destination stream; in this stub it only wraps an
    /// output stream for compression.
    /// </summary>
    public interface ICompressor
    {
        string EncodingType { get; }

        Stream CreateStream(Stream output);
    }
}

namespace System.Net.Http.Extensions.Compression.Core.Compressors
{
    public class GZipCompressor : ICompressor
    {
        public string EncodingType => "gzip";

        public Stream CreateStream(Stream output) => new GZipStream(output, CompressionMode.Compress);
    }

    public class DeflateCompressor : ICompressor
    {
        public string EncodingType => "deflate";

        public Stream CreateStream(Stream output) => new DeflateStream(output, CompressionMode.Compress);
    }
}

namespace System.Net.Http.Extensions
{
    public static class HttpContentExtensions
    {
        public static HttpContent Compress(this HttpContent content, byte[] body, ICompressor compressor)
        {
            var output = new MemoryStream();
            using (var stream = compressor.CreateStream(output))
            {
                stream.Write(body, 0, body.Length);
            }

            var compressed = new ByteArrayContent(output.ToArray());
            foreach (var header in content.Headers.Where(h => h.Key != "Content-Length"))
            {
                compressed.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            compressed.Headers.ContentEncoding.Add(compressor.EncodingType);
            return compressed;
        }
    }
}

namespace Microsoft.AspNet.WebApi.Extensions.Compression.Server
{
    public class ServerCompressionHandler : DelegatingHandler
    {
        private readonly int threshold;
        private readonly ICompressor[] compressors;

        public ServerCompressionHandler(int threshold, params ICompressor[] compressors)
        {
            this.threshold = threshold;
            this.compressors = compressors;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            var compressor = compressors.FirstOrDefault(c => request.Headers.AcceptEncoding.Any(e => e.Value == c.EncodingType && e.Quality != 0));
            var body = compressor == null || response.Content == null ? null : await response.Content.ReadAsByteArrayAsync();

            if (body?.Length >= threshold)
            {
                response.Content = response.Content.Compress(body, compressor);
            }

            return response;
        }
    }
}

namespace Microsoft.AspNet.WebApi.Extensions.Compression.Server.Owin
{
    public class OwinServerCompressionHandler : ServerCompressionHandler
    {
        public OwinServerCompressionHandler(int threshold, params ICompressor[] compressors)
            : base(threshold, compressors)
        {
        }

        public OwinServerCompressionHandler(params ICompressor[] compressors)
            : base(860, compressors)
        {
        }
    }
}
