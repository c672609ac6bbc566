/*
 * Fills an embedded Excel template with a cover block and one row per evidence entry, then saves
 * it either as xlsx or as PDF. BuildXlsx opens the template resource, has Fill write into the
 * first sheet, and saves the workbook. BuildPdfAsync builds that xlsx as a temporary work file,
 * hands it to the converter, deletes the temporary file, and strips the PDF metadata last. Fill
 * grows or shrinks the template's data block, so the sheet ends up with exactly one data row per
 * entry.
 */
using System.Reflection;
using ClosedXML.Excel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

public static class EvidenceStatementExportService
{
    /// <summary>
    /// Rows 12 to 24 inclusive are the template's data block, 13 rows in all. Fill inserts rows
    /// after it or deletes rows from its end.
    /// </summary>
    private const int FirstDataRow = 12;
    private const int LastTemplateDataRow = 24;

    /// <summary>
    /// BuildPdfAsync depends on the converter accepting Excel input, so callers can check this
    /// first.
    /// </summary>
    public static bool CanExportPdf(IDocumentConverter documentConverter) =>
        documentConverter.CanConvert(EvidenceFileType.Excel);

    public static void BuildXlsx(Header header, IReadOnlyList<EvidenceStatementRow> rows, string outputPath)
    {
        // The template stream and the workbook stay open until SaveAs has written the file, then
        // both are disposed.
        using var stream = OpenTemplateStream();
        using var workbook = new XLWorkbook(stream);
        Fill(workbook, header, rows);
        workbook.SaveAs(outputPath);
    }

