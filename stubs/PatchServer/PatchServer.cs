// Stand-in for the game's patch server (which can't be had): a small HTTPS server on 127.0.0.1 that
// serves a folder as it is, for the tests. PatchPublisher lays out that folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace VelbeTo.Stubs
{
    public sealed class PatchServer : IAsyncDisposable
    {
        /// <summary>The server's certificate is written here, in the current folder, before it starts.
        /// HTTPS clients trust it when the process starts with SSL_CERT_FILE=patchserver.pem.</summary>
        public const string TrustFile = "patchserver.pem";

        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(CreateCertificate);

        private readonly WebApplication _app;

        /// <summary>The server's address, ending in "/".</summary>
        public string Url { get; }

        private PatchServer(WebApplication app, string url)
        {
            _app = app;
            Url = url;
        }

        public static async Task<PatchServer> StartAsync(string root)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
                k.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate.Value)));
            var app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
                ServeUnknownFileTypes = true,
            });
            await app.StartAsync();
            return new PatchServer(app, app.Urls.First() + "/");
        }

        private static X509Certificate2 CreateCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllText(TrustFile, certificate.ExportCertificatePem());
            return certificate;
        }

        public ValueTask DisposeAsync() => _app.DisposeAsync();
    }
}
