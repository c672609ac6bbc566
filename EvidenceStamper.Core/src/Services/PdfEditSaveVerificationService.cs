/*
 * Exceptions that stop a save when checks on the edited PDF output report problems. Each message
 * is a fixed prefix followed by the problems joined with " ／ ", and Problems keeps the original
 * list for callers.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>PDF 編集結果の保存前検証で不備が見つかったときの例外。保存は行わない。</summary>
public class PdfEditSaveVerificationException : System.Exception
{
    public PdfEditSaveVerificationException(IReadOnlyList<string> problems)
        : this("出力の検証で問題が見つかったため、保存を中止しました：" + string.Join(" ／ ", problems), problems)
    {
    }

    /// <summary>
    /// Subclasses pass their own prefixed message here and still keep the same Problems list.
    /// </summary>
    protected PdfEditSaveVerificationException(string message, IReadOnlyList<string> problems)
        : base(message)
    {
        Problems = problems;
    }

    /// <summary>検証で見つかった問題の一覧。</summary>
    public IReadOnlyList<string> Problems { get; }
}

/// <summary>黒塗り・白塗りの検証で不備が見つかったときの例外。</summary>
public sealed class PdfRedactionVerificationException : PdfEditSaveVerificationException
{
    public PdfRedactionVerificationException(IReadOnlyList<string> problems)
        : base("黒塗り・白塗りの検証で問題が見つかったため、保存を中止しました：" + string.Join(" ／ ", problems), problems)
    {
    }
}
