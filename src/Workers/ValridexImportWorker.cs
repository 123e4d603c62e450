using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using RalviBex.Data;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Workers;

/// <summary>
/// BackgroundService الرئيسي:
/// كل دورة تقرأ الحسابات الفعّالة، تسجّل الدخول وتحسب رابط التقرير، تُنزّل تقرير الإصدارات وتحلّله،
/// وتحفظ التذاكر الجديدة، ثم تستخرج ClientId من صفحة الحجوزات (PNR).
///
/// الأمان الأساسي للتشغيل: كل حساب يُعالَج منفصلاً - فشل حساب لا يمنع البقية. أي فشل في دورة لا يمنع
/// الدورات اللاحقة.
///
/// وضع اللحاق (catch-up):
/// إن تقدّم مؤشر قراءة حساب (SearchCursorDate) من يوم سابق، أو تأجّلت حسابات لأن برنامج النقل يعمل،
/// فنختصر فترة الانتظار بين الدورات إلى CatchUpDelaySeconds بدل PollingIntervalMinutes.
/// </summary>
public class ValridexImportWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ValridexOptions _options;
    private readonly ILogger<ValridexImportWorker> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly WorkerStatusService _status;
    private readonly AutoUpdateService _updater;
    private readonly LicenseService _license;
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>ضُبط عندما تقدّم مؤشر قراءة حساب من يوم سابق لم يصل بعد ليومنا.</summary>
    private bool _advancedPastDay;

    /// <summary>ضُبط عندما تأجّل حساب واحد على الأقل لأن برنامج النقل يعمل حالياً أو ملف SQLite محجوز.</summary>
    private bool _lockedOut;

    public ValridexImportWorker(IServiceScopeFactory scopeFactory, IOptions<ValridexOptions> options,
        ILogger<ValridexImportWorker> logger, IHttpClientFactory httpClientFactory,
        WorkerStatusService status, AutoUpdateService updater, LicenseService license,
        IHostApplicationLifetime lifetime)
    {
        _scopeFactory = scopeFactory;
        _options = options.Value;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _status = status;
        _updater = updater;
        _license = license;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // القراءة من Valridex يمكن تعطيلها (مثلاً في الجهاز الذي تُدار منه الواجهة فقط)
        // من appsettings: ValridexOptions:WorkerEnabled = false
        if (!_options.WorkerEnabled)
        {
            _logger.LogWarning("القراءة من Valridex معطّلة (ValridexOptions:WorkerEnabled = false) - تعمل واجهة الويب فقط");
            _status.SetStep(null, "القراءة معطّلة من الإعدادات (WorkerEnabled = false)");
            return;
        }

        // A zero or negative setting is raised to the floor here, so PollingIntervalMinutes = 0
        // still waits 1 minute and CatchUpDelaySeconds = 3 still waits 10 seconds.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _options.PollingIntervalMinutes));
        var catchUpInterval = TimeSpan.FromSeconds(Math.Max(10, _options.CatchUpDelaySeconds));

        while (!stoppingToken.IsCancellationRequested)
        {
            // These flags describe only the cycle about to run. Clearing them here stops an
            // earlier catch-up from shortening later waits.
            _advancedPastDay = false;
            _lockedOut = false;

            try
            {
                await RunOnceAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "حدث خطأ غير متوقع أثناء دورة القراءة");
                _status.Error("خطأ عام في الدورة: " + ex.Message);
            }
            finally
            {
                // Runs even when the cycle throws, so the status never stays stuck on a running
                // cycle.
                _status.CycleFinished();
            }

            // تحديث التطبيق تلقائياً: بعد كل دورة نتحقق إن كان هناك إصدار أحدث
            if (!stoppingToken.IsCancellationRequested && await _updater.TryUpdateAsync(stoppingToken))
            {
                _status.SetStep(null, "جارٍ تثبيت تحديث جديد - سيعود البرنامج خلال دقيقة");
                // Stops the host and leaves the loop, so no further cycle starts once an update
                // has been accepted.
                _lifetime.StopApplication();
                return;
            }

            try
            {
                // وضع اللحاق: لا نترك يوماً قديماً معلّقاً حتى الدورة العادية التالية
                var nextDelay = _advancedPastDay || _lockedOut ? catchUpInterval : interval;
                if (_advancedPastDay)
                {
                    _logger.LogInformation("وضع اللحاق: توجد أيام سابقة لم تُقرأ بعد - الدورة التالية بعد {Seconds} ثانية", nextDelay.TotalSeconds);
                }
                // Cancellation during the wait is swallowed so the while condition ends the loop
                // instead of an exception.
                await _status.WaitForNextRunAsync(nextDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// دورة قراءة واحدة: تمرّ على كل الحسابات الفعّالة بالتتابع، والحساب الذي فشل لا يوقف البقية.
    /// </summary>
    private async Task RunOnceAsync(CancellationToken ct)
    {
        _status.CycleStarted();
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValridexDbContext>();
        var sqliteStore = scope.ServiceProvider.GetRequiredService<ISqliteTicketStore>();

        // نقرأ كل الحسابات الفعّالة عبر استعلام واحد ثم نعالجها بالتتابع
        var allAccounts = await db.ValridexSigns
            .Where(a => a.IsActive && a.Company.IsActive)
            .OrderBy(a => a.CompId).ThenBy(a => a.Id)
            .Select(a => new { a.Id, a.CompId, a.Company.StorageTarget, a.Company.SqlitePath })
            .ToListAsync(ct);

        // Must come before StopReason and IsDisabled, which read the refreshed license state.
        await _license.RefreshAsync(ct);

        // تُستبعَد من القراءة الشركات التي انتهت مدة اشتراكها (انظر LicenseService)،
        // ونشرح السبب في شريط الحالة
        var stopped = allAccounts
            .Select(a => a.CompId)
            .Distinct()
            .Select(id => (CompanyId: id, Reason: _license.StopReason(id)))
            .Where(x => x.Reason != null)
            .ToList();
        if (stopped.Count > 0)
        {
            allAccounts = allAccounts.Where(a => !_license.IsDisabled(a.CompId)).ToList();
            var stoppedText = string.Join("، ", stopped.Select(x => $"الشركة {x.CompanyId}: {x.Reason}"));
            _logger.LogWarning("[اشتراك] القراءة موقوفة - {Stopped}", stoppedText);
            _status.SetStep(null, "القراءة موقوفة - " + stoppedText);
            // The step is cleared when the cycle ends, so the reason is also kept as the last error.
            _status.Error("القراءة موقوفة - " + stoppedText);
        }

        _logger.LogInformation("عدد الحسابات الفعّالة: {Count}", allAccounts.Count);

        // Marked as running before the lock checks, and always cleared again in the finally block
        // below.
        await MarkRunningAsync(db, true, null, ct);

        // Paths that differ only in letter case share one reservation and one release.
        var sqliteFree = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        string? lastError = null;
        try
        {
            // إن كان برنامج النقل يعمل الآن على MySQL (IsButootaRead = 1) فلا نقرأ حسابات الشركات التي تحفظ فيها
            var mySqlFree = !await db.ReaderStatuses
                .AsNoTracking()
                .Where(x => x.RunningId == 1)
                .Select(x => x.IsButootaRead)
                .FirstOrDefaultAsync(ct);
            if (!mySqlFree)
            {
                _logger.LogWarning("[reader_status] برنامج النقل يعمل الآن على MySQL (IsButootaRead = 1) - لن نقرأ حسابات الشركات التي تحفظ فيها");
            }

            // نحجز ملفات SQLite للشركات التي تحفظ عندها (انظر SqliteTicketStore)،
            // حجز واحد لكل ملف مهما تكرّر في الحسابات
            foreach (var path in allAccounts
                .Where(a => a.StorageTarget != TicketStorage.MsSql && !string.IsNullOrWhiteSpace(a.SqlitePath))
                .Select(a => a.SqlitePath!)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // False means another program holds the file, and every account using it is
                    // postponed.
                    sqliteFree[path] = await sqliteStore.TryBeginReadAsync(path, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "[reader_status] تعذّر حجز ملف SQLite {Path}", path);
                    lastError = $"ملف SQLite {path}: {ex.Message}";
                    // A failed reservation counts as held, so the finally block never releases a
                    // file this cycle did not reserve.
                    sqliteFree[path] = false;
                }
            }

            // الحساب يحتاج MySQL حراً ما لم يحفظ في SQLite وحده، ويحتاج ملف SQLite محجوزاً له ما لم يحفظ في MySQL وحده
            var accounts = allAccounts
                .Where(a => (a.StorageTarget == TicketStorage.Sqlite || mySqlFree)
                    && (a.StorageTarget == TicketStorage.MsSql
                        || string.IsNullOrWhiteSpace(a.SqlitePath)
                        || sqliteFree.GetValueOrDefault(a.SqlitePath!)))
                .Select(a => a.Id)
                .ToList();

            // Any postponed account sets _lockedOut, which switches the next wait to the catch-up
            // interval.
            if (accounts.Count < allAccounts.Count)
            {
                _lockedOut = true;
                _status.SetStep(null, $"تأجيل {allAccounts.Count - accounts.Count} حساب لأن برنامج النقل يعمل (IsButootaRead = 1)");
            }

            // Each account error overwrites lastError, so only the last one reaches EndReadAsync
            // and reader_status.
            await ProcessAccountsAsync(accounts, ct, e => lastError = e);
        }
        finally
        {
            foreach (var path in sqliteFree.Where(x => x.Value).Select(x => x.Key))
            {
                try
                {
                    // Uses CancellationToken.None so a reserved file is still released when the
                    // cycle is being cancelled.
                    await sqliteStore.EndReadAsync(path, lastError, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[reader_status] تعذّر تحرير ملف SQLite {Path}", path);
                }
            }

            _status.SetStep(null, "تنظيف السجلات القديمة");
            await MarkRunningAsync(db, false, lastError, CancellationToken.None);
        }

        // Skipped when the cycle throws, because the exception leaves before this line.
        await CleanupOldRecordsAsync(db, ct);
    }

    /// <summary>
    /// تشغيل مجموعة حسابات بالتتابع مع عزل إخفاق كل واحد عن البقية (يُسجَّل الخطأ ثم ننتقل للحساب التالي).
    /// </summary>
    private async Task ProcessAccountsAsync(List<int> accountIds,
        CancellationToken ct, Action<string> setError)
    {
        var httpClient = _httpClientFactory.CreateClient(nameof(ValridexImportWorker));
        // One client serves every account in the cycle, so the timeout is set once, before any
        // request is sent.
        httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);

        foreach (var accountId in accountIds)
        {
            // Cancellation is checked only between accounts. A running account stops at its own
            // awaits.
            ct.ThrowIfCancellationRequested();
            try
            {
                var accountError = await ProcessAccountAsync(accountId, httpClient, ct);
                if (accountError != null)
                {
                    setError($"الحساب {accountId}: {accountError}");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // إلغاء مقصود للدورة كلها - لا نعدّه خطأ في الحساب
            }
            catch (Exception ex)
            {
                // الخطأ في هذا الحساب لا يوقف البقية ولا يوقف الدورات اللاحقة
                _logger.LogError(ex, "فشلت معالجة الحساب {Id} - سيتم الانتقال للحساب التالي", accountId);
                setError($"الحساب {accountId}: {ex.Message}");
                // The searched day is not known here, so the failure is recorded against today.
                _status.AccountFinished(accountId, new AccountRunInfo(DateTime.Now, false, DateOnly.FromDateTime(DateTime.Today), 0, 0, 0, ex.Message));
            }
        }
    }

    private async Task<string?> ProcessAccountAsync(int accountId, HttpClient httpClient,
        CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValridexDbContext>();
        var gds = scope.ServiceProvider.GetRequiredService<IValridexGdsService>();
        var parser = scope.ServiceProvider.GetRequiredService<IVidcomHtmlParser>();
        var importer = scope.ServiceProvider.GetRequiredService<IVidcomImportService>();
        var pnrEnrichment = scope.ServiceProvider.GetRequiredService<IPnrEnrichmentService>();

        var account = await db.ValridexSigns
            .Include(a => a.Company)
            .Include(a => a.NoneAirAgents)
            .FirstOrDefaultAsync(a => a.Id == accountId && a.IsActive && a.Company.IsActive, ct);
        // The account may have been deactivated after the list was read. It is skipped without
        // counting as an error.
        if (account == null)
        {
            return null;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // تاريخ البحث: مؤشر القراءة المخزَّن مع الحساب (SearchCursorDate)، وإلا تاريخ البداية، وإلا اليوم الحالي
        var searchDate = account.SearchCursorDate.HasValue
            ? DateOnly.FromDateTime(account.SearchCursorDate.Value)
            : account.StartDate.HasValue
                ? DateOnly.FromDateTime(account.StartDate.Value)
                : today;
        _logger.LogInformation("[تشخيص التاريخ] الحساب {Id}: مؤشر القراءة المخزَّن = {Cursor}، تاريخ البداية المحفوظ = {StartDate}، اليوم الحالي = {Today} → سنبحث في تاريخ: {SearchDate}", account.Id, account.SearchCursorDate, account.StartDate, today, searchDate);

        _status.SetStep(account.Username, $"تسجيل الدخول والبحث عن إصدارات {searchDate:yyyy-MM-dd}");
        var login = await gds.LoginAndBuildReportUrlAsync(account, searchDate, ct);

        if (!login.Success || login.ReportUrl == null)
        {
            // The finally block below is not reached on this path, so the session is disposed
            // here.
            login.Session?.Dispose();
            var failure = login.ErrorMessage ?? "فشل تسجيل الدخول";
            _status.AccountFinished(account.Id, new AccountRunInfo(DateTime.Now, false, searchDate, 0, 0, 0, failure));
            return failure;
        }

        var session = login.Session;
        try
        {
            _status.SetStep(account.Username, "جلب تقرير الإصدارات وتحليله");
            var reportHtml = await httpClient.GetStringAsync(login.ReportUrl, ct);

            var rows = parser.Parse(reportHtml, account.Id, account.Currency);
            foreach (var row in rows)
            {
                // CompId is set on every parsed row before the NoneAir filter, so kept rows
                // already carry it.
                row.CompId = account.CompId;
            }
            var fetched = rows.Count;

            if (account.NoneAir)
            {
                // في حساب NoneAir نُبقي فقط التذاكر التي أصدرها أحد موظفي الإصدار المرتبطين بالحساب،
                // ونُسندها إلى امتياز إصدار الحساب
                var allowedAgents = account.NoneAirAgents
                    .Where(x => !string.IsNullOrWhiteSpace(x.AgentId))
                    .Select(x => x.AgentId.Trim().ToUpperInvariant())
                    .ToHashSet();

                // A row with no AgentId becomes an empty string, which never matches because blank
                // agent ids are excluded from the set.
                rows = rows
                    .Where(r => allowedAgents.Contains((r.AgentId ?? string.Empty).Trim().ToUpperInvariant()))
                    .ToList();
                foreach (var row in rows)
                {
                    row.VendorId = account.VendorFT;
                }

                _logger.LogInformation("[NoneAir] الحساب {Id}: موظفو الإصدار المسموحون = [{Agents}] → تم الإبقاء على {Kept} من {Total} سطر وتجاهل {Skipped}", account.Id, string.Join(", ", allowedAgents), rows.Count, fetched, fetched - rows.Count);
                // With an empty set, every row was dropped above and nothing is imported.
                if (allowedAgents.Count == 0)
                {
                    _logger.LogWarning("[NoneAir] الحساب {Id} مفعّل كـ NoneAir لكن لا يوجد موظف إصدار مرتبط به، فلن تُقرأ أي تذكرة", account.Id);
                }
            }

            _status.SetStep(account.Username, $"حفظ التذاكر الجديدة ({rows.Count} سطر في التقرير)");
            var insertedCount = await importer.ImportAsync(rows, account.Company!, ct);

            // RemainingRow counts rows that were not inserted. For example, 12 rows with 9
            // inserted gives 3.
            await db.VedcomRuns.AddAsync(new VedcomRun
            {
                SignId = account.Id.ToString(),
                RowCount = insertedCount,
                TotalRow = rows.Count,
                RemainingRow = rows.Count - insertedCount,
                InsertedDate = DateTime.Now,
                InsertedTime = DateTime.Now,
                BaseUrl = login.ReportUrl,
                StartDate = searchDate.ToDateTime(TimeOnly.MinValue),
                EndDate = searchDate.ToDateTime(TimeOnly.MinValue),
                EndDateCount = rows.Count
            }, ct);

            account.LastInsertedDate = DateTime.Now;
            // بعد نجاح الدورة: إن كان اليوم المقروء سابقاً ننتقل لليوم التالي، وإلا نبقى على اليوم الحالي
            account.SearchCursorDate = searchDate < today
                ? searchDate.AddDays(1).ToDateTime(TimeOnly.MinValue)
                : searchDate.ToDateTime(TimeOnly.MinValue);
            if (searchDate < today)
            {
                _advancedPastDay = true;
            }
            _logger.LogInformation("[تشخيص التاريخ] الحساب {Id}: مؤشر القراءة بعد هذه الدورة أصبح = {NewCursor}", account.Id, account.SearchCursorDate);

            // Tickets and the cursor are saved before the PNR step. If enrichment then throws, the
            // day is still kept but the account is reported as failed.
            await db.SaveChangesAsync(ct);

            // استخراج ClientId من صفحة الحجوزات (PNR) بنفس جلسة الدخول
            int enriched = 0;
            if (session != null)
            {
                _status.SetStep(account.Username, "فتح الحجوزات (PNR) واستخراج ClientId");
                // If the report URL lacks this fragment, Replace returns it unchanged.
                var pnrUrl = login.ReportUrl.Replace("Viewer.aspx?t=html&", "res/pnr.aspx?page=1.1&", StringComparison.Ordinal);
                enriched = await pnrEnrichment.EnrichClientIdsAsync(session, pnrUrl, account.Id, account.Company!, ct);
                _logger.LogInformation("تم تحديث ClientId لعدد {Count} صف لحساب {Id}", enriched, account.Id);
            }

            _status.AccountFinished(account.Id, new AccountRunInfo(DateTime.Now, true, searchDate, rows.Count, insertedCount, enriched));
            return null;
        }
        finally
        {
            // The session stays open through the PNR step and is disposed only here, on success or
            // failure.
            session?.Dispose();
        }
    }

    private static async Task MarkRunningAsync(ValridexDbContext db, bool isRunning, string? error,
        CancellationToken ct)
    {
        var status = await db.ReaderStatuses.FirstOrDefaultAsync(x => x.RunningId == 1, ct);
        if (status == null)
        {
            // The single status row with RunningId = 1 is created the first time it is needed.
            status = new ReaderStatus { RunningId = 1 };
            db.ReaderStatuses.Add(status);
        }

        status.IsRunning = isRunning;
        status.CheckTime = DateTime.Now;
        // A null error is stored as an empty string.
        status.ErrorMsg = error ?? string.Empty;
        await db.SaveChangesAsync(ct);
    }

    private async Task CleanupOldRecordsAsync(ValridexDbContext db, CancellationToken ct)
    {
        // With RetentionDays = 30, runs inserted more than 30 days before now are deleted. With 0,
        // every earlier run is deleted.
        var threshold = DateTime.Now.AddDays(-_options.RetentionDays);
        var oldRuns = await db.VedcomRuns.Where(r => r.InsertedDate < threshold).ToListAsync(ct);
        if (oldRuns.Count == 0)
        {
            return;
        }

        db.VedcomRuns.RemoveRange(oldRuns);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("تم حذف {Count} سجل تشغيل أقدم من {Days} أيام", oldRuns.Count, _options.RetentionDays);
    }
}
