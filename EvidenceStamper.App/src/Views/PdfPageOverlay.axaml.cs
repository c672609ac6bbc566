/*
 * Draws a PDF page's overlay content and turns left-button gestures on it into events that carry
 * page-relative fractions from 0 to 1. Render paints patches, redactions, markers and placed texts
 * from Overlay, then search highlights, then the preview for the current gesture or mode. Mode
 * decides what a press starts: moving the spread cut line, selecting, moving or inline-editing a
 * text, moving the clip region or a patch, selecting characters on the text layer, or dragging a
 * rectangle. Each gesture is held in private fields that are set in OnPointerPressed, advanced in
 * OnPointerMoved, and cleared in OnPointerReleased or OnPointerCaptureLost; a change of Mode also
 * clears them. The inline editor is a TextBox added as a child and placed so that its first
 * baseline matches the PDF text layout; CommitEditor removes it and raises TextCommitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Rendering;
using Avalonia.Threading;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Views;

/// <summary>
/// PDFページの選択オーバーレイ。塗りつぶし範囲・コピー範囲はこの上でドラッグして選ぶ。
/// ドラッグ中は枠を描き、マウスを離すと <see cref="RectangleDrawn"/> で正規化矩形を知らせる。
/// </summary>
public sealed class PdfPageOverlay : Control, ICustomHitTest
{

    /// <summary>
    /// Page content that Render draws: ContentLayer, Markers and Texts, with Patches used for hit
    /// tests. Replacing it ends any pending clip drop, and it can close the editor when the text
    /// being edited has gone.
    /// </summary>
    public static readonly StyledProperty<PdfOverlayContent?> OverlayProperty =
        AvaloniaProperty.Register<PdfPageOverlay, PdfOverlayContent?>(nameof(Overlay));

    /// <summary>
    /// Selects which gesture a press starts. None turns hit testing off both through
    /// IsHitTestVisible and through HitTest.
    /// </summary>
    public static readonly StyledProperty<PdfOverlayMode> ModeProperty =
        AvaloniaProperty.Register<PdfPageOverlay, PdfOverlayMode>(nameof(Mode), PdfOverlayMode.None);

    /// <summary>
    /// A text gets the selection frame and handles only while Mode is Text and its Id matches this
    /// value.
    /// </summary>
    public static readonly StyledProperty<Guid?> SelectedTextIdProperty =
        AvaloniaProperty.Register<PdfPageOverlay, Guid?>(nameof(SelectedTextId));

    /// <summary>
    /// BeginEdit receives this size when a click lands on empty space in Text mode.
    /// </summary>
    public static readonly StyledProperty<double> NewTextFontSizeProperty =
        AvaloniaProperty.Register<PdfPageOverlay, double>(nameof(NewTextFontSize), 14);

    /// <summary>
    /// Only the RGB bytes matter when drawing, because TextBrush builds an opaque colour from R, G
    /// and B.
    /// </summary>
    public static readonly StyledProperty<uint> NewTextColorProperty =
        AvaloniaProperty.Register<PdfPageOverlay, uint>(nameof(NewTextColor), 0xFF000000);

    /// <summary>
    /// MarkerBrush keeps the RGB bytes of this value and takes its alpha from
    /// PdfAnnotationColors.MarkerAlpha instead.
    /// </summary>
    public static readonly StyledProperty<uint> MarkerColorProperty =
        AvaloniaProperty.Register<PdfPageOverlay, uint>(nameof(MarkerColor), 0xFFFFE63C);

    /// <summary>
    /// This value is clamped to 0..1 when the line is drawn; RaiseSpreadCutMoved reports new values
    /// but does not set this property.
    /// </summary>
    public static readonly StyledProperty<double> SpreadCutPositionProperty =
        AvaloniaProperty.Register<PdfPageOverlay, double>(nameof(SpreadCutPosition), 0.5);

    public static readonly StyledProperty<bool> SpreadLeftFirstProperty =
        AvaloniaProperty.Register<PdfPageOverlay, bool>(nameof(SpreadLeftFirst), true);

    /// <summary>
    /// Stored trim area as page fractions. It is drawn only when no trim drag is in progress.
    /// </summary>
    public static readonly StyledProperty<PdfRedactionGeometry.NormalizedRect?> TrimRectProperty =
        AvaloniaProperty.Register<PdfPageOverlay, PdfRedactionGeometry.NormalizedRect?>(nameof(TrimRect));

    /// <summary>
    /// Stored clip area as page fractions. A press inside it starts moving the area, or the patch
    /// named by ClipPatchId.
    /// </summary>
    public static readonly StyledProperty<PdfRedactionGeometry.NormalizedRect?> ClipRectProperty =
        AvaloniaProperty.Register<PdfPageOverlay, PdfRedactionGeometry.NormalizedRect?>(nameof(ClipRect));

    /// <summary>
    /// Passed as the patch id when a press lands inside ClipRect. Null means the drag moves the
    /// clip area itself.
    /// </summary>
    public static readonly StyledProperty<Guid?> ClipPatchIdProperty =
        AvaloniaProperty.Register<PdfPageOverlay, Guid?>(nameof(ClipPatchId));

    /// <summary>
    /// DrawClip draws this image at the moved position while the clip area itself, not a patch, is
    /// being moved.
    /// </summary>
    public static readonly StyledProperty<IImage?> ClipImageProperty =
        AvaloniaProperty.Register<PdfPageOverlay, IImage?>(nameof(ClipImage));

    /// <summary>
    /// Not in the AffectsRender list. Replacing it during a character selection cancels that
    /// selection, because the stored indices point into the old layer's Boxes.
    /// </summary>
    public static readonly StyledProperty<PdfTextLayer?> TextLayerProperty =
        AvaloniaProperty.Register<PdfPageOverlay, PdfTextLayer?>(nameof(TextLayer));

    /// <summary>
    /// Highlight rectangles in page fractions, drawn over the page content.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<SearchHighlightItem>?> SearchHighlightsProperty =
        AvaloniaProperty.Register<PdfPageOverlay, IReadOnlyList<SearchHighlightItem>?>(nameof(SearchHighlights));

    /// <summary>ドラッグとみなす画面上の最小移動量。クリック時の小さなブレは無視する。</summary>
    private const double MinimumDragScreenPixels = 3;
    /// <summary>テキストの当たり判定に足す余白（ローカル座標）。</summary>
    private const double TextHitPadding = 4.0;

    /// <summary>
    /// Translucent red fill and border for the preview of a redaction rectangle while it is
    /// dragged.
    /// </summary>
    private static readonly IBrush PendingFill = new SolidColorBrush(Color.FromArgb(110, 220, 50, 40));
    private static readonly IBrush PendingBorder = new SolidColorBrush(Color.FromArgb(235, 200, 30, 20));

    /// <summary>
    /// Grey dashed outline around white redactions, so they stay visible against a white page.
    /// </summary>
    private static readonly IBrush WhiteGuideBorder = new SolidColorBrush(Color.FromArgb(200, 150, 150, 150));
    private static readonly IBrush SpreadHaloBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
    private static readonly IBrush ClipSourceOutlineBrush = new SolidColorBrush(Color.FromRgb(138, 147, 157));
    /// <summary>
    /// Cache keyed on the PNG byte array instance, so a decoded bitmap lives as long as that array.
    /// A failed decode is stored as null and is not retried for the same array.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Bitmap?> PatchBitmaps = new();
    private static readonly IBrush TrimShadeBrush = new SolidColorBrush(Color.FromArgb(120, 20, 24, 32));
    private static readonly IBrush HitOffBorder = new SolidColorBrush(Color.FromRgb(140, 146, 154));
    private static readonly IBrush HitHalo = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
    /// <summary>
    /// The palette instance the accent brushes were last built for, compared by reference in
    /// AccentBrushes.
    /// </summary>
    private static AppPalette.Palette? s_accentBrushesFor;

    /// <summary>
    /// The accent brushes start transparent and are replaced on the first access through
    /// AccentBrushes, because the palette reference starts as null.
    /// </summary>
    private static IBrush s_selectionBrush = Brushes.Transparent;
    private static IBrush s_spreadLineBrush = Brushes.Transparent;
    private static IBrush s_hitFill = Brushes.Transparent;
    private static IBrush s_hitBorder = Brushes.Transparent;
    private static IBrush s_textSelectionBrush = Brushes.Transparent;
    /// <summary>
    /// Each accent property passes its own field by ref, so the first access after a palette change
    /// rebuilds all five brushes together.
    /// </summary>
    private static IBrush SelectionBrush => AccentBrushes(ref s_selectionBrush);

    private static IBrush SpreadLineBrush => AccentBrushes(ref s_spreadLineBrush);

    private static IBrush HitFill => AccentBrushes(ref s_hitFill);

    private static IBrush HitBorder => AccentBrushes(ref s_hitBorder);

    private static IBrush TextSelectionBrush => AccentBrushes(ref s_textSelectionBrush);

    /// <summary>テーマ切替で再生成する（SolidColorBrush は不変）。</summary>
    private static IBrush AccentBrushes(ref IBrush brush)
    {
        // Rebuilds every accent brush when AppPalette.Current is a different instance. The brushes
        // differ only in alpha: 235 for selection, 255 for the split line and hit border, the
        // palette tint for hit fill, and 102 for text selection.
        if (!ReferenceEquals(s_accentBrushesFor, AppPalette.Current))
        {
            s_accentBrushesFor = AppPalette.Current;
            s_selectionBrush = new SolidColorBrush(AppPalette.CurrentColor(static p => p.Accent, 235));
            s_spreadLineBrush = new SolidColorBrush(AppPalette.CurrentColor(static p => p.Accent, 255));
            s_hitFill = new SolidColorBrush(AppPalette.CurrentColor(static p => p.Accent, AppPalette.AccentTintAlpha));
            s_hitBorder = new SolidColorBrush(AppPalette.CurrentColor(static p => p.Accent, 255));
            s_textSelectionBrush = new SolidColorBrush(AppPalette.CurrentColor(static p => p.Accent, 102));
        }

        // The ref argument is read after the rebuild, so the caller receives the new brush rather
        // than the one it passed in.
        return brush;
    }

    /// <summary>文字の当たり判定を広げる量（画面ピクセル）。</summary>
    private const double TextHitSlackScreenPixels = 1.5;

    static PdfPageOverlay()
    {
        // Changes to these properties trigger a redraw. NewTextFontSize, NewTextColor and
        // TextLayer are not listed, so changing them alone does not repaint.
        AffectsRender<PdfPageOverlay>(OverlayProperty, ModeProperty, SelectedTextIdProperty,
            MarkerColorProperty, SpreadCutPositionProperty, SpreadLeftFirstProperty, TrimRectProperty,
            SearchHighlightsProperty, ClipRectProperty, ClipPatchIdProperty, ClipImageProperty);
    }

    public PdfPageOverlay()
    {
        // Keeps drag previews and frames that reach past the page edge from drawing outside the
        // control.
        ClipToBounds = true;
        // Input stays off until Mode leaves None; OnPropertyChanged turns it back on.
        IsHitTestVisible = false;
        // Lets the Focus calls in the press and editor handlers take keyboard focus away from the
        // inline TextBox.
        Focusable = true;
        // A theme or resource change repaints, and the next render picks up new accent brushes
        // through AccentBrushes.
        ResourcesChanged += (_, _) => InvalidateVisual();
    }

    #region ドラッグ状態

    /// <summary>
    /// Character selection state. The layer is captured at press time, and the anchor and current
    /// values are indices into that layer's Boxes, in either order.
    /// </summary>
    private bool _isSelectingText;
    private PdfTextLayer? _selectionLayer;
    private int _selectionAnchor;
    private int _selectionCurrent;
    /// <summary>
    /// Hover flag, used only to choose the cursor in Redact and Marker modes.
    /// </summary>
    private bool _pointerOverText;
    private bool _isDraggingSpreadCut;
    /// <summary>
    /// _dragStart and _dragCurrent are local points clamped to the page. _dragStartOnScreen is in
    /// top-level coordinates, so the minimum drag distance does not change with zoom.
    /// </summary>
    private bool _isDraggingRect;
    private Point _dragStart;
    private Point _dragCurrent;
    private Point _dragStartOnScreen;
    /// <summary>
    /// _clipPressed is set from press to release. _clipMoved becomes true once the pointer has
    /// travelled far enough on screen, and only then does the offset start to apply.
    /// </summary>
    private bool _clipPressed;
    private bool _clipMoved;
    private Point _clipDragStart;
    private Point _clipDragStartOnScreen;
    private Rect _clipDragRect;   // ドラッグ開始時の切り出し矩形（ビュー座標）。
    /// <summary>動かしているパッチのId。null は切り出し矩形そのもの。</summary>
    private Guid? _clipDragPatchId;
    /// <summary>
    /// Offset of the moved clip or patch in local units, clamped by ClampClipOffset so the moved
    /// rectangle stays inside the page.
    /// </summary>
    private Vector _clipOffset;
    /// <summary>移動を確定した後、新しい位置が反映されるまで移動後の表示を残す。</summary>
    private bool _clipDropPending;
    /// <summary>
    /// Hover flag: the pointer is over the clip area or a patch, so the cursor becomes SizeAll.
    /// </summary>
    private bool _clipHoverMove;

    // テキストの選択/移動。
    private Guid? _pressedTextId;
    /// <summary>
    /// A press on a text only selects it until the pointer travels the minimum distance. After that
    /// the text follows _moveOffset.
    /// </summary>
    private bool _isMovingText;
    private Point _moveStart;
    private Point _moveStartOnScreen;
    private Vector _moveOffset;

    #endregion

    #region インライン編集

    /// <summary>
    /// A non-null _editor means inline editing is open. The other _editing fields keep the values
    /// that CommitEditor reports.
    /// </summary>
    private TextBox? _editor;
    private Guid? _editingId;            // 新規なら null
    private double _editingAnchorX;
    private double _editingAnchorY;
    private int _editingRotation;
    private double _editingFontSize;
    private uint _editingColor;
    /// <summary>
    /// Top-left corner of the editor in local coordinates. BeginEdit computes it; ArrangeOverride
    /// and DrawEditorFrame use it.
    /// </summary>
    private double _editorLeft;
    private double _editorTop;

    #endregion

    public PdfOverlayContent? Overlay
    {
        get => GetValue(OverlayProperty);
        set => SetValue(OverlayProperty, value);
    }

    public PdfOverlayMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public Guid? SelectedTextId
    {
        get => GetValue(SelectedTextIdProperty);
        set => SetValue(SelectedTextIdProperty, value);
    }

    /// <summary>次にテキストを追加するときの大きさ（PDFポイント）。</summary>
    public double NewTextFontSize
    {
        get => GetValue(NewTextFontSizeProperty);
        set => SetValue(NewTextFontSizeProperty, value);
    }

    /// <summary>次に追加するテキストの色。</summary>
    public uint NewTextColor
    {
        get => GetValue(NewTextColorProperty);
        set => SetValue(NewTextColorProperty, value);
    }

    /// <summary>次に引くマーカーの色。</summary>
    public uint MarkerColor
    {
        get => GetValue(MarkerColorProperty);
        set => SetValue(MarkerColorProperty, value);
    }

    /// <summary>分割位置の比率 0〜1（ページ横幅に対する位置）。ドラッグで移動する。</summary>
    public double SpreadCutPosition
    {
        get => GetValue(SpreadCutPositionProperty);
        set => SetValue(SpreadCutPositionProperty, value);
    }

    /// <summary>分割したとき左側を先にするかどうか（既定）。</summary>
    public bool SpreadLeftFirst
    {
        get => GetValue(SpreadLeftFirstProperty);
        set => SetValue(SpreadLeftFirstProperty, value);
    }

    /// <summary>余白トリミング範囲。Mode が Trim のときに表示する。</summary>
    public PdfRedactionGeometry.NormalizedRect? TrimRect
    {
        get => GetValue(TrimRectProperty);
        set => SetValue(TrimRectProperty, value);
    }



    public PdfRedactionGeometry.NormalizedRect? ClipRect
    {
        get => GetValue(ClipRectProperty);
        set => SetValue(ClipRectProperty, value);
    }

    public Guid? ClipPatchId
    {
        get => GetValue(ClipPatchIdProperty);
        set => SetValue(ClipPatchIdProperty, value);
    }

    /// <summary>切り出し矩形の画像。移動中に表示する。</summary>
    public IImage? ClipImage
    {
        get => GetValue(ClipImageProperty);
        set => SetValue(ClipImageProperty, value);
    }

    /// <summary>ページのテキスト層。文字単位でドラッグ選択するのに使う。</summary>
    public PdfTextLayer? TextLayer
    {
        get => GetValue(TextLayerProperty);
        set => SetValue(TextLayerProperty, value);
    }

    /// <summary>現在ページの検索結果の枠。</summary>
    public IReadOnlyList<SearchHighlightItem>? SearchHighlights
    {
        get => GetValue(SearchHighlightsProperty);
        set => SetValue(SearchHighlightsProperty, value);
    }

    /// <summary>テキスト層の文字範囲をドラッグで選んだときに発生する。</summary>
    public event EventHandler<TextRangeSelectedEventArgs>? TextRangeSelected;

    public event EventHandler<SpreadCutMovedEventArgs>? SpreadCutMoved;

    public event EventHandler<RedactionDrawnEventArgs>? RectangleDrawn;

    /// <summary>テキストをクリックで選んだとき（null は選択解除）に発生する。</summary>
    public event EventHandler<TextSelectedEventArgs>? TextSelected;

    /// <summary>テキストを動かしたときに発生する。移動量はページに対する比率。</summary>
    public event EventHandler<TextMovedEventArgs>? TextMoved;

    /// <summary>パッチを選んだときに発生する。null は選択解除。</summary>
    public event EventHandler<ClipPatchSelectedEventArgs>? ClipPatchSelected;

    /// <summary>切り出しを移動したときに発生する。</summary>
    public event EventHandler<ClipMovedEventArgs>? ClipMoved;

    public event EventHandler<TextCommittedEventArgs>? TextCommitted;

    /// <summary>インライン編集中かどうか。</summary>
    public bool IsEditingText => _editor != null;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ModeProperty)
        {
            var mode = change.GetNewValue<PdfOverlayMode>();
            // Hit testing follows the mode, so in None mode pointer input passes through to
            // whatever lies beneath.
            IsHitTestVisible = mode != PdfOverlayMode.None;
            // Each mode gets a default cursor. Hovering in Redact, Marker or Clip mode later
            // switches it to an I-beam or a move cursor.
            Cursor = mode switch
            {
                PdfOverlayMode.Redact or PdfOverlayMode.Marker or PdfOverlayMode.Trim or PdfOverlayMode.Clip => new Cursor(StandardCursorType.Cross),
                PdfOverlayMode.Text => new Cursor(StandardCursorType.Ibeam),
                PdfOverlayMode.Spread => new Cursor(StandardCursorType.SizeWestEast),
                _ => null
            };

            // モードが変わったら進行中の操作を取り消す。
            _isDraggingRect = false;
            // Only the gesture flags are reset here; any pointer capture is left for the
            // capture-lost handler.
            _isDraggingSpreadCut = false;
            _pressedTextId = null;
            _isMovingText = false;
            _isSelectingText = false;
            _selectionLayer = null;
            _pointerOverText = false;
            _clipPressed = false;
            _clipMoved = false;
            _clipDropPending = false;
            _clipHoverMove = false;
            // Leaving Text mode closes an open editor, and TextCommitted is raised with whatever
            // was typed.
            if (mode != PdfOverlayMode.Text)
            {
                CommitEditor();
            }
            // Returning early keeps a mode change from also being handled by the checks below.
            return;
        }

        // A different TextLayer during a drag would make the anchor and current indices refer to
        // boxes of the wrong layer, so the selection is dropped.
        if (change.Property == TextLayerProperty
            && _isSelectingText
            && !ReferenceEquals(_selectionLayer, change.GetNewValue<PdfTextLayer?>()))
        {
            _isSelectingText = false;
            _selectionLayer = null;
            InvalidateVisual();
            return;
        }

        // A new clip area or patch id means the moved position has arrived, so the post-move
        // preview held by _clipDropPending is no longer needed.
        if (change.Property == ClipRectProperty || change.Property == ClipPatchIdProperty)
        {
            _clipDropPending = false;
            return;
        }

        // 編集中のテキストが消えたら編集を確定する。
        if (change.Property == OverlayProperty)
        {
            // A new overlay is treated the same way: the moved content is now part of the page.
            _clipDropPending = false;
            if (_editor != null && _editingId is { } id)
            {
                var next = change.GetNewValue<PdfOverlayContent?>();
                // The editor is closed only when the new overlay no longer contains the edited Id.
                // A new, unsaved text has a null Id and is left open, and so it is when the
                // overlay becomes null.
                if (next is not null && next.Texts.All(t => t.Id != id))
                {
                    CommitEditor();
                }
            }
        }
    }

    #region PdfViewer から使われる

    /// <summary>モードが None 以外のときだけ入力を受ける。</summary>
    public bool HitTest(Point point)
    {
        // Any point inside the control's own size counts, so pages keep receiving input in every
        // mode except None.
        return Mode != PdfOverlayMode.None && new Rect(Bounds.Size).Contains(point);
    }

    #endregion

    /// <summary>1 PDFポイントあたりのビュー座標の長さ。</summary>
    private double UnitsPerPoint
    {
        get
        {
            var overlay = Overlay;
            // Example: a 612 pt wide page shown 1224 units wide gives 2 units per point. Without
            // an overlay, or with a zero page width, 1 is used.
            return overlay != null && overlay.PageWidthPt > 0
                ? Bounds.Width / overlay.PageWidthPt
                : 1;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The editor is measured with unlimited space, so its desired size follows its text. The
        // overlay itself asks for zero and takes the size its parent gives it.
        _editor?.Measure(Size.Infinity);
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The editor is placed at its computed top-left with its own desired size; rotation comes
        // from its RenderTransform.
        _editor?.Arrange(new Rect(new Point(_editorLeft, _editorTop), _editor.DesiredSize));
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        // Drawing order is content layer, markers, texts, search highlights, character selection,
        // editor frame, then mode guides, so later items cover earlier ones.
        base.Render(context);

        var width = Bounds.Width;
        var height = Bounds.Height;
        // With an empty size there is nothing to scale page fractions against.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var overlay = Overlay;
        if (overlay != null)
        {
            // The dashed outline for white redactions widens with the page width, with a minimum
            // of 1 unit.
            var pen = new Pen(WhiteGuideBorder, Math.Max(1, width / 500), new DashStyle([4, 3], 0));

            // Patches and redactions are drawn in ContentLayer order, so a later item covers an
            // earlier one.
            foreach (var item in overlay.ContentLayer)
            {
                if (item is PatchOverlayItem patch)
                {
                    // 移動中のパッチは DrawClip が描く。
                    if (IsShowingClipMove && _clipDragPatchId == patch.Id)
                    {
                        continue;
                    }
                    // Each patch is scaled from its page fractions to the current bounds.
                    DrawPatch(context, patch, ToRect(patch.Rect, width, height));
                    continue;
                }
                if (item is RedactionOverlayItem redaction)
                {
                    var rect = ToRect(redaction.Rect, width, height);
                    // White fill gets the dashed guide outline; any other fill value is drawn as
                    // plain black.
                    if (redaction.Fill == PdfRedactionFill.White)
                    {
                        context.FillRectangle(Brushes.White, rect);
                        context.DrawRectangle(pen, rect);
                    }
                    else
                    {
                        context.FillRectangle(Brushes.Black, rect);
                    }
                }
            }

            // Markers are drawn after the content layer, so their translucent fill lies over
            // patches and redactions.
            foreach (var marker in overlay.Markers)
            {
                context.FillRectangle(MarkerBrush(marker.ColorArgb), ToRect(marker.Rect, width, height));
            }

            var unitsPerPoint = UnitsPerPoint;
            foreach (var text in overlay.Texts)
            {
                // 編集中の対象は重複描画しない（エディタが見えているので）。
                if (_editor != null && _editingId == text.Id)
                {
                    continue;
                }
                // A text's anchor is its layout's top-left corner, in page fractions.
                var origin = new Point(text.AnchorX * width, text.AnchorY * height);
                if (_isMovingText && _pressedTextId == text.Id)
                {
                    // While a text is being moved, it is drawn at the pointer offset, not at its
                    // stored anchor.
                    origin += _moveOffset;
                }
                // The selection frame is shown only in Text mode.
                var selected = Mode == PdfOverlayMode.Text && SelectedTextId == text.Id;
                DrawText(context, text, origin, unitsPerPoint, selected);
            }
        }

        var highlights = SearchHighlights;
        if (highlights != null && highlights.Count > 0)
        {
            DrawSearchHighlights(context, highlights, width, height);
        }
        // ドラッグ中の文字選択範囲。
        if (_isSelectingText && _selectionLayer is { } layer)
        {
            // The range is inclusive and works whichever way the drag went. The Count check stops
            // at the end of Boxes.
            var start = Math.Min(_selectionAnchor, _selectionCurrent);
            var end = Math.Max(_selectionAnchor, _selectionCurrent);
            for (var i = start; i <= end && i < layer.Boxes.Count; i++)
            {
                // Null boxes have no position and are skipped.
                if (layer.Boxes[i] is { } box)
                {
                    context.FillRectangle(TextSelectionBrush, ToRect(box, width, height));
                }
            }
        }

        if (_editor != null)
        {
            DrawEditorFrame(context);
        }

        if (Mode == PdfOverlayMode.Spread)
        {
            // The split line is drawn over the content but under nothing else, since Spread mode
            // has no drag preview.
            DrawSpreadCut(context, width, height);
        }

        if (Mode == PdfOverlayMode.Trim)
        {
            // During a drag the live rectangle is shown; otherwise the stored TrimRect is shown if
            // one is set.
            var area = _isDraggingRect
                ? new Rect(_dragStart, _dragCurrent).Normalize()
                : TrimRect is { } trim ? ToRect(trim, width, height) : (Rect?)null;
            if (area is { } it)
            {
                DrawTrimArea(context, it, width, height);
            }

            // Trim mode returns here, so the generic rectangle preview below never draws in this
            // mode.
            return;
        }

        if (Mode == PdfOverlayMode.Clip)
        {
            // Clip mode draws its own previews and also returns before the generic preview.
            DrawClip(context, overlay, width, height);
            return;
        }

        // This covers the rectangle drag in Redact and Marker modes.
        if (_isDraggingRect)
        {
            var rect = new Rect(_dragStart, _dragCurrent).Normalize();
            // The border width grows with the page width, with a minimum of 1 unit.
            var borderWidth = Math.Max(1, width / 400);
            if (Mode == PdfOverlayMode.Marker)
            {
                // The marker preview uses the same fill as a finished marker and has no border.
                context.FillRectangle(MarkerBrush(MarkerColor), rect);
                return;
            }

            context.FillRectangle(PendingFill, rect);
            context.DrawRectangle(new Pen(PendingBorder, borderWidth), rect);
        }
    }

    /// <summary>分割位置の線とつまみ、左右の順番バッジ。</summary>
    private void DrawSpreadCut(DrawingContext context, double width, double height)
    {
        // perScreenPixel turns screen pixels into local units so the guide keeps a fixed size on
        // screen. Example: at 200% zoom, ScreenScale is 2, so the 5 px halo is 2.5 local units
        // wide.
        var perScreenPixel = 1 / ScreenScale();
        // The stored fraction is clamped, so a value outside 0..1 still draws the line on the page
        // edge.
        var x = Math.Clamp(SpreadCutPosition, 0, 1) * width;

        // A wide white halo goes under the dashed accent line so the line stays readable on dark
        // content.
        context.DrawLine(new Pen(SpreadHaloBrush, 5 * perScreenPixel), new Point(x, 0), new Point(x, height));
        context.DrawLine(new Pen(SpreadLineBrush, 2 * perScreenPixel, new DashStyle([6, 3], 0)), new Point(x, 0), new Point(x, height));

        var radius = 7 * perScreenPixel;
        context.DrawEllipse(Brushes.White, new Pen(SpreadLineBrush, 2 * perScreenPixel),
            new Point(x, height / 2), radius, radius);

        // When SpreadLeftFirst is true the left half is labelled 1; otherwise the right half is.
        var leftLabel = SpreadLeftFirst ? "1" : "2";
        var rightLabel = SpreadLeftFirst ? "2" : "1";
        // Each badge is centred halfway across its side of the cut, 14 screen pixels down from the
        // top.
        DrawOrderBadge(context, leftLabel, new Point(x / 2, 14 * perScreenPixel), perScreenPixel);
        DrawOrderBadge(context, rightLabel, new Point((x + width) / 2, 14 * perScreenPixel), perScreenPixel);
    }

    /// <summary>トリミング範囲の外側を暗くし、枠を描く。</summary>
    private void DrawTrimArea(DrawingContext context, Rect area, double width, double height)
    {
        // Widths are converted from screen pixels, as in DrawSpreadCut.
        var perScreenPixel = 1 / ScreenScale();

        // 上下左右の帯。
        context.FillRectangle(TrimShadeBrush, new Rect(0, 0, width, Math.Max(0, area.Top)));
        // The top and bottom bands span the full width; the left and right bands span only the
        // area's height, so no corner is shaded twice. Math.Max keeps band sizes from going
        // negative when the area reaches past an edge.
        context.FillRectangle(TrimShadeBrush, new Rect(0, area.Bottom, width, Math.Max(0, height - area.Bottom)));
        context.FillRectangle(TrimShadeBrush, new Rect(0, area.Top, Math.Max(0, area.Left), area.Height));
        context.FillRectangle(TrimShadeBrush, new Rect(area.Right, area.Top, Math.Max(0, width - area.Right), area.Height));

        // Halo first, dashed accent on top, matching the split line style.
        context.DrawRectangle(new Pen(SpreadHaloBrush, 4 * perScreenPixel), area);
        context.DrawRectangle(new Pen(SpreadLineBrush, 2 * perScreenPixel, new DashStyle([6, 3], 0)), area);
    }

    /// <summary>切り出しを移動中（または確定待ち）かどうか。</summary>
    private bool IsShowingClipMove => (_clipPressed && _clipMoved) || _clipDropPending;

    /// <summary>
    /// Clip mode has three states: a new area being dragged, the stored area at rest, and an area
    /// or patch being moved or waiting for its drop to arrive.
    /// </summary>
    private void DrawClip(DrawingContext context, PdfOverlayContent? overlay, double width, double height)
    {
        var perScreenPixel = 1 / ScreenScale();
        // A drag that started outside the clip area and every patch draws a new area. Its frame
        // has no move badge.
        if (_isDraggingRect)
        {
            DrawClipFrame(context, new Rect(_dragStart, _dragCurrent).Normalize(), perScreenPixel,
                badge: false);
            return;
        }

        // At rest, the stored area is shown with the move badge, which marks it as draggable.
        if (!IsShowingClipMove)
        {
            if (ClipRect is { } clipStored)
            {
                DrawClipFrame(context, ToRect(clipStored, width, height), perScreenPixel, badge: true);
            }
            return;
        }

        // _clipDragRect is the source rectangle captured at press time, in local units.
        var baseRect = _clipDragRect;
        // When the area itself moves, its source is painted white to preview it being vacated; a
        // moving patch leaves its source as it is.
        if (_clipDragPatchId == null)
        {
            context.FillRectangle(Brushes.White, baseRect);
        }
        context.DrawRectangle(new Pen(ClipSourceOutlineBrush, 1.2 * perScreenPixel,
                new DashStyle([4, 3], 0)),
            baseRect);

        // Example: a source at (100, 50) with an offset of (30, -10) is drawn at (130, 40).
        var moved = baseRect.Translate(_clipOffset);
        // A moving patch is drawn from its own PNG. The area itself is drawn from ClipImage. If
        // neither is available, only the frame is drawn.
        if (_clipDragPatchId is { } patchId
            && overlay?.Patches.FirstOrDefault(p => p.Id == patchId) is { } moving)
        {
            DrawPatch(context, moving, moved);
        }
        else if (ClipImage is { } clipImage)
        {
            context.DrawImage(clipImage, moved);
        }

        DrawClipFrame(context, moved, perScreenPixel, badge: true);
    }

    /// <summary>切り出し枠。線の太さは画面ピクセル基準。</summary>
    private static void DrawClipFrame(DrawingContext context, Rect area, double perScreenPixel, bool badge)
    {
        // The frame is grown by one screen pixel so it sits just outside the content it surrounds.
        var frame = area.Inflate(perScreenPixel);
        context.DrawRectangle(new Pen(SpreadHaloBrush, 4 * perScreenPixel), frame);
        context.DrawRectangle(new Pen(SpreadLineBrush, 1.8 * perScreenPixel,
            new DashStyle([4, 2.5], 0)), frame);
        if (!badge)
        {
            return;
        }

        // 右上に移動アイコン。
        var center = new Point(frame.Right, frame.Top);
        context.DrawEllipse(SpreadLineBrush, null, center, 10 * perScreenPixel, 10 * perScreenPixel);
        var cross = new Pen(Brushes.White, 1.6 * perScreenPixel, null, PenLineCap.Round);
        var arm = 5.5 * perScreenPixel;
        var head = 2 * perScreenPixel;
        context.DrawLine(cross, center - new Vector(arm, 0), center + new Vector(arm, 0));
        context.DrawLine(cross, center - new Vector(0, arm), center + new Vector(0, arm));
        // Each row is an arrow tip, a step back toward the centre, and a sideways step. Example:
        // the right tip (arm, 0) gets strokes to (arm - head, +head) and (arm - head, -head).
        foreach (var (tip, back, side) in new[]
        {
            (new Vector(arm, 0), new Vector(-head, 0), new Vector(0, head)),
            (new Vector(-arm, 0), new Vector(head, 0), new Vector(0, head)),
            (new Vector(0, arm), new Vector(0, -head), new Vector(head, 0)),
            (new Vector(0, -arm), new Vector(0, head), new Vector(head, 0))
        })
        {
            var tipPoint = center + tip;
            context.DrawLine(cross, tipPoint, tipPoint + back + side);
            context.DrawLine(cross, tipPoint, tipPoint + back - side);
        }
    }

    /// <summary>パッチ画像を回転して描く。</summary>
    private static void DrawPatch(DrawingContext context, PatchOverlayItem item, Rect rect)
    {
        // A patch whose PNG cannot be decoded is skipped without drawing anything.
        if (PatchBitmap(item.Png) is not { } bitmap)
        {
            return;
        }

        // 90/270 度では幅と高さを入れ替える。
        var normalizedRotation = PdfRedactionGeometry.NormalizeDegrees(item.RotationDegrees);
        // The normalized angle only decides whether width and height swap; the rotation matrix
        // uses the raw angle.
        var turned = normalizedRotation is 90 or 270;
        var drawW = turned ? rect.Height : rect.Width;
        var drawH = turned ? rect.Width : rect.Height;
        // The image is centred on the origin, rotated, then moved to the rectangle's centre.
        // Example: a 100 x 40 rect at 90 degrees draws a 40 x 100 image, which after turning fills
        // the 100 x 40 footprint.
        var matrix = Matrix.CreateTranslation(-drawW / 2, -drawH / 2)
                     * Matrix.CreateRotation(item.RotationDegrees * Math.PI / 180)
                     * Matrix.CreateTranslation(rect.Center.X, rect.Center.Y);
        using (context.PushTransform(matrix))
        {
            context.DrawImage(bitmap, new Rect(0, 0, drawW, drawH));
        }
    }

    /// <summary>パッチの PNG をデコードしてキャッシュする。</summary>
    private static Bitmap? PatchBitmap(byte[] png)
    {
        // GetValue runs the factory once per array instance. A decode exception is caught and
        // cached as null, so the caller simply skips that patch.
        return PatchBitmaps.GetValue(png, static bytes =>
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>位置にあるパッチを返す（上のもの優先）。</summary>
    private PatchOverlayItem? HitTestPatch(Point position)
    {
        var overlay = Overlay;
        if (overlay == null)
        {
            return null;
        }

        // The search runs from the last entry, so when patches overlap, the one latest in Patches
        // wins.
        for (var i = overlay.Patches.Count - 1; i >= 0; i--)
        {
            var rect = ToRect(overlay.Patches[i].Rect, Bounds.Width, Bounds.Height);
            if (rect.Contains(position))
            {
                return overlay.Patches[i];
            }
        }

        return null;
    }


    /// <summary>検索結果の枠。チェックありは塗り、なしは点線、フォーカス中は太線。</summary>
    private void DrawSearchHighlights(
        DrawingContext context,
        IReadOnlyList<SearchHighlightItem> highlights,
        double width,
        double height)
    {
        // Widths are measured in screen pixels, so the frames look the same at any zoom.
        var perScreenPixel = 1 / ScreenScale();
        foreach (var item in highlights)
        {
            var rect = ToRect(item.Rect, width, height);
            // A focused hit gets a 3 px stroke and others 1.5 px. The halo drawn first is 2 px
            // wider than the stroke.
            var stroke = (item.IsFocused ? 3.0 : 1.5) * perScreenPixel;
            // A white halo makes dark accent readable on white page backgrounds.
            context.DrawRectangle(new Pen(HitHalo, stroke + 2 * perScreenPixel), rect);

            // Checked hits are filled and outlined in the accent colour; unchecked hits get only a
            // grey dashed outline.
            if (item.IsChecked)
            {
                context.FillRectangle(HitFill, rect);
                context.DrawRectangle(new Pen(HitBorder, stroke), rect);
            }
            else
            {
                context.DrawRectangle(new Pen(HitOffBorder, stroke,
                    new DashStyle([3, 2], 0)), rect);
            }
        }
    }

    /// <summary>順番を示す丸いバッジ。</summary>
    private static void DrawOrderBadge(DrawingContext context, string label, Point center, double perScreenPixel)
    {
        // The badge radius is 10 screen pixels and the label is 12 screen pixels high, in bold.
        var radius = 10 * perScreenPixel;
        context.DrawEllipse(SpreadLineBrush, null, center, radius, radius);
        var formatted = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), 12 * perScreenPixel,
            Brushes.White);
        // The text is offset by half its measured size so the label sits centred in the circle.
        context.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    /// <summary>このコントロールの 1 単位が画面上で何ピクセルになるか。</summary>
    private double ScreenScale()
    {
        // The scale is the length of the transformed x unit vector, so a rotation does not change
        // it. Example: at 150% zoom M11 is 1.5 and M12 is 0, giving 1.5. When the control is
        // detached or the scale is near zero, 1 is used.
        return TopLevel.GetTopLevel(this) is { } top
               && this.TransformToVisual(top) is { } matrix
               && Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12) is var scale
               && scale > 0.000001
            ? scale
            : 1;
    }

    /// <summary>
    /// Scales a page-fraction rectangle to local units. Example: X 0.25 on a 400-wide page becomes
    /// 100.
    /// </summary>
    private static Rect ToRect(PdfRedactionGeometry.NormalizedRect r, double width, double height) =>
        new(r.X * width, r.Y * height, r.Width * width, r.Height * height);

    /// <summary>
    /// A new brush is created on each call, with the alpha fixed by MarkerAlpha and the RGB taken
    /// from the argument.
    /// </summary>
    private static IBrush MarkerBrush(uint argb) =>
        new SolidColorBrush(Color.FromArgb(PdfAnnotationColors.MarkerAlpha,
            PdfAnnotationColors.R(argb), PdfAnnotationColors.G(argb), PdfAnnotationColors.B(argb)));

    /// <summary>
    /// Text colour is made opaque; the alpha byte of the argument is not used.
    /// </summary>
    private static IBrush TextBrush(uint argb) =>
        new SolidColorBrush(Color.FromRgb(
            PdfAnnotationColors.R(argb), PdfAnnotationColors.G(argb), PdfAnnotationColors.B(argb)));

    /// <summary>
    /// A new Typeface is built on each access, from the same family name PdfTextLayout uses.
    /// </summary>
    private static Typeface TextTypeface => new(new FontFamily(PdfTextLayout.FontFamilyName));

    /// <summary>ページ上のテキストを回転して描く。</summary>
    private static void DrawText(DrawingContext context, TextOverlayItem item, Point origin,
        double unitsPerPoint, bool selected)
    {
        // The rotation is about the anchor, which becomes local (0, 0), so lines and the selection
        // frame all turn with the text.
        var matrix = Matrix.CreateRotation(item.RotationDegrees * Math.PI / 180)
                     * Matrix.CreateTranslation(origin.X, origin.Y);
        using (context.PushTransform(matrix))
        {
            var brush = TextBrush(item.ColorArgb);
            // The size is kept above zero so FormattedText gets a valid value even when the page
            // is scaled very small.
            var fontSize = Math.Max(0.1, item.FontSizePoint * unitsPerPoint);
            foreach (var line in item.Layout.Lines)
            {
                // Empty lines keep their slot in the layout through BaselinePt but draw nothing.
                if (line.Text.Length == 0)
                {
                    continue;
                }

                var formatted = new FormattedText(line.Text, CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, TextTypeface, fontSize, brush);
                // ベースラインを PdfTextLayout の位置に合わせる。
                context.DrawText(formatted,
                    new Point(0, line.BaselinePt * unitsPerPoint - formatted.Baseline));
            }

            // The frame is drawn inside the same transform, so it rotates with the text.
            if (!selected)
            {
                return;
            }

            // The frame covers the layout's full width and height, grown by 2 local units so it
            // does not touch the glyphs.
            DrawSelection(context,
                new Rect(0, 0, item.Layout.WidthPt * unitsPerPoint, item.Layout.HeightPt * unitsPerPoint)
                    .Inflate(2),
                unitsPerPoint);
        }
    }

    /// <summary>選択枠と四隅のハンドル。</summary>
    private static void DrawSelection(DrawingContext context, Rect box, double unitsPerPoint)
    {
        // The outline width follows the zoom with a floor of 0.75 units, and the handles follow it
        // with a floor of 4 units.
        var outline = Math.Max(0.75, unitsPerPoint * 0.9);
        context.DrawRectangle(
            new Pen(SelectionBrush, outline, new DashStyle([4, 2], 0)),
            box);

        var handle = Math.Max(4.0, unitsPerPoint * 5);
        foreach (var corner in new[] { box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight })
        {
            var rect = new Rect(corner.X - handle / 2, corner.Y - handle / 2, handle, handle);
            context.FillRectangle(Brushes.White, rect);
            context.DrawRectangle(new Pen(SelectionBrush, outline), rect);
        }
    }

    /// <summary>インライン編集中の枠。</summary>
    private void DrawEditorFrame(DrawingContext context)
    {
        if (_editor is null)
        {
            return;
        }

        // Uses the same rotation as the editor's RenderTransform, which turns about its top-left,
        // so the frame lines up with the rotated TextBox.
        var origin = new Point(_editorLeft, _editorTop);
        var editorSize = _editor.Bounds.Size;
        var matrix = Matrix.CreateRotation(_editingRotation * Math.PI / 180)
                     * Matrix.CreateTranslation(origin.X, origin.Y);
        using (context.PushTransform(matrix))
        {
            // The frame is based on the editor's actual Bounds; the Bounds handler set up in
            // BeginEdit repaints it when the size changes.
            var outline = new Rect(editorSize).Inflate(2);
            context.DrawRectangle(
                new Pen(SelectionBrush, Math.Max(0.75, UnitsPerPoint * 0.9), new DashStyle([4, 2], 0)),
                outline);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left-button press starts a gesture.
        if (Mode == PdfOverlayMode.None || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // 押した位置はページ内に収める。
        var position = ClampToBounds(e.GetPosition(this));
        if (Mode == PdfOverlayMode.Spread)
        {
            // 線の上でなくても、押した位置へ分割線を動かす。
            _isDraggingSpreadCut = true;
            // Capture keeps move and release events coming even after the pointer leaves the page.
            e.Pointer.Capture(this);
            e.Handled = true;
            RaiseSpreadCutMoved(position);
            return;
        }

        if (Mode == PdfOverlayMode.Text)
        {
            e.Handled = true;
            // A click while editing only closes the editor. It does not also select or start
            // another text in the same press.
            if (_editor != null)
            {
                CommitEditor();
                Focus();
                return;
            }

            if (HitTestText(position) is { } hit)
            {
                // A double click opens the existing text for editing with its stored anchor, size,
                // colour and rotation.
                if (e.ClickCount >= 2)
                {
                    BeginEdit(hit.Id, hit.AnchorX, hit.AnchorY, hit.Text,
                        hit.FontSizePoint, hit.ColorArgb, hit.RotationDegrees);
                }
                else
                {
                    // A single click selects the text and prepares a move. The move starts only
                    // after the pointer travels the minimum distance.
                    Focus();
                    TextSelected?.Invoke(this, new TextSelectedEventArgs(hit.Id));
                    _pressedTextId = hit.Id;
                    _moveStart = position;
                    _moveStartOnScreen = e.GetPosition(TopLevel.GetTopLevel(this));
                    _moveOffset = default;
                    _isMovingText = false;
                    e.Pointer.Capture(this);
                }
            }
            else
            {
                // A click on empty space clears the selection and opens a new, empty editor at the
                // click point, using the current defaults and no rotation.
                TextSelected?.Invoke(this, new TextSelectedEventArgs(null));
                BeginEdit(null, position.X / Bounds.Width, position.Y / Bounds.Height,
                    "", NewTextFontSize, NewTextColor, 0);
            }

            return;
        }

        if (Mode == PdfOverlayMode.Clip)
        {
            Focus();
            // Clip hit tests use the raw position, not the clamped one.
            var current = e.GetPosition(this);
            var screen = e.GetPosition(TopLevel.GetTopLevel(this));
            // A press inside the stored clip area moves the area, or the patch it names, instead
            // of drawing a new one.
            if (ClipRect is { } clip
                && ToRect(clip, Bounds.Width, Bounds.Height).Contains(current))
            {
                BeginClipDrag(current, screen,
                    ToRect(clip, Bounds.Width, Bounds.Height), ClipPatchId);
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }

            // A press on a patch selects it and starts moving it. If neither the clip area nor a
            // patch is hit, the code falls through to a new rectangle drag.
            if (HitTestPatch(current) is { } hitPatch)
            {
                ClipPatchSelected?.Invoke(this, new ClipPatchSelectedEventArgs(hitPatch.Id));
                BeginClipDrag(current, screen, ToRect(hitPatch.Rect, Bounds.Width, Bounds.Height),
                    hitPatch.Id);
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        // In Redact and Marker modes, a press on a recognised character starts a character
        // selection instead of a rectangle.
        if (Mode is PdfOverlayMode.Redact or PdfOverlayMode.Marker
            && TextLayer is { } textLayer
            && TextIndexAt(textLayer, position) is { } charIndex)
        {
            _isSelectingText = true;
            _selectionLayer = textLayer;
            _selectionAnchor = charIndex;
            _selectionCurrent = charIndex;
            _dragStartOnScreen = e.GetPosition(TopLevel.GetTopLevel(this));
            e.Pointer.Capture(this);
            e.Handled = true;
            InvalidateVisual();
            return;
        }

        // Any other press starts a rectangle drag: in Redact, Marker and Trim modes, and in Clip
        // mode outside the area and the patches.
        _isDraggingRect = true;
        _dragStart = position;
        _dragCurrent = _dragStart;
        _dragStartOnScreen = e.GetPosition(TopLevel.GetTopLevel(this));
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    private void BeginClipDrag(Point position, Point screen, Rect rect, Guid? patchId)
    {
        // Every drag starts with a zero offset and is not counted as moved until the pointer
        // crosses the threshold.
        _clipPressed = true;
        _clipMoved = false;
        _clipDropPending = false;
        _clipDragStart = position;
        _clipDragStartOnScreen = screen;
        _clipDragRect = rect;
        _clipDragPatchId = patchId;
        _clipOffset = default;
        InvalidateVisual();
    }

    /// <summary>移動量をページ内に収める。</summary>
    private Vector ClampClipOffset(Vector offset)
    {
        // X may range from -Left, to the left edge, up to Width - Right, to the right edge.
        // Math.Max keeps the range valid when the rectangle is wider than the page. Example: width
        // 500 and a rect spanning 100..300 allow -100..200.
        return new Vector(
            Math.Clamp(offset.X, -_clipDragRect.Left, Math.Max(-_clipDragRect.Left, Bounds.Width - _clipDragRect.Right)),
            Math.Clamp(offset.Y, -_clipDragRect.Top, Math.Max(-_clipDragRect.Top, Bounds.Height - _clipDragRect.Bottom)));
    }

    private void RaiseSpreadCutMoved(Point position)
    {
        // A zero width would make the fraction undefined, so no event is raised.
        if (Bounds.Width <= 0)
        {
            return;
        }

        // Example: x 300 on a 600-wide page reports 0.5. Callers pass positions already clamped to
        // the bounds.
        SpreadCutMoved?.Invoke(this, new SpreadCutMovedEventArgs(position.X / Bounds.Width));
    }

    /// <summary>押した後の移動：分割線・切り出し・テキストの移動、文字選択、矩形を追い、押していない時はカーソルを変える。</summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // The position is not clamped here; each branch clamps where it needs to.
        var position = e.GetPosition(this);
        var screen = e.GetPosition(TopLevel.GetTopLevel(this));
        // A press becomes a move once the pointer has travelled the minimum on either axis.
        static bool Travelled(Point from, Point to) =>
            Math.Abs(to.X - from.X) >= MinimumDragScreenPixels || Math.Abs(to.Y - from.Y) >= MinimumDragScreenPixels;
        // Only one gesture runs at a time; the branches are checked in this order.
        if (_isDraggingSpreadCut)
        {
            RaiseSpreadCutMoved(ClampToBounds(position));
        }
        else if (_clipPressed)
        {
            // The |= keeps the flag set once the threshold is crossed, even if the pointer then
            // comes back.
            _clipMoved |= Travelled(_clipDragStartOnScreen, screen);
            // The offset is measured in local units from the press point and clamped so the
            // rectangle stays on the page.
            _clipOffset = _clipMoved ? ClampClipOffset(position - _clipDragStart) : default;
        }
        else if (_pressedTextId != null)
        {
            _isMovingText |= Travelled(_moveStartOnScreen, screen);
            // The text offset is not clamped, so a text can be dragged partly off the page.
            _moveOffset = _isMovingText ? position - _moveStart : default;
        }
        else if (_isSelectingText && _selectionLayer is { } layer)
        {
            // The nearest character is used, so the selection keeps growing even when the pointer
            // is between or beyond the boxes. With no boxes, the last index is kept.
            _selectionCurrent = NearestTextIndex(layer, position) ?? _selectionCurrent;
        }
        else if (_isDraggingRect)
        {
            // Clamping keeps the drawn rectangle inside the page.
            _dragCurrent = ClampToBounds(position);
        }
        else
        {
            // Hover only: an I-beam over recognised text in Redact/Marker, a move cursor over the clip or a patch.
            _pointerOverText = Mode is PdfOverlayMode.Redact or PdfOverlayMode.Marker
                && TextLayer is { } hoverLayer && TextIndexAt(hoverLayer, position) != null;
            // A move cursor is shown over the clip area or any patch.
            _clipHoverMove = Mode == PdfOverlayMode.Clip
                && ((ClipRect is { } clip && ToRect(clip, Bounds.Width, Bounds.Height).Contains(position)) || HitTestPatch(position) != null);
            // The hover cursor is changed only in these modes. Text and Spread keep the cursor set
            // when the mode changed.
            if (Mode is PdfOverlayMode.Redact or PdfOverlayMode.Marker or PdfOverlayMode.Clip)
            {
                Cursor = new Cursor(_pointerOverText ? StandardCursorType.Ibeam
                    : _clipHoverMove ? StandardCursorType.SizeAll : StandardCursorType.Cross);
            }
            // Hovering does not mark the event handled and does not repaint.
            return;
        }
        // All drag branches fall through to here, so every tracked move repaints the preview.
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_isDraggingSpreadCut)
        {
            // The cut position has already been reported during the drag, so release only ends it.
            _isDraggingSpreadCut = false;
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }

        if (_clipPressed)
        {
            // The values are copied before the fields are reset, since they are needed after the
            // capture is released.
            var moved = _clipMoved;
            var offset = _clipOffset;
            _clipPressed = false;
            _clipMoved = false;
            e.Pointer.Capture(null);
            e.Handled = true;
            // A press that never crossed the threshold, or that ended with a zero offset, raises
            // no event and only repaints.
            if (moved && (Math.Abs(offset.X) > 1e-9 || Math.Abs(offset.Y) > 1e-9)
                && Bounds.Width > 0 && Bounds.Height > 0)
            {
                // 新しい位置が反映されるまで移動後の表示を残す。
                _clipDropPending = true;
                // The moved preview stays on screen until ClipRect, ClipPatchId or Overlay changes
                // and clears the pending flag.
                InvalidateVisual();
                // The offset is reported as page fractions. Example: a 50-unit move on a 500-wide
                // page reports 0.1.
                ClipMoved?.Invoke(this, new ClipMovedEventArgs(offset.X / Bounds.Width, offset.Y / Bounds.Height));
            }
            else
            {
                InvalidateVisual();
            }
            return;
        }

        if (_isSelectingText)
        {
            // The layer is copied before the fields are cleared, because the event needs it.
            var layer = _selectionLayer;
            _isSelectingText = false;
            _selectionLayer = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            InvalidateVisual();
            var releaseScreen = e.GetPosition(TopLevel.GetTopLevel(this));
            // No event is raised when the release is within the minimum distance of the press on
            // both axes, which treats it as a plain click.
            if (layer is null
                || (Math.Abs(releaseScreen.X - _dragStartOnScreen.X) < MinimumDragScreenPixels
                    && Math.Abs(releaseScreen.Y - _dragStartOnScreen.Y) < MinimumDragScreenPixels))
            {
                return;
            }

            // The range is reported in ascending order and includes both ends.
            TextRangeSelected?.Invoke(this, new TextRangeSelectedEventArgs(
                layer, Math.Min(_selectionAnchor, _selectionCurrent),
                Math.Max(_selectionAnchor, _selectionCurrent)));
            return;
        }

        if (_pressedTextId is { } moveId)
        {
            var moved = _isMovingText;
            // The move amount is taken from the release point itself, not from the last
            // _moveOffset.
            var delta = e.GetPosition(this) - _moveStart;
            _pressedTextId = null;
            _isMovingText = false;
            _moveOffset = default;
            e.Pointer.Capture(null);
            e.Handled = true;
            InvalidateVisual();
            // A press that never crossed the threshold leaves only the selection made on press.
            if (moved && Bounds.Width > 0 && Bounds.Height > 0)
            {
                TextMoved?.Invoke(this, new TextMovedEventArgs(
                    moveId, delta.X / Bounds.Width, delta.Y / Bounds.Height));
            }

            return;
        }

        // A release with no gesture in progress is ignored.
        if (!_isDraggingRect)
        {
            return;
        }

        _isDraggingRect = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        InvalidateVisual();

        // The release point is clamped to the page, the same way it was during the drag.
        _dragCurrent = ClampToBounds(e.GetPosition(this));
        var releasedScreen = e.GetPosition(TopLevel.GetTopLevel(this));
        // A rectangle narrower or shorter than the threshold on either axis counts as a click, so
        // thin strips are not reported.
        if (Math.Abs(releasedScreen.X - _dragStartOnScreen.X) < MinimumDragScreenPixels
            || Math.Abs(releasedScreen.Y - _dragStartOnScreen.Y) < MinimumDragScreenPixels)
        {
            // クリックだけなら矩形は作らない（切り出しモードでは選択を解除する）。
            if (Mode == PdfOverlayMode.Clip)
            {
                // In Clip mode a plain click on empty space clears the patch selection.
                ClipPatchSelected?.Invoke(this, new ClipPatchSelectedEventArgs(null));
            }
            return;
        }

        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Normalize makes the width and height positive whichever way the drag went. Example: a
        // drag from (300, 200) to (100, 50) on a 400 x 400 page gives X 0.25, Y 0.125, W 0.5 and H
        // 0.375.
        var rect = new Rect(_dragStart, _dragCurrent).Normalize();
        RectangleDrawn?.Invoke(this,
            new RedactionDrawnEventArgs(new PdfRedactionGeometry.NormalizedRect(
                rect.X / width, rect.Y / height, rect.Width / width, rect.Height / height)));
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture cancels the gesture without raising any event.
        _isDraggingSpreadCut = false;
        // A clip move in progress is dropped and the preview returns to the resting frame;
        // _clipDropPending is left as it is.
        if (_clipPressed)
        {
            _clipPressed = false;
            _clipMoved = false;
            InvalidateVisual();
        }
        // When no rectangle, text press or selection is active, there is nothing left to reset or
        // redraw.
        if (!_isDraggingRect && _pressedTextId == null && !_isSelectingText)
        {
            return;
        }
        // Every drag flag is cleared, so the moved text snaps back to its stored anchor on the
        // next render.
        _isDraggingRect = false;
        _isSelectingText = false;
        _selectionLayer = null;
        _pressedTextId = null;
        _isMovingText = false;
        _moveOffset = default;
        InvalidateVisual();
    }

    /// <summary>位置にあるテキスト（後から追加したもの優先）。</summary>
    private TextOverlayItem? HitTestText(Point position)
    {
        var overlay = Overlay;
        if (overlay == null)
        {
            return null;
        }

        // Checks run against each text's laid-out box in view units, at the current zoom.
        var unitsPerPoint = UnitsPerPoint;
        // 後から追加したテキストほど上にあるので、末尾から調べる。
        for (var i = overlay.Texts.Count - 1; i >= 0; i--)
        {
            var item = overlay.Texts[i];
            // The offset is measured from the text's anchor in local units.
            var deltaX = position.X - item.AnchorX * Bounds.Width;
            var deltaY = position.Y - item.AnchorY * Bounds.Height;
            // The offset is turned back into the text's unrotated frame, so a plain box test works
            // for rotated text.
            var (localX, localY) = PdfTextLayout.UnrotateOffset(
                deltaX, deltaY, item.RotationDegrees);
            var width = item.Layout.WidthPt * unitsPerPoint;
            var height = item.Layout.HeightPt * unitsPerPoint;
            // The box is padded by TextHitPadding local units on every side, so clicks just
            // outside the glyphs still hit.
            if (localX >= -TextHitPadding && localX <= width + TextHitPadding
                && localY >= -TextHitPadding && localY <= height + TextHitPadding)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>位置にある文字のインデックス。</summary>
    private int? TextIndexAt(PdfTextLayer layer, Point position)
    {
        // Without a size, page-fraction boxes cannot be scaled, so nothing is hit.
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // 文字間の隙間でも拾えるよう少し広げる。
        var slack = TextHitSlackScreenPixels / ScreenScale();
        // The first box in layer order that contains the point wins. Example: a 1.5 px slack at
        // 200% zoom widens each box by 0.75 units.
        for (var i = 0; i < layer.Boxes.Count; i++)
        {
            if (layer.Boxes[i] is not { } box)
            {
                continue;
            }

            var rect = ToRect(box, width, height).Inflate(slack);
            if (rect.Contains(position))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>位置に最も近い文字のインデックス。</summary>
    private int? NearestTextIndex(PdfTextLayer layer, Point position)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Null is returned only when no box exists.
        int? bestIndex = null;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < layer.Boxes.Count; i++)
        {
            if (layer.Boxes[i] is not { } box)
            {
                continue;
            }
            var rect = ToRect(box, width, height);
            // The distance to a rectangle is zero inside it, and otherwise the gap to the nearest
            // edge on each axis; it is compared squared.
            var dx = Math.Max(0, Math.Max(rect.Left - position.X, position.X - rect.Right));
            var dy = Math.Max(0, Math.Max(rect.Top - position.Y, position.Y - rect.Bottom));
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
                // A box containing the point cannot be beaten, so the search stops there. On ties
                // the earlier index is kept.
                if (distance == 0)
                {
                    break;
                }
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// Keeps a point within 0..Width and 0..Height, the page area in local units.
    /// </summary>
    private Point ClampToBounds(Point p) => new(
        Math.Clamp(p.X, 0, Bounds.Width),
        Math.Clamp(p.Y, 0, Bounds.Height));

    #region インライン編集

    private void BeginEdit(Guid? id, double anchorX, double anchorY, string text,
        double fontSizePt, uint colorArgb, int rotation)
    {
        // 既に編集中なら、まず確定しておく。
        CommitEditor();

        // These values are kept as they were at edit start and are reported unchanged by
        // CommitEditor; only the text comes from the editor.
        _editingId = id;
        _editingAnchorX = anchorX;
        _editingAnchorY = anchorY;
        _editingRotation = rotation;
        _editingFontSize = fontSizePt;
        _editingColor = colorArgb;

        var unitsPerPoint = UnitsPerPoint;
        // The editor's font size is the PDF size in view units, with a floor of 1.
        var renderedSizePixels = Math.Max(1.0, fontSizePt * unitsPerPoint);
        // An empty text is measured as a space, so the line height and ascent are still available.
        var metrics = PdfTextLayout.Measure(text.Length == 0 ? " " : text, fontSizePt);
        var lineHeightPixels = metrics.LineHeightPt * unitsPerPoint;
        var textBrush = TextBrush(colorArgb);

        // Enter adds a line, Tab is not taken, and lines do not wrap, matching the explicit line
        // breaks of PdfTextLayout.
        var editor = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.NoWrap
        };
        // Uses the same family that DrawText and PdfTextLayout use, so the glyphs match the
        // rendered text.
        editor.FontFamily = new FontFamily(PdfTextLayout.FontFamilyName);

        // PDF に書き出すときと同じ文字の大きさ・行送りで表示する。
        editor.FontSize = renderedSizePixels;
        // The editor uses the PDF line height scaled to view units, so its lines step like the
        // laid-out text.
        editor.LineHeight = lineHeightPixels;
        editor.Foreground = textBrush;
        editor.CaretBrush = textBrush;
        editor.Background = Brushes.Transparent;
        editor.BorderThickness = new Thickness(0);
        editor.Padding = new Thickness(0);
        editor.MinHeight = 0;
        // The minimum width keeps an empty editor wide enough to show the caret.
        editor.MinWidth = Math.Max(4, renderedSizePixels * 0.6);
        // Rotation is about the top-left, matching DrawText, where the anchor is the origin.
        editor.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
        editor.RenderTransform = new RotateTransform(rotation);

        // Fluent テーマの既定の背景と枠を消し、文字だけを表示する。
        string[] surfaceKeys =
        [
            "TextControlBackground", "TextControlBackgroundPointerOver",
            "TextControlBackgroundFocused", "TextControlBorderBrush",
            "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused"
        ];
        // Local resources override the theme's keys for this TextBox only, so only the text shows
        // over the page.
        foreach (var key in surfaceKeys)
        {
            editor.Resources[key] = Brushes.Transparent;
        }

        string[] foregroundKeys =
        [
            "TextControlForeground", "TextControlForegroundPointerOver",
            "TextControlForegroundFocused"
        ];
        foreach (var key in foregroundKeys)
        {
            editor.Resources[key] = textBrush;
        }
        // The theme's border thickness is zeroed too, so the text does not shift when the editor
        // gains focus.
        editor.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        editor.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);

        // 1 文字を測り、1 行目のベースラインを PdfTextLayout の位置に合わせる。
        var firstMetrics = new TextLayout("あ",
            new Typeface(editor.FontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), renderedSizePixels, textBrush,
            lineHeight: lineHeightPixels);
        // The first line's baseline is measured with the editor's font settings. If no line is
        // produced, the layout's ascent is used instead.
        var firstBaseline = firstMetrics.TextLines.Count > 0
            ? firstMetrics.TextLines[0].Baseline
            : metrics.AscentPt * unitsPerPoint;
        // This is the shift that puts the editor's first baseline at the layout's ascent below the
        // anchor. Example: an 11 pt ascent at 2 units per point is 22; with an editor baseline of
        // 18 the top sits 4 units below the anchor.
        var unrotatedTopY = metrics.AscentPt * unitsPerPoint - firstBaseline;
        // The shift is turned by the text's rotation, so the editor moves along the rotated
        // vertical.
        var (dx, dy) = PdfTextLayout.RotateOffset(0, unrotatedTopY, rotation);

        // The anchor is converted from page fractions to local units, then the shift is added.
        _editorLeft = anchorX * Bounds.Width + dx;
        _editorTop = anchorY * Bounds.Height + dy;

        // The tunnel handler sees Escape before the TextBox does.
        editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        editor.LostFocus += OnEditorLostFocus;
        // The frame depends on the editor's actual size, so every size change repaints it.
        editor.PropertyChanged += (_, args) =>
        {
            // エディタの大きさが変わったら枠を描き直す。
            if (args.Property == BoundsProperty)
            {
                InvalidateVisual();
            }
        };

        _editor = editor;
        // Adding the editor as a logical and visual child lets MeasureOverride and ArrangeOverride
        // lay it out.
        LogicalChildren.Add(editor);
        VisualChildren.Add(editor);

        InvalidateMeasure();
        InvalidateVisual();
        // Focus is moved after the editor joins the tree. The reference check stops an editor that
        // has already been closed or replaced from taking focus.
        Dispatcher.UIThread.Post(() =>
        {
            // 追加された後でフォーカスを移し、カーソルを末尾に置く。
            if (!ReferenceEquals(_editor, editor))
            {
                return;
            }

            editor.Focus();
            editor.CaretIndex = editor.Text?.Length ?? 0;
        }, DispatcherPriority.Input);
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the editor and keeps the text instead of discarding it, then gives focus
        // back to the overlay.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CommitEditor();
            Focus();
        }
    }

    private void OnEditorLostFocus(object? sender, RoutedEventArgs e)
    {
        // Only the current editor closes itself; a focus loss from an editor that has already been
        // closed is ignored.
        if (ReferenceEquals(sender, _editor))
        {
            CommitEditor();
        }
    }

    /// <summary>進行中の編集を終了させ、TextCommitted で知らせる。</summary>
    public void CommitEditor()
    {
        // Does nothing when no editor is open, so BeginEdit, mode changes and clicks can call it
        // without checking.
        if (_editor is not { } editor)
        {
            return;
        }

        // The field is cleared before the handlers are detached and the control is removed, so
        // anything that runs during removal already sees no editor open.
        _editor = null;
        editor.LostFocus -= OnEditorLostFocus;
        editor.RemoveHandler(KeyDownEvent, OnEditorKeyDown);
        VisualChildren.Remove(editor);
        LogicalChildren.Remove(editor);

        // The overlay's layout and drawing are refreshed, so the committed text's own rendering
        // takes the editor's place.
        InvalidateMeasure();
        InvalidateVisual();

        // 改行コードをそろえる。
        var committedText = PdfTextLayout.NormalizeLineEndings(editor.Text ?? "");
        // Raised for empty text and for new texts with a null Id as well; the listener decides
        // what to keep.
        TextCommitted?.Invoke(this, new TextCommittedEventArgs(
            _editingId, _editingAnchorX, _editingAnchorY, committedText,
            _editingFontSize, _editingColor));
    }

    #endregion
}
