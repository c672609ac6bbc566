/*
 * Keeps a PDF editor's page list as PdfEditPage records: Load builds one record per source page,
 * and every other method takes such a list and returns a new list of `with` copies, or the input
 * itself when there is nothing to do. Per-page edits live in an ordered EditInstructions list of
 * redaction, marker, text and image patch instructions in normalized 0–1 coordinates. SplitSpread
 * and TrimPage build new pages whose size, crop and instructions are re-expressed in the original
 * page's displayed orientation; they may reopen the source file to learn a missing size. Pages are
 * matched by Id throughout.
 */
namespace EvidenceStamper.Core.Services;

using EvidenceStamper.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

/// <summary>
/// PDF 編集タブの文書レベル操作 (削除・結合・分割・並べ替え)。
/// 読み込み以外は入力の <see cref="PdfEditPage"/> 列を変更せず新しいコレクションを返す純粋関数とし、
/// 取り消し (アンドゥ) は呼び出し側でスナップショットを積む前提で設計する。
/// </summary>
public static class PdfEditDocumentService
{
    /// <summary>見開きの分割位置として受け付ける範囲 (左右各辺から 5% より内側)。</summary>
    public const double MinSpreadCut = 0.05;
    /// <summary>
    /// SplitSpread clamps its cut position into [MinSpreadCut, MaxSpreadCut], so a requested cut of
    /// 0.02 becomes 0.05 and 0.99 becomes 0.95, and neither half can be thinner than 5% of the
    /// displayed width.
    /// </summary>
    public const double MaxSpreadCut = 0.95;

    /// <summary>トリミング結果のページを置く用紙 (A4 縦)。</summary>
    public static readonly PageLayout TrimPaperLayout = new(EvidencePaperSize.A4, EvidencePaperOrientation.Portrait, false, 0);

    /// <summary>トリミングで作るページの最小寸法 (ポイント)。</summary>
    public const double MinTrimSizePt = 3;

    /// <summary>
    /// Reads the file once and records only the path, the page index and the visual size. Later
    /// operations such as SplitSpread and TrimPage rely on these sizes and reopen the source by
    /// path and index when a size is missing.
    /// </summary>
    public static IReadOnlyList<PdfEditPage> Load(string pdfPath)
    {
        using PdfDocument doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        // Import mode is enough because only page geometry is read, and the `using` closes the
        // document before the returned list is used.
        var result = new List<PdfEditPage>(doc.PageCount);
        // Page indexes are zero-based and follow file order, so the returned list starts in the
        // same order as the source PDF.
        for (int i = 0; i < doc.PageCount; i++)
        {
            (double width, double height) = PdfPageGeometry.VisualSize(doc.Pages[i]);
            result.Add(new PdfEditPage
            {
                SourcePdfPath = pdfPath,
                SourcePageIndex = i,
                SourceWidthPt = width,
                SourceHeightPt = height,
            });
        }
        // Each record holds no reference to the disposed PdfDocument, only the path and index
        // needed to find the page again.
        return result;
    }

    /// <summary>指定ページを drop 位置の前へ移動する (複数選択時はまとめて、順序を保って移動)。</summary>
    public static IReadOnlyList<PdfEditPage> Reorder(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> movingIds,
        Guid? insertBeforeId)
    {
        // An empty selection returns the very same list instance, so a caller comparing references
        // can tell that nothing changed.
        if (movingIds.Count == 0)
        {
            return pages;
        }

        // A set gives constant-time membership checks; duplicate IDs in movingIds collapse here
        // and have no further effect.
        var movingSet = new HashSet<Guid>(movingIds);
        // The moving pages keep their current relative order, not the order of movingIds. Example:
        // pages [A,B,C,D] with moving {D,B} gives moving [B,D].
        List<PdfEditPage> moving = pages.Where(p => movingSet.Contains(p.Id)).ToList();
        // The drop target is looked up only among the pages that stay, because once the moving
        // pages are taken out the indexes shift.
        List<PdfEditPage> remaining = pages.Where(p => !movingSet.Contains(p.Id)).ToList();

        // When the drop target is itself one of the moving pages, or is absent from the list,
        // FindIndex returns -1.
        int insertAt = insertBeforeId is { } id
            ? remaining.FindIndex(p => p.Id == id)
            : -1;
        // A null insertBeforeId, an unknown ID or an ID inside the moving set all fall through to
        // here, so those pages go to the end.
        if (insertAt < 0)
        {
            insertAt = remaining.Count;
        }

        // Example: [A,B,C,D], moving {B,D}, insert before C. Remaining is [A,C] and insertAt is 1,
        // so the result is [A] + [B,D] + [C] = [A,B,D,C].
        var result = new List<PdfEditPage>(pages.Count);
        result.AddRange(remaining.Take(insertAt));
        result.AddRange(moving);
        result.AddRange(remaining.Skip(insertAt));
        return result;
    }