    public static async Task BuildPdfAsync(
        Header header,
        IReadOnlyList<EvidenceStatementRow> rows,
        string outputPath,
        IDocumentConverter documentConverter,
        CancellationToken cancellationToken = default)
    {
        // The work file is deleted in the finally block, even when conversion fails or is
        // cancelled.
        var tempXlsxPath = AppWorkFolder.NewFilePath("koshomei", ".xlsx");
        try
        {
            BuildXlsx(header, rows, tempXlsxPath);
            await documentConverter.ConvertToPdfAsync(
                tempXlsxPath,
                EvidenceFileType.Excel,
                outputPath,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A failed delete is ignored, so it cannot replace the conversion's own exception.
            try { File.Delete(tempXlsxPath); } catch { /* 一時ファイル */ }
        }

        // PDFソフトは文書プロパティを自分の情報で上書きするため、剥ぎ取りは
        // 必ず最後に行う。
        PdfMetadataStripper.Strip(outputPath);
    }

    /// <summary>
    /// Order matters here. Rows are inserted below row 24, so rows 12 to 24 keep their positions,
    /// and row = 12 + i stays valid. Unused rows are deleted only after writing, below the written
    /// rows, so no written row shifts.
    /// </summary>
    private static void Fill(XLWorkbook workbook, Header header, IReadOnlyList<EvidenceStatementRow> rows)
    {
        // 保存したブックに個人名が残らないよう、ブックの作成者名などを消しておく。
        workbook.Properties.Author = string.Empty;
        workbook.Properties.LastModifiedBy = string.Empty;
        workbook.Properties.Company = string.Empty;
        workbook.Properties.Manager = string.Empty;

        // Worksheet numbers start at 1. The reference is taken before sheet 2 is deleted.
        var ws = workbook.Worksheets.Worksheet(1);

        // 2枚目のシートは使わないので削除する。
        if (workbook.Worksheets.Count >= 2)
        {
            workbook.Worksheets.Worksheet(2).Delete();
        }

        // 表紙ブロック。空の項目はテンプレートのまま残す。
        SetIfNotEmpty(ws, 3, 1, header.CaseCaption);
        SetIfNotEmpty(ws, 5, 1, header.DocumentTitle);
        SetIfNotEmpty(ws, 6, 6, header.DateText);
        SetIfNotEmpty(ws, 8, 4, header.Submitter);
        SetIfNotEmpty(ws, 8, 6, header.AgentLine);

        // 日付は右揃えにする。
        ws.Cell(6, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // 代理人欄のフォントを提出者欄に揃える。
        var submitterFont = ws.Cell(8, 4).Style.Font;
        // Only the style is copied, not the value. Font size and name come from the submitter
        // cell.
        var agentFont = ws.Cell(8, 6).Style.Font;
        agentFont.FontSize = submitterFont.FontSize;
        agentFont.FontName = submitterFont.FontName;

        // データ行（テンプレートのデータ行は12〜24行目）
        var extraRows = rows.Count - (LastTemplateDataRow - FirstDataRow + 1);
        if (extraRows > 0)
        {
            // New rows go below row 24, so the rows above them don't move.
            ws.Row(LastTemplateDataRow).InsertRowsBelow(extraRows);

            // 増えた行にも罫線が続くよう、末尾の行を複写する
            var source = ws.Row(LastTemplateDataRow);
            for (var i = 1; i <= extraRows; i++)
            {
                // Row 24 as it stands in the template, borders included, is copied onto rows 25,
                // 26 and so on before any data is written.
                source.CopyTo(ws.Row(LastTemplateDataRow + i));
            }
        }

        for (var i = 0; i < rows.Count; i++)
        {
            // The 14th entry (i = 13) lands on row 25, the first inserted row.
            var row = FirstDataRow + i;
            var data = rows[i];
            // Number and title are always written, even when empty. The other columns keep any
            // template content when their value is blank. Column 6 is never written per row.
            SetText(ws, row, 1, data.Number);
            SetText(ws, row, 2, data.TitleForOutput);
            SetIfNotEmpty(ws, row, 3, data.CreatedDate);
            SetIfNotEmpty(ws, row, 4, data.Author);
            SetIfNotEmpty(ws, row, 5, data.Purpose);
            SetIfNotEmpty(ws, row, 7, data.NoteForOutput);

            // Number, title and date are centred. Title, author, purpose and note also wrap. Every
            // written column is centred vertically.
            SetAlign(ws, row, 1, XLAlignmentHorizontalValues.Center, false);
            SetAlign(ws, row, 2, XLAlignmentHorizontalValues.Center, true);
            SetAlign(ws, row, 3, XLAlignmentHorizontalValues.Center, false);
            SetAlign(ws, row, 4, XLAlignmentHorizontalValues.General, true);
            SetAlign(ws, row, 5, XLAlignmentHorizontalValues.General, true);
            SetAlign(ws, row, 7, XLAlignmentHorizontalValues.General, true);
        }

        // 行数が少ない場合、余った行を削除する
        if (rows.Count < LastTemplateDataRow - FirstDataRow + 1)
        {
            // With 5 entries, rows 17 to 24 are deleted. With no entries, the whole block from 12
            // to 24 goes.
            var firstUnused = FirstDataRow + rows.Count;
            ws.Rows(firstUnused, LastTemplateDataRow).Delete();
        }
    }

    private static void SetIfNotEmpty(IXLWorksheet ws, int row, int col, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            SetText(ws, row, col, value);
        }
    }

    private static void SetText(IXLWorksheet ws, int row, int col, string value)
    {
        var cell = ws.Cell(row, col);
        // "@" is Excel's text format, so numbers or dates in the string stay exactly as given
        // instead of being converted.
        cell.Style.NumberFormat.Format = "@";
        cell.Value = value;
    }

    private static void SetAlign(IXLWorksheet ws, int row, int col, XLAlignmentHorizontalValues hAlign, bool wrap)
    {
        var cell = ws.Cell(row, col);
        cell.Style.Alignment.Horizontal = hAlign;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        if (wrap)
        {
            cell.Style.Alignment.WrapText = true;
        }
    }

    /// <summary>
    /// Resource names are matched by suffix with an ordinal comparison, so the namespace prefix
    /// doesn't matter, and the first match wins. The caller owns and disposes the returned stream.
    /// </summary>
    private static Stream OpenTemplateStream()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("証拠説明書テンプレート.xlsx", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("証拠説明書テンプレートの埋め込みリソースが見つかりません。");
        return assembly.GetManifestResourceStream(name)
               ?? throw new InvalidOperationException("埋め込みリソースを開けません: " + name);
    }

    /// <summary>表紙ブロック。</summary>
    public sealed record Header(string CaseCaption, string DocumentTitle, string DateText, string Submitter, string AgentLine);
}
