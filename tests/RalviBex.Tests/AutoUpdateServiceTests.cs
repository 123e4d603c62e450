/*
 * Drives AutoUpdateService.TryUpdateAsync over a fake HTTP layer. Routes is both the
 * IHttpClientFactory and the handler, and it answers only the URLs in its table, with 404 for
 * anything else. CheckAsync builds a latest-release JSON for a tag that lists the given asset
 * URLs, serves it at the release API URL for repository owner/releases, and runs one check in
 * Production with auto-update on. It returns whether an update started, along with the status
 * snapshot.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RalviBex.Services;

namespace RalviBex.Tests;

/// <summary>The update check through an IHttpClientFactory that answers GitHub's release API from a table of URLs.</summary>
public class AutoUpdateServiceTests
{
    private const string Zip = "RalviBex-win-x64.zip";
    /// <summary>
    /// The service's download location; the tests assert that nothing is left here after a refusal.
    /// </summary>
    private static readonly string ZipPath = Path.Combine(AppContext.BaseDirectory, "updates", Zip);

    private sealed class Routes(Dictionary<string, byte[]> answers) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler: false keeps the shared Routes handler alive when the service disposes a
        /// client it created.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answers.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private static async Task<(bool Started, UpdateStatusSnapshot Status)> CheckAsync(string tag, Dictionary<string, byte[]> assets)
    {
        // Each asset's name is the text after the last '/', so a URL ending in the zip's file name
        // lists an asset with that name.
        var release = JsonSerializer.Serialize(new
        {
            tag_name = tag,
            assets = assets.Keys.Select(url => new { name = url[(url.LastIndexOf('/') + 1)..], browser_download_url = url }),
        });
        // Copies the asset answers and adds the release document, so one table serves every
        // request of the check.
        var answers = new Dictionary<string, byte[]>(assets)
        {
            ["https://api.github.com/repos/owner/releases/releases/latest"] = Encoding.UTF8.GetBytes(release),
        };
        var updater = new AutoUpdateService(
            Options.Create(new ValridexOptions { AutoUpdateEnabled = true, UpdateRepository = "owner/releases" }),
            new Routes(answers), new HostingEnvironment { EnvironmentName = "Production" },
            NullLogger<AutoUpdateService>.Instance);
        var started = await updater.TryUpdateAsync(CancellationToken.None);
        return (started, updater.GetSnapshot());
    }

    /// <summary>
    /// One major version above the running one, so the release always counts as newer; a current
    /// 3.x gives v4.0.0.
    /// </summary>
    private static string Newer => $"v{AutoUpdateService.CurrentVersion.Major + 1}.0.0";

    [Fact]
    public async Task SameVersion_IsUpToDate()
    {
        var (started, status) = await CheckAsync("v" + AutoUpdateService.CurrentVersionText, []);

        Assert.False(started);
        Assert.Equal(("البرنامج محدَّث", false, AutoUpdateService.CurrentVersionText), (status.Message, status.IsError, status.LatestVersion));
    }

    [Fact]
    public async Task NewerRelease_WithoutItsChecksum_IsRefused_AndAWrongChecksumDeletesTheDownload()
    {
        var zipUrl = "https://github.com/owner/releases/download/x/" + Zip;
        // The release offers the zip but no .sha256 asset, so the update is refused before any
        // file is kept.
        var (started, status) = await CheckAsync(Newer, new() { [zipUrl] = [1, 2, 3] });
        Assert.False(started);
        Assert.Equal(($"الإصدار {Newer} لا يحتوي {Zip} وملف بصمته .sha256", true), (status.Message, status.IsError));
        Assert.False(File.Exists(ZipPath));

        // A hash of different bytes, written in the "hash  name" layout, so the checksum file is
        // well formed but does not match the bytes 1, 2, 3 that were downloaded.
        var wrong = Convert.ToHexString(SHA256.HashData(new byte[] { 9 }));
        (started, status) = await CheckAsync(Newer, new() { [zipUrl] = [1, 2, 3], [zipUrl + ".sha256"] = Encoding.UTF8.GetBytes(wrong + "  " + Zip) });
        Assert.False(started);
        Assert.Equal(($"بصمة ملف التحديث {Newer} غير مطابقة - لم يُثبَّت", true), (status.Message, status.IsError));
        Assert.False(File.Exists(ZipPath));
    }
}
