/*
 * Re-reads a saved redacted PDF and returns problem messages in Japanese; an empty list means
 * nothing was found. VerifyAsync works in two passes. The first opens the file with PdfSharp and
 * inspects each page that has raster edits for leftover text, fonts, alternate text, annotations
 * and form XObjects, and collects placement matrices for pages whose redactions can be located.
 * The second renders those pages through the supplied IPdfRenderer and tests pixel luminance
 * inside each redaction rectangle, leaving out pixels under markers, placed text, page numbers and
 * image patches added later. VerifyNoHiddenPages is a separate entry point. Failures are turned
 * into messages instead of being thrown.
 */
using EvidenceStamper.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using System.Text;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 保存した墨消しPDFを読み直して、ファイルの中身が検査どおりかを確かめる。
/// 出力のファイルそのものを開いて調べる。調べるのは影響ページ（画像に焼き直したページ）のみ。
/// (1) ページが1枚の画像になっている、(2) 文字を描く命令・代替テキスト・文字（フォント）・注釈が残っていない、
/// (3) 塗りの矩形どおりの位置に黒塗り・白塗りが焼き付いている。
/// 隠しページの有無は <see cref="VerifyNoHiddenPages"/> で調べる。
/// </summary>
public static class PdfRedactionVerifier
{
    /// <summary>この輝度を超える画素が黒塗りの範囲にあれば「黒くない」とみなす</summary>
    private const double BlackLuminanceThreshold = 45.0;
    /// <summary>この輝度未満の画素が白塗りの範囲にあれば「白くない」とみなす</summary>
    private const double WhiteLuminanceThreshold = 210.0;
    /// <summary>塗り矩形の端を画素照合の対象から外す幅の、矩形の一辺に対する割合</summary>
    private const double EdgeInset = 0.04;
    /// <summary>塗り矩形の端を外す幅の下限（照合用の画像の画素数）。細い塗りでも、縮小描画でぼける縁を照合しない</summary>
    private const double EdgeInsetMinPixels = 2.0;
    /// <summary>照合用の画像の横幅画素数</summary>
    private const int CheckRenderWidth = 1000;
    /// <summary>文字・ページ番号の置き場を描く画像の横幅画素数</summary>
    private const int GlyphMaskWidth = 1600;
    /// <summary>重なり判定で、マーカー・文字・画像素材の縁に取る余白の画素数</summary>
    private const double OverlayEdgePixels = 2.5;

    /// <param name="outputPdfPath">保存したPDFファイルのパス</param>
    /// <param name="pages">保存したときの編集中のページ</param>
    /// <param name="renderer">出力PDFの画像化に使うレンダラー</param>
    public static Task<IReadOnlyList<string>> VerifyAsync(string outputPdfPath, IReadOnlyList<PdfEditPage> pages, IPdfRenderer renderer, CancellationToken cancellationToken = default)
        => VerifyAsync(outputPdfPath, pages, renderer, null, cancellationToken);

