/*
 * Wraps one PdfEditPage for display in the editor's page list, exposing thumbnail and preview
 * bitmaps, selection, split and text-layer markers, and counts derived from the page data. The
 * overlay built from the data and its rotation is cached lazily. UpdateData swaps in new page
 * data, clears that cache when the rotation or the edit instructions change, and raises
 * notifications for the dependent properties. It also tells the caller whether the page image must
 * be re-rendered, while selection changes are forwarded through SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditPageViewModel : ObservableObject
{
    public PdfEditPageViewModel(PdfEditPage data)
    {
        Data = data;
    }

    public PdfEditPage Data { get; private set; }

    public Guid Id => Data.Id;

    public event EventHandler? SelectionChanged;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Fires on every change of IsSelected, deselection included, so listeners can re-read the
    /// selection across pages.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke(this, EventArgs.Empty);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewSource))]
    private Bitmap? thumbnail;

    /// <summary>
    /// 編集モーダル用・高解像度プレビュー。設定されていない場合は Thumbnail を代替表示する。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewSource))]
    private Bitmap? previewImage;

    /// <summary>回転後アスペクト(高さ/幅)。枠のシルエットを正しく組む</summary>
    public double PreviewAspect => ThumbnailOverlay.PageWidthPt > 0
        ? ThumbnailOverlay.PageHeightPt / ThumbnailOverlay.PageWidthPt
        : 1.4142756349952963;

    public int RotationDegrees => Data.RotationDegrees;

    public Bitmap? PreviewSource => PreviewImage ?? Thumbnail;

    [ObservableProperty]
    private int displayIndex;

    [ObservableProperty]
    private bool isCurrentlyEditing;

    /// <summary>区切りライン直下のページのみ点灯させるマーカー。</summary>
    [ObservableProperty]
    private bool showSplitMarkerLeft;

    /// <summary>区切りライン直下のページのみ点灯させるマーカー。</summary>
    [ObservableProperty]
    private bool showSplitMarkerRight;

    [ObservableProperty]
    private PdfPageNumberMark pageNumberMark;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTextLayerMark))]
    [NotifyPropertyChangedFor(nameof(TextLayerMarkTip))]
    private PdfTextLayerMark textLayerMark;

    public bool HasTextLayerMark => TextLayerMark != PdfTextLayerMark.None;

    public string? TextLayerMarkTip => TextLayerMark switch
    {
        PdfTextLayerMark.Present => "文字レイヤーあり",
        PdfTextLayerMark.RemovedOnSave => "文字レイヤーを保存時に削除",
        _ => null,
    };

    /// <summary>
    /// サムネイル表示用の矩形。<see cref="Data"/> 更新時は次回アクセスで遅延再生成する。
    /// </summary>
    public PdfOverlayContent ThumbnailOverlay => _thumbnailOverlay
        ??= PdfOverlayContent.Build(Data, Data.RotationDegrees);

    /// <summary>ページ上に表示する黒枠矩形</summary>
    public IReadOnlyList<RedactionOverlayItem> DisplayRedactions => ThumbnailOverlay.Redactions;

    [ObservableProperty]
    private bool hasBookmark;

    /// <summary>
    /// Null means ThumbnailOverlay is rebuilt on its next read; in this class only UpdateData
    /// resets it.
    /// </summary>
    private PdfOverlayContent? _thumbnailOverlay;

    public bool UpdateData(PdfEditPage data)
    {
        var rotationChanged = Data.RotationDegrees != data.RotationDegrees;
        // This is a reference comparison: a new instructions object with equal content still
        // counts as changed, while an in-place mutation does not.
        var instructionsChanged = !ReferenceEquals(Data.EditInstructions, data.EditInstructions);
        // The threshold matters only while binarization is on; e.g. 128→140 with Binarize false in
        // both old and new data is not dirty.
        var renderDirty = Data.Binarize != data.Binarize
            || (data.Binarize && Data.BinarizeThreshold != data.BinarizeThreshold);
        var dataChanged = !ReferenceEquals(Data, data);
        // Data is replaced before any notification so that handlers read the new values.
        Data = data;
        if (dataChanged)
            OnPropertyChanged(nameof(Data));
        if (rotationChanged)
            OnPropertyChanged(nameof(RotationDegrees));
        if (rotationChanged || instructionsChanged)
        {
            // The next ThumbnailOverlay read rebuilds the overlay from the new Data; the aspect,
            // redaction list and counts are announced together with it.
            _thumbnailOverlay = null;
            OnPropertyChanged(nameof(ThumbnailOverlay));
            OnPropertyChanged(nameof(PreviewAspect));
            OnPropertyChanged(nameof(DisplayRedactions));
            OnPropertyChanged(nameof(RedactionCount));
            OnPropertyChanged(nameof(MarkerCount));
            OnPropertyChanged(nameof(TextCount));
        }

        // True means the page bitmap must be re-rendered; instruction-only changes return false
        // and reach the view through the overlay notifications above.
        return rotationChanged || renderDirty;
    }

    /// <summary>
    /// Each count is computed again on every read.
    /// </summary>
    public int RedactionCount => Data.Redactions.Count();

    public int MarkerCount => Data.Markers.Count();

    public int TextCount => Data.Texts.Count();
}
