/*
 * Renders the app's pages through AppFactory's HttpClient and checks the decoded HTML.
 * InitializeAsync seeds two companies: _alpha stores tickets in MsSql, and _beta in both, with a
 * SQLite path. Each has one account (ids 11 and 12), tickets and a reading run. Every test gets a
 * new AppFactory, which DisposeAsync tears down. The tests cover CompId filtering, per-company
 * counters, creating a company by form post, and the dashboard buttons that act on
 * WorkerStatusService.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Tests;

public class PagesTests : IAsyncLifetime
{
    private readonly AppFactory _app = new();
    private HttpClient _client = null!;
    private Company _alpha = null!, _beta = null!;

    public async Task InitializeAsync()
    {
        _client = _app.CreateClient();
        await using var db = _app.NewDb();
        _alpha = new Company { Name = "ألفا", StorageTarget = TicketStorage.MsSql };
        _beta = new Company { Name = "بيتا", StorageTarget = TicketStorage.Both, SqlitePath = "/tmp/x.db" };
        db.Companies.AddRange(_alpha, _beta);
        await db.SaveChangesAsync();
        // IssueDate is stored as dd/MM/yyyy text, so today's tickets must use that format to count
        // as issued today.
        var today = DateTime.Today.ToString("dd/MM/yyyy");
        db.ValridexSigns.AddRange(
            new ValridexSign { Id = 11, CompId = _alpha.Id, Username = "alpha-user", PasswordEncrypted = "cA==", LoginUrl = "http://p.example/Alpha/VARS/Agent/login.aspx", StartDate = new DateTime(2026, 11, 2) },
            new ValridexSign { Id = 12, CompId = _beta.Id, Username = "beta-user", PasswordEncrypted = "cA==", LoginUrl = "http://p.example/Beta/VARS/Agent/login.aspx", IsActive = false });
        // Ticket 2 has an old issue date and IsUpdated true, so it counts toward _alpha's total
        // but not toward today or pending.
        db.VidcomData.AddRange(
            new VidcomData { CompId = _alpha.Id, SignId = 11, Ticket = "1", Pnr = "P1", IssueDate = today, InsertedDate = DateTime.Now },
            new VidcomData { CompId = _alpha.Id, SignId = 11, Ticket = "2", Pnr = "P2", IssueDate = "01/01/2020", InsertedDate = DateTime.Now, IsUpdated = true },
            new VidcomData { CompId = _beta.Id, SignId = 12, Ticket = "3", Pnr = "P3", IssueDate = today, InsertedDate = DateTime.Now });
        // VedcomRun.SignId is text, unlike the integer SignId on VidcomData.
        db.VedcomRuns.AddRange(
            new VedcomRun { SignId = "11", RowCount = 2, TotalRow = 7, InsertedDate = DateTime.Now, StartDate = new DateTime(2026, 11, 2) },
            new VedcomRun { SignId = "12", RowCount = 1, TotalRow = 9, InsertedDate = DateTime.Now });
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task Dashboard_ShowsWorkerCountersAccountsAndRunsOfTheChosenCompany()
    {
        var html = WebUtility.HtmlDecode(await _client.GetStringAsync($"/?CompId={_alpha.Id}"));

        Assert.Contains("alpha-user", html);
        Assert.Contains("Alpha", html);
        Assert.DoesNotContain("beta-user", html);
        // Counters of Alpha: 2 tickets, 1 issued today, 1 pending ClientId.
        Assert.Contains("<td>1</td><td>2</td><td>1</td>", html);
        // _alpha's run shows TotalRow 7, then RowCount 2. _beta's run (9, 1) must not appear when
        // filtering by _alpha.
        Assert.Contains("<td>7</td><td>2</td>", html);
        Assert.DoesNotContain("<td>9</td><td>1</td>", html);
        // The run's StartDate appears in year-month-day form.
        Assert.Contains("2026-11-02", html);
        // The sidebar: licence state (not configured here) and update state.
        Assert.Contains("البرنامج غير مفعّل", html);
        // This host is not in development mode, so the development label must be absent.
        Assert.DoesNotContain("وضع التطوير", html);
        Assert.Contains("الإصدار الحالي: " + AutoUpdateService.CurrentVersionText, html);
    }

    [Fact]
    public async Task AccountsAndCompaniesPages_ListWithFilterAndCounts()
    {
        var accounts = WebUtility.HtmlDecode(await _client.GetStringAsync($"/Airlines?CompId={_beta.Id}"));
        Assert.Contains("beta-user", accounts);
        Assert.Contains("http://p.example/Beta/VARS/Agent/login.aspx", accounts);
        Assert.DoesNotContain("alpha-user", accounts);

        var companies = WebUtility.HtmlDecode(await _client.GetStringAsync("/Companies"));
        // Each row lists id, name, active, then the account count, active account count and ticket
        // count, then storage. _alpha gives 1, 1, 2; _beta gives 1, 0, 1, because its only account
        // is inactive. The line break and indentation are matched literally.
        Assert.Contains($"<td>{_alpha.Id}</td><td>ألفا</td><td>نعم</td>\n            <td>1</td><td>1</td><td>2</td><td>MsSql</td>", companies);
        Assert.Contains($"<td>{_beta.Id}</td><td>بيتا</td><td>نعم</td>\n            <td>1</td><td>0</td><td>1</td><td>Both</td>", companies);
    }

    [Fact]
    public async Task CompaniesPage_CreatesCompanyAndRefusesEmptyName()
    {
        // A name of only whitespace is refused with the enter-a-name message.
        var refused = await AppFactory.PostFormAsync(_client, "/Companies", "",
            new() { ["NewCompany.Name"] = " ", ["NewCompany.StorageTarget"] = "0" });
        Assert.Contains("أدخل اسم الشركة", refused);

        // StorageTarget "1" is stored as TicketStorage.Sqlite, and the padded name is saved
        // trimmed.
        var created = await AppFactory.PostFormAsync(_client, "/Companies", "", new()
        {
            ["NewCompany.Name"] = " جاما ", ["NewCompany.StorageTarget"] = "1",
            ["NewCompany.SqlitePath"] = "/data/transfer.db", ["NewCompany.IsActive"] = "true"
        });

        await using var db = _app.NewDb();
        var company = await db.Companies.SingleAsync(c => c.Name == "جاما");
        Assert.Equal((TicketStorage.Sqlite, "/data/transfer.db", true), (company.StorageTarget, company.SqlitePath, company.IsActive));
        Assert.Contains($"تمت إضافة الشركة جاما برقم {company.Id}", created);
        // Two seeded companies plus the new one; the refused post saved nothing.
        Assert.Equal(3, await db.Companies.CountAsync());
    }

    [Fact]
    public async Task DashboardButtons_RunNowPauseResume()
    {
        var status = _app.Get<WorkerStatusService>();
        // The worker's first cycle runs at start; the buttons are tried once it waits.
        await WaitUntil(() => status.GetSnapshot() is { CycleCount: >= 1, IsCycleRunning: false, NextRunAt: not null });

        var runNow = await AppFactory.PostFormAsync(_client, "/", "RunNow");
        Assert.Contains("تم طلب بدء دورة قراءة الآن", runNow);
        // Run-now has to produce a further cycle and schedule another.
        await WaitUntil(() => status.GetSnapshot() is { CycleCount: >= 2, NextRunAt: not null });

        var pause = await AppFactory.PostFormAsync(_client, "/", "Pause");
        Assert.Contains("تم إيقاف القراءة مؤقتاً.", pause);
        await WaitUntil(() => status.GetSnapshot().IsPaused);
        Assert.Contains("موقوف منذ", WebUtility.HtmlDecode(await _client.GetStringAsync("/")));
        // While paused, RunNow is refused with the message for a cycle that is already running.
        Assert.Contains("هناك دورة قراءة جارية بالفعل", await AppFactory.PostFormAsync(_client, "/", "RunNow"));

        var resume = await AppFactory.PostFormAsync(_client, "/", "Resume");
        Assert.Contains("تم استئناف القراءة.", resume);
        // Resume clears both the paused and the pause-requested states and reschedules.
        await WaitUntil(() => status.GetSnapshot() is { IsPaused: false, PauseRequested: false, NextRunAt: not null });
    }

    /// <summary>
    /// Checks the condition every 100 ms, up to seconds × 10 times (600 checks for the default 60),
    /// then asserts it once more, so a timeout fails the test. It is internal so that other test
    /// classes can use it.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition, int seconds = 60)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
