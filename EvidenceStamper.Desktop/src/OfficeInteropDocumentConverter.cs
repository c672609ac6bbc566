/*
 * Converts Word, Excel and PowerPoint files to PDF by running jobs on an OfficeAutomationSession.
 * It uses the batch session from the current async flow when there is one, or a one-shot session
 * per call. When the ProgID is unregistered or activation fails, whole-document conversion falls
 * back to UnsupportedDocumentConverter, while sheet conversion throws the not-supported exception.
 * Any other failure inside a job discards the cached application, so the next job recreates it.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// Word/Excel/PowerPointの文書を、インストール済みのOfficeをCOMで操作してPDFへ変換する。
/// </summary>
/// <remarks>
/// Officeを利用できない場合は<see cref="UnsupportedDocumentConverter"/>に委ねる。
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class OfficeInteropDocumentConverter : IDocumentConverter, IExcelSheetConverter, IDocumentConversionBatching
{
    /// <summary>
    /// Can be replaced through the internal constructor. The public constructor uses the COM
    /// registry lookup.
    /// </summary>
    private readonly Func<string, bool> _isProgIdRegistered;
    private readonly UnsupportedDocumentConverter _unsupported = new();
    // 実行中のバッチのセッション。
    private readonly AsyncLocal<OfficeAutomationSession?> _batchSession = new();

    public OfficeInteropDocumentConverter()
        : this(LateBoundCom.IsProgIdRegistered)
    {
    }

    /// <param name="isProgIdRegistered">ProgIDが登録済みかを判定する関数。</param>
    internal OfficeInteropDocumentConverter(Func<string, bool> isProgIdRegistered)
    {
        _isProgIdRegistered = isProgIdRegistered;
    }

    /// <summary>
    /// Registration is checked on every call rather than cached.
    /// </summary>
    public bool CanConvert(EvidenceFileType fileType) => fileType switch
    {
        EvidenceFileType.Word => _isProgIdRegistered("Word.Application"),
        EvidenceFileType.Excel => _isProgIdRegistered("Excel.Application"),
        EvidenceFileType.PowerPoint => _isProgIdRegistered("PowerPoint.Application"),
        _ => false,
    };

    /// <summary>
    /// バッチを開始する。バッチ中の変換は同じセッションのアプリケーションを使い回し、
    /// 破棄時にまとめて終了させる。
    /// </summary>
    public IAsyncDisposable BeginBatch()
    {
        var current = _batchSession.Value;
        // A nested BeginBatch returns a no-op handle while the outer session is open. A closed
        // session left in the slot is replaced.
        if (current is not null && !current.IsClosed)
            // 既にバッチ中なら外側のバッチに任せる。
            return NoDocumentConversionBatch.Instance;

        var session = new OfficeAutomationSession();
        // Set synchronously in this non-async method, so the caller's flow sees the session after
        // BeginBatch returns.
        _batchSession.Value = session;
        return new Batch(this, session);
    }

    public async Task ConvertToPdfAsync(
        string sourcePath,
        EvidenceFileType fileType,
        string outputPdfPath,
        CancellationToken cancellationToken = default)
    {
        if (!CanConvert(fileType))
        {
            await _unsupported
                .ConvertToPdfAsync(sourcePath, fileType, outputPdfPath, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        try
        {
            // The bool result is only a placeholder, because RunAsync needs a result type.
            await RunAsync(fileType, session =>
            {
                ConvertCore(session, sourcePath, fileType, outputPdfPath);
                return true;
            }).ConfigureAwait(false);
        }
        catch (OfficeComActivationException)
        {
            // Officeアプリケーションを起動できない環境では、未対応時と同じ扱いにする。
            await _unsupported
                .ConvertToPdfAsync(sourcePath, fileType, outputPdfPath, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<ExcelSheetConversionResult> ConvertSheetsToPdfAsync(
        string sourcePath,
        string outputDirectory,
        string fileNameStem,
        CancellationToken cancellationToken = default)
    {
        // Per-sheet output has no fallback converter, so an unsupported environment is reported by
        // throwing.
        if (!CanConvert(EvidenceFileType.Excel))
            throw UnsupportedDocumentConverter.CreateNotSupportedException(EvidenceFileType.Excel);
        try
        {
            return await RunAsync(
                EvidenceFileType.Excel,
                session => ExcelToPdfConverter.ConvertSheets(session, sourcePath, outputDirectory, fileNameStem))
                .ConfigureAwait(false);
        }
        catch (OfficeComActivationException)
        {
            // An activation failure becomes the same not-supported exception as an unregistered
            // ProgID.
            throw UnsupportedDocumentConverter.CreateNotSupportedException(EvidenceFileType.Excel);
        }
    }

    /// <summary>
    /// 変換をSTAスレッドで実行する。バッチ中ならバッチのセッションを使い、
    /// そうでなければ変換ごとにセッションを作って終了させる。
    /// 変換に失敗したアプリケーションは破棄する。
    /// </summary>
    private async Task<T> RunAsync<T>(EvidenceFileType fileType, Func<OfficeAutomationSession, T> convert)
    {
        // Resolved outside the job so the failure handlers know which cached application to
        // discard.
        var progId = ProgIdOf(fileType);
        Task<T> task;
        var batchSession = _batchSession.Value;
        // TryRun returns false when the batch session has already closed. The call then falls
        // through to a one-shot session instead of failing.
        if (batchSession is not null && batchSession.TryRun(session =>
        {
            try
            {
                return convert(session);
            }
            catch (OfficeComActivationException)
            {
                // In GetApplication, activation fails before anything is cached for the ProgID, so
                // there is nothing to discard.
                throw;
            }
            catch
            {
                // 失敗したアプリケーションは破棄し、次の変換で作り直す。
                session.DiscardApplication(progId);
                throw;
            }
        }, out task))
        {
            return await task.ConfigureAwait(false);
        }

        // The one-shot session lives only for this call. Disposing it in finally quits its
        // applications and frees the gate even when conversion fails.
        var oneShot = new OfficeAutomationSession();
        try
        {
            return await oneShot.RunAsync(session =>
            {
                try
                {
                    return convert(session);
                }
                catch (OfficeComActivationException)
                {
                    throw;
                }
                catch
                {
                    // 失敗したアプリケーションは破棄する。
                    session.DiscardApplication(progId);
                    throw;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Awaits only until quitting has been attempted. Lingering processes are still watched
            // and killed by Teardown on the STA thread.
            await oneShot.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Must map to the same ProgIDs that CanConvert checks.
    /// </summary>
    private static string ProgIdOf(EvidenceFileType fileType) => fileType switch
    {
        EvidenceFileType.Word => "Word.Application",
        EvidenceFileType.Excel => "Excel.Application",
        EvidenceFileType.PowerPoint => "PowerPoint.Application",
        _ => throw new NotSupportedException($"未対応のファイル形式です: {fileType}"),
    };

    private static void ConvertCore(
        OfficeAutomationSession session,
        string sourcePath,
        EvidenceFileType fileType,
        string outputPdfPath)
    {
        // Runs on the STA thread. Each per-application converter obtains its application through
        // the session.
        switch (fileType)
        {
            case EvidenceFileType.Word:
                WordToPdfConverter.Convert(session, sourcePath, outputPdfPath);
                break;
            case EvidenceFileType.Excel:
                ExcelToPdfConverter.Convert(session, sourcePath, outputPdfPath);
                break;
            case EvidenceFileType.PowerPoint:
                PowerPointToPdfConverter.Convert(session, sourcePath, outputPdfPath);
                break;
            default:
                throw new NotSupportedException($"未対応のファイル形式です: {fileType}");
        }
    }

    private sealed class Batch : IAsyncDisposable
    {
        private readonly OfficeInteropDocumentConverter _owner;
        private readonly OfficeAutomationSession _session;

        public Batch(OfficeInteropDocumentConverter owner, OfficeAutomationSession session)
        {
            _owner = owner;
            _session = session;
        }

        /// <summary>
        /// Clears the slot only if it still holds this batch's session, so disposing out of order
        /// does not remove a different session. The session itself is disposed in every case.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // 自分のセッションが現在のバッチのときだけ解除する。
            if (ReferenceEquals(_owner._batchSession.Value, _session))
                _owner._batchSession.Value = null;
            return _session.DisposeAsync();
        }
    }
}
