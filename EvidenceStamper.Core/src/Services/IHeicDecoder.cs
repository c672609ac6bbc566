/*
 * Decodes a HEIC image file into JPEG bytes in a memory stream.
 */
namespace EvidenceStamper.Core.Services;

public interface IHeicDecoder
{
    MemoryStream DecodeToJpeg(string sourcePath);
}
