/*
 * Keeps a lock-guarded live record of a background worker's state: cycle timing, the current
 * account and step, per-account results, the last error and pause state, and hands out copies
 * through GetSnapshot for display. The worker calls CycleStarted, SetStep, AccountFinished and
 * CycleFinished around each cycle, then WaitForNextRunAsync, which sleeps for the interval or
 * until a single-slot semaphore is released. RequestRunNow, RequestPause and Resume release that
 * semaphore to wake the waiter early, and a pause holds the worker in a loop until Resume clears
 * the flag.
 */
namespace RalviBex.Services;

/// <summary>حالة تشغيل الحساب بحسب DatabaseId</summary>
public record AccountRunInfo(
    DateTime FinishedAt,
    bool Success,
    DateOnly SearchDate,
    int RowsInReport,
    int Inserted,
    int ClientIdsUpdated,
    string? Error = null);

/// <summary>لقطة من حالة العامل (للعرض في الواجهة)</summary>
public record WorkerStatusSnapshot(
    DateTime StartedAt,
    TimeSpan Interval,
    bool IsCycleRunning,
    DateTime? CycleStartedAt,
    DateTime? LastCycleFinishedAt,
    TimeSpan? LastCycleDuration,
    DateTime? NextRunAt,
    int CycleCount,
    string? CurrentAccount,
    string? CurrentStep,
    string? LastError,
    DateTime? LastErrorAt,
    IReadOnlyDictionary<int, AccountRunInfo> Accounts,
    bool PauseRequested,
    bool IsPaused,
    DateTime? PausedAt);

/// <summary>
/// سجل حي لحالة العامل: وقت البدء، الدورة الجارية، آخر فترة،
/// الحساب/الخطوة الجارية، نتيجة كل حساب.
/// </summary>
public class WorkerStatusService
{
    private readonly object _lock = new();
    private readonly Dictionary<int, AccountRunInfo> _accounts = new();
    /// <summary>
    /// Holds at most one pending wake-up; every Release is preceded by a CurrentCount check,
    /// because releasing a full SemaphoreSlim throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _runNowSignal = new(0, 1);
    private readonly DateTime _startedAt = DateTime.Now;

    private TimeSpan _interval;
    private bool _isCycleRunning;
    private DateTime? _cycleStartedAt;
    private DateTime? _lastCycleFinishedAt;
    private TimeSpan? _lastCycleDuration;
    private DateTime? _nextRunAt;
    private int _cycleCount;
    private string? _currentAccount;
    private string? _currentStep;
    private string? _lastError;
    private DateTime? _lastErrorAt;
    private bool _pauseRequested;
    private bool _isPaused;
    private DateTime? _pausedAt;

    public void CycleStarted()
    {
        lock (_lock)
        {
            _isCycleRunning = true;
            _cycleStartedAt = DateTime.Now;
            _nextRunAt = null;
            _cycleCount++;
            _currentStep = "بدء دورة القراءة";
        }
    }

    public void CycleFinished()
    {
        lock (_lock)
        {
            _isCycleRunning = false;
            _lastCycleFinishedAt = DateTime.Now;
            // Stays null if CycleStarted never ran; a cycle started at 10:00:00 and finished at
            // 10:00:42 gives 42 seconds.
            _lastCycleDuration = _cycleStartedAt is { } s && _lastCycleFinishedAt is { } f ? f - s : null;
            _currentAccount = null;
            _currentStep = null;
        }
    }

    public void Waiting(TimeSpan interval)
    {
        lock (_lock)
        {
            _interval = interval;
            _nextRunAt = DateTime.Now + interval;
        }
    }

    public void SetStep(string? account, string? step)
    {
        lock (_lock)
        {
            _currentAccount = account;
            _currentStep = step;
        }
    }

    public void AccountFinished(int accountId, AccountRunInfo info)
    {
        lock (_lock)
        {
            // A later result for the same id replaces the earlier one, and a success does not
            // clear _lastError.
            _accounts[accountId] = info;
            if (!info.Success)
            {
                _lastError = info.Error;
                _lastErrorAt = info.FinishedAt;
            }
        }
    }

    public void Error(string message)
    {
        lock (_lock)
        {
            _lastError = message;
            _lastErrorAt = DateTime.Now;
        }
    }

    public bool RequestRunNow()
    {
        lock (_lock)
        {
            // Refused while a cycle runs, while a pause is requested, or when a wake-up is already
            // pending.
            if (_isCycleRunning || _pauseRequested || _runNowSignal.CurrentCount > 0)
                return false;

            _runNowSignal.Release();
            return true;
        }
    }

    public void RequestPause()
    {
        lock (_lock)
        {
            if (_pauseRequested)
                return;

            _pauseRequested = true;
            // Wakes a worker sleeping out its interval so it enters the pause loop; during a cycle
            // no signal is sent, since the flag is read once the cycle ends.
            if (!_isCycleRunning && _runNowSignal.CurrentCount == 0)
                _runNowSignal.Release();
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (!_pauseRequested)
                return;

            _pauseRequested = false;
            // Signals only a worker already parked in the pause loop; any other worker reads the
            // cleared flag itself.
            if (_isPaused && _runNowSignal.CurrentCount == 0)
                _runNowSignal.Release();
        }
    }

    public async Task WaitForNextRunAsync(TimeSpan interval, CancellationToken ct)
    {
        if (!IsPauseRequested())
        {
            Waiting(interval);
            // Returns on timeout or on a signal, and both cases go on the same way; cancellation
            // throws OperationCanceledException.
            await _runNowSignal.WaitAsync(interval, ct);
        }

        while (IsPauseRequested())
        {
            lock (_lock)
            {
                // A Resume between the check above and this lock sent no signal, since the worker
                // was not yet marked paused, so the flag is read again here.
                if (!_pauseRequested)
                    break;
                if (!_isPaused)
                    _pausedAt = DateTime.Now;
                _isPaused = true;
                _nextRunAt = null;
                _currentAccount = null;
                _currentStep = null;
            }

            // Waits with no timeout; a signal left over from RequestPause can also end this wait,
            // so the loop reads the flag again.
            await _runNowSignal.WaitAsync(ct);
        }

        lock (_lock)
        {
            // Runs once the flag is off, whether or not the worker was ever marked paused.
            _isPaused = false;
            _pausedAt = null;
        }
    }

    private bool IsPauseRequested()
    {
        lock (_lock) return _pauseRequested;
    }

    public WorkerStatusSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // The dictionary is copied so the caller does not share the live one that
            // AccountFinished writes to.
            return new WorkerStatusSnapshot(
                _startedAt, _interval, _isCycleRunning, _cycleStartedAt, _lastCycleFinishedAt,
                _lastCycleDuration, _nextRunAt, _cycleCount, _currentAccount, _currentStep,
                _lastError, _lastErrorAt, new Dictionary<int, AccountRunInfo>(_accounts),
                _pauseRequested, _isPaused, _pausedAt);
        }
    }
}
