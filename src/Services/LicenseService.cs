using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalviBex.Services;

/// <summary>
/// التحقق من اشتراك مزوّد البرنامج - يوقف المحرر للعملاء الذين انتهت اشتراكاتهم أو أُوقفوا،
/// ويُعمل برد السيرفر المُوقّع عند تعذّر الاتصال به حتى مدة السماح.
/// ردود سيرفر الاشتراكات تُخزن موقّعة في license.cache.json ويتحقق منها بالمفتاح العام
/// لمزوّد البرنامج - لا يمكن تزويرها.
/// </summary>
public class LicenseService
{
    /// <summary>المفتاح العام الموحّد الذي يوقّع به مزوّد البرنامج ردود الاشتراكات</summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFcg4bHka3HoZ+XvwciqghlPzVfUjP9+tJxR+71w0/f2EEPNx41mzZ2x7Chqofmmu0zWx5qqGxm98abolX8Uozg==";

    /// <summary>عدد الأيام قبل نهاية الاشتراك التي يظهر فيها تنبيه الانتهاء القريب في الشريط الجانبي</summary>
    public const int ExpiryWarningDays = 7;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LicensingOptions _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<LicenseService> _logger;
    private readonly string _cachePath = Path.Combine(AppContext.BaseDirectory, "license.cache.json");
    private readonly bool _developmentMode;
    private readonly object _lock = new();

    private LicensePayload? _license;
    private DateTime _serverTimeUtc;
    private long? _successTick;
    private DateTime? _lastCheckAt, _lastSuccessAt;
    private string? _lastError;

