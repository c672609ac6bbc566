// Part of the stand-in for PhotoSauce.MagicScaler (see MagicImageProcessor.cs).
namespace PhotoSauce.MagicScaler;

/// <summary>画像処理の設定。この代替では出力形式だけを持つ。</summary>
public sealed class ProcessImageSettings
{
    /// <summary>Output file extension that heif-convert reads the format from; JPEG until set.</summary>
    internal string FileExtension { get; private set; } = ".jpg";

    /// <summary>
    /// MIMEタイプで出力形式を選ぶ。対応しない形式なら false を返し、設定は変えない。
    /// </summary>
    public bool TrySetEncoderFormat(string mimeType)
    {
        // heif-convert writes JPEG and PNG only.
        string? extension = mimeType switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            _ => null,
        };
        if (extension is null)
        {
            return false;
        }

        FileExtension = extension;
        return true;
    }
}
