/*
 * Converts a workbook's sheets into PDFs under an output directory, using a file-name stem.
 */
namespace EvidenceStamper.Core.Services;

public interface IExcelSheetConverter
{
    Task<ExcelSheetConversionResult> ConvertSheetsToPdfAsync(
        string sourcePath,
        string outputDirectory,
        string fileNameStem,
        CancellationToken cancellationToken = default);
}
