// Stand-in for the PhotoSauce.MagicScaler package, which is not served here. It has only the
// members LibheifHeicDecoder calls, and decodes HEIC/HEIF through Debian's libheif: its
// heif-convert tool (package libheif-examples) writes the image as JPEG (or PNG).
using System.Diagnostics;

namespace PhotoSauce.MagicScaler;

/// <summary>画像ファイルをデコードし、設定した形式で書き出す。</summary>
public static class MagicImageProcessor
{
    /// <summary>
    /// <paramref name="imgPath"/> の画像をデコードし、<paramref name="settings"/> の形式で
    /// <paramref name="outStream"/> の現在位置へ書き込む。
    /// </summary>
    public static void ProcessImage(string imgPath, Stream outStream, ProcessImageSettings settings)
    {
        var folder = Directory.CreateTempSubdirectory("magicscaler-");
        try
        {
            var outputPath = Path.Combine(folder.FullName, "image" + settings.FileExtension);
            var startInfo = new ProcessStartInfo("heif-convert")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add("--quiet");
            startInfo.ArgumentList.Add(imgPath);
            startInfo.ArgumentList.Add(outputPath);
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("heif-convert could not be started.");
            // Both pipes are drained so a full buffer cannot block the tool.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            stdout.Wait();

            // A file with several top-level images is written as image-1.jpg, image-2.jpg, ...;
            // the first one is taken.
            var written = File.Exists(outputPath)
                ? outputPath
                : Directory.GetFiles(folder.FullName, "image-*" + settings.FileExtension).Order(StringComparer.Ordinal).FirstOrDefault();
            if (process.ExitCode != 0 || written is null)
            {
                throw new InvalidDataException(
                    $"heif-convert failed (exit code {process.ExitCode}): {(error.Length > 0 ? error : "no image written")}");
            }

            using var image = File.OpenRead(written);
            image.CopyTo(outStream);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
