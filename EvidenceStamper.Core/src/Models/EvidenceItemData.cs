/*
 * Holds one row of the evidence list: its source and converted PDF, processing status, paper and
 * rotation settings, and numbering and stamp settings. A merged item also keeps its children and a
 * map from branch number to first page. GetRotationByPageIndex and GetPageLayoutByPageIndex walk
 * every page and ask SettingsForPage whose settings apply, so each page of a merged item follows
 * the child it came from. StampLabel and FileNamePrefix are computed by formatter classes from
 * these fields.
 */
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Core.Models;

/// <summary>
/// 証拠一覧の1行（取り込んだファイル1件、または枝番で結合した証拠1件）。
/// 変換の状態・用紙の設定・番号付けとスタンプの設定を持つ。
/// </summary>
public sealed class EvidenceItemData
{
    /// <summary>
    /// Each instance gets a new Guid by default; init allows it to be set only when the object is
    /// created.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string SourceFilePath { get; set; } = string.Empty;

    public EvidenceFileType FileType { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string OriginalFileNameWithoutExt { get; set; } = string.Empty;

    /// <summary>作業用フォルダ内の変換済みPDF（変換前・失敗時は null）。</summary>
    public string? WorkingPdfPath { get; set; }

    public long FileSizeBytes { get; set; }

    public int PageCount { get; set; }

    public int SortIndex { get; set; }

    public ProcessingStatus Status { get; set; } = ProcessingStatus.Pending;

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Only the Failed status counts as an error; setting ErrorMessage alone does not.
    /// </summary>
    public bool HasError => Status == ProcessingStatus.Failed;

    public EvidencePaperSize PaperSize { get; set; } = EvidencePaperSize.A4;

    public EvidencePaperOrientation PaperOrientation { get; set; } = EvidencePaperOrientation.Portrait;

    public bool FitImageToPage { get; set; }

    /// <summary>ページの回転（0・90・180・270）。</summary>
    public int RotationDegrees { get; set; }

    public string Symbol { get; set; } = string.Empty;

    public string SubSymbol { get; set; } = string.Empty;

    public bool SubSymbolEnabled { get; set; }

    public bool NumberingEnabled { get; set; } = true;

    public bool UseSimpleStampFormat { get; set; }

    public int Number { get; set; }

    public bool BranchEnabled { get; set; }

    public int? BranchNumber { get; set; }

    /// <summary>結合した証拠の枝番の範囲（例: 1～3）。</summary>
    public string? BranchRangeLabel { get; set; }

    /// <summary>結合した証拠で、枝番ごとの先頭ページ（0 始まり）。</summary>
    public List<(int BranchNumber, int PageIndex)>? BranchPageMap { get; set; }

    /// <summary>結合した元の証拠（枝番順）。</summary>
    public List<EvidenceItemData>? MergedChildren { get; set; }

    /// <summary>
    /// A merged item whose children list is empty is treated as not merged.
    /// </summary>
    public bool HasMergedChildren => MergedChildren is { Count: > 0 };

    public bool StampEnabled { get; set; } = true;

    public bool StampWhiteBackground { get; set; }

    public double StampScale { get; set; } = 1.0;

    public double StampOffsetX { get; set; }

    public double StampOffsetY { get; set; }

    /// <summary>スタンプの表記（例: 甲第001号証）。</summary>
    public string StampLabel => EvidenceLabelFormatter.Format(this);

    /// <summary>出力ファイル名の接頭辞（例: 甲001_）。</summary>
    public string FileNamePrefix => EvidenceFileNameFormatter.GetPrefix(this);

    /// <summary>ページ（0 始まり）ごとの回転。回転しないページは含めない。</summary>
    public Dictionary<int, int> GetRotationByPageIndex()
    {
        var rotations = new Dictionary<int, int>();
        // PageCount sets the range, so zero pages gives an empty dictionary.
        for (var i = 0; i < PageCount; i++)
        {
            var rotation = SettingsForPage(i).RotationDegrees;
            // Unrotated pages are left out, so a missing index means 0 degrees.
            if (rotation != 0)
            {
                rotations[i] = rotation;
            }
        }
        return rotations;
    }

    /// <summary>ページ（0 始まり）ごとの用紙サイズ・向き・枠に合わせるか・回転。</summary>
    public Dictionary<int, PageLayout> GetPageLayoutByPageIndex()
    {
        var layouts = new Dictionary<int, PageLayout>();
        for (var i = 0; i < PageCount; i++)
        {
            var s = SettingsForPage(i);
            // The rotation is passed on so that the resizer does not turn an explicitly rotated
            // page back to fit the paper.
            layouts[i] = new PageLayout(s.PaperSize, s.PaperOrientation, s.FitImageToPage, s.RotationDegrees);
        }
        return layouts;
    }

    /// <summary>
    /// A merged item's page takes the settings of the child whose BranchPageMap entry starts at or
    /// before it; any other page takes this item's own settings.
    /// </summary>
    private EvidenceItemData SettingsForPage(int pageIndex)
    {
        // Without both a non-empty map and non-empty children, every page uses this item's own
        // settings.
        if (BranchPageMap is not { Count: > 0 } map || MergedChildren is not { Count: > 0 } children)
        {
            return this;
        }

        int? branch = null;
        // Sorting by start page lets the last entry that starts at or before pageIndex win; for
        // example, starts {1:0, 2:3, 3:5} give page 4 branch 2 and page 5 branch 3.
        foreach (var (branchNumber, startPage) in map.OrderBy(m => m.PageIndex))
        {
            if (startPage > pageIndex)
            {
                break;
            }
            branch = branchNumber;
        }

        // A page before the first start leaves branch null; when no child's BranchNumber equals
        // branch, this item's settings are used.
        return children.FirstOrDefault(c => c.BranchNumber == branch) ?? this;
    }
}
