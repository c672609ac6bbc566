/*
 * Wraps late-bound COM access by ProgID. It can check whether a ProgID is registered without ever
 * throwing, and it creates instances so that every lookup or creation failure surfaces as
 * OfficeComActivationException. It also calls methods by name through reflection and releases the
 * runtime wrapper. Callers usually check with IsProgIdRegistered, create with CreateInstance,
 * drive the object through InvokeMethod and finish with Release.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace EvidenceStamper.Desktop.Services;

[SupportedOSPlatform("windows")]
internal static class LateBoundCom
{
    /// <summary>
    /// Word/Excel/PowerPointへ変換を委譲できるかを判定する。Officeがインストールされていなければ
    /// ProgIDが登録されていないため、決して例外にしない
    /// （<c>GetTypeFromProgID</c>は未登録なら<c>null</c>を返す。登録がサーバの起動可能性まで意味しないため、
    /// 呼び出し側は<see cref="OfficeComActivationException"/>による代替変換も持つ）。
    /// </summary>
    public static bool IsProgIdRegistered(string progId)
    {
        try
        {
            // This overload of GetTypeFromProgID returns null for an unregistered ProgID instead
            // of throwing, so null maps to false.
            return Type.GetTypeFromProgID(progId) is not null;
        }
        catch
        {
            // Any lookup exception also counts as unavailable, so the method can serve as a plain
            // capability check.
            return false;
        }
    }

    /// <summary>
    /// プログラムIDからCOMオブジェクトを直接生成する。
    /// </summary>
    /// <exception cref="OfficeComActivationException">
    /// ProgIDの検索に失敗した場合、ProgIDが未登録の場合、またはCOMオブジェクトの生成に失敗した場合。
    /// </exception>
    public static object CreateInstance(string progId)
    {
        Type? type;
        try
        {
            type = Type.GetTypeFromProgID(progId);
        }
        catch (Exception ex)
        {
            // Lookup failures keep the original exception as the inner exception.
            throw new OfficeComActivationException($"{progId} の検索に失敗しました。", ex);
        }
        if (type is null)
            throw new OfficeComActivationException($"{progId} が見つかりません。Officeがインストールされていない可能性があります。");
        try
        {
            // A null result from Activator.CreateInstance is reported with the same exception
            // type, so callers handle one failure type.
            return Activator.CreateInstance(type) ?? throw new OfficeComActivationException($"{progId} の生成に失敗しました。");
        }
        catch (OfficeComActivationException)
        {
            // Rethrows the exception raised just above unchanged, so the general handler below
            // does not wrap it a second time.
            throw;
        }
        catch (Exception ex)
        {
            throw new OfficeComActivationException($"{progId} のCOMオブジェクト生成に失敗しました。Officeのインストール状態を確認してください。", ex);
        }
    }

    /// <summary>
    /// 後期束縛を使ってCOMメソッドを動的に呼び出す。
    /// </summary>
    public static object? InvokeMethod(object target, string methodName, params object[] args) =>
        target.GetType().InvokeMember(
            methodName,
            System.Reflection.BindingFlags.InvokeMethod,
            binder: null,
            target: target,
            args: args,
            culture: CultureInfo.InvariantCulture);

    public static void Release(object? comObject)
    {
        if (comObject is null)
            return;
        try
        {
            // FinalReleaseComObject drops the wrapper's reference count to zero in one call. It
            // does not release once per reference.
            Marshal.FinalReleaseComObject(comObject);
        }
        catch
        {
            // 解放済み・ガベージ化済みオブジェクトは無視する。
        }
    }
}
