// Stand-in for the WebApi compression packages (System.Net.Http.Extensions.Compression.Core,
// Microsoft.AspNet.WebApi.Extensions.Compression.Server), not served here.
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
    public interface ICompressor
    {
        string EncodingType { get; }

        byte[] Compress(byte[] data);
    }
}

namespace System.Net.Http.Extensions
{
    public abstract class Compressor : ICompressor
    {
        public abstract string EncodingType { get; }

        protected abstract Stream CreateStream(Stream output);

        public byte[] Compress(byte[] data)
        {
            var output = new MemoryStream();
            using (var stream = CreateStream(output))
            {
                stream.Write(data, 0, data.Length);
            }

            return output.ToArray();
        }
    }
}

namespace System.Net.Http.Extensions.Compression.Core.Compressors
{
    public class GZipCompressor : Compressor
    {
        public override string EncodingType => "gzip";

        protected override Stream CreateStream(Stream output) => new GZipStream(output, CompressionMode.Compress);
    }

    public class DeflateCompressor : Compressor
    {
        public override string EncodingType => "deflate";

        protected override Stream CreateStream(Stream output) => new DeflateStream(output, CompressionMode.Compress);
    }
}

namespace Microsoft.AspNet.WebApi.Extensions.Compression.Server
{
    /// <summary>Compresses a reply of at least the threshold with the first compressor that Accept-Encoding names.</summary>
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
            var accepted = request.Headers.AcceptEncoding.Where(e => e.Quality != 0).Select(e => e.Value.ToLowerInvariant()).ToList();
            var compressor = compressors.FirstOrDefault(c => accepted.Contains(c.EncodingType));
            var body = compressor == null || response.Content == null ? null : await response.Content.ReadAsByteArrayAsync();

            if (body?.Length >= threshold)
            {
                var content = new ByteArrayContent(compressor.Compress(body));
                foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length"))
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                content.Headers.ContentEncoding.Add(compressor.EncodingType);
                response.Content = content;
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
