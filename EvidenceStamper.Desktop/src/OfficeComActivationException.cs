/*
 * Lets callers tell an Office application that could not be started apart from other conversion
 * failures. Both constructors pass straight through to Exception.
 */
using System;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// Word/Excel/PowerPointのCOMオブジェクトを生成できなかったことを表す。
/// ProgIDの検索失敗・ProgIDの未登録・インスタンス生成の失敗のいずれかで送出される。
/// </summary>
internal sealed class OfficeComActivationException : Exception
{
    public OfficeComActivationException(string message) : base(message)
    {
    }

    public OfficeComActivationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
