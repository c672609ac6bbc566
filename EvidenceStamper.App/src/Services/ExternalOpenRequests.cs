/*
 * Collects file paths from outside and forwards them to one handler through a posting delegate;
 * Default posts to the Avalonia UI thread. A lock guards the handler and the pending list, and
 * every handler call is posted outside the lock. Paths that arrive before SetHandler are queued in
 * order and delivered in one batch when it runs.
 */
using Avalonia.Threading;

namespace EvidenceStamper.App.Services;

/// <summary>
/// 外部から（ダブルクリックやコマンド行引数などで）渡されたファイルパスを集めて、ハンドラーへ渡す。
///
/// ハンドラー登録前に届いた要求は保留し、登録直後に渡す（登録前に届いた要求は捨てない）。
/// ハンドラーの呼び出しは投函先（既定では UI スレッド）で行う。</summary>
public sealed class ExternalOpenRequests
{
    /// <summary>プロセス共通の送受信口。</summary>
    public static ExternalOpenRequests Default { get; } =
        new(action => Dispatcher.UIThread.Post(action));

    private readonly Action<Action> _post;
    private readonly object _gate = new();
    private readonly List<string> _pending = new();
    private Action<IReadOnlyList<string>>? _handler;

    internal ExternalOpenRequests(Action<Action> post) => _post = post;

    /// <summary>外部からの要求を受け付ける。空白のパスは除く。</summary>
    public void Submit(IEnumerable<string> paths)
    {
        // The list is built before taking the lock. Once a handler exists, an all-blank input
        // still posts a call with an empty list.
        var files = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        Action<IReadOnlyList<string>>? handler;
        lock (_gate)
        {
            handler = _handler;
            if (handler == null)
            {
                _pending.AddRange(files);
                return;
            }
        }

        // The handler captured under the lock is used, so a concurrent SetHandler cannot change
        // who receives this batch.
        _post(() => handler(files));
    }

    /// <summary>ハンドラーを登録する。保留中の要求があれば渡して消化する。</summary>
    public void SetHandler(Action<IReadOnlyList<string>> handler)
    {
        List<string> pending;
        lock (_gate)
        {
            _handler = handler;
            // The copy is taken before clearing, so the posted list is not affected by later
            // Submit calls.
            pending = _pending.ToList();
            _pending.Clear();
        }

        if (pending.Count > 0)
        {
            _post(() => handler(pending));
        }
    }
}
