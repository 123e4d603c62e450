/*
 * Builds the dashboard page by combining database counts with a live snapshot from
 * WorkerStatusService, and lets the user ask that service to run, pause or resume reading.
 * OnGetAsync takes the snapshot first, then loads companies, signs filtered by CompId, per-sign
 * ticket aggregates, scoped counters and the ten newest runs, joining them in memory by sign id.
 * Each post handler stores a TempData message and redirects, so the GET runs again with fresh
 * data. Ago and Duration turn times into short Arabic text for the page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Pages;

// Per-account, per-platform row shown in the dashboard table. One row per
// Valridex sign — so a company with both CRECOM and IFTA shows up twice.
public class DashboardAccountRow
{
    /// <summary>
    /// Sign id, used as the key into both the ticket aggregates and the background service's
    /// per-account status.
    /// </summary>
    public int     Id            { get; init; }
    public string  Company       { get; init; } = "";
    public bool    CompanyActive { get; init; }
    public string  Username      { get; init; } = "";
    public string  Platform      { get; init; } = ""; // "CRECOM" | "IFTA"
    public bool    IsActive      { get; init; }
    /// <summary>
    /// Filled from SearchCursorDate, falling back to the sign's StartDate when the cursor is still
    /// null.
    /// </summary>
    public DateTime? Cursor      { get; init; }
    public DateTime? LastInsertedDate { get; init; }

    /// <summary>
    /// The three counts are zero when the sign has no tickets at all.
    /// </summary>
    public int Total { get; init; }
    public int TodayTotal { get; init; }
    /// <summary>
    /// Number of this sign's tickets whose IsUpdated flag is still false.
    /// </summary>
    public int PendingClientIds { get; init; }
    /// <summary>Live status from the background service.</summary>
    public AccountRunInfo? Run { get; init; }
}

/// <summary>
/// One line of the recent-runs list, with the run's sign id resolved to a platform and username
/// where possible.
/// </summary>
public class DashboardRunRow
{
    public DateTime InsertedDate { get; init; }
    public string Platform { get; init; } = "";
    public string Account  { get; init; } = "";
    public DateTime? StartDate { get; init; }
    public int? TotalRow { get; init; }
    public int RowCount { get; init; }
}

public class IndexModel : PageModel
{
    private readonly ValridexDbContext      _db;
    private readonly WorkerStatusService   _status;

    public WorkerStatusSnapshot Status        { get; private set; } = null!;
    public List<DashboardAccountRow> Accounts { get; private set; } = new();
    public List<DashboardRunRow>     RecentRuns { get; private set; } = new();
    public List<Company>             Companies  { get; private set; } = new();

    // Company filter — null means "all".
    [BindProperty(SupportsGet = true)]
    public int? CompId { get; set; }

    /// <summary>
    /// Counts only signs that are active and belong to an active company, within the current CompId
    /// filter.
    /// </summary>
    public int ActiveAccounts =>
        Accounts.Count(a => a.IsActive && a.CompanyActive);

    public int TotalTickets       { get; private set; }
    public int TicketsIssuedToday { get; private set; }
    public int TicketsImportedToday { get; private set; }
    public int PendingClientIds   { get; private set; }
    public DateTime? LastReadAt   { get; private set; }

    public IndexModel(ValridexDbContext db, WorkerStatusService status)
    {
        _db = db;
        _status = status;
    }

    public async Task OnGetAsync()
    {
        Status = _status.GetSnapshot();

        // Local midnight; it drives both the issue-date prefix and the InsertedDate cut-off for
        // imports today.
        var today = DateTime.Today;
        // Valridex's IssueDate is a string "dd/MM/yyyy" — convert for the prefix match.
        var todayIssuePrefix = today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        // ── Companies dropdown ──
        Companies = await _db.Companies.AsNoTracking().OrderBy(c => c.Id).ToListAsync();

        // ── Accounts table (live, current company filter) ──
        // Each row is one Valridex sign (= one company+platform pair).
        var accRows = await _db.ValridexSigns.AsNoTracking()
            .Where(a => CompId == null || a.CompId == CompId)
            .OrderBy(a => a.CompId).ThenBy(a => a.Username)
            .Select(a => new
            {
                a.Id,
                Company       = a.Company!.Name,
                CompanyActive = a.Company!.IsActive,
                a.Username,
                a.LoginUrl,
                a.IsActive,
                Cursor        = a.SearchCursorDate,
                a.StartDate,
                a.LastInsertedDate,
            })
            .ToListAsync();

        // Per-sign ticket counts.
        var ticketStats = await _db.VidcomData.AsNoTracking()
            .Where(x => CompId == null || x.CompId == CompId)
            .Where(x => x.SignId != null)
            .GroupBy(x => x.SignId!.Value)
            .Select(g => new
            {
                SignId  = g.Key,
                Total   = g.Count(),
                Today   = g.Count(x => x.IssueDate != null && x.IssueDate.StartsWith(todayIssuePrefix)),
                Pending = g.Count(x => !x.IsUpdated),
            })
            .ToDictionaryAsync(x => x.SignId);

        // Joined in memory because ticket stats and live status come from separate sources keyed
        // by sign id.
        Accounts = accRows.Select(a =>
        {
            // When the sign has no tickets, s stays null and the counts below fall back to zero.
            ticketStats.TryGetValue(a.Id, out var s);
            // run is null when the background service holds no entry for this sign.
            Status.Accounts.TryGetValue(a.Id, out var run);
            return new DashboardAccountRow
            {
                Id              = a.Id,
                Company         = a.Company,
                CompanyActive   = a.CompanyActive,
                Username        = a.Username,
                Platform        = ValridexSign.PlatformFromUrl(a.LoginUrl),
                IsActive        = a.IsActive,
                Cursor          = a.Cursor ?? a.StartDate,
                LastInsertedDate = a.LastInsertedDate,
                Total           = s?.Total ?? 0,
                TodayTotal      = s?.Today ?? 0,
                PendingClientIds = s?.Pending ?? 0,
                Run             = run,
            };
        }).ToList();

        // Scoped counters
        TotalTickets = await _db.VidcomData.CountAsync(x =>
            CompId == null || x.CompId == CompId);
        // Matches by text prefix, so an IssueDate starting with today's dd/MM/yyyy string counts
        // whatever follows it.
        TicketsIssuedToday = await _db.VidcomData.CountAsync(x =>
            (CompId == null || x.CompId == CompId) &&
            x.IssueDate != null && x.IssueDate.StartsWith(todayIssuePrefix));

        // Counts rows stored since local midnight, unlike the line above, which counts tickets
        // issued today.
        TicketsImportedToday = await _db.VidcomData.CountAsync(x =>
            (CompId == null || x.CompId == CompId) && x.InsertedDate >= today);

        // Summed from the per-sign rows, so tickets with a null SignId are left out, unlike
        // TotalTickets.
        PendingClientIds = Accounts.Sum(a => a.PendingClientIds);
        // Max over nullable dates gives null when there are no accounts or none has a
        // LastInsertedDate.
        LastReadAt       = Accounts.Max(a => a.LastInsertedDate);

        // ── Recent runs ──
        // VedcomRuns.SignId references ValridexSigns.Id.
        var names = accRows.ToDictionary(
            a => a.Id.ToString(),
            a => (username: a.Username, plat: ValridexSign.PlatformFromUrl(a.LoginUrl)));

        // Keys are string ids because VedcomRuns.SignId is compared as a string; with no company
        // filter the sign filter is skipped and runs for any sign appear.
        var signIds = names.Keys.ToList();
        var runs = await _db.VedcomRuns.AsNoTracking()
            .Where(r => CompId == null || signIds.Contains(r.SignId))
            .OrderByDescending(r => r.InsertedDate)
            .Take(10)
            .ToListAsync();

        // A run whose sign is not among the loaded signs shows "—" as platform and "#" plus its
        // raw SignId as account.
        RecentRuns = runs.Select(r => new DashboardRunRow
        {
            InsertedDate = r.InsertedDate,
            Platform = r.SignId != null && names.TryGetValue(r.SignId, out var p) ? p.plat : "—",
            Account  = r.SignId != null && names.TryGetValue(r.SignId, out var n) ? n.username : $"#{r.SignId}",
            StartDate = r.StartDate,
            TotalRow = r.TotalRow,
            RowCount = r.RowCount,
        }).ToList();
    }

    public IActionResult OnPostRunNow()
    {
        // A false result means a cycle is already running or a request is pending, which picks the
        // second message.
        var ok = _status.RequestRunNow();
        TempData["SuccessMessage"] = ok
            ? "تم طلب بدء دورة قراءة الآن، ستبدأ خلال لحظات."
            : "هناك دورة قراءة جارية بالفعل أو طلب سابق قيد التنفيذ.";
        // Redirecting after the post keeps a browser refresh from resubmitting it; TempData
        // carries the message across the redirect.
        return RedirectToPage();
    }

    public IActionResult OnPostPause()
    {
        // Read before pausing so the message reflects whether a cycle was in progress when the
        // pause was asked for.
        var wasRunning = _status.GetSnapshot().IsCycleRunning;
        _status.RequestPause();
        TempData["SuccessMessage"] = wasRunning
            ? "سيتوقف البرنامج بعد انتهاء الدورة الحالية لكل الحسابات."
            : "تم إيقاف القراءة مؤقتاً.";
        return RedirectToPage();
    }

    public IActionResult OnPostResume()
    {
        _status.Resume();
        TempData["SuccessMessage"] = "تم استئناف القراءة.";
        return RedirectToPage();
    }

    /// <summary>
    /// Picks the largest fitting unit and truncates it: 90 minutes ago gives TotalHours 1.5, shown
    /// as 1 hour; a future time has a negative diff and falls into the first branch.
    /// </summary>
    public static string Ago(DateTime? at)
    {
        if (at == null) return "—";
        var diff = DateTime.Now - at.Value;
        if (diff.TotalSeconds < 60) return "منذ لحظات";
        if (diff.TotalMinutes < 60) return $"منذ {(int)diff.TotalMinutes} دقيقة";
        if (diff.TotalHours < 24)   return $"منذ {(int)diff.TotalHours} ساعة";
        return $"منذ {(int)diff.TotalDays} يوم";
    }

    /// <summary>
    /// Shows the two leading units, e.g. 1 day 3 hours 20 minutes gives "1 day 3 hours", and 90
    /// seconds gives 1 minute 30 seconds.
    /// </summary>
    public static string Duration(TimeSpan? span)
    {
        if (span == null) return "—";
        var t = span.Value;
        if (t.TotalDays >= 1)    return $"{(int)t.TotalDays} يوم {t.Hours} ساعة";
        if (t.TotalHours >= 1)   return $"{(int)t.TotalHours} ساعة {t.Minutes} دقيقة";
        return $"{t.Minutes} د {t.Seconds} ث";
    }
}
