/*
 * Tests LicenseService and its effect on the reading worker, using the licence server from
 * PortalStandInFixture, which refuses the key. NewLicenseService builds a service from in-memory
 * configuration: a server URL with a key, or neither when the URL is null. StopReason(companyId)
 * gives the text that halts reading for a company, IsDisabled says whether it is halted, and
 * RefreshAsync contacts the server and keeps license.cache.json beside the program in step. The
 * fixture is shared across the class, so one server answers every test.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Tests;

/// <summary>
/// The licence check against the refusing licence stand-in (stubs/). One class, so the tests that
/// touch license.cache.json beside the program never run at the same time.
/// </summary>
public class LicenceCheckTests : IClassFixture<PortalStandInFixture>
{
    private const string Revoked = "مفتاح الترخيص غير صالح أو أُلغي - تواصل مع مزوّد البرنامج";
    private readonly PortalStandInFixture _stubs;
    /// <summary>
    /// One cache file for the whole program directory, which is why these tests must not run in
    /// parallel.
    /// </summary>
    private static readonly string CachePath = Path.Combine(AppContext.BaseDirectory, "license.cache.json");

    public LicenceCheckTests(PortalStandInFixture stubs) => _stubs = stubs;

    private static LicenseService NewLicenseService(string? serverUrl) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Licensing:ServerUrl"] = serverUrl,
            ["Licensing:ApiKey"] = serverUrl == null ? null : "stand-in-key",
        }).Build(),
        new HostingEnvironment { EnvironmentName = "Production" },
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        NullLogger<LicenseService>.Instance);

    [Fact]
    public async Task ReadingCycle_StoppedByTheRefusingLicenceServer_MarksReaderStatusAndReadsNoAccount()
    {
        // A full app whose licence settings point at the fixture's server, so the hosted worker's
        // cycles meet the refusal.
        await using var app = new AppFactory(new()
        {
            ["Licensing:ServerUrl"] = _stubs.BaseUrl,
            ["Licensing:ApiKey"] = "stand-in-key",
            ["ValridexOptions:ChromeDriverPath"] = "/usr/bin/chromedriver",
        });
        var client = app.CreateClient();
        var status = app.Get<WorkerStatusService>();
        var company = new Company { Name = "ألفا" };
        await using (var db = app.NewDb())
        {
            db.Companies.Add(company);
            db.ValridexSigns.Add(new ValridexSign
            {
                Company = company, Username = "agent1", Currency = "USD", LoginUrl = _stubs.LoginUrl,
                PasswordEncrypted = Convert.ToBase64String(Encoding.UTF8.GetBytes("pass1")),
            });
            await db.SaveChangesAsync();
        }

        // The host's first cycle may have run before the account existed: ask for another one.
        while (!status.RequestRunNow()) await Task.Delay(100);
        // Polls for up to 300 × 100 ms = 30 s until at least two cycles are counted and none is
        // running.
        for (var i = 0; i < 300 && status.GetSnapshot() is var s && (s.CycleCount < 2 || s.IsCycleRunning); i++)
            await Task.Delay(100);

        var snapshot = status.GetSnapshot();
        // The cycle stops with the company id and the revoked-key message, and it reads no
        // account.
        Assert.Equal($"القراءة موقوفة - الشركة {company.Id}: {Revoked}", snapshot.LastError);
        Assert.Empty(snapshot.Accounts);
        await using (var db = app.NewDb())
        {
            var reader = await db.ReaderStatuses.SingleAsync();
            // Reader row 1 is marked not running with a fresh CheckTime, and neither runs nor
            // ticket data were written.
            Assert.Equal((1, false), (reader.RunningId, reader.IsRunning));
            Assert.True(reader.CheckTime > DateTime.Now.AddMinutes(-1));
            Assert.Empty(await db.VedcomRuns.ToListAsync());
            Assert.Empty(await db.VidcomData.ToListAsync());
        }
        // The dashboard shows the same message, once its HTML is decoded.
        Assert.Contains(Revoked, WebUtility.HtmlDecode(await client.GetStringAsync("/")));
    }

    [Fact]
    public async Task Refresh_Refused401_RevokesAndDeletesTheCache_UnreachableServerStopsWithItsError()
    {
        // Writes a cache whose signature cannot verify, so the service must not use it.
        await File.WriteAllTextAsync(CachePath, "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}");
        var license = NewLicenseService(_stubs.BaseUrl);
        // A cache whose signature does not verify is not taken.
        Assert.Equal("لم يتم التحقق من الاشتراك بعد", license.StopReason(1));

        // The server refuses the key: the cache file is deleted, and the revoked message applies
        // to any company id, 2 included.
        await license.RefreshAsync(CancellationToken.None);
        Assert.False(File.Exists(CachePath));
        Assert.Equal(Revoked, license.StopReason(1));
        Assert.True(license.IsDisabled(2));
        // LastCheckAt is set even though the check ended in a refusal.
        Assert.NotNull(license.GetSnapshot().LastCheckAt);

        // No server answers at this URL, so the stop reason starts with the connection-failure
        // text followed by the error.
        var unreachable = NewLicenseService("http://127.0.0.1:9");
        await unreachable.RefreshAsync(CancellationToken.None);
        Assert.StartsWith("تعذّر الاتصال بسيرفر الاشتراكات: ", unreachable.StopReason(1));
    }

    [Fact]
    public async Task Unconfigured_InProduction_StopsEveryCompanyWithItsMessage()
    {
        // Without a URL and key in Production, every company id is stopped with the not-activated
        // message. The service is not in development mode, and LastCheckAt stays null because no
        // server was contacted.
        var license = NewLicenseService(null);
        await license.RefreshAsync(CancellationToken.None);

        Assert.StartsWith("البرنامج غير مفعّل", license.StopReason(1));
        Assert.StartsWith("البرنامج غير مفعّل", license.StopReason(7));
        var snapshot = license.GetSnapshot();
        Assert.False(snapshot.DevelopmentMode);
        Assert.Null(snapshot.LastCheckAt);
    }
}
