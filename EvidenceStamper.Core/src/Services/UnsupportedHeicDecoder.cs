/*
 * Implements IHeicDecoder by throwing NotSupportedException with GuidanceMessage on every call.
 * ImageToPdfConverter uses it whenever it is given no decoder.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>既定実装。HEIC/HEIFのデコードは提供せず、常に案内メッセージ付きの
/// <see cref="NotSupportedException"/> を投げる。</summary>
public sealed class UnsupportedHeicDecoder : IHeicDecoder
{
    public const string GuidanceMessage =
        "HEIC/HEIF画像には現在対応していません。Word等の場合と同様、写真アプリで一度JPEG/PNGに変換してから取り込んでください。";

    public MemoryStream DecodeToJpeg(string sourcePath)
        => throw new NotSupportedException(GuidanceMessage);
}
