/*
 * Builds the export-check failure message by joining every problem into one line, and keeps the
 * list in Problems.
 */
namespace EvidenceStamper.Core.Services;

public static partial class ExportService
{
    private sealed partial class ExportVerificationException
    {
        public ExportVerificationException(IReadOnlyList<string> problems)
            : base("書き出し前の検算で問題が見つかったため、保存しませんでした：" + string.Join(" ／ ", problems))
        {
            Problems = problems;
        }
    }
}
