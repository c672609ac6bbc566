using Avalonia.Controls;
using Avalonia.Threading;
using EvidenceStamper.App.Views;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Services;

/// <summary>
/// 暗号化された PDF のパスワードを、<paramref name="owner"/> が返すウィンドウを親とする
/// モーダルのパスワード入力ウィンドウで尋ねる。
/// </summary>
public sealed class PdfPasswordDialogPrompt(Func<Window?> owner) : IPdfPasswordPrompt
{
    /// <summary>入力されたパスワードを返す。キャンセル（親ウィンドウが無い場合も）は null。</summary>
    public Task<string?> AskAsync(string fileName, bool previousAttemptWasWrong, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Callers such as the conversion service continue off the UI thread, so the window is
        // always opened through the dispatcher.
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The owner is read when the window opens, not when the prompt was made.
            if (owner() is not { } parent) return null;
            return await new PdfPasswordWindow(fileName, previousAttemptWasWrong).ShowDialog<string?>(parent);
        });
    }
}
