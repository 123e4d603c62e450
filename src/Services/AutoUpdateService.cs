/*
 * Checks a GitHub repository's latest release and compares its tag with the entry assembly's
 * version. When the release is newer, it downloads the zip built for this process architecture and
 * its .sha256 file into an updates folder under the app directory, then checks the hash. It
 * extracts the zip to a staging folder, removes appsettings.Local.json from it, and launches an
 * embedded PowerShell script that waits for this process to exit, swaps the files and restarts the
 * program. TryUpdateAsync is the entry point and throttles how often checks run. Status fields are
 * written under one lock and read together through GetSnapshot.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RalviBex.Models;

namespace RalviBex.Services;

/// <summary>
/// Immutable copy of the status fields, so callers never read a half-updated state.
/// </summary>
public record UpdateStatusSnapshot(
    string CurrentVersion,
    DateTime? LastCheckAt,
    string? LatestVersion,
    string? Message,
    bool IsError);

/// <summary>
/// تحديث تلقائي للبرنامج من GitHub Releases بدون تدخل بشري:
/// يجلب آخر إصدار ← ينزّله ويتحقق من بصمته ← يشغّل سكربت تحديث يوقف البرنامج ويستبدل
/// الملفات بدون لمس البيانات (قاعدة البيانات وملفات الدخول والإعدادات المحلية) ثم يعيد
/// تشغيل الخدمة.
/// </summary>
public class AutoUpdateService
{
    private readonly ValridexOptions _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IHostEnvironment _env;
    private readonly ILogger<AutoUpdateService> _logger;
    /// <summary>
    /// Guards _lastCheckAt, _latestVersion, _message and _isError; every read and write of them
    /// goes through this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Stamped when an attempt starts, not when it succeeds, so a failed attempt also waits a full
    /// interval before the next one.
    /// </summary>
    private DateTime? _lastCheckAt;
    private string? _latestVersion;
    private string? _message;
    private bool _isError;

    public static Version CurrentVersion { get; } = Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    public static string CurrentVersionText =>
        $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";

    private string UpdatesDir => Path.Combine(AppContext.BaseDirectory, "updates");
    /// <summary>
    /// Only X86 maps to win-x86; every other architecture, Arm64 included, gets the win-x64
    /// package.
    /// </summary>
    private static string RuntimeId =>
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
        == System.Runtime.InteropServices.Architecture.X86 ? "win-x86" : "win-x64";

    public AutoUpdateService(
        IOptions<ValridexOptions> options,
        IHttpClientFactory httpFactory,
        IHostEnvironment env,
        ILogger<AutoUpdateService> logger)
    {
        _options = options.Value;
        _httpFactory = httpFactory;
        _env = env;
        _logger = logger;
    }

    public UpdateStatusSnapshot GetSnapshot()
    {
        lock (_lock)
            return new UpdateStatusSnapshot(CurrentVersionText, _lastCheckAt, _latestVersion, _message, _isError);
    }

    /// <summary>فحص التحديثات وتنفيذها إن وجدت. يُرجع true إذا بدأ التحديث (البرنامج سيتوقف للتثبيت).</summary>
    public async Task<bool> TryUpdateAsync(CancellationToken ct)
    {
        // Disabled or unconfigured updates return false without touching the check timestamp or
        // status.
        if (!_options.AutoUpdateEnabled || string.IsNullOrWhiteSpace(_options.UpdateRepository))
            return false;
        // لا نحدّث نسخة قيد التطوير
        if (_env.IsDevelopment())
            return false;

        lock (_lock)
        {
            // The interval has a 5-minute floor: a setting of 0 or 2 becomes 5, while 30 stays 30.
            // The check and the stamp share one lock, so two concurrent callers cannot both pass.
            var interval = TimeSpan.FromMinutes(Math.Max(5, _options.UpdateCheckIntervalMinutes));
            if (_lastCheckAt.HasValue && DateTime.Now - _lastCheckAt.Value < interval)
                return false;
            _lastCheckAt = DateTime.Now;
        }

        try
        {
            return await CheckAndPrepareAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "[تحديث] فشل فحص أو تنزيل التحديث - سيُعاد المحاولة في الفحص القادم");
            SetStatus("فشل التحديث: " + ex.Message, isError: true);
            return false;
        }
    }

    private async Task<bool> CheckAndPrepareAsync(CancellationToken ct)
    {
        using var http = _httpFactory.CreateClient("AutoUpdateService");
        // This client also streams the zip, so the 15-minute timeout covers the whole download.
        http.Timeout = TimeSpan.FromMinutes(15);
        // The GitHub API rejects requests that have no User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RalviBex/" + CurrentVersionText);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");

        var json = await http.GetStringAsync(
            $"https://api.github.com/repos/{_options.UpdateRepository}/releases/latest", ct);
        using var doc = JsonDocument.Parse(json);
        var tag = doc.RootElement.GetProperty("tag_name").GetString() ?? string.Empty;
        // A leading v or V is trimmed, so "v1.4.2" parses as 1.4.2. A tag such as "release-1.4"
        // fails and is reported as an error.
        if (!Version.TryParse(tag.TrimStart('v', 'V'), out var remote))
        {
            SetStatus("رقم الإصدار في GitHub غير مفهوم: " + tag, isError: true);
            return false;
        }

        // Without normalizing, a tag "1.4" (Build -1) would compare as lower than a current
        // version of 1.4.0.0.
        var remoteNormalized = Normalize(remote);
        lock (_lock) _latestVersion = $"{remoteNormalized.Major}.{remoteNormalized.Minor}.{remoteNormalized.Build}";

        if (remoteNormalized <= CurrentVersion)
        {
            SetStatus("البرنامج محدَّث", isError: false);
            return false;
        }

        var zipName = $"RalviBex-{RuntimeId}.zip";
        string? downloadUrl = null;
        string? shaUrl = null;
        // Names match case-insensitively. If several assets share a name, the last one listed
        // wins.
        foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString();
            var url = asset.GetProperty("browser_download_url").GetString();
            if (string.Equals(name, zipName, StringComparison.OrdinalIgnoreCase)) downloadUrl = url;
            if (string.Equals(name, zipName + ".sha256", StringComparison.OrdinalIgnoreCase)) shaUrl = url;
        }
        if (downloadUrl == null || shaUrl == null)
        {
            SetStatus($"الإصدار {tag} لا يحتوي {zipName} وملف بصمته .sha256", isError: true);
            return false;
        }

        _logger.LogInformation("[تحديث] يوجد إصدار جديد {Latest} (الحالي {Current}) - جارٍ تنزيل {Zip}",
            tag, CurrentVersionText, zipName);
        SetStatus("جارٍ تنزيل الإصدار " + tag + "…", isError: false);

        Directory.CreateDirectory(UpdatesDir);
        var zipPath = Path.Combine(UpdatesDir, zipName);
        // Streamed straight to disk, replacing any zip left by an earlier attempt.
        await using (var source = await http.GetStreamAsync(downloadUrl, ct))
        await using (var target = File.Create(zipPath))
            await source.CopyToAsync(target, ct);

        // التحقق من البصمة: ملف غير مطابق لا يُثبَّت
        var shaText = await http.GetStringAsync(shaUrl, ct);
        // Takes the first whitespace-separated token, so the "hash  filename" format works. The
        // comparison ignores case because ToHexString returns uppercase.
        var expected = shaText.Trim().Split(' ', '\t', '\r', '\n')[0];
        string actual;
        await using (var stream = File.OpenRead(zipPath))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatched zip is deleted, so the next check downloads it again instead of reusing
            // it.
            File.Delete(zipPath);
            SetStatus("بصمة ملف التحديث " + tag + " غير مطابقة - لم يُثبَّت", isError: true);
            return false;
        }

        var staging = Path.Combine(UpdatesDir, "staging");
        // Clears a staging folder left by an earlier attempt, so its stale files cannot be copied
        // into the app.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        ZipFile.ExtractToDirectory(zipPath, staging);
        File.Delete(zipPath);

        // تحقق بسيط أن الملف المستخرج صالح قبل التثبيت
        var exeName = Path.GetFileName(Environment.ProcessPath ?? "RalviBex.exe");
        if (!File.Exists(Path.Combine(staging, exeName)))
        {
            SetStatus("ملف التحديث " + tag + " لا يحتوي " + exeName, isError: true);
            return false;
        }
        // الإعدادات الشخصية للموظف لا يجوز الكتابة فوقها إطلاقاً
        File.Delete(Path.Combine(staging, "appsettings.Local.json"));

        // Returning true tells the caller the process is about to be replaced. The script waits up
        // to 180 seconds for it to exit and then force-stops it.
        StartApplyScript(staging, tag);
        SetStatus("تم تنزيل الإصدار " + tag + " - إعادة تشغيل البرنامج للتثبيت", isError: false);
        return true;
    }

    /// <summary>
    /// Writes and launches the script. The script backs up the app folder to updates\backup,
    /// skipping updates, logs, selenium-cache and diagnostics. It copies staging over the app
    /// folder, restores from the backup if robocopy returns 8 or more, then restarts the Windows
    /// service whose path contains the exe path, or else the exe itself.
    /// </summary>
    private void StartApplyScript(string staging, string tag)
    {
        var scriptPath = Path.Combine(UpdatesDir, "apply-update.ps1");
        // The BOM makes Windows PowerShell read the script's Arabic log text as UTF-8.
        File.WriteAllText(scriptPath, ApplyScript, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var appDir = AppContext.BaseDirectory.TrimEnd('\\');
        var exePath = Environment.ProcessPath ?? Path.Combine(appDir, "RalviBex.exe");
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = UpdatesDir
        };
        // ArgumentList quotes each value on its own, so paths with spaces reach the script as
        // single parameters.
        foreach (var arg in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath,
            "-AppDir", appDir, "-Staging", staging, "-ExePath", exePath,
            "-ProcessId", Environment.ProcessId.ToString(), "-Version", tag
        })
            psi.ArgumentList.Add(arg);
        // Not awaited: the script has to outlive this process, which it then stops.
        Process.Start(psi);
        _logger.LogWarning("[تحديث] شُغّل سكربت التحديث إلى {Tag} - سيتوقف البرنامج الآن ويعود بعد استبدال الملفات (السجل: updates\\update.log)", tag);
    }

    /// <summary>
    /// Message and error flag change together under the lock, so a snapshot never pairs one call's
    /// message with another's flag.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        lock (_lock)
        {
            _message = message;
            _isError = isError;
        }
    }

    /// <summary>
    /// Maps an undefined Build or Revision (-1) to 0, so versions built from two or three parts
    /// compare consistently.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // سكربت التحديث: ينتظر إغلاق البرنامج ثم يستبدل الملفات بـ robocopy مع الاحتفاظ بنسخة
    // احتياطية، يتجنب البيانات (قاعدة البيانات والملفات المقفلة) ويعيد تشغيل الخدمة.
    private const string ApplyScript = @"param([string]$AppDir, [string]$Staging, [string]$ExePath, [int]$ProcessId, [string]$Version)

New-Item -ItemType Directory -Path (Join-Path $AppDir 'updates') -Force | Out-Null
$log = Join-Path $AppDir 'updates\update.log'
function Log([string]$m) { Add-Content -Path $log -Value (""{0:yyyy-MM-dd HH:mm:ss}  {1}"" -f (Get-Date), $m) -Encoding UTF8 }

Log ""بدء التحديث إلى $Version""

# الخدمة المسجّلة لهذا البرنامج (إن كان يعمل كخدمة ويندوز) - تُعرف من مسار exe
$svc = Get-CimInstance Win32_Service | Where-Object { $_.PathName -and $_.PathName.ToLower().Contains($ExePath.ToLower()) } | Select-Object -First 1

# انتظار خروج البرنامج الحالي
try { Wait-Process -Id $ProcessId -Timeout 180 -ErrorAction Stop } catch { }
if (Get-Process -Id $ProcessId -ErrorAction SilentlyContinue) { Stop-Process -Id $ProcessId -Force; Start-Sleep 3 }
if ($svc) {
    for ($i = 0; $i -lt 60 -and (Get-Service -Name $svc.Name).Status -ne 'Stopped'; $i++) { Start-Sleep 1 }
}
Start-Sleep 2

$exclude = @('updates', 'logs', 'selenium-cache', 'diagnostics')
$backup = Join-Path $AppDir 'updates\backup'

robocopy $AppDir $backup /MIR /XD $exclude /XF appsettings.Local.json /R:3 /W:2 /NFL /NDL /NJH /NJS | Out-Null
if ($LASTEXITCODE -ge 8) { Log ""فشل أخذ النسخة الاحتياطية (robocopy $LASTEXITCODE) - أُلغي التحديث"" }
else {
    robocopy $Staging $AppDir /E /XF appsettings.Local.json /R:5 /W:3 /NFL /NDL /NJH /NJS | Out-Null
    if ($LASTEXITCODE -ge 8) {
        Log ""فشل نسخ الملفات الجديدة (robocopy $LASTEXITCODE) - استرجاع النسخة السابقة""
        robocopy $backup $AppDir /E /R:5 /W:3 /NFL /NDL /NJH /NJS | Out-Null
    }
    else { Log ""تم نسخ ملفات الإصدار $Version"" }
}

if ($svc) { Start-Service -Name $svc.Name; Log ""أُعيد تشغيل الخدمة $($svc.Name)"" }
else { Start-Process -FilePath $ExePath -WorkingDirectory $AppDir; Log ""أُعيد تشغيل البرنامج"" }

Remove-Item $Staging -Recurse -Force -ErrorAction SilentlyContinue";
}
