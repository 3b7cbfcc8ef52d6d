using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace FormatConvert_Mobile.Tests
{
    /// <summary>A web site on 127.0.0.1 serving a folder's files, for the images and pages the app downloads.</summary>
    public sealed class WebSite : IAsyncDisposable
    {
        /// <summary>
        /// Running host, set by StartAsync; DisposeAsync assumes StartAsync has completed.
        /// </summary>
        WebApplication app;

        public string Folder { get; private set; }
        public string Url { get; private set; }

        public static async Task<WebSite> StartAsync()
        {
            var site = new WebSite { Folder = Directory.CreateTempSubdirectory("fc-site-").FullName };
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Removing log providers keeps server logging out of test output.
            builder.Logging.ClearProviders();
            site.app = builder.Build();
            site.app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(site.Folder) });
            await site.app.StartAsync();
            // The address is known only after start because of port 0. A trailing slash is added
            // so file names can be appended directly.
            site.Url = site.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
            return site;
        }

        /// <summary>
        /// Disposing stops the host but leaves the folder and its files on disk.
        /// </summary>
        public async ValueTask DisposeAsync() => await app.DisposeAsync();

        /// <summary>Writes a small PNG of one colour.</summary>
        public static string Png(string path, SKColor color)
        {
            using var bitmap = new SKBitmap(4, 2);
            bitmap.Erase(color);
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }
    }
}