    public LicenseService(IConfiguration config, IHostEnvironment env, IHttpClientFactory httpFactory, ILogger<LicenseService> logger)
    {
        // A missing Licensing section gives default options, which leaves IsConfigured false.
        _options = config.GetSection("Licensing").Get<LicensingOptions>() ?? new LicensingOptions();
        _httpFactory = httpFactory;
        _logger = logger;

        // في وضع التطوير بدون إعدادات سيرفر الاشتراكات لا يُمنع التشغيل للاختبار المحلي
        _developmentMode = env.IsDevelopment() && !IsConfigured;
        if (!IsConfigured)
            _lastError = "البرنامج غير مفعّل: أضف Licensing:ServerUrl و Licensing:ApiKey في appsettings.Local.json";

        // تحميل آخر رد سيرفر محفوظ موقّع حتى يعمل المحرر دون اتصال بالإنترنت
        try
        {
            // A cached reply is re-verified, so an edited file is ignored. It is loaded with
            // fromServer false, so _successTick stays null and only server time counts toward
            // offline time.
            if (File.Exists(_cachePath) && TryVerify(File.ReadAllText(_cachePath), out var license))
                SetLicense(license!, fromServer: false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[اشتراك] تعذّرت قراءة الرد المحفوظ {Path}", _cachePath);
        }
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_options.ServerUrl)
                                 && !string.IsNullOrWhiteSpace(_options.ApiKey);

    /// <summary>هل موقوف محرر هذه الشركة - لا يتم استخراج أي بيانات منها.</summary>
    public bool IsDisabled(int compId) => StopReason(compId) != null;

    /// <summary>سبب إيقاف المحرر لهذه الشركة (null إن كان مسموحاً).</summary>
    public string? StopReason(int compId)
    {
        if (_developmentMode) return null;
        // The checks run in this order, so the first failing one gives the reason: no reply,
        // offline too long, client stopped, company missing, company stopped, expired.
        lock (_lock)
        {
            if (_license == null)
                return _lastError ?? "لم يتم التحقق من الاشتراك بعد";

            // A grace of zero or below in the reply still allows one full day offline.
            var graceDays = Math.Max(1, _license.OfflineGraceDays);
            if (OfflineFor() > TimeSpan.FromDays(graceDays))
                return $"تعذّر الاتصال بسيرفر الاشتراكات منذ {_serverTimeUtc.ToLocalTime():yyyy-MM-dd} ({_lastError})";

            if (!_license.ClientActive)
                return "اشتراك العميل موقوف من مزوّد البرنامج";

            var company = _license.Companies.FirstOrDefault(c => c.CompId == compId);
            if (company == null)
                return $"الشركة {compId} غير مسجّلة في الاشتراك";

            var suffix = string.IsNullOrWhiteSpace(company.Message) ? "" : " - " + company.Message;

            if (company.Stopped)
                return "موقوفة من مزوّد البرنامج" + suffix;

            var expiresOn = ParseDate(company.ExpiresOn);
            // The company still works on its ExpiresOn day itself and stops the day after. A
            // missing or non-yyyy-MM-dd date means no expiry check.
            if (expiresOn is { } until && Today() > until)
                return $"انتهت صلاحية الاشتراك في {until:yyyy-MM-dd}" + suffix;

            return null;
        }
    }

    /// <summary>نسخة من حالة الاشتراك للشريط الجانبي.</summary>
    public LicenseSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            var companies = _license?.Companies ?? new List<LicenseCompany>();
            return new LicenseSnapshot(
                _developmentMode,
                _license?.ClientName,
                companies.Where(c => ParseDate(c.ExpiresOn) != null)
                         .ToDictionary(c => c.CompId, c => ParseDate(c.ExpiresOn)!.Value),
                companies.Where(c => !string.IsNullOrWhiteSpace(c.Message))
                         .ToDictionary(c => c.CompId, c => c.Message!),
                Today(),
                _lastCheckAt,
                _lastSuccessAt,
                _lastError);
        }
    }

    /// <summary>يطلب التحقق من سيرفر الاشتراكات ويحدّث الحالة والرد المحفوظ. لا يرمي استثناءات.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        if (!IsConfigured) return;
        try
        {
            using var http = _httpFactory.CreateClient(nameof(LicenseService));
            http.Timeout = TimeSpan.FromSeconds(20);

            // TrimEnd avoids a double slash when ServerUrl ends with one.
            using var request = new HttpRequestMessage(HttpMethod.Get, _options.ServerUrl.TrimEnd('/') + "/api/v1/license");
            request.Headers.Add("X-Api-Key", _options.ApiKey.Trim());
            request.Headers.Add("X-Reader-Version", AutoUpdateService.CurrentVersionText);
            request.Headers.Add("X-Machine", Environment.MachineName);

            using var response = await http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // مفتاح الترخيص لم يعد صالحاً - لا يُكمل العمل على رد قديم محفوظ
                lock (_lock)
                {
                    _license = null;
                    _lastCheckAt = DateTime.Now;
                    _lastError = "مفتاح الترخيص غير صالح أو أُلغي - تواصل مع مزوّد البرنامج";
                }
                // Removing the cache keeps a revoked key from being revived by the saved reply on
                // the next start.
                File.Delete(_cachePath);
                _logger.LogWarning("[اشتراك] رفض السيرفر مفتاح الترخيص (401)");
                return;
            }

            var body = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct);
            if (!TryVerify(body, out var license))
                throw new InvalidOperationException("توقيع رد سيرفر الاشتراكات غير صحيح");

            SetLicense(license!, fromServer: true);
            // The raw body is stored, not the parsed payload, so it can be verified again on load.
            await File.WriteAllTextAsync(_cachePath, body, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("[اشتراك] تعذّر التحقق من الاشتراك - يُعمل بآخر رد محفوظ: {Error}", ex.Message);
            lock (_lock)
            {
                _lastCheckAt = DateTime.Now;
                _lastError = "تعذّر الاتصال بسيرفر الاشتراكات: " + ex.Message;
            }
        }
    }

    /// <summary>يقبل الرد إن كان أحدث من الرد الحالي (يمنع إرجاع الساعة لتمديد مدة السماح).</summary>
    private void SetLicense(LicensePayload license, bool fromServer)
    {
        var serverTime = DateTime.Parse(license.ServerTimeUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        lock (_lock)
        {
            // A reply with an equal server time replaces the current one. A strictly older one,
            // such as a stale cache, is ignored.
            if (_license != null && serverTime < _serverTimeUtc)
                return;
            _license = license;
            _serverTimeUtc = serverTime;
            if (fromServer)
            {
                _successTick = Stopwatch.GetTimestamp();
                _lastCheckAt = _lastSuccessAt = DateTime.Now;
                _lastError = null;
            }
        }
    }

    /// <summary>أطول فترة انقطاع: من آخر وقت سيرفر موقّع، أو من آخر تحقق ناجح إن طال - يمنع إبطاء الساعة لتمديد مدة السماح.</summary>
    private TimeSpan OfflineFor()
    {
        var byServerTime = DateTime.UtcNow - _serverTimeUtc;
        var bySuccessTick = _successTick is { } t ? Stopwatch.GetElapsedTime(t) : TimeSpan.Zero;
        return byServerTime > bySuccessTick ? byServerTime : bySuccessTick;
    }

    /// <summary>تاريخ اليوم - ولا يقل عن آخر وقت سيرفر موقّع حتى لا يؤثر إرجاع ساعة الجهاز على التحقق من الانتهاء.</summary>
    private DateOnly Today()
    {
        var local = DateOnly.FromDateTime(DateTime.Now);
        // If the device date is earlier than the signed server day, the server day is used
        // instead.
        var serverDay = _license == null ? local : DateOnly.FromDateTime(_serverTimeUtc.ToLocalTime());
        return serverDay > local ? serverDay : local;
    }

    /// <summary>التحقق من توقيع الرد بالمفتاح العام مقابل الحمولة الموقّعة بالضبط (UTF-8).</summary>
    private static bool TryVerify(string body, out LicensePayload? license)
    {
        license = null;
        try
        {
            var signed = JsonSerializer.Deserialize<SignedLicense>(body, Json);
            if (signed is null) return false;

            // The signature is checked over the decoded bytes exactly as received, before any
            // parsing. Bad base64, bad JSON or a bad key all end in the catch and give false.
            var payloadBytes = Convert.FromBase64String(signed.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payloadBytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
                return false;

            license = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes), Json);
            return license is not null;
        }
        catch
        {
            return false;
        }
    }

    private static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;

    /// <summary>
    /// رد GET /api/v1/license في غلاف موقّع: الحمولة JSON كنص أُرسلت كما هي، والتوقيع عليها - base64.
    /// </summary>
    private record SignedLicense(string Payload, string Signature);

    private record LicensePayload(
        string? ClientName,
        bool ClientActive,
        string ServerTimeUtc,
        int OfflineGraceDays,
        List<LicenseCompany> Companies);

    private record LicenseCompany(
        int CompId,
        string? Name,
        string? ExpiresOn,
        bool Stopped,
        string? Message);
}