    /// <summary>
    /// 指定ページを見た目の角度で <paramref name="deltaDegrees"/> だけ回す (360° 以上や負値は 0〜359° に丸める)。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> Rotate(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds,
        int deltaDegrees)
    {
        // An empty target set returns the input list unchanged; otherwise a new list is always
        // built, even if no ID matches.
        if (targetIds.Count == 0)
        {
            return pages;
        }

        // The delta is added to the page's current rotation before normalizing, so two calls of
        // +90 on a page at 0 give 180.
        var targetSet = new HashSet<Guid>(targetIds);
        return pages
            .Select(p => targetSet.Contains(p.Id)
                ? p with { RotationDegrees = NormalizeDegrees(p.RotationDegrees + deltaDegrees) }
                : p)
            .ToList();
    }

    /// <summary>任意の角度 (負値や 360 以上も可) を 0〜359° に丸める。</summary>
    private static int NormalizeDegrees(int degrees)
        => ((degrees % 360) + 360) % 360;

    /// <summary>指定ページを配置する紙面の向きを設定する (<paramref name="layout"/> が null なら紙面構成に従う既定に戻す)。</summary>
    public static IReadOnlyList<PdfEditPage> SetPaperLayout(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds,
        PageLayout? layout)
    {
        // A null layout is stored as null on the targets, which clears any per-page paper choice
        // instead of leaving it as it was.
        if (targetIds.Count == 0)
        {
            return pages;
        }

        var targetSet = new HashSet<Guid>(targetIds);
        return pages
            .Select(p => targetSet.Contains(p.Id) ? p with { PaperLayout = layout } : p)
            .ToList();
    }

    /// <summary>
    /// 指定ページを 2 値化 (白黒化) する設定にする。閾値は 0〜255 に丸めて保持する。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> SetBinarize(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds,
        bool binarize,
        int threshold)
    {
        if (targetIds.Count == 0)
        {
            return pages;
        }

        // The threshold is clamped once for all targets, so an out-of-range value is stored as the
        // nearest bound of PdfBinarizer.MinThreshold..MaxThreshold.
        int clamped = Math.Clamp(threshold, PdfBinarizer.MinThreshold, PdfBinarizer.MaxThreshold);
        var targetSet = new HashSet<Guid>(targetIds);
        // Targets whose flag and clamped threshold already match keep their existing record
        // instance, so only pages that actually change get new records.
        return pages
            .Select(p => targetSet.Contains(p.Id) && (p.Binarize != binarize || p.BinarizeThreshold != clamped)
                ? p with { Binarize = binarize, BinarizeThreshold = clamped }
                : p)
            .ToList();
    }

    /// <summary>
    /// 指定ページにマスキング (黒塗り/白塗り) を 1 件追加する。<paramref name="rect"/> は正規化座標で、
    /// 描いた矩形がごく小さい (誤クリック相当) と無視する。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> AddRedaction(
        IReadOnlyList<PdfEditPage> pages,
        Guid pageId,
        PdfRedactionGeometry.NormalizedRect rect,
        PdfRedactionFill fill)
    {
        // The size check runs on the clamped rectangle, so a rectangle that lies mostly off the
        // page can be dropped even when its raw size was large.
        PdfRedactionGeometry.NormalizedRect clamped = PdfRedactionGeometry.ClampToPage(rect);
        // A rectangle is kept only when both clamped width and height reach
        // PdfRedactionGeometry.MinimumSize; a tiny width alone is enough to discard it.
        if (clamped.Width < PdfRedactionGeometry.MinimumSize || clamped.Height < PdfRedactionGeometry.MinimumSize)
        {
            return pages;
        }

        // The instruction stores the clamped coordinates, not the raw ones, so every stored
        // redaction stays within the page bounds that ClampToPage gives.
        var instruction = new PdfRedactionInstruction
        {
            X = clamped.X,
            Y = clamped.Y,
            Width = clamped.Width,
            Height = clamped.Height,
            Fill = fill,
        };

        // New redactions go to the end of the page's instruction list. RemoveLastRedaction removes
        // the last one in that list. If pageId matches no page, the result is a new list with the
        // same records.
        return pages.Select(p => p.Id == pageId
            ? p with { EditInstructions = [.. p.EditInstructions, instruction] }
            : p).ToList();
    }

    /// <summary>
    /// 複数ページにマスキングを一括追加する (一括マスキング機能)。ごく小さい矩形は無視し、
    /// 該当が一件も無ければ入力を返す。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> AddRedactions(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyList<(Guid PageId, PdfRedactionGeometry.NormalizedRect Rect)> rects,
        PdfRedactionFill fill)
    {
        // Shares the clamping, size filtering and grouping in AppendInstructions; only the
        // redaction fields and the single fill for every rectangle are set here.
        return AppendInstructions(pages, rects, r => new PdfRedactionInstruction
        {
            X = r.X,
            Y = r.Y,
            Width = r.Width,
            Height = r.Height,
            Fill = fill,
        });
    }

    /// <summary>
    /// 複数ページにマーカーを一括追加する (一括マーカー機能)。<see cref="AddRedactions"/> のマーカー版。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> AddMarkers(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyList<(Guid PageId, PdfRedactionGeometry.NormalizedRect Rect)> rects,
        uint colorArgb)
    {
        // Every marker's colour goes through PdfAnnotationColors.Opaque, the same as the
        // single-marker AddMarker, so batch and single markers are stored alike.
        return AppendInstructions(pages, rects, r => new PdfMarkerInstruction
        {
            X = r.X,
            Y = r.Y,
            Width = r.Width,
            Height = r.Height,
            ColorArgb = PdfAnnotationColors.Opaque(colorArgb),
        });
    }

    /// <summary>複数ページに命令を一件ずつ足す共通処理 — 一括注釈の作り方を種類ごとに持たなくて済むよう、命令の中身は <paramref name="create"/> に返させる。</summary>
    private static IReadOnlyList<PdfEditPage> AppendInstructions(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyList<(Guid PageId, PdfRedactionGeometry.NormalizedRect Rect)> rects,
        Func<PdfRedactionGeometry.NormalizedRect, PdfEditInstruction> create)
    {
        // Instructions are grouped by page first, so each page record is copied only once no
        // matter how many rectangles target it.
        var byPage = new Dictionary<Guid, List<PdfEditInstruction>>();
        // Rectangles keep their input order within each page, and several rectangles for the same
        // page ID all get added.
        foreach ((Guid pageId, PdfRedactionGeometry.NormalizedRect raw) in rects)
        {
            PdfRedactionGeometry.NormalizedRect rect = PdfRedactionGeometry.ClampToPage(raw);
            if (rect.Width < PdfRedactionGeometry.MinimumSize || rect.Height < PdfRedactionGeometry.MinimumSize)
            {
                // Each rectangle that is too small after clamping is skipped on its own; the
                // others in the batch are still applied.
                continue;
            }

            if (!byPage.TryGetValue(pageId, out List<PdfEditInstruction>? list))
            {
                // The new list is put into the dictionary and assigned to the local in one step,
                // so the Add below goes into the stored list.
                byPage[pageId] = list = [];
            }

            list.Add(create(rect));
        }

        // If every rectangle was filtered out, the input instance is returned. This differs from
        // AddRedaction, which builds a new list whenever the rectangle is big enough.
        if (byPage.Count == 0)
        {
            return pages;
        }

        return pages.Select(p =>
        {
            if (!byPage.TryGetValue(p.Id, out List<PdfEditInstruction>? list))
            {
                return p;
            }

            // The page's existing instructions come first and the batch is appended after them.
            // Rectangles for IDs not in the list are silently dropped.
            return p with { EditInstructions = [.. p.EditInstructions, .. list] };
        }).ToList();
    }

    /// <summary>指定ページの直前に追加したマスキングを 1 件分の命令のみ取り消す (<see cref="ClearRedactions"/> と違い他のマスキングは残す)。</summary>
    public static IReadOnlyList<PdfEditPage> RemoveLastRedaction(IReadOnlyList<PdfEditPage> pages, Guid pageId)
    {
        return pages.Select(p =>
        {
            if (p.Id != pageId)
            {
                return p;
            }

            // The instructions are copied into a fresh list before removal, so the input page's
            // list is never changed.
            List<PdfEditInstruction> instructions = p.EditInstructions.ToList();
            // Only redaction instructions count. Markers, text and patches added later stay in
            // place even when they follow the removed redaction.
            int index = instructions.FindLastIndex(i => i is PdfRedactionInstruction);
            if (index < 0)
            {
                // A page with no redaction keeps its record instance, although the outer list is
                // still rebuilt.
                return p;
            }

            instructions.RemoveAt(index);
            return p with { EditInstructions = instructions };
        }).ToList();
    }

    /// <summary>指定ページのマスキングを全て取り除く。</summary>
    public static IReadOnlyList<PdfEditPage> ClearRedactions(IReadOnlyList<PdfEditPage> pages, Guid pageId)
    {
        // HasRedactions lets a page with no redactions keep its record instance instead of getting
        // a filtered copy.
        return pages.Select(p => p.Id == pageId && p.HasRedactions
            ? p with
            {
                EditInstructions = p.EditInstructions
                    .Where(i => i is not PdfRedactionInstruction)
                    .ToList(),
            }
            : p).ToList();
    }

    /// <summary>
    /// 指定ページにマーカーを 1 件追加する。矩形は正規化座標 (マスキングと同じ幾何) で、
    /// 描いた矩形がごく小さい (誤クリック相当) と無視する。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> AddMarker(
        IReadOnlyList<PdfEditPage> pages,
        Guid pageId,
        PdfRedactionGeometry.NormalizedRect rect,
        uint colorArgb)
    {
        // Markers use the same clamp-then-size rule as redactions, so a marker and a redaction
        // drawn from the same rectangle are either both kept or both dropped.
        PdfRedactionGeometry.NormalizedRect clamped = PdfRedactionGeometry.ClampToPage(rect);
        if (clamped.Width < PdfRedactionGeometry.MinimumSize || clamped.Height < PdfRedactionGeometry.MinimumSize)
        {
            return pages;
        }

        var instruction = new PdfMarkerInstruction
        {
            X = clamped.X,
            Y = clamped.Y,
            Width = clamped.Width,
            Height = clamped.Height,
            ColorArgb = PdfAnnotationColors.Opaque(colorArgb),
        };

        // Unlike AddRedaction, which appends inline, this goes through AppendInstruction; the
        // outcome, appending to the end of the page's list, is the same.
        return AppendInstruction(pages, pageId, instruction);
    }

    /// <summary>指定ページの直前に引いたマーカーを 1 件分のみ取り消す (他の注釈は残す)。</summary>
    public static IReadOnlyList<PdfEditPage> RemoveLastMarker(IReadOnlyList<PdfEditPage> pages, Guid pageId)
        => RemoveLastOf<PdfMarkerInstruction>(pages, pageId);

    /// <summary>指定ページのマーカーを全て取り除く。</summary>
    public static IReadOnlyList<PdfEditPage> ClearMarkers(IReadOnlyList<PdfEditPage> pages, Guid pageId)
    {
        // Markers.Any() plays the same role as HasRedactions in ClearRedactions, leaving pages
        // without markers untouched.
        return pages.Select(p => p.Id == pageId && p.Markers.Any()
            ? p with
            {
                EditInstructions = p.EditInstructions
                    .Where(i => i is not PdfMarkerInstruction)
                    .ToList(),
            }
            : p).ToList();
    }

    /// <summary>
    /// 指定ページにテキストを 1 件追加する。本文が空白だけなら何もしない。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> AddText(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, PdfTextInstruction text)
    {
        // Empty, null or whitespace-only text is refused before Sanitize, so no blank text
        // instruction is ever stored by AddText.
        if (string.IsNullOrWhiteSpace(text.Text))
        {
            return pages;
        }

        // Sanitize runs on every added text, so the stored position, font size, colour and
        // rotation are always in range no matter what the caller passed.
        return AppendInstruction(pages, pageId, Sanitize(text));
    }

    /// <summary>指定ページのテキストを差し替える。本文を空にしたら消す。</summary>
    public static IReadOnlyList<PdfEditPage> UpdateText(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, Guid textId,
        Func<PdfTextInstruction, PdfTextInstruction> update)
    {
        // The update callback receives the stored instruction and may return any changes. Whatever
        // it returns is then checked and sanitized the same way AddText does.
        return pages.Select(p =>
        {
            if (p.Id != pageId)
            {
                return p;
            }

            List<PdfEditInstruction> instructions = p.EditInstructions.ToList();
            // Text instructions are found by their own Id, so a page ID paired with a text ID from
            // another page matches nothing and the page is left as is.
            int index = instructions.FindIndex(i => i is PdfTextInstruction t && t.Id == textId);
            if (index < 0)
            {
                return p;
            }

            // Forcing Id back to textId keeps the instruction findable by the same ID even if the
            // callback replaced the whole record.
            PdfTextInstruction updated = update((PdfTextInstruction)instructions[index]) with { Id = textId };
            // Clearing the text through an update deletes the instruction instead of keeping a
            // blank one, mirroring AddText's refusal of blank text.
            if (string.IsNullOrWhiteSpace(updated.Text))
            {
                instructions.RemoveAt(index);
            }
            else
            {
                // The replacement stays at the same index, so editing a text does not change its
                // order relative to other instructions.
                instructions[index] = Sanitize(updated);
            }

            return p with { EditInstructions = instructions };
        }).ToList();
    }

    /// <summary>指定ページのテキストを取り除く。</summary>
    public static IReadOnlyList<PdfEditPage> RemoveText(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, Guid textId)
    {
        // The check with Texts.Any keeps the record instance when the text ID is not on that page;
        // the filter removes every text instruction with that ID.
        return pages.Select(p => p.Id == pageId && p.Texts.Any(t => t.Id == textId)
            ? p with { EditInstructions = p.EditInstructions.Where(i => i is not PdfTextInstruction t || t.Id != textId).ToList() }
            : p).ToList();
    }

    /// <summary>
    /// Example: X -0.2 becomes 0, Y 1.4 becomes 1, and rotation -90 goes through
    /// PdfRedactionGeometry.NormalizeDegrees. Font size is clamped to the PdfAnnotationColors
    /// minimum and maximum.
    /// </summary>
    private static PdfTextInstruction Sanitize(PdfTextInstruction text) => text with
    {
        Text = PdfTextLayout.NormalizeLineEndings(text.Text),
        X = Math.Clamp(text.X, 0, 1),
        Y = Math.Clamp(text.Y, 0, 1),
        FontSizePoint = Math.Clamp(text.FontSizePoint, PdfAnnotationColors.MinTextFontSize, PdfAnnotationColors.MaxTextFontSize),
        ColorArgb = PdfAnnotationColors.Opaque(text.ColorArgb),
        RotationDegrees = PdfRedactionGeometry.NormalizeDegrees(text.RotationDegrees),
    };

    /// <summary>指定ページの注釈命令列の末尾に 1 件足す共通処理。</summary>
    private static IReadOnlyList<PdfEditPage> AppendInstruction(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, PdfEditInstruction instruction)
        => pages.Select(p => p.Id == pageId
            ? p with { EditInstructions = [.. p.EditInstructions, instruction] }
            : p).ToList();

    /// <summary>指定ページの命令列末尾から、指定型に一致する最後の 1 件を取り除く共通処理。</summary>
    private static IReadOnlyList<PdfEditPage> RemoveLastOf<T>(
        IReadOnlyList<PdfEditPage> pages, Guid pageId) where T : PdfEditInstruction
    {
        // Generic form of RemoveLastRedaction, used here by RemoveLastMarker: the last instruction
        // of type T is removed and all other kinds stay.
        return pages.Select(p =>
        {
            if (p.Id != pageId)
            {
                return p;
            }

            List<PdfEditInstruction> instructions = p.EditInstructions.ToList();
            // `is T` also matches subclasses of T, so any instruction type derived from T counts
            // as a candidate.
            int index = instructions.FindLastIndex(i => i is T);
            if (index < 0)
            {
                return p;
            }

            instructions.RemoveAt(index);
            return p with { EditInstructions = instructions };
        }).ToList();
    }

    /// <summary>
    /// 見開きページを分割位置で左右二つのページに分ける。元ページの注釈は左右の帯ごとに切り分けて引き継ぐ。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> SplitSpread(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds,
        double cutPosition,
        bool leftFirst)
        => SplitSpread(pages, targetIds, cutPosition, leftFirst, out _);

    /// <summary><see cref="SplitSpread(IReadOnlyList{PdfEditPage}, IReadOnlyCollection{Guid}, double, bool)"/> に対応表 (元ページ ID → 先に並ぶ側のページ ID) を添える版。</summary>
    public static IReadOnlyList<PdfEditPage> SplitSpread(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds,
        double cutPosition,
        bool leftFirst,
        out IReadOnlyDictionary<Guid, Guid> replaced)
    {
        // The out dictionary is assigned before any early return, so callers always get a non-null
        // map, empty when nothing was split.
        var map = new Dictionary<Guid, Guid>();
        replaced = map;
        if (targetIds.Count == 0)
        {
            // An empty target set returns the input list instance. Otherwise a new list is built
            // even if no page ends up split.
            return pages;
        }

        // The clamp also bounds the cut position to [MinSpreadCut, MaxSpreadCut], so an
        // out-of-range or infinite input is pulled to one of those bounds.
        double cut = Math.Clamp(cutPosition, MinSpreadCut, MaxSpreadCut);
        var targetSet = new HashSet<Guid>(targetIds);
        // Capacity assumes each target becomes two pages; target IDs not in the list only leave
        // extra unused capacity.
        var result = new List<PdfEditPage>(pages.Count + targetIds.Count);
        foreach (PdfEditPage page in pages)
        {
            // 寸法が分からないページは原本から読み直し、読めなければそのまま残す。
            if (!targetSet.Contains(page.Id) || WithSourceSize(page) is not { } sized)
            {
                // Pages not targeted, and targeted pages whose size cannot be found, are copied
                // through unchanged and get no entry in the map.
                result.Add(page);
                continue;
            }

            (PdfEditPage left, PdfEditPage right) = SplitOne(sized, cut);
            // The map points from the original ID to the half placed first, so a caller can move
            // its selection onto the page at the original position.
            map[page.Id] = leftFirst ? left.Id : right.Id;
            if (leftFirst)
            {
                // leftFirst chooses only the order of the two halves in the result; both halves
                // are built the same way either way.
                result.Add(left);
                result.Add(right);
            }
            else
            {
                result.Add(right);
                result.Add(left);
            }
        }

        return result;
    }

    /// <summary>読み込み直後から寸法が分かっていたページはそのまま、そうでなければ原本から読み直して返す。</summary>
    private static PdfEditPage? WithSourceSize(PdfEditPage page)
    {
        // A size is trusted only when both sides are positive; zero or negative values trigger a
        // re-read from the source file.
        if (page.SourceWidthPt > 0 && page.SourceHeightPt > 0)
        {
            return page;
        }

        if (PdfPageGeometry.TryReadVisualSize(page.SourcePdfPath, page.SourcePageIndex) is not { } size)
        {
            // A null result means the source could not be measured, and callers keep or reject the
            // page instead of guessing a size.
            return null;
        }

        // トリミング済みのページは枠線を当てた寸法にする。
        (double width, double height) = page.SpreadCrop is { } crop
            ? crop.CroppedSize(size.Item1, size.Item2)
            : size;
        // The size found is written into a copy, so later splits of the result do not need to
        // reread the file.
        return page with { SourceWidthPt = width, SourceHeightPt = height };
    }

    /// <summary>
    /// 1 ページを表示の向きで 0〜<paramref name="cut"/> / <paramref name="cut"/>〜1 の帯に分けた二つのページを作る。
    /// </summary>
    private static (PdfEditPage Left, PdfEditPage Right) SplitOne(PdfEditPage page, double cut)
    {
        // The split happens in displayed orientation: the page's rotation as shown decides which
        // source side is the on-screen width.
        int display = PdfEditPreviewLayout.ContentRotationDegrees(page, page.SourceWidthPt, page.SourceHeightPt);
        // At 90 or 270 degrees width and height swap. Example: a 595×842 pt source shown at 90
        // degrees has a displayed width of 842 and height of 595.
        bool rotated = display is 90 or 270;
        double displayWidth = rotated ? page.SourceHeightPt : page.SourceWidthPt;
        double displayHeight = rotated ? page.SourceWidthPt : page.SourceHeightPt;
        // A page with no crop yet is treated as the whole page, so Narrow always has a crop to
        // narrow.
        PdfSpreadCrop crop = page.SpreadCrop ?? PdfSpreadCrop.Whole;

        // Each half gets RotationDegrees 0 because its size, crop and instructions are already
        // given in the displayed orientation of the original.
        PdfEditPage Half(double from, double to) => new()
        {
            SourcePdfPath = page.SourcePdfPath,
            SourcePageIndex = page.SourcePageIndex,
            RotationDegrees = 0,
            PaperLayout = page.PaperLayout,
            KeepActualSizeOnPaper = page.KeepActualSizeOnPaper,
            Binarize = page.Binarize,
            BinarizeThreshold = page.BinarizeThreshold,
            // 表示中の幅に帯の比を掛けた値を断片の寸法にする。高さは切らないため不変。
            SourceWidthPt = displayWidth * (to - from),
            SourceHeightPt = displayHeight,
            SpreadCrop = crop.Narrow(display, new PdfRedactionGeometry.NormalizedRect(from, 0, to - from, 1)),
            EditInstructions = SplitInstructions(page.EditInstructions, display, from, to),
        };

        // Example: displayed width 842, height 595 and cut 0.5 give two halves of 421×595. Cut 0.3
        // gives a left half 252.6 wide and a right half 589.4 wide.
        return (Half(0, cut), Half(cut, 1));
    }

    /// <summary>
    /// 注釈を表示の向きへ直したうえで帯 [<paramref name="from"/>, <paramref name="to"/>) に切り出し、
    /// 帯の内側の正規化座標に直す (帯を跨ぐ矩形は両側に写る)。
    /// </summary>
    private static IReadOnlyList<PdfEditInstruction> SplitInstructions(
        IReadOnlyList<PdfEditInstruction> instructions, int display, double from, double to)
    {
        // The strip width turns displayed coordinates into coordinates measured inside one strip,
        // where 0 is its left edge and 1 its right edge.
        double width = to - from;

        // 交差する部分だけを正規化矩形で返す / 無ければ null
        PdfRedactionGeometry.NormalizedRect? Slice(PdfRedactionGeometry.NormalizedRect sourceRect)
        {
            // The rectangle is turned into displayed orientation first, since the cut is a
            // vertical line in the view, not in source coordinates.
            PdfRedactionGeometry.NormalizedRect displayRect = PdfRedactionGeometry.ToDisplay(sourceRect, display);
            double left = Math.Max(displayRect.X, from);
            double right = Math.Min(displayRect.X + displayRect.Width, to);
            // Rectangles that only touch the strip edge, or lie wholly outside it, are dropped
            // from this half.
            if (right - left <= 0)
            {
                return null;
            }

            // Example: strip [0.5, 1) and a rectangle at x 0.4, width 0.2. left = 0.5 and right =
            // 0.6, so the new x is 0 and the width is 0.1 / 0.5 = 0.2. In strip [0, 0.5) the same
            // rectangle becomes x 0.8, width 0.2.
            PdfRedactionGeometry.NormalizedRect cut = PdfRedactionGeometry.ClampToPage(new PdfRedactionGeometry.NormalizedRect(
                (left - from) / width, displayRect.Y, (right - left) / width, displayRect.Height));
            // A sliver left over in a strip after slicing is dropped by the same MinimumSize rule
            // used when rectangles are first drawn.
            return cut.Width < PdfRedactionGeometry.MinimumSize || cut.Height < PdfRedactionGeometry.MinimumSize ? null : cut;
        }

        var result = new List<PdfEditInstruction>();
        foreach (PdfEditInstruction instruction in instructions)
        {
            switch (instruction)
            {
                // Redactions and markers keep their other fields, such as fill and colour; only
                // the geometry is replaced by the slice.
                case PdfRedactionInstruction redaction:
                    if (Slice(new PdfRedactionGeometry.NormalizedRect(redaction.X, redaction.Y, redaction.Width, redaction.Height)) is { } r)
                    {
                        result.Add(redaction with { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height });
                    }

                    break;
                case PdfMarkerInstruction marker:
                    if (Slice(new PdfRedactionGeometry.NormalizedRect(marker.X, marker.Y, marker.Width, marker.Height)) is { } m)
                    {
                        result.Add(marker with { X = m.X, Y = m.Y, Width = m.Width, Height = m.Height });
                    }

                    break;
                case PdfImagePatchInstruction patch:
                    // Patches are sliced by PdfClipService.SliceForCrop with the strip as a
                    // full-height crop rectangle; a null result drops the patch from this half.
                    if (PdfClipService.SliceForCrop(patch, display, new PdfRedactionGeometry.NormalizedRect(from, 0, width, 1)) is { } p)
                    {
                        result.Add(p);
                    }

                    break;
                case PdfTextInstruction text:
                    (double centerX, double centerY) = PdfRedactionGeometry.PointToDisplay(text.X, text.Y, display);

                    // テキストの位置は帯ごとに 0〜1 で測り直す。右端ちょうどは最後の帯にだけ属させ、
                    // 両方に写して二重に描かないようにする
                    bool belongs = to >= 1
                        ? centerX >= from
                        : centerX >= from && centerX < to;
                    // Example with cut 0.5: a text centred at x 0.5 misses the left strip (needs <
                    // 0.5) and goes to the right one at X 0. A centre at exactly 1 lands only in
                    // the last strip, at X 1.
                    if (belongs)
                    {
                        // Y stays in displayed coordinates because strips span the full height.
                        // The text's rotation has the display angle taken off, since the new page
                        // has rotation 0.
                        result.Add(text with
                        {
                            X = Math.Clamp((centerX - from) / width, 0, 1),
                            Y = centerY,
                            RotationDegrees = PdfRedactionGeometry.NormalizeDegrees(text.RotationDegrees - display),
                        });
                    }

                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// ページを表示中の枠線の矩形へトリミングする。<paramref name="displayRect"/> は回転を反映した見た目の
    /// 正規化座標。結果は向きを直した新しいページで、原寸のまま <see cref="TrimPaperLayout"/> の用紙に置く。
    /// 枠線が <see cref="MinTrimSizePt"/> より小さいなら null。
    /// </summary>
    public static PdfEditPage? TrimPage(
        PdfEditPage page,
        PdfRedactionGeometry.NormalizedRect displayRect)
    {
        // TrimPage needs a known size to turn the frame into points, so a page whose source cannot
        // be measured cannot be trimmed.
        if (WithSourceSize(page) is not { } sized)
        {
            return null;
        }

        // Same orientation step as SplitOne: the frame is given as it looks on screen, so width
        // and height are swapped at 90 and 270 degrees.
        int display = PdfEditPreviewLayout.ContentRotationDegrees(sized, sized.SourceWidthPt, sized.SourceHeightPt);
        bool rotated = display is 90 or 270;
        double displayWidth = rotated ? sized.SourceHeightPt : sized.SourceWidthPt;
        double displayHeight = rotated ? sized.SourceWidthPt : sized.SourceHeightPt;
        PdfRedactionGeometry.NormalizedRect rect = PdfRedactionGeometry.ClampToPage(displayRect);
        // Example: a displayed width of 595 pt and a frame width of 0.004 give 2.38 pt, below
        // MinTrimSizePt of 3, so the trim returns null.
        if (rect.Width * displayWidth < MinTrimSizePt || rect.Height * displayHeight < MinTrimSizePt)
        {
            return null;
        }

        // The trimmed page keeps its real size in points (KeepActualSizeOnPaper) on the fixed A4
        // portrait TrimPaperLayout, instead of the original page's paper setting.
        return new PdfEditPage
        {
            SourcePdfPath = sized.SourcePdfPath,
            SourcePageIndex = sized.SourcePageIndex,
            RotationDegrees = 0,
            PaperLayout = TrimPaperLayout,
            KeepActualSizeOnPaper = true,
            Binarize = sized.Binarize,
            BinarizeThreshold = sized.BinarizeThreshold,
            SourceWidthPt = displayWidth * rect.Width,
            SourceHeightPt = displayHeight * rect.Height,
            SpreadCrop = (sized.SpreadCrop ?? PdfSpreadCrop.Whole).Narrow(display, rect),
            EditInstructions = CropInstructions(sized.EditInstructions, display, rect, displayWidth, displayHeight),
        };
    }

    /// <summary>
    /// トリミング枠 <paramref name="crop"/> に掛かる注釈を、枠の内側の正規化座標へ切り出す。
    /// 枠に掛からない注釈は見えている像に載っていないため捨てる。
    /// </summary>
    private static List<PdfEditInstruction> CropInstructions(
        IReadOnlyList<PdfEditInstruction> instructions,
        int display,
        PdfRedactionGeometry.NormalizedRect crop,
        double displayWidthPt,
        double displayHeightPt)
    {
        // Same idea as the slice in SplitInstructions, but the rectangle is clipped on both axes
        // and rescaled by both frame dimensions.
        PdfRedactionGeometry.NormalizedRect? Slice(PdfRedactionGeometry.NormalizedRect sourceRect)
        {
            PdfRedactionGeometry.NormalizedRect displayRect = PdfRedactionGeometry.ToDisplay(sourceRect, display);
            double left = Math.Max(displayRect.X, crop.X);
            double top = Math.Max(displayRect.Y, crop.Y);
            double right = Math.Min(displayRect.X + displayRect.Width, crop.X + crop.Width);
            double bottom = Math.Min(displayRect.Y + displayRect.Height, crop.Y + crop.Height);
            // Zero-area overlaps are treated as no overlap, so a rectangle that only touches the
            // frame edge is dropped.
            if (right - left <= 0 || bottom - top <= 0)
            {
                return null;
            }

            // Example: frame (0.25, 0.25, 0.5, 0.5) and rectangle (0.2, 0.3, 0.2, 0.1). The
            // overlap is x 0.25–0.4 and y 0.3–0.4, which becomes x 0, y 0.1, width 0.3, height
            // 0.2.
            PdfRedactionGeometry.NormalizedRect cut = PdfRedactionGeometry.ClampToPage(new PdfRedactionGeometry.NormalizedRect(
                (left - crop.X) / crop.Width, (top - crop.Y) / crop.Height, (right - left) / crop.Width, (bottom - top) / crop.Height));
            return cut.Width < PdfRedactionGeometry.MinimumSize || cut.Height < PdfRedactionGeometry.MinimumSize ? null : cut;
        }

        var result = new List<PdfEditInstruction>();
        foreach (PdfEditInstruction instruction in instructions)
        {
            switch (instruction)
            {
                case PdfRedactionInstruction redaction:
                    if (Slice(new PdfRedactionGeometry.NormalizedRect(redaction.X, redaction.Y, redaction.Width, redaction.Height)) is { } rect)
                    {
                        result.Add(redaction with { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height });
                    }

                    break;
                case PdfMarkerInstruction marker:
                    if (Slice(new PdfRedactionGeometry.NormalizedRect(marker.X, marker.Y, marker.Width, marker.Height)) is { } markerRect)
                    {
                        result.Add(marker with { X = markerRect.X, Y = markerRect.Y, Width = markerRect.Width, Height = markerRect.Height });
                    }

                    break;
                case PdfImagePatchInstruction patch:
                    // Patches use the same PdfClipService.SliceForCrop call as spread splitting,
                    // here with the full two-dimensional frame.
                    if (PdfClipService.SliceForCrop(patch, display, crop) is { } clipped)
                    {
                        result.Add(clipped);
                    }

                    break;
                case PdfTextInstruction text:
                    // テキストは描画範囲が枠と重なるものだけ残す
                    if (!string.IsNullOrEmpty(text.Text))
                    {
                        // Text is tested by its measured drawn bounds in the displayed frame, not
                        // by its centre, so text partly inside the frame is kept.
                        PdfRedactionGeometry.NormalizedRect bounds = PdfTextLayout.BoundsInFrame(
                            text, PdfTextLayout.Measure(text.Text, text.FontSizePoint), display, displayWidthPt, displayHeightPt);
                        // Strict comparisons mean bounds that only touch the frame edge do not
                        // count as overlapping.
                        bool overlaps = bounds.X < crop.X + crop.Width && bounds.X + bounds.Width > crop.X
                            && bounds.Y < crop.Y + crop.Height && bounds.Y + bounds.Height > crop.Y;
                        if (overlaps)
                        {
                            (double centerX, double centerY) = PdfRedactionGeometry.PointToDisplay(text.X, text.Y, display);
                            // Position is rescaled from the centre point without clamping, so a
                            // kept text whose centre is outside the frame gets X or Y outside 0–1.
                            result.Add(text with
                            {
                                X = (centerX - crop.X) / crop.Width,
                                Y = (centerY - crop.Y) / crop.Height,
                                RotationDegrees = PdfRedactionGeometry.NormalizeDegrees(text.RotationDegrees - display),
                            });
                        }
                    }

                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// 指定ページの切り抜き元の矩形を白で塗り、切り抜いた画像を貼り付ける。矩形がごく小さいと無視する。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> MoveClip(
        IReadOnlyList<PdfEditPage> pages,
        Guid pageId,
        PdfRedactionGeometry.NormalizedRect sourceRect,
        PdfImagePatchInstruction patch)
    {
        // The size check uses the clamped source rectangle; the patch is not checked for size
        // here, only clamped by ClampPatch.
        PdfRedactionGeometry.NormalizedRect clamped = PdfRedactionGeometry.ClampToPage(sourceRect);
        if (clamped.Width < PdfRedactionGeometry.MinimumSize || clamped.Height < PdfRedactionGeometry.MinimumSize)
        {
            return pages;
        }

        // The white-out covers the original area of the clip, and the patch with the moved image
        // is added after it.
        var whiteOut = new PdfRedactionInstruction
        {
            X = clamped.X,
            Y = clamped.Y,
            Width = clamped.Width,
            Height = clamped.Height,
            Fill = PdfRedactionFill.White,
        };

        // Both instructions are appended in one copy, so a single undo snapshot covers the
        // white-out and the pasted image together.
        return pages.Select(p => p.Id == pageId
            ? p with { EditInstructions = [.. p.EditInstructions, whiteOut, ClampPatch(patch)] }
            : p).ToList();
    }

    /// <summary>指定ページに画像の貼り付けを 1 件追加する。</summary>
    public static IReadOnlyList<PdfEditPage> AddPatch(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, PdfImagePatchInstruction patch)
        => AppendInstruction(pages, pageId, ClampPatch(patch));

    /// <summary>指定ページの貼り付け画像を移動する。位置が変わらなければ入力を返す。</summary>
    public static IReadOnlyList<PdfEditPage> MovePatch(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, Guid patchId, double x, double y)
    {
        // The flag records whether any page actually changed, so the input instance can be
        // returned when nothing moved.
        bool changed = false;
        List<PdfEditPage> result = pages.Select(p =>
        {
            if (p.Id != pageId)
            {
                return p;
            }

            List<PdfEditInstruction> instructions = p.EditInstructions.ToList();
            int index = instructions.FindIndex(i => i is PdfImagePatchInstruction patch && patch.Id == patchId);
            if (index < 0)
            {
                return p;
            }

            var current = (PdfImagePatchInstruction)instructions[index];
            // The target position is clamped before comparing. Example: a patch 0.3 wide asked to
            // move to x 0.9 stops at 0.7, and if it is already at 0.7 nothing changes.
            PdfImagePatchInstruction moved = ClampPatch(current with { X = x, Y = y });
            // Exact equality is enough here because both values come out of the same clamping.
            if (moved.X == current.X && moved.Y == current.Y)
            {
                return p;
            }

            changed = true;
            instructions[index] = moved;
            return p with { EditInstructions = instructions };
        }).ToList();

        // Returning the input when nothing changed lets a caller skip pushing an undo snapshot for
        // a drag that did not move the patch.
        return changed ? result : pages;
    }

    /// <summary>指定ページの貼り付け画像を取り除く。</summary>
    public static IReadOnlyList<PdfEditPage> RemovePatch(
        IReadOnlyList<PdfEditPage> pages, Guid pageId, Guid patchId)
    {
        // The pre-check returns the input instance when the patch is missing, unlike RemoveText,
        // which rebuilds the list anyway.
        if (!pages.Any(p => p.Id == pageId && p.Patches.Any(t => t.Id == patchId)))
        {
            return pages;
        }

        return pages.Select(p => p.Id == pageId
            ? p with { EditInstructions = p.EditInstructions.Where(i => i is not PdfImagePatchInstruction patch || patch.Id != patchId).ToList() }
            : p).ToList();
    }

    /// <summary>貼り付け画像の寸法を 0.001〜1 に、位置をページ内に収まるよう丸める。</summary>
    private static PdfImagePatchInstruction ClampPatch(PdfImagePatchInstruction patch)
    {
        // Width and height are clamped first because the allowed position range depends on them.
        double width = Math.Clamp(patch.Width, PdfRedactionGeometry.MinimumSize, 1);
        double height = Math.Clamp(patch.Height, PdfRedactionGeometry.MinimumSize, 1);
        // Example: width 1.4 and X 0.5 become width 1 and X 0; width 0.2 and X 0.9 give X 0.8, so
        // the patch ends exactly at the right edge.
        return patch with
        {
            X = Math.Clamp(patch.X, 0, 1 - width),
            Y = Math.Clamp(patch.Y, 0, 1 - height),
            Width = width,
            Height = height,
        };
    }

    /// <summary>
    /// 二つのページを結合済みのページ一枚に置き換える (先に現れた方の位置に置く)。
    /// 対応表は両方の元ページ ID → 結合ページ ID。
    /// </summary>
    public static IReadOnlyList<PdfEditPage> ReplaceWithCombined(
        IReadOnlyList<PdfEditPage> pages,
        Guid firstId,
        Guid secondId,
        PdfEditPage combined,
        out IReadOnlyDictionary<Guid, Guid> replaced)
    {
        // The out map starts empty so that every early return still hands back a usable, empty
        // dictionary.
        replaced = new Dictionary<Guid, Guid>();
        // Identical IDs or an ID missing from the list return the input list unchanged and leave
        // the map empty.
        if (firstId == secondId || pages.All(p => p.Id != firstId) || pages.All(p => p.Id != secondId))
        {
            return pages;
        }

        // Capacity is one less than the input because exactly two pages become one.
        var result = new List<PdfEditPage>(pages.Count - 1);
        bool inserted = false;
        foreach (PdfEditPage page in pages)
        {
            if (page.Id != firstId && page.Id != secondId)
            {
                result.Add(page);
            }
            else if (!inserted)
            {
                result.Add(combined);
                inserted = true;
            }
        }

        // Both original IDs map to the combined page, so a selection on either one can be moved
        // onto it.
        replaced = new Dictionary<Guid, Guid>
        {
            [firstId] = combined.Id,
            [secondId] = combined.Id,
        };
        return result;
    }

    /// <summary>指定ページを削除する。</summary>
    public static IReadOnlyList<PdfEditPage> Remove(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyCollection<Guid> targetIds)
    {
        // An empty target set returns the input instance; unknown IDs in a non-empty set simply
        // remove nothing.
        if (targetIds.Count == 0)
        {
            return pages;
        }

        var targetSet = new HashSet<Guid>(targetIds);
        // Removing every page gives an empty list.
        return pages.Where(p => !targetSet.Contains(p.Id)).ToList();
    }

    /// <summary>指定位置の前で文書を二つに分ける。</summary>
    public static (IReadOnlyList<PdfEditPage>, IReadOnlyList<PdfEditPage>) Split(
        IReadOnlyList<PdfEditPage> pages,
        int splitBeforeIndex)
    {
        // Out-of-range indexes are clamped instead of throwing. With 4 pages, -3 splits into ([],
        // all four) and 10 into (all four, []).
        int index = Math.Clamp(splitBeforeIndex, 0, pages.Count);
        // Both halves are new lists, so changing one never affects the input or the other half.
        List<PdfEditPage> before = pages.Take(index).ToList();
        List<PdfEditPage> after = pages.Skip(index).ToList();
        return (before, after);
    }

    /// <summary>別文書のページを指定位置 (省略時は末尾) に挿入して結合する。</summary>
    public static IReadOnlyList<PdfEditPage> Merge(
        IReadOnlyList<PdfEditPage> pages,
        IReadOnlyList<PdfEditPage> otherPages,
        int? insertIndex = null)
    {
        var result = new List<PdfEditPage>(pages.Count + otherPages.Count);
        // A null index means appending at the end. An index outside 0..pages.Count is clamped, so
        // -1 inserts at the front.
        int index = Math.Clamp(insertIndex ?? pages.Count, 0, pages.Count);
        result.AddRange(pages.Take(index));
        // The other pages are inserted as they are, in their own order, with their IDs and
        // instructions unchanged.
        result.AddRange(otherPages);
        result.AddRange(pages.Skip(index));
        return result;
    }
}
