/*
 * Wraps one EvidenceItemData as a bindable list row. Setters write straight into Data and then
 * raise change notifications for each derived display property they affect. Merged items form a
 * tree: the constructor builds a child view model for each merged child. Paper size, orientation,
 * fit-to-page and rotation changes are pushed down to every child, while stamp settings, the
 * branch flag and offsets touch only this item. When other code changes Data directly, it must
 * call NotifyDataChanged so the dependent texts refresh.
 */
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

public sealed class EvidenceItemViewModel : ObservableObject
{
    private bool _isExpanded;
    private string _displayName;
    private bool _isSelected;

    /// <summary>
    /// The constructor always replaces this value, so an item without merged children gets an empty
    /// list and bindings never see null.
    /// </summary>
    public IReadOnlyList<EvidenceItemViewModel> ChildItems { get; } = Array.Empty<EvidenceItemViewModel>();

    /// <summary>
    /// A value of zero or less means no merge order is shown, and BranchLabel falls back to the
    /// plain label.
    /// </summary>
    private int _pendingBranchOrder;

    public EvidenceItemViewModel(EvidenceItemData data)
    {
        Data = data;
        _displayName = data.DisplayName;
        // A null or empty child list gives an empty list. Each child builds its own children in
        // turn, so nested merges become a nested tree.
        ChildItems = data.MergedChildren is { Count: > 0 } children
            ? children.Select(c => new EvidenceItemViewModel(c)).ToList()
            : new List<EvidenceItemViewModel>();
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public EvidenceItemData Data { get; }

    public Guid Id => Data.Id;

    public string FileName => Path.GetFileName(Data.SourceFilePath);

    /// <summary>出力ファイル名の頭に付く部分です（<c>Data.FileNamePrefix</c>と同じです）。</summary>
    public string FileNamePrefix => Data.FileNamePrefix;

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // SetProperty returns false for an unchanged value, so Data is written only on a real
            // change. OriginalFileNameWithoutExt is overwritten only when it already holds a
            // non-blank value.
            if (SetProperty(ref _displayName, value))
            {
                Data.DisplayName = value;
                if (!string.IsNullOrWhiteSpace(Data.OriginalFileNameWithoutExt))
                {
                    Data.OriginalFileNameWithoutExt = value;
                }
                // The output name is built from DisplayName, so it must be refreshed alongside it.
                OnPropertyChanged(nameof(OutputFileNameDisplay));
            }
        }
    }

    public string StampLabel => Data.StampLabel;

    /// <summary>
    /// A page count of zero or less shows "-", for example while the file has not been read yet.
    /// </summary>
    public string PageCountText => Data.PageCount > 0 ? $"{Data.PageCount}ページ" : "-";

    public string FileSizeDisplay => FormatFileSize(Data.FileSizeBytes);

    public ProcessingStatus Status => Data.Status;

    /// <summary>
    /// A failed item shows its own error message when there is one. Any status not listed here
    /// shows an empty string.
    /// </summary>
    public string StatusText => Data.Status switch
    {
        ProcessingStatus.Pending => "待機中",
        ProcessingStatus.Converting => "変換中…",
        ProcessingStatus.Ready => "準備完了",
        ProcessingStatus.Failed => Data.ErrorMessage ?? "エラーが発生しました",
        _ => string.Empty
    };

    /// <summary>状態メッセージ（<see cref="StatusText"/>）を画面に出すかどうかです。</summary>
    public bool HasStatusNote => Data.Status != ProcessingStatus.Ready;

    /// <summary>
    /// For example, the prefix "A-1_" and the name "report" give "A-1_report.pdf".
    /// </summary>
    public string OutputFileNameDisplay => $"{Data.FileNamePrefix}{DisplayName}.pdf";

    public bool HasError => Data.HasError;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool BranchEnabled
    {
        get => Data.BranchEnabled;
        set
        {
            // Returning early avoids raising a change notification when the value is unchanged.
            if (Data.BranchEnabled == value)
            {
                return;
            }
            Data.BranchEnabled = value;
            OnPropertyChanged(nameof(BranchEnabled));
        }
    }

    public int PendingBranchOrder
    {
        get => _pendingBranchOrder;
        set
        {
            if (SetProperty(ref _pendingBranchOrder, value))
            {
                OnPropertyChanged(nameof(BranchLabel));
            }
        }
    }

    /// <summary>
    /// For example, an order of 2 gives "枝番（結合順2）", and 0 gives "枝番".
    /// </summary>
    public string BranchLabel => PendingBranchOrder > 0 ? $"枝番（結合順{PendingBranchOrder}）" : "枝番";

    public bool HasMergedChildren => Data.HasMergedChildren;

    public bool IsA3
    {
        // Any paper size other than A3 reads as false, and setting false always stores A4.
        get => Data.PaperSize == EvidencePaperSize.A3;
        set
        {
            var size = value ? EvidencePaperSize.A3 : EvidencePaperSize.A4;
            if (Data.PaperSize == size)
            {
                return;
            }
            Data.PaperSize = size;
            // A setting made on a merged item applies to all its pages, which take their branch's
            // settings.
            foreach (EvidenceItemViewModel child in ChildItems)
            {
                // Each child runs its own setter, with its own equality check and notifications,
                // so its row refreshes too.
                child.IsA3 = value;
            }
            OnPropertyChanged(nameof(IsA3));
            OnPropertyChanged(nameof(SettingsSummary));
            OnPropertyChanged(nameof(HasCustomSettings));
        }
    }

    public bool IsLandscape
    {
        get => Data.PaperOrientation == EvidencePaperOrientation.Landscape;
        set
        {
            var orientation = value ? EvidencePaperOrientation.Landscape : EvidencePaperOrientation.Portrait;
            if (Data.PaperOrientation == orientation)
            {
                return;
            }
            Data.PaperOrientation = orientation;
            foreach (EvidenceItemViewModel child in ChildItems)
            {
                child.IsLandscape = value;
            }
            OnPropertyChanged(nameof(IsLandscape));
            OnPropertyChanged(nameof(SettingsSummary));
            OnPropertyChanged(nameof(HasCustomSettings));
        }
    }

    /// <summary>
    /// 折りたたまれた行に出す「この画像だけ、いつもの設定と違う」印です。
    /// 何も変えていないときは空にして、行の見た目が散らかるのを防ぎます。
    /// </summary>
    public string SettingsSummary
    {
        get
        {
            // For example, A3 portrait, rotated 90 and fit to page gives "A3・縦・90°・拡大". An A4
            // portrait page with no rotation and no fit gives an empty string.
            var parts = new List<string>(capacity: 4);
            if (Data.PaperSize == EvidencePaperSize.A3)
            {
                parts.Add("A3");
            }

            // A3 なら横向き、A4 なら縦向きが、そのファイルにとっての「いつもの設定」です。
            var defaultOrientation = Data.PaperSize == EvidencePaperSize.A3
                ? EvidencePaperOrientation.Landscape
                : EvidencePaperOrientation.Portrait;
            if (Data.PaperOrientation != defaultOrientation)
            {
                parts.Add(Data.PaperOrientation == EvidencePaperOrientation.Landscape ? "横" : "縦");
            }

            if (Data.RotationDegrees != 0)
            {
                parts.Add($"{Data.RotationDegrees}°");
            }

            if (Data.FitImageToPage)
            {
                parts.Add("拡大");
            }

            return parts.Count > 0 ? string.Join("・", parts) : string.Empty;
        }
    }

    /// <summary>
    /// The summary is rebuilt on every read, which is why each setter that affects it also raises
    /// this property.
    /// </summary>
    public bool HasCustomSettings => SettingsSummary.Length > 0;

    public int RotationDegrees => Data.RotationDegrees;

    public string RotationDegreesText => $"{Data.RotationDegrees}°";

    public bool FitImageToPage
    {
        get => Data.FitImageToPage;
        set
        {
            if (Data.FitImageToPage == value)
            {
                return;
            }
            Data.FitImageToPage = value;
            foreach (EvidenceItemViewModel child in ChildItems)
            {
                child.FitImageToPage = value;
            }
            OnPropertyChanged(nameof(FitImageToPage));
            OnPropertyChanged(nameof(SettingsSummary));
            OnPropertyChanged(nameof(HasCustomSettings));
        }
    }

    public bool StampEnabled
    {
        get => Data.StampEnabled;
        set
        {
            if (Data.StampEnabled == value)
            {
                return;
            }
            Data.StampEnabled = value;
            OnPropertyChanged(nameof(StampEnabled));
        }
    }

    public bool StampWhiteBackground
    {
        get => Data.StampWhiteBackground;
        set
        {
            if (Data.StampWhiteBackground == value)
            {
                return;
            }
            Data.StampWhiteBackground = value;
            OnPropertyChanged(nameof(StampWhiteBackground));
        }
    }

    public double StampScale
    {
        get => Data.StampScale;
        set
        {
            // Out-of-range input is clamped, so 3.0 is stored as 2.0. The tolerance keeps
            // floating-point noise from raising notifications.
            var clamped = Math.Clamp(value, 0.5, 2.0);
            if (Math.Abs(Data.StampScale - clamped) < 0.0001)
            {
                return;
            }
            Data.StampScale = clamped;
            OnPropertyChanged(nameof(StampScale));
            OnPropertyChanged(nameof(StampScaleText));
        }
    }

    /// <summary>
    /// The value is formatted as a whole percentage using the current culture, so 1.25 shows as 125
    /// with a percent sign.
    /// </summary>
    public string StampScaleText => $"{Data.StampScale:P0}";

    public void Rotate(int deltaDegrees)
    {
        // Normalizes the angle to 0–359 even for negative deltas. For example, 270 + 180 = 450
        // gives 90, and 0 − 90 gives (−90 + 360) % 360 = 270.
        Data.RotationDegrees = ((Data.RotationDegrees + deltaDegrees) % 360 + 360) % 360;
        foreach (EvidenceItemViewModel child in ChildItems)
        {
            // Children are turned by the same delta rather than set to the parent's angle, so a
            // child that started at a different angle keeps its difference.
            child.Rotate(deltaDegrees);
        }
        OnPropertyChanged(nameof(RotationDegrees));
        OnPropertyChanged(nameof(RotationDegreesText));
        OnPropertyChanged(nameof(SettingsSummary));
        OnPropertyChanged(nameof(HasCustomSettings));
    }

    public double StampOffsetX => Data.StampOffsetX;

    public double StampOffsetY => Data.StampOffsetY;

    public void NudgeStampOffset(double dx, double dy)
    {
        // Offsets add up with no limit. Children are not moved.
        Data.StampOffsetX += dx;
        Data.StampOffsetY += dy;
        OnPropertyChanged(nameof(StampOffsetX));
        OnPropertyChanged(nameof(StampOffsetY));
    }

    public void ResetStampOffset()
    {
        Data.StampOffsetX = 0;
        Data.StampOffsetY = 0;
        OnPropertyChanged(nameof(StampOffsetX));
        OnPropertyChanged(nameof(StampOffsetY));
    }

    /// <summary>
    /// 処理を終えた後、新しく決まった情報を画面へ知らせます。
    /// </summary>
    public void NotifyDataChanged()
    {
        // DisplayName is raised only when Data changed it, and the backing field is updated first
        // so the getter returns the new name. The other properties are raised unconditionally.
        if (!string.Equals(_displayName, Data.DisplayName, StringComparison.Ordinal))
        {
            _displayName = Data.DisplayName;
            OnPropertyChanged(nameof(DisplayName));
        }

        OnPropertyChanged(nameof(StampLabel));
        OnPropertyChanged(nameof(FileNamePrefix));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(FileSizeDisplay));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatusNote));
        OnPropertyChanged(nameof(OutputFileNameDisplay));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HasMergedChildren));
    }

    private static string FormatFileSize(long bytes)
    {
        // Zero or negative sizes show "-". For example, 1536 bytes gives "1.5KB" and 3,145,728
        // bytes gives "3.0MB".
        if (bytes <= 0)
        {
            return "-";
        }
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0):0.0}MB";
        }
        return $"{bytes / 1024.0:0.0}KB";
    }
}
