/*
 * Runs sign-in, report parsing, ticket storage and ClientId enrichment through the services
 * resolved from the app's container, against the portal from PortalStandInFixture. The worker is
 * disabled, so no background cycle touches the accounts; InitializeAsync calls CreateClient only
 * to start the host. AddAccountAsync saves a company and an account whose PasswordEncrypted is the
 * Base64 of the UTF-8 password. The first test follows the whole path: login yields a session and
 * report URL, then the HTML is parsed, imported for a company storing to both targets, and
 * enriched from the PNR page.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Tests;

/// <summary>Sign-in, report and ClientId through the services as the program registers them, against the portal stand-in.</summary>
public class ValridexGdsServiceTests : IClassFixture<PortalStandInFixture>, IAsyncLifetime
{
    private readonly PortalStandInFixture _portal;
    private readonly AppFactory _app = new(new()
    {
        ["ValridexOptions:ChromeDriverPath"] = "/usr/bin/chromedriver",
        ["ValridexOptions:WorkerEnabled"] = "false",
    });

    public ValridexGdsServiceTests(PortalStandInFixture portal) => _portal = portal;

    public Task InitializeAsync() { _app.CreateClient(); return Task.CompletedTask; }
    public async Task DisposeAsync() => await _app.DisposeAsync();

    private async Task<ValridexSign> AddAccountAsync(string user, string password, Company company)
    {
        await using var db = _app.NewDb();
        db.Companies.Add(company);
        var sign = new ValridexSign
        {
            Company = company, Username = user, Currency = "USD", LoginUrl = _portal.LoginUrl,
            PasswordEncrypted = Convert.ToBase64String(Encoding.UTF8.GetBytes(password)),
        };
        db.ValridexSigns.Add(sign);
        await db.SaveChangesAsync();
        return sign;
    }

    [Fact]
    public async Task SignIn_ReadsTheDaysReport_StoresIt_AndFillsClientIdsInMySqlAndSqlite()
    {
        var sqlite = TestDatabase.TempFile("db");
        var account = await AddAccountAsync("agent1", "pass1", new Company { Name = "ألفا", StorageTarget = TicketStorage.Both, SqlitePath = sqlite });
        var today = DateOnly.FromDateTime(DateTime.Today);

        using var scope = _app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var login = await sp.GetRequiredService<IValridexGdsService>().LoginAndBuildReportUrlAsync(account, today, CancellationToken.None);
        // The session stays open, because enrichment reuses it further down; it is disposed when
        // the test ends.
        using var session = login.Session;
        Assert.True(login.Success, login.ErrorMessage);
        // The report URL ends with the session id, then '$', the account id, '*' and the currency.
        Assert.Matches($@"/Valridex/VARS/Agent/Viewer\.aspx\?t=html&varssessionid=\w+\${account.Id}\*USD$", login.ReportUrl);

        // A plain HttpClient with no cookies reads the report, so the URL on its own is enough to
        // fetch it.
        var html = await new HttpClient().GetStringAsync(login.ReportUrl);
        var rows = sp.GetRequiredService<IVidcomHtmlParser>().Parse(html, account.Id, account.Currency);
        Assert.Equal(new[] { "8340464960", "022-8340464961" }, rows.Select(r => r.Ticket));
        // Both rows carry the same total, balance and currency taken from the report.
        Assert.All(rows, r => Assert.Equal((1318m, -4500m, "USD"), (r.Total, r.Balance, r.Curr)));

        // The parser fills SignId and Curr but not CompId, so CompId is set here before the
        // import.
        rows.ForEach(r => r.CompId = account.CompId);
        // ImportAsync returns the number of rows stored, 2 here.
        Assert.Equal(2, await sp.GetRequiredService<IVidcomImportService>().ImportAsync(rows, account.Company!, CancellationToken.None));

        // The PNR page URL is the report URL with its page part swapped, keeping the session
        // query.
        var pnrUrl = login.ReportUrl!.Replace("Viewer.aspx?t=html&", "res/pnr.aspx?page=1.1&");
        var enriched = await sp.GetRequiredService<IPnrEnrichmentService>()
            .EnrichClientIdsAsync(session!, pnrUrl, account.Id, account.Company!, CancellationToken.None);
        Assert.Equal(2, enriched);

        await using var db = _app.NewDb();
        // ADDRESS2 wins over a later line; without ADDRESS2/3 the last marker counts.
        Assert.Equal(new[] { ("PNRA01", "222", true), ("PNRB02", "555", true) },
            (await db.VidcomData.OrderBy(x => x.Pnr).ToListAsync()).Select(x => (x.Pnr, x.ClientId, x.IsUpdated)));

        // The SQLite copy in valridex_data has the same ClientIds, with IsUpdated set to 1.
        Assert.Equal("PNRA01=222/1,PNRB02=555/1", TestDatabase.SqliteScalar(sqlite,
            "SELECT group_concat(Pnr || '=' || ClientId || '/' || IsUpdated, ',') FROM (SELECT * FROM valridex_data ORDER BY Pnr)"));
    }

    [Fact]
    public async Task SignIn_WithWrongOrEmptyPassword_GivesThePortalsRefusal()
    {
        var account = await AddAccountAsync("agent1", "wrong", new Company { Name = "بيتا" });
        using var scope = _app.Services.CreateScope();
        var gds = scope.ServiceProvider.GetRequiredService<IValridexGdsService>();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var login = await gds.LoginAndBuildReportUrlAsync(account, today, CancellationToken.None);

        // A refused sign-in gives no session to dispose, and it reports the portal's own refusal
        // text.
        Assert.False(login.Success);
        Assert.Null(login.Session);
        Assert.Equal("رفضت Valridex الدخول: Invalid sign code or password", login.ErrorMessage);

        // An empty password: the login page refuses it with an alert.
        account = await AddAccountAsync("agent1", "", new Company { Name = "جاما" });
        login = await gds.LoginAndBuildReportUrlAsync(account, today, CancellationToken.None);
        Assert.Equal("رفضت صفحة الدخول البيانات: Enter the sign code and the password", login.ErrorMessage);
    }
}
