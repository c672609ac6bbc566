/*
 * Runs Office COM automation jobs in order on one dedicated STA background thread fed by a
 * blocking queue. Applications are created once per ProgID and cached. The first creation takes a
 * process-wide semaphore that is held until teardown, so only one session at a time holds Office
 * applications. Process IDs are captured around creation to identify the launched process, which
 * is killed if it is still running QuitGracePeriod after quitting. DisposeAsync queues Teardown as
 * the last job, and its task completes once quitting has been attempted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// Word/Excel/PowerPointのCOMオートメーションを専用のSTAスレッドで実行するセッション。
/// </summary>
/// <remarks>
/// アプリケーションはProgIDごとに1つ生成してキャッシュし、セッション終了時にQuitして解放する。
/// 生成前後のプロセスIDの差分から起動したプロセスを特定し、Quit後も
/// <see cref="QuitGracePeriod"/>以内に終了しなければ強制終了する。
/// 他のプロセスは対象にしない。
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class OfficeAutomationSession : IAsyncDisposable
{
    /// <summary>
    /// Officeアプリケーションを保持するセッションを同時に1つに制限する。
    /// </summary>
    private static readonly SemaphoreSlim s_officeGate = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Quit後にOfficeプロセスの終了を待つ猶予時間。過ぎても残っているプロセスは強制終了する。
    /// </summary>
    internal static readonly TimeSpan QuitGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Jobs are consumed in order by the STA thread. CompleteAdding after Teardown ends that
    /// thread's loop.
    /// </summary>
    private readonly BlockingCollection<Action> _jobs = new();
    /// <summary>
    /// Guards _closed, thread creation and job queueing, so no job can be queued after the teardown
    /// job.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Continuations run asynchronously so awaiting code does not resume on the STA thread in the
    /// middle of Teardown.
    /// </summary>
    private readonly TaskCompletionSource _quitRequested =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Entries are keyed by ProgID using ordinal comparison. Each keeps its quit action and the
    /// launched process, which is null when it could not be identified. The dictionary is touched
    /// only from jobs on the STA thread.
    /// </summary>
    private readonly Dictionary<string, (object App, Action<object> Quit, Process? Process)> _apps =
        new(StringComparer.Ordinal);

    private Thread? _thread;
    private bool _closed;
    /// <summary>
    /// Set once this session acquires s_officeGate. It is only touched on the STA thread and
    /// cleared in Teardown when the gate is released.
    /// </summary>
    private bool _holdsGate;

    public bool IsClosed
    {
        get
        {
            lock (_lock)
            {
                return _closed;
            }
        }
    }

    /// <summary>
    /// Queues work on the STA thread and forwards its result or exception to the returned task. On
    /// a closed session it returns false, with a task that is never completed.
    /// </summary>
    public bool TryRun<T>(Func<OfficeAutomationSession, T> work, out Task<T> task)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (_closed)
            {
                task = completion.Task;
                return false;
            }
            // The thread starts lazily, so a session that never runs work creates no thread.
            EnsureThread();
            _jobs.Add(() =>
            {
                try
                {
                    completion.SetResult(work(this));
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
        }
        task = completion.Task;
        return true;
    }

    /// <summary>
    /// 作業をSTAスレッドで実行する。セッションが閉じていれば<see cref="ObjectDisposedException"/>を投げる。
    /// </summary>
    public Task<T> RunAsync<T>(Func<OfficeAutomationSession, T> work)
    {
        if (!TryRun(work, out var task))
            throw new ObjectDisposedException(nameof(OfficeAutomationSession));
        return task;
    }

    /// <summary>
    /// ProgIDのアプリケーションを返す。初回はゲートを取得して生成し、<paramref name="prepare"/>で初期化してキャッシュする。
    /// キャッシュしたアプリケーションは終了時に<paramref name="quit"/>で終了させる。
    /// </summary>
    public object GetApplication(string progId, Action<object> prepare, Action<object> quit)
    {
        // A cache hit returns the same application object. No locking is needed because calls
        // arrive as jobs on the STA thread.
        if (_apps.TryGetValue(progId, out var cached))
            return cached.App;
        // The gate is taken once per session and blocks the STA thread while another session holds
        // Office applications. Later ProgIDs in the same session reuse it.
        if (!_holdsGate)
        {
            s_officeGate.Wait();
            _holdsGate = true;
        }
        var processName = ProcessNameOf(progId);
        // An unknown ProgID gets no process tracking, so its process is never killed.
        var processIdsBefore = processName is null ? null : ProcessIds(processName);
        var app = LateBoundCom.CreateInstance(progId);
        var createdProcess = processName is null ? null : FindLaunchedProcess(processName, processIdsBefore!);
        try
        {
            // If prepare throws, the new application is quit and released at once and is not
            // cached, so the next call tries creation again.
            prepare(app);
        }
        catch
        {
            QuitAndRelease(app, quit, createdProcess);
            throw;
        }
        _apps[progId] = (app, quit, createdProcess);
        return app;
    }

    /// <summary>
    /// キャッシュしたアプリケーションを終了・解放して破棄する。次の呼び出しでは作り直す。
    /// </summary>
    public void DiscardApplication(string progId)
    {
        // Does nothing if the ProgID was never cached. The gate stays held either way until
        // Teardown.
        if (!_apps.Remove(progId, out var entry))
            return;
        QuitAndRelease(entry.App, entry.Quit, entry.Process);
    }

    /// <summary>
    /// すべてのアプリケーションを終了・解放し、STAスレッドを止める。
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            // Repeated disposal returns the same quit task without queuing a second teardown.
            if (!_closed)
            {
                _closed = true;
                if (_thread is null)
                {
                    // Without a thread no job ran, so no application or gate can be held, and the
                    // task completes at once.
                    _quitRequested.TrySetResult();
                }
                else
                {
                    // Teardown runs after every job queued earlier. Since _closed is already true
                    // under the lock, no TryRun can queue behind it.
                    _jobs.Add(Teardown);
                    _jobs.CompleteAdding();
                }
            }
        }
        return new ValueTask(_quitRequested.Task);
    }

    private void EnsureThread()
    {
        if (_thread is not null)
            return;
        _thread = new Thread(() =>
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
                job();
        })
        {
            // A background thread does not keep the process alive at exit.
            IsBackground = true,
            Name = "Office変換（STA）",
        };
        // The apartment state must be set before Start. The COM work runs in this STA.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    // STAスレッド上で実行する。
    private void Teardown()
    {
        // Takes a snapshot and clears the cache first, so the cache ends empty even if a quit
        // action throws.
        var entries = _apps.Values.ToList();
        _apps.Clear();
        try
        {
            foreach (var (app, quit, _) in entries)
            {
                try
                {
                    quit(app);
                }
                catch
                {
                    // 終了に失敗しても残りのアプリケーションの終了を続ける。
                }
            }
        }
        finally
        {
            // Completing here, before the grace wait, means DisposeAsync callers do not wait up to
            // QuitGracePeriod for lingering processes.
            _quitRequested.TrySetResult();
            // The kill watcher starts right after quitting, so the grace period is counted from
            // the quit.
            var waiter = KillIfNotExitedAfter(entries.Select(static entry => entry.Process), QuitGracePeriod);
            foreach (var (app, _, _) in entries)
                LateBoundCom.Release(app);
            // Collecting and running finalizers lets any other wrappers left from late-bound calls
            // release their references.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // 猶予時間内に終了しなかったプロセスの強制終了を待つ。
            waiter.Wait();
            foreach (var (_, _, process) in entries)
                process?.Dispose();
            // The gate is released last, after the processes have exited or been killed, so the
            // next session does not overlap with a lingering one.
            if (_holdsGate)
            {
                _holdsGate = false;
                s_officeGate.Release();
            }
        }
    }

    private static void QuitAndRelease(object app, Action<object> quit, Process? process)
    {
        try
        {
            quit(app);
        }
        catch
        {
            // 終了に失敗してもプロセスの強制終了と解放は行う。
        }
        // Follows the same order as Teardown for a single application: watch, release, collect,
        // wait, dispose.
        var waiter = KillIfNotExitedAfter([process], QuitGracePeriod);
        LateBoundCom.Release(app);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        waiter.Wait();
        process?.Dispose();
    }

    /// <summary>
    /// ProgID（<c>Excel.Application</c>等）を、該当するアプリケーションのプロセス名に変換する。
    /// 対応するプロセス名がなければ<c>null</c>。
    /// </summary>
    private static string? ProcessNameOf(string progId) => progId switch
    {
        "Word.Application" => "WINWORD",
        "Excel.Application" => "EXCEL",
        "PowerPoint.Application" => "POWERPNT",
        _ => null,
    };

    // 指定した名前の実行中プロセスのIDを取得する。
    private static HashSet<int> ProcessIds(string processName)
    {
        // Each returned Process object is disposed once its ID has been read.
        var processes = Process.GetProcessesByName(processName);
        try
        {
            return processes.Select(static process => process.Id).ToHashSet();
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// 生成前に存在しなかった同名プロセスが1つだけなら、それを生成されたプロセスとして返す。
    /// 特定できなければ<c>null</c>を返す。
    /// </summary>
    internal static Process? FindLaunchedProcess(string processName, IReadOnlySet<int> before)
    {
        // If before is {100} and the scan finds {100, 200}, process 200 is returned. If the scan
        // finds {100, 200, 300}, the result is null, because two new processes cannot be told
        // apart.
        var launched = new List<Process>();
        foreach (var process in Process.GetProcessesByName(processName))
        {
            if (before.Contains(process.Id))
            {
                process.Dispose();
                continue;
            }

            launched.Add(process);
        }

        if (launched.Count != 1)
        {
            foreach (var process in launched)
                process.Dispose();
            return null;
        }

        // The handle is opened now, while the process is known to be alive, so it can be waited on
        // later.
        var observed = launched[0];
        try
        {
            // 後で終了を待てるようハンドルを取得しておく。
            _ = observed.SafeHandle;
            return observed;
        }
        catch
        {
            // ハンドルを取得できないプロセスは追跡しない。
            observed.Dispose();
            return null;
        }
    }

    /// <summary>
    /// 渡されたプロセスが<paramref name="grace"/>以内に終了しなければ強制終了する。
    /// </summary>
    internal static Task KillIfNotExitedAfter(IEnumerable<Process?> processes, TimeSpan grace)
    {
        // Untracked (null) processes are dropped. When none remain, no background task is started.
        var targets = processes.OfType<Process>().ToList();
        if (targets.Count == 0)
            return Task.CompletedTask;

        // One stopwatch serves all targets, so the grace period is a shared budget. With 10s of
        // grace, if the first process exits after 7s, the second gets 3s.
        var deadline = Stopwatch.StartNew();
        return Task.Run(() =>
        {
            foreach (var process in targets)
            {
                try
                {
                    var remaining = grace - deadline.Elapsed;
                    // A negative remaining time is clamped to zero, which only checks whether the
                    // process has exited.
                    if (process.WaitForExit(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero))
                    {
                        continue;
                    }

                    process.Kill();
                    // After Kill, waits up to 5 more seconds for the exit.
                    process.WaitForExit(TimeSpan.FromSeconds(5));
                }
                catch
                {
                    // 既に終了したプロセスなどは無視する。
                }
            }
        });
    }
}