    /// <summary>
    /// Passing null for pageNumbers means no page-number mask is built. If the first pass fails,
    /// only its single error message is returned. If the rendering pass fails, its message is
    /// appended after the problems already found.
    /// </summary>
    public static async Task<IReadOnlyList<string>> VerifyAsync(string outputPdfPath, IReadOnlyList<PdfEditPage> pages, IPdfRenderer renderer, PdfPageNumberSettings? pageNumbers, CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();

        // When this returns, the output file is never opened.
        if (!pages.Any(p => p.HasRasterEdits))
        {
            // 画像に焼き直したページが無い出力はテキストが残っていてよい
            return problems;
        }

        // 塗り矩形の位置を画素で照合するページと、その配置
        var pixelChecks = new List<(int Page, PdfImageBoundsService.Matrix Placement, PdfRectangle MediaBox, PdfRasterPageGeometry Layout)>();
        try
        {
            // The document is disposed at the end of this try block, so the renderer later opens
            // the same file on its own.
            using var document = PdfReader.Open(outputPdfPath, PdfDocumentOpenMode.Import);
            // Output pages are paired with edit pages by position. If the counts differ, every
            // later pairing would be wrong, so verification stops with this one message.
            if (document.PageCount != pages.Count)
            {
                problems.Add($"出力のページ数（{document.PageCount}）が、編集中のページ数（{pages.Count}）と一致しません。");
                return problems;
            }

            for (var index = 0; index < pages.Count; index++)
            {
                if (!pages[index].HasRasterEdits)
                {
                    continue;
                }

                var page = document.Pages[index];
                // 影響ページに文字が残っていないかを調べる
                CheckNoTextLayer(page, index, problems);

                // 見開き分割・トリミング・表示範囲外の破棄・圧縮をしたページは、
                // 切り出した画像1枚だけの形になっているかも確かめる
                if (pages[index].SpreadCrop is not null || pages[index].DiscardsOutsideVisibleOnSave || pages[index].CompressionDpiOnSave > 0)
                {
                    // This structural check also runs on pages without redactions. Its messages
                    // add to any text-layer findings for the same page.
                    CheckSingleFullPageImage(page, index, problems);
                }

                if (!pages[index].HasRedactions)
                {
                    // 塗りの無いページは黒塗り・白塗りの照合に入らない
                    continue;
                }

                // 位置の確認は回転指定が無く、ページ全体の画像1つから成るページで行う
                if (page.Elements.GetInteger("/Rotate") % 360 != 0)
                {
                    // Only the remainder modulo 360 is tested, so 360 or -360 passes, while 90 or
                    // 270 skips the pixel check for this page.
                    problems.Add($"{index + 1}ページ目：想定外のページ回転指定が残っているため、塗りの位置を確かめられません。");
                    continue;
                }

                var placements = PdfImageBoundsService.GetImagePlacements(page);
                // Exactly one image is needed, because its matrix becomes the reference for
                // turning redaction coordinates into output positions.
                if (placements.Count != 1)
                {
                    problems.Add($"{index + 1}ページ目：画像に焼き直したページの形になっていません（画像{placements.Count}個）。");
                    continue;
                }

                // CoversWholePage allows 1 point of slack on each edge. An image that is inset or
                // shifted further cannot be treated as the whole page.
                if (!CoversWholePage(placements[0], page.MediaBox))
                {
                    problems.Add($"{index + 1}ページ目：焼き直した画像がページ全面に貼られておらず、塗りの位置を確かめられません。");
                    continue;
                }

                // 塗り矩形は元ページ基準の座標なので、編集プレビューと同じ配置を求めて出力画像上の位置へ換算する
                PdfEditPreviewLayout.Preview preview;
                {
                    // A null result means the source PDF could not be re-read. The page is
                    // reported and skipped, not treated as passing.
                    var computed = PdfEditPreviewLayout.TryComputePreview(pages[index]);
                    if (computed is null)
                    {
                        problems.Add($"{index + 1}ページ目：元のPDFを読み直せず、塗りの位置を確かめられません。");
                        continue;
                    }
                    preview = computed.Value;
                }
                // The geometry is used twice: to build the source-to-output matrix here, and later
                // to lay out the page-number mask at output page size.
                var geometry = PdfRasterPageGeometry.From(preview);
                // The stored matrix maps top-origin source-normalized coordinates, after flipping,
                // into output page points. MapToOutputPage and the inverse mapping in
                // IsRegionProperlyFilledUnderOverlays both depend on it.
                pixelChecks.Add((index, SourcePlacement(placements[0], geometry), page.MediaBox, geometry));
            }
        }
        catch (Exception ex)
        {
            // Any exception here, including a failure to open the file, discards the pixel checks
            // gathered so far and ends verification.
            problems.Add("出力PDFを検証のために読み直せませんでした（" + ex.Message + "）。");
            return problems;
        }

        // With nothing to locate, the renderer is never opened.
        if (pixelChecks.Count == 0)
        {
            return problems;
        }

        try
        {
            // 出力PDFを画像にして、塗りの範囲の画素を調べる
            await using var renderDocument = await renderer.OpenAsync(outputPdfPath, cancellationToken).ConfigureAwait(false);
            foreach (var check in pixelChecks)
            {
                // The renderer is given 1-based page numbers. A null decode result throws, and the
                // catch below then stops checking every remaining page.
                using var bitmap = SKBitmap.Decode(await renderDocument.RenderPageAsync(check.Page + 1, CheckRenderWidth, 0, cancellationToken).ConfigureAwait(false))
                    ?? throw new InvalidOperationException($"{check.Page + 1}ページ目を画像にできませんでした。");
                var page = pages[check.Page];
                var markers = page.Markers.ToList();
                // The glyph mask is null when the page has no non-empty text. Together with the
                // other overlay tests below, that lets the fast path run.
                using var glyphMask = CreateGlyphMask(page);
                // ページ番号を置く出力では、番号の置き場を照合対象から外すために番号を描いた画像を作る
                using var pageNumberMask = pageNumbers is null ? null : CreatePageNumberMask(pageNumbers, check.Page + 1, pages.Count, check.Layout);
                var instructions = page.EditInstructions;
                // Instructions are walked in their stored order, because only image patches that
                // come after a redaction count as covering it.
                for (var i = 0; i < instructions.Count; i++)
                {
                    if (instructions[i] is not PdfRedactionInstruction redaction)
                    {
                        continue;
                    }

                    // 塗りより後に置いた画像素材は塗りの上に重なるため、その範囲は照合から外す
                    var laterRasters = instructions.Skip(i + 1)
                        .OfType<PdfImagePatchInstruction>()
                        .Select(p => new PdfRedactionGeometry.NormalizedRect(p.X, p.Y, p.Width, p.Height))
                        .ToList();
                    // The result is a top-origin rectangle normalized to the output page, the same
                    // frame as the rendered bitmap's pixel fractions.
                    var rect = MapToOutputPage(redaction, check.Placement, check.MediaBox);
                    // When nothing can sit on top of the fill, the plain luminance test is used.
                    // Otherwise each pixel is mapped back to source coordinates to decide whether
                    // an overlay explains its colour.
                    var ok = markers.Count == 0 && glyphMask is null && pageNumberMask is null && laterRasters.Count == 0
                        ? IsRegionProperlyFilled(bitmap, rect, redaction.Fill)
                        : IsRegionProperlyFilledUnderOverlays(bitmap, rect, redaction.Fill, check.Placement, check.MediaBox, markers, glyphMask, pageNumberMask, laterRasters);
                    // One message is added per failing redaction, so several failing rectangles on
                    // one page produce repeated identical messages.
                    if (!ok)
                    {
                        var side = redaction.Fill == PdfRedactionFill.White ? "白塗り" : "黒塗り";
                        var caution = redaction.Fill == PdfRedactionFill.White ? "白くない" : "黒くない";
                        problems.Add($"{check.Page + 1}ページ目の{side}の範囲に{caution}画素が見つかりました。塗り残し・透けの可能性があります。");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from rendering or decoding ends the pass at the page where it happened.
            // Later pages are not checked.
            problems.Add("黒塗り・白塗りの仕上がりを画像で確かめる途中でエラーが発生しました（" + ex.Message + "）。");
        }

        return problems;
    }

    /// <summary>
    /// 表示範囲の外を捨てて画像にしたページに、文字や元ページを丸ごと貼る形（フォーム）が残っていないかを確かめる。
    /// </summary>
    internal static void CheckFlattenedPage(PdfPage page, int index, List<string> problems)
    {
        // Text-layer findings come first. Then image XObjects are allowed, while any form XObject
        // on the page is reported.
        CheckNoTextLayer(page, index, problems);
        var xObjects = page.Resources.Elements.GetDictionary("/XObject");
        // Entries may be indirect references and are resolved before the /Subtype test. Entries
        // that are not dictionaries are ignored.
        if (xObjects is not null && xObjects.Elements.Values
                .Select(v => v is PdfReference reference ? reference.Value : v)
                .OfType<PdfDictionary>()
                .Any(d => d.Elements.GetName("/Subtype") == "/Form"))
        {
            problems.Add($"{index + 1}ページ目：表示範囲の外を捨てて画像にしたページに、元ページを丸ごと貼る形（フォーム）が残っています。");
        }
    }

    /// <summary>
    /// 見開き分割・トリミングで切り出したページが、ページ全面を覆う画像1枚だけの形になっており、
    /// 元ページを丸ごと貼る形（フォーム）が残っていないかを確かめる。
    /// </summary>
    private static void CheckSingleFullPageImage(PdfPage page, int index, List<string> problems)
    {
        var label = $"{index + 1}ページ目";
        var placements = PdfImageBoundsService.GetImagePlacements(page);
        // Both a wrong image count and a misplaced single image produce this message. In the
        // second case it still reports a count of 1.
        if (placements.Count != 1 || !CoversWholePage(placements[0], page.MediaBox))
        {
            problems.Add($"{label}：見開き分割・トリミングで切り出したページが「切り出した画像1枚だけ」の形になっていません（画像{placements.Count}個）。");
        }

        // This is the same form XObject scan as in CheckFlattenedPage, so a page can receive both
        // this message and the one above.
        var xObjects = page.Resources.Elements.GetDictionary("/XObject");
        if (xObjects is not null && xObjects.Elements.Values
                .Select(v => v is PdfReference reference ? reference.Value : v)
                .OfType<PdfDictionary>()
                .Any(d => d.Elements.GetName("/Subtype") == "/Form"))
        {
            problems.Add($"{label}：見開き分割・トリミングで切り出したページに、元ページを丸ごと貼る形（フォーム）が残っています。");
        }
    }

    /// <summary>
    /// The corners of the unit square are transformed, and their minimum and maximum are compared.
    /// A flipped image covering the page therefore still matches. Example: corners spanning 0..595
    /// by 0..842 against MediaBox 0 0 595 842 pass, but a 1.5 pt shift fails.
    /// </summary>
    private static bool CoversWholePage(PdfImageBoundsService.Matrix m, PdfRectangle mediaBox)
    {
        // 画像の四隅がページの枠と1ポイント以内で一致するかを見る
        var corners = new[] { m.Transform(0, 0), m.Transform(1, 0), m.Transform(0, 1), m.Transform(1, 1) };
        return Math.Abs(corners.Min(c => c.X) - mediaBox.X1) <= 1.0
            && Math.Abs(corners.Max(c => c.X) - mediaBox.X2) <= 1.0
            && Math.Abs(corners.Min(c => c.Y) - mediaBox.Y1) <= 1.0
            && Math.Abs(corners.Max(c => c.Y) - mediaBox.Y2) <= 1.0;
    }

    /// <summary>
    /// 元ページ基準の単位座標を、出力ページに貼られた画像の配置を通して出力ページの座標へ写す変換を作る。
    /// </summary>
    internal static PdfImageBoundsService.Matrix SourcePlacement(PdfImageBoundsService.Matrix imagePlacement, PdfRasterPageGeometry geometry)
    {
        (double X, double Y) ImageUnit(double s, double t)
        {
            // The two "1 -" flips convert between the bottom-origin unit coordinates that the
            // matrices use and the top-origin coordinates passed to and returned by SourceToPage.
            var (x, y) = geometry.SourceToPage(s, 1 - t);
            return imagePlacement.Transform(x, 1 - y);
        }

        var (ox, oy) = ImageUnit(0, 0);
        var (dxx, dxy) = ImageUnit(1, 0);
        var (dyx, dyy) = ImageUnit(0, 1);
        // The matrix is built from the images of (0,0), (1,0) and (0,1). The first gives the
        // translation E,F, and the differences give the columns A,B and C,D, which matches x' =
        // A·x + C·y + E and y' = B·x + D·y + F as inverted later in FromPage.
        return new PdfImageBoundsService.Matrix(dxx - ox, dxy - oy, dyx - ox, dyy - oy, ox, oy);
    }

    /// <summary>出力PDF全体に隠しページが無いかを確かめる。
    /// 「ページの一覧に載っていないページのデータが残っているか」で見つける。</summary>
    public static IReadOnlyList<string> VerifyNoHiddenPages(string outputPdfPath)
    {
        // This opens the file independently of VerifyAsync, so it can be called with or without
        // the redaction check.
        var problems = new List<string>();
        try
        {
            using var document = PdfReader.Open(outputPdfPath, PdfDocumentOpenMode.Import);
            CheckNoHiddenPages(document, problems);
        }
        catch (Exception ex)
        {
            problems.Add("出力PDFを検証のために読み直せませんでした（" + ex.Message + "）。");
        }

        return problems;
    }

    internal static void CheckNoHiddenPages(PdfDocument document, List<string> problems)
    {
        // The set holds the object numbers of pages that are reachable through the page list.
        var listed = new HashSet<int>();
        for (var i = 0; i < document.PageCount; i++)
        {
            listed.Add(document.Pages[i].Internals.ObjectNumber);
        }

        // Every /Type /Page dictionary in the file whose object number is not listed counts.
        // Example: a 3-page list with 4 page dictionaries in the file gives hidden = 1.
        var hidden = document.Internals.GetAllObjects().OfType<PdfDictionary>()
            .Count(d => d.Elements.GetName("/Type") == "/Page" && !listed.Contains(d.Internals.ObjectNumber));
        if (hidden > 0)
        {
            problems.Add($"ページの一覧に載っていないページのデータが{hidden}件、ファイルの中に残っています" +
                "（元ページが紛れ込んだ可能性があります）。");
        }
    }

    /// <summary>
    /// ページに文字が残っていないことを確かめる。ページの内容を解析し、文字を描く命令・フォーム XObject・
    /// パターン内の文字、代替テキスト（/ActualText・/Alt）、フォント、注釈が残っていないかを見る。
    /// </summary>
    private static void CheckNoTextLayer(PdfPage page, int index, List<string> problems)
    {
        // Findings are collected from three sources: the /Annots entry, the parsed content
        // streams, and a recursive walk over the rest of the page dictionary.
        var label = $"{index + 1}ページ目";

        // 注釈には文字を持たせられるため、塗ったページには注釈を残さない
        var annots = page.Elements.GetArray("/Annots");
        // An /Annots array that is present but empty does not produce a message.
        if (annots?.Elements is { Count: > 0 })
        {
            problems.Add($"{label}：注釈が残っています（注釈には文字を持たせられるため、塗ったページには残しません）。");
        }

        // 本文の文字を描く命令と代替テキストを見る
        try
        {
            // ContentReader parses all of the page's content streams into one operator sequence,
            // and nested sequences are searched too.
            var content = ContentReader.ReadContent(page);
            if (ContainsTextOperators(content))
            {
                problems.Add($"{label}：本文に文字を描く命令が残っています。画像化されず文字レイヤーが残った可能性があります。");
            }

            // This is a raw text scan of each decoded stream. ASCII decoding turns non-ASCII bytes
            // into '?' but keeps the name intact. The loop stops at the first hit, so at most one
            // such message is added per page.
            foreach (PdfContent c in page.Contents)
            {
                if (c.Stream is { } s
                    && Encoding.ASCII.GetString(s.UnfilteredValue).Contains("/ActualText", StringComparison.Ordinal))
                {
                    problems.Add($"{label}：本文に代替テキスト（/ActualText）が残っています。");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A parse failure is reported as unverified instead of passing silently.
            problems.Add($"{label}：本文を解析できず、文字が残っていないことを確かめられません（" + ex.Message + "）。");
        }

        // 本文以外（資源辞書・フォーム・パターンなど）に文字や代替テキストが残っていないかを見る
        var findings = new HashSet<string>();
        // Reference equality makes each object visited once even when several keys reach it, which
        // also stops reference cycles.
        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        foreach (var entry in page.Elements)
        {
            // /Parent would lead into the page tree. /Annots was already judged above.
            if (entry.Key is "/Parent" or "/Annots")
            {
                continue;
            }

            Visit(entry.Value, visited, findings, 0);
        }

        // Findings is a set, so a page with many fonts still gets the font message only once.
        foreach (var finding in findings)
        {
            problems.Add($"{label}：{finding}");
        }
    }

    /// <summary>
    /// A dictionary with one of these subtypes counts as a font even if it has no /Type /Font
    /// entry.
    /// </summary>
    private static readonly HashSet<string> FontSubtypes = new(StringComparer.Ordinal)
    {
        "/Type0", "/Type1", "/MMType1", "/Type3", "/TrueType", "/CIDFontType0", "/CIDFontType2"
    };

    /// <summary>
    /// BT is included, so a text object with no show operators is still reported.
    /// </summary>
    private static readonly HashSet<OpCodeName> TextShowingOperators = new()
    {
        OpCodeName.BT, OpCodeName.Tj, OpCodeName.TJ, OpCodeName.QuoteSingle, OpCodeName.QuoteDouble
    };

    /// <summary>
    /// Items that are neither dictionaries nor arrays, such as names, numbers and strings, are left
    /// unexamined. Depth increases by one per dictionary entry or array element.
    /// </summary>
    private static void Visit(PdfItem item, HashSet<PdfObject> visited, HashSet<string> findings, int depth)
    {
        // Reaching this depth adds a finding and stops descending along that branch only. The rest
        // of the walk continues.
        if (depth > 32)
        {
            // 想定外に深い入れ子は、文字が隠れている可能性を切り捨てず、検査できていないとして申告する
            findings.Add("入れ子が深すぎて、文字が残っていないことを確かめきれません。");
            return;
        }

        if (item is PdfReference reference)
        {
            item = reference.Value;
        }

        if (item is PdfDictionary dict)
        {
            if (!visited.Add(dict))
            {
                return;
            }

            var type = dict.Elements.GetName("/Type");
            // Page and page-tree dictionaries reached through other entries are not entered, so
            // the walk stays within this page's own resources.
            if (type is "/Page" or "/Pages")
            {
                return;
            }

            var subtype = dict.Elements.GetName("/Subtype");
            if (type is "/Font" or "/FontDescriptor" || FontSubtypes.Contains(subtype))
            {
                findings.Add("文字（フォント）が残っています。画像化されず文字レイヤーが残った可能性があります。");
            }

            if (dict.Elements.ContainsKey("/ActualText") || dict.Elements.ContainsKey("/Alt"))
            {
                findings.Add("代替テキスト（/ActualText・/Alt）が残っています。");
            }

            // フォームXObjectとパターンには描画内容が埋め込まれるため、その中の文字を描く命令も解析で見る
            var isContent = subtype == "/Form" || dict.Elements.GetInteger("/PatternType") == 1;
            // PatternType 1 marks a tiling pattern, which carries its own content stream just as a
            // form XObject does.
            var stream = dict.Stream;
            if (isContent && stream is not null)
            {
                try
                {
                    // The decoded bytes are used twice: once parsed for text operators, and once
                    // scanned as text for /ActualText.
                    var data = stream.UnfilteredValue;
                    if (ContainsTextOperators(ContentReader.ReadContent(data)))
                    {
                        findings.Add("埋め込まれた描画内容（フォームXObject等）に文字を描く命令が残っています。");
                    }

                    if (Encoding.ASCII.GetString(data).Contains("/ActualText", StringComparison.Ordinal))
                    {
                        findings.Add("代替テキスト（/ActualText）が残っています。");
                    }
                }
                catch (Exception ex)
                {
                    // As with the page body, an unparsable embedded stream is reported instead of
                    // assumed clean of text.
                    findings.Add("埋め込まれた描画内容を解析できず、文字が残っていないことを確かめられません（" + ex.Message + "）。");
                }
            }

            foreach (var entry in dict.Elements)
            {
                if (entry.Key == "/Parent")
                {
                    continue; // 親辞書をたどると、ページの外まで見に行ってしまう
                }

                // This recurses into every other entry, including nested /Resources, so fonts used
                // by a form are found through its own dictionary.
                Visit(entry.Value, visited, findings, depth + 1);
            }
        }
        else if (item is PdfArray array)
        {
            if (!visited.Add(array))
            {
                return;
            }

            foreach (var element in array.Elements)
            {
                Visit(element, visited, findings, depth + 1);
            }
        }
    }

    /// <summary>命令の並び（入れ子を含む）に文字を描く命令があるかを調べる</summary>
    private static bool ContainsTextOperators(CSequence sequence)
    {
        // The search returns on the first text operator, whether it is at the top level or inside
        // a nested sequence.
        foreach (var element in sequence)
        {
            if (element is COperator op)
            {
                if (TextShowingOperators.Contains(op.OpCode.OpCodeName))
                {
                    return true;
                }
            }
            else if (element is CSequence nested)
            {
                if (ContainsTextOperators(nested))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 塗りの正規化矩形を、placement で出力ページ（PDF points）へ写し、出力ページ上の正規化矩形にする
    /// （4隅を写して囲む）。
    /// </summary>
    internal static PdfRedactionGeometry.NormalizedRect MapToOutputPage(PdfRedactionInstruction r, PdfImageBoundsService.Matrix placement, PdfRectangle mediaBox)
    {
        // 正規化矩形（上原点）の4隅を、y を反転して配置行列に当てる
        var corners = new[]
        {
            placement.Transform(r.X, 1 - r.Y),
            placement.Transform(r.X + r.Width, 1 - r.Y),
            placement.Transform(r.X, 1 - (r.Y + r.Height)),
            placement.Transform(r.X + r.Width, 1 - (r.Y + r.Height)),
        };
        // The bounding box of the four transformed corners is taken, so the result stays
        // axis-aligned under any flip. Example: with A=612, D=792, zero offsets and MediaBox 0 0
        // 612 792, a rectangle with X 0.1, Y 0.2, W 0.5, H 0.1 maps to y 554.4..633.6 and back to
        // the same 0.1, 0.2, 0.5, 0.1.
        var minX = corners.Min(c => c.X);
        var maxX = corners.Max(c => c.X);
        var minY = corners.Min(c => c.Y);
        var maxY = corners.Max(c => c.Y);

        // PDF座標（下原点）を出力ページの正規化矩形（上原点）へ変換する
        var width = mediaBox.Width;
        var height = mediaBox.Height;
        return new PdfRedactionGeometry.NormalizedRect(
            (minX - mediaBox.X1) / width,
            (mediaBox.Y2 - maxY) / height,
            (maxX - minX) / width,
            (maxY - minY) / height);
    }

    /// <summary>
    /// 矩形の範囲（端を少し除く）の画素が、指定の色で塗られているかを確かめる。
    /// 透過のある画素は白い背景に重ねた色で見る。
    /// </summary>
    internal static bool IsRegionProperlyFilled(SKBitmap bitmap, PdfRedactionGeometry.NormalizedRect rect, PdfRedactionFill fill)
    {
        // The inset is in normalized units. EdgeInsetMinPixels / bitmap.Width turns 2 pixels into
        // a fraction of the bitmap width.
        var insetX = Math.Max(rect.Width * EdgeInset, EdgeInsetMinPixels / bitmap.Width);
        var insetY = Math.Max(rect.Height * EdgeInset, EdgeInsetMinPixels / bitmap.Height);
        // The rectangle is shrunk by 4% of its own size on each side, but at least 2 px, to allow
        // for antialiasing at the fill edges. Example: a width of 0.2 on a 1000 px render loses 8
        // px on each side; a text band 13 px high loses 2 px at the top and bottom.
        var left = Math.Clamp((int)Math.Floor((rect.X + insetX) * bitmap.Width), 0, bitmap.Width - 1);
        // Clamping keeps a rectangle that runs partly off the bitmap to its on-bitmap part. Left
        // and top stay within 0..size-1, and right and bottom within 1..size.
        var top = Math.Clamp((int)Math.Floor((rect.Y + insetY) * bitmap.Height), 0, bitmap.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling((rect.X + rect.Width - insetX) * bitmap.Width), 1, bitmap.Width);
        var bottom = Math.Clamp((int)Math.Ceiling((rect.Y + rect.Height - insetY) * bitmap.Height), 1, bitmap.Height);
        if (right <= left || bottom <= top)
        {
            // 矩形が極端に細く照合対象の画素が無い場合は照合できないため対象外とする
            return true;
        }

        for (var py = top; py < bottom; py++)
        {
            for (var px = left; px < right; px++)
            {
                var c = bitmap.GetPixel(px, py);
                // 透過のある画素は、白い背景に重ねた色で見る
                var a = c.Alpha / 255.0;
                // These are Rec. 601 luma weights. Example: opaque pure red reads 76.2, which is
                // above 45 so it fails black, and below 210 so it fails white.
                var luminance = (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue) * a + 255.0 * (1 - a);
                // The loop returns false at the first failing pixel, so one stray pixel is enough
                // to fail the whole rectangle.
                if (fill == PdfRedactionFill.White)
                {
                    if (luminance < WhiteLuminanceThreshold)
                    {
                        return false;
                    }
                }
                else if (luminance > BlackLuminanceThreshold)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// ページに置いた文字の置き場を、元ページの寸法にそろえた画像として作る。
    /// 塗りの上に文字が写る画素を照合対象から外すのに使う。文字が無ければ null を返す。
    /// </summary>
    private static SKBitmap? CreateGlyphMask(PdfEditPage page)
    {
        // Texts with null or empty strings are dropped. With none left, the mask is null and the
        // caller may use the simpler check.
        var texts = page.Texts.Where(t => !string.IsNullOrEmpty(t.Text)).ToList();
        if (texts.Count == 0)
        {
            return null;
        }

        double pageWidthPt;
        double pageHeightPt;
        // A recorded source size is preferred. Otherwise the visual size is read from the source
        // PDF, and a missing size throws, which ends the rendering pass.
        if (page.SourceWidthPt > 0 && page.SourceHeightPt > 0)
        {
            pageWidthPt = page.SourceWidthPt;
            pageHeightPt = page.SourceHeightPt;
        }
        else
        {
            // 元ページの寸法が記録されていないときは元のPDFから読み、切り出しがあればその寸法にする
            var sourceSize = PdfPageGeometry.TryReadVisualSize(page.SourcePdfPath, page.SourcePageIndex)
                ?? throw new InvalidOperationException($"元ページ（{page.SourcePageIndex + 1}ページ目）の寸法を読めませんでした。");
            // When a spread crop is present, the mask uses the cropped size.
            var cropped = page.SpreadCrop?.CroppedSize(sourceSize.Width, sourceSize.Height) ?? sourceSize;
            pageWidthPt = cropped.Width;
            pageHeightPt = cropped.Height;
        }

        // The height keeps the page aspect ratio. Example: 595 × 842 pt gives round(1600 × 842 /
        // 595) = 2264 pixels, and at least 1.
        var bitmapHeight = Math.Max(1, (int)Math.Round(GlyphMaskWidth * pageHeightPt / pageWidthPt));
        var bitmap = new SKBitmap(new SKImageInfo(GlyphMaskWidth, bitmapHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        // The transparent background lets TouchesGlyph treat any alpha above 0 as text.
        canvas.Clear(SKColors.Transparent);
        // Text is drawn opaque black. Only its coverage matters, because the mask is sampled with
        // source-normalized (u, v).
        PdfOverlayPainter.PaintTexts(canvas, GlyphMaskWidth, bitmapHeight, pageWidthPt, pageHeightPt, texts, 0xFF000000);
        return bitmap;
    }

    /// <summary>
    /// 出力ページに写るページ番号の置き場を、出力ページの寸法にそろえた画像として作る。
    /// </summary>
    private static SKBitmap CreatePageNumberMask(PdfPageNumberSettings settings, int number, int total, PdfRasterPageGeometry geometry)
    {
        // This mask is laid out at output page size, so it is sampled with output-normalized pixel
        // centres, not with (u, v).
        var placement = PdfPageNumberLayout.Place(settings, number, total, geometry.PageWidthPt, geometry.PageHeightPt);
        var bitmapHeight = Math.Max(1, (int)Math.Round(GlyphMaskWidth * geometry.PageHeightPt / geometry.PageWidthPt));
        var bitmap = new SKBitmap(new SKImageInfo(GlyphMaskWidth, bitmapHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        // The scale passed in is mask pixels per point, for example 1600 / 595 ≈ 2.69.
        PdfPageNumberLayout.Paint(canvas, placement, GlyphMaskWidth / geometry.PageWidthPt, SKColors.Black);
        return bitmap;
    }

    /// <summary>
    /// マーカー・文字・ページ番号・後から置いた画像素材が重なる塗りの範囲を確かめる。
    /// 文字・ページ番号・画像素材の置き場（縁の余白を含む）は照合対象から外し、
    /// マーカーの上では塗りの色にマーカーを重ねた色の幅で判定する。
    /// </summary>
    internal static bool IsRegionProperlyFilledUnderOverlays(
        SKBitmap bitmap,
        PdfRedactionGeometry.NormalizedRect rect,
        PdfRedactionFill fill,
        PdfImageBoundsService.Matrix placement,
        PdfRectangle mediaBox,
        IReadOnlyList<PdfMarkerInstruction> markers,
        SKBitmap? glyphMask,
        SKBitmap? pageNumberMask = null,
        IReadOnlyList<PdfRedactionGeometry.NormalizedRect>? coveredAreas = null)
    {
        // The inset and clamping are identical to IsRegionProperlyFilled, so both paths examine
        // the same pixel box.
        var insetX = Math.Max(rect.Width * EdgeInset, EdgeInsetMinPixels / bitmap.Width);
        var insetY = Math.Max(rect.Height * EdgeInset, EdgeInsetMinPixels / bitmap.Height);
        var left = Math.Clamp((int)Math.Floor((rect.X + insetX) * bitmap.Width), 0, bitmap.Width - 1);
        var top = Math.Clamp((int)Math.Floor((rect.Y + insetY) * bitmap.Height), 0, bitmap.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling((rect.X + rect.Width - insetX) * bitmap.Width), 1, bitmap.Width);
        var bottom = Math.Clamp((int)Math.Ceiling((rect.Y + rect.Height - insetY) * bitmap.Height), 1, bitmap.Height);
        if (right <= left || bottom <= top)
        {
            // 矩形が極端に細く照合対象の画素が無い場合は照合できないため対象外とする
            return true;
        }

        // 出力画像の画素から元ページ基準の正規化座標へ戻すため、配置行列の逆変換を使う
        var det = placement.A * placement.D - placement.B * placement.C;
        // A near-singular placement cannot be inverted. The region is then reported as not
        // properly filled.
        if (Math.Abs(det) < 1e-12)
        {
            return false;
        }

        (double U, double V) FromPage(double px, double py)
        {
            // The pixel centre (+0.5) is turned into output page points. Y is flipped from a
            // top-origin pixel to bottom-origin PDF, and the translation is removed before the 2×2
            // inverse is applied.
            var osx = mediaBox.X1 + (px + 0.5) / bitmap.Width * mediaBox.Width - placement.E;
            var osy = mediaBox.Y2 - (py + 0.5) / bitmap.Height * mediaBox.Height - placement.F;
            var sx = (placement.D * osx - placement.C * osy) / det;
            var sy = (-placement.B * osx + placement.A * osy) / det;
            // V is flipped back so that it is top-origin, matching the marker, patch and
            // glyph-mask coordinates.
            return (sx, 1 - sy);
        }

        // 1画素あたりの正規化座標の変化から、縁に取る余白の幅を求める
        var o = FromPage(0, 0);
        var du = FromPage(1, 0);
        var dv = FromPage(0, 1);
        // The margin is 2.5 pixels measured in source-normalized units. Example: if one output
        // pixel equals 0.001 in U, marginU is 0.0025.
        var marginU = OverlayEdgePixels * Math.Max(Math.Abs(du.U - o.U), Math.Abs(dv.U - o.U));
        // These margins also give the mask radii: 0.0025 × 1600 = 4 glyph-mask pixels. The
        // page-number radius is ceiling(2.5 × 1600 / 1000) = 4.
        var marginV = OverlayEdgePixels * Math.Max(Math.Abs(du.V - o.V), Math.Abs(dv.V - o.V));

        // 文字の置き場の画像上で、余白に当たる画素数
        var glyphRadius = glyphMask is null ? 0 : (int)Math.Ceiling(Math.Max(marginU * glyphMask.Width, marginV * glyphMask.Height));

        // ページ番号の置き場の画像上で、余白に当たる画素数
        var pageNumberRadius = pageNumberMask is null ? 0 : (int)Math.Ceiling(OverlayEdgePixels * pageNumberMask.Width / bitmap.Width);

        var whiteFill = fill == PdfRedactionFill.White;
        // 塗りの色
        var (fr, fg, fb) = whiteFill ? (255.0, 255.0, 255.0) : (0.0, 0.0, 0.0);
        for (var py = top; py < bottom; py++)
        {
            for (var px = left; px < right; px++)
            {
                // 透過のある画素は、白い背景に重ねた色で見る
                var color = bitmap.GetPixel(px, py);
                var a = color.Alpha / 255.0;
                // This uses the same over-white luminance as the plain path, so pixels with no
                // overlay are judged identically.
                var under = (0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue) * a + 255.0 * (1 - a);

                var (u, v) = FromPage(px, py);

                // 文字の置き場と後から置いた画像素材の範囲は照合対象から外す
                var onGlyph = glyphMask is not null && TouchesGlyph(glyphMask, u, v, glyphRadius);
                // Later image patches are widened by the same margins, because their antialiased
                // edges may spill past the patch rectangle.
                var onCoveredArea = coveredAreas is not null && coveredAreas.Any(area =>
                    u >= area.X - marginU && u <= area.X + area.Width + marginU
                    && v >= area.Y - marginV && v <= area.Y + area.Height + marginV);
                // Pixels under text or patches are skipped entirely, because their colour says
                // nothing about the fill beneath.
                if (onGlyph || onCoveredArea)
                {
                    continue;
                }

                // ページ番号の置き場も照合対象から外す
                if (pageNumberMask is not null && TouchesGlyph(pageNumberMask, (px + 0.5) / bitmap.Width, (py + 0.5) / bitmap.Height, pageNumberRadius))
                {
                    // The page-number mask is sampled at the output-normalized pixel centre, since
                    // it was drawn at output page size.
                    continue;
                }

                // マーカーの縁の余白を含む範囲ではマーカーを重ねた色、縁の内側だけで重ねた色の両方を求める
                var mixed = (fr, fg, fb);
                // "Mixed" blends every marker whose widened box contains the pixel, while "inner"
                // blends only those whose shrunken box contains it. Near marker edges the two
                // diverge, and the allowed band covers both appearances.
                var inner = (fr, fg, fb);
                var anyMarker = false;
                foreach (var m in markers)
                {
                    if (u >= m.X - marginU && u <= m.X + m.Width + marginU && v >= m.Y - marginV && v <= m.Y + m.Height + marginV)
                    {
                        anyMarker = true;
                        // Blending follows marker list order, and each marker keeps 60 % of the
                        // colour already there. Two overlapping markers therefore leave 36 % of
                        // the fill colour.
                        mixed = Blend(mixed, m.ColorArgb);
                        if (u >= m.X + marginU && u <= m.X + m.Width - marginU && v >= m.Y + marginV && v <= m.Y + m.Height - marginV)
                        {
                            inner = Blend(inner, m.ColorArgb);
                        }
                    }
                }

                // Pixels with no marker fall back to the same thresholds used by
                // IsRegionProperlyFilled.
                if (!anyMarker)
                {
                    var overThreshold = whiteFill ? under < WhiteLuminanceThreshold : under > BlackLuminanceThreshold;
                    if (overThreshold)
                    {
                        return false;
                    }
                }
                else
                {
                    // マーカーの上では、二つの色の輝度の間（前後に許容幅を取る）に収まっているかを見る
                    var lowMixed = Math.Min(Luminance(inner), Luminance(mixed)) - BlackLuminanceThreshold;
                    // The tolerance is 45 on each side for either fill colour. Example: a black
                    // fill under opaque yellow blends to (102, 102, 0), luminance 90.4, so inside
                    // the marker the band is 45.4..135.4. At its edge, inner stays at 0, which
                    // widens the band to -45..135.4.
                    var highMixed = Math.Max(Luminance(inner), Luminance(mixed)) + BlackLuminanceThreshold;
                    if (under < lowMixed || under > highMixed)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>マーカーの色を4割の濃さで下の色に重ねる</summary>
    private static (double R, double G, double B) Blend((double R, double G, double B) under, uint markerArgb)
        => (under.R * 0.6 + PdfAnnotationColors.R(markerArgb) * 0.4,
            under.G * 0.6 + PdfAnnotationColors.G(markerArgb) * 0.4,
            under.B * 0.6 + PdfAnnotationColors.B(markerArgb) * 0.4);

    /// <summary>
    /// Unlike the pixel luminance above, there is no alpha term, because blended colours are
    /// treated as opaque.
    /// </summary>
    private static double Luminance((double R, double G, double B) c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;

    /// <summary>
    /// 置き場の画像で、正規化座標 (u, v) の周り radius 画素以内に描かれた画素があるかを調べる
    /// </summary>
    private static bool TouchesGlyph(SKBitmap mask, double u, double v, int radius)
    {
        // Coordinates are floored to the mask pixel. The window searched is a square of
        // (2·radius+1)² pixels, so a radius of 0 tests one pixel. Pixels outside the mask are
        // skipped, and any alpha above 0 counts as a hit.
        var centerX = (int)Math.Floor(u * mask.Width);
        var centerY = (int)Math.Floor(v * mask.Height);
        for (var dy = -radius; dy <= radius; dy++)
        {
            var y = centerY + dy;
            if (y < 0 || y >= mask.Height)
            {
                continue;
            }

            for (var dx = -radius; dx <= radius; dx++)
            {
                var x = centerX + dx;
                if (x < 0 || x >= mask.Width)
                {
                    continue;
                }

                if (mask.GetPixel(x, y).Alpha > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
