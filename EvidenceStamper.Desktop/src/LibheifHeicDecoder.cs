/*
 * Converts a HEIC/HEIF file into an in-memory JPEG through MagicScaler's ProcessImage, using the
 * JPEG encoder selected by MIME type. Any failure is wrapped in InvalidOperationException, which
 * names the original exception type and message.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using EvidenceStamper.Core.Services;
using PhotoSauce.MagicScaler;

namespace EvidenceStamper.Desktop.Services;

[SupportedOSPlatform("windows")]
public sealed class LibheifHeicDecoder : IHeicDecoder
{
    /// <summary>
    /// HEIC/HEIF画像をPhotoSauce.MagicScalerとlibheifを使ってJPEGへデコードする。
    /// </summary>
    public MemoryStream DecodeToJpeg(string sourcePath)
    {
        try
        {
            var jpeg = new MemoryStream();
            var processSettings = new ProcessImageSettings();
            processSettings.TrySetEncoderFormat("image/jpeg");
            MagicImageProcessor.ProcessImage(sourcePath, jpeg, processSettings);
            // Rewinds so the caller reads the JPEG from the start. The caller owns the returned
            // stream.
            jpeg.Position = 0;
            return jpeg;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"HEIC/HEIF画像の読み込みに失敗しました：{ex.GetType().Name}: {ex.Message}",
                ex);
        }
    }
}
