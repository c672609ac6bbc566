/*
 * Throttles file preview loading with one shared gate that lets up to three loads hold a slot at a
 * time, pausing briefly after each slot is taken. A caller must call Release once after each
 * WaitAsync that completes normally.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Views;

public partial class MainView : UserControl
{
    /// <summary>プレビューの読み込み枠を得てから読み込みを始めるまでの間（ミリ秒）。</summary>
    private const int FilePreviewLoadDelayMilliseconds = 100;

    private sealed class FilePreviewLoadGate : IDisposable
    {
        public static readonly FilePreviewLoadGate Instance = new();

        private const int MaxConcurrentLoads = 3;
        private readonly SemaphoreSlim _semaphore = new(MaxConcurrentLoads, MaxConcurrentLoads);

        public async Task WaitAsync(CancellationToken cancellationToken = default)
        {
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                await Task.Delay(FilePreviewLoadDelayMilliseconds, cancellationToken);
            }
            catch
            {
                // If the pause is canceled, the slot is handed back here before rethrowing, so a
                // caller whose wait threw must not call Release.
                _semaphore.Release();
                throw;
            }
        }

        public void Release()
        {
            _semaphore.Release();
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
