/*
 * Converts Excel workbooks to PDF by driving Excel through late-bound COM calls. It can write
 * either one PDF for the whole workbook or one PDF per visible sheet. Both entry points get the
 * Excel application from a caller-supplied OfficeAutomationSession, open the workbook read-only,
 * adjust worksheet page setup, export, and then close the workbook without saving in a finally
 * block. Each COM object fetched along the way, such as collections, sheets and page setups, is
 * passed to LateBoundCom.Release after use. The per-sheet path tells worksheets apart from other
 * sheet types by name, and it counts hidden and empty sheets instead of exporting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// Excelファイルを物理プリンタを介さず PDF へ変換するヘルパ。
/// Microsoft 365 / Excel (COM ProgID "Excel.Application") が登録されている環境を前提とする。
/// 遅延バインディング (dynamic) で COM を操作するため、macOS では使わない。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ExcelToPdfConverter
{
    public const string ProgId = "Excel.Application";
    /// <summary>
    /// The sheet's Visible value is compared with this constant, so any other value, whether hidden
    /// or very hidden, counts as hidden.
    /// </summary>
    private const int XlSheetVisible = -1; // XlSheetVisibility.xlSheetVisible

    public static bool IsAvailable() => LateBoundCom.IsProgIdRegistered(ProgId);

    /// <summary>
    /// 信頼できないファイルを開いても安全な設定にした Excel インスタンスをセッションから取得する。
    /// セッションの終了時に Quit される。
    /// </summary>
    private static object GetApplication(OfficeAutomationSession session)
        => session.GetApplication(
            ProgId,
            PrepareForUntrustedFile,
            app => ((dynamic)app).Quit());

    /// <summary>
    /// 指定したブックを読み取り専用で開き、全ワークシートのページ設定を調整してから
    /// ブック全体を 1 つの PDF にエクスポートする。
    /// </summary>
    public static void Convert(OfficeAutomationSession session, string sourcePath, string outputPdfPath)
    {
        // The application belongs to the session, which quits it, so this method never releases
        // it; it releases only the objects it obtains below.
        dynamic app = GetApplication(session);
        dynamic? workbooks = null;
        dynamic? workbook = null;

        try
        {
            workbooks = app.Workbooks;
            workbook = OpenReadOnly(workbooks, sourcePath);

            // ワークシートを上から順に設定をしてからエクスポートする。
            foreach (var sheet in workbook.Worksheets)
            {
                try
                {
                    // Enumerating Worksheets skips chart sheets, so only worksheets get this page
                    // setup, while the workbook export below still writes every sheet.
                    ApplyPageSetup(sheet);
                }
                finally
                {
                    // Each enumerated sheet is its own COM reference, so it is released even when
                    // page setup throws.
                    LateBoundCom.Release(sheet);
                }
            }

            workbook.ExportAsFixedFormat(0 /* xlTypePDF */, outputPdfPath);
        }
        finally
        {
            // This runs on both success and failure, and workbook is still null if Open threw,
            // which CloseWorkbook allows.
            CloseWorkbook(workbooks, workbook);
        }
    }

    /// <summary>
    /// マルチシート Excel をシートごとの PDF に分割して書き出す。
    /// 非表示シートは対象外とし、空のワークシートは書き出さずに数える。
    /// 途中で例外が起きた場合は、それまでに書き出した PDF を削除する。
    /// </summary>
    public static ExcelSheetConversionResult ConvertSheets(
        OfficeAutomationSession session,
        string sourcePath,
        string outputDirectory,
        string fileNameStem)
    {
        dynamic app = GetApplication(session);
        dynamic? workbooks = null;
        dynamic? workbook = null;
        dynamic? worksheets = null;
        var exports = new List<ExcelSheetPdf>();
        var skippedHidden = 0;
        var skippedEmpty = 0;
        // This flag is set only after every sheet has been handled, and the finally block reads it
        // to decide whether the PDFs already written are deleted.
        var completed = false;

        try
        {
            workbooks = app.Workbooks;
            workbook = OpenReadOnly(workbooks, sourcePath);

            // Names are collected up front because the loop below walks Sheets, which also holds
            // non-worksheet sheets; a sheet whose name is in this set is treated as a worksheet.
            HashSet<string> worksheetNames = ReadWorksheetNames(workbook);

            Directory.CreateDirectory(outputDirectory);

            var index = 0;
            worksheets = workbook.Sheets;
            foreach (var sheet in worksheets)
            {
                try
                {
                    // The index is incremented before the visibility check, so it is the sheet's
                    // 1-based position in Sheets, counting hidden sheets. For example, if sheet 2
                    // is hidden, sheets 1 and 3 are written as stem-sheet1.pdf and
                    // stem-sheet3.pdf.
                    index++;

                    string sheetName = System.Convert.ToString(sheet.Name) ?? string.Empty;

                    // 非表示シートは対象外とする
                    if (System.Convert.ToInt32(sheet.Visible) != XlSheetVisible)
                    {
                        skippedHidden++;
                        continue;
                    }

                    bool isWorksheet = worksheetNames.Contains(sheetName);
                    if (isWorksheet)
                    {
                        // Non-worksheet sheets are exported with their own page setup left
                        // unchanged.
                        ApplyPageSetup(sheet);
                    }

                    string pdfPath = Path.Combine(outputDirectory, $"{fileNameStem}-sheet{index}.pdf");
                    // False means the worksheet was judged empty; any other failure throws, which
                    // ends the loop and triggers the cleanup below.
                    if (TryExportSheet(app, sheet, isWorksheet, pdfPath))
                    {
                        exports.Add(new ExcelSheetPdf(sheetName, pdfPath));
                    }
                    else
                    {
                        skippedEmpty++;
                    }
                }
                finally
                {
                    LateBoundCom.Release(sheet);
                }
            }

            completed = true;
            return new ExcelSheetConversionResult(exports, skippedHidden, skippedEmpty);
        }
        finally
        {
            // The Sheets collection reference is released whether or not the loop finished.
            LateBoundCom.Release(worksheets);
            CloseWorkbook(workbooks, workbook);

            // 変換する途中で失敗した場合は、そのままではゴミが残る。
            if (!completed)
            {
                // Deletion errors are swallowed so that the exception that stopped the conversion
                // keeps propagating.
                foreach (var item in exports)
                {
                    try { File.Delete(item.PdfPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// 1シートを PDF に書き出す。書き出せなかったワークシートが空であれば false を返し、
    /// それ以外の失敗は例外として伝える。
    /// </summary>
    private static bool TryExportSheet(
        dynamic app,
        dynamic sheet,
        bool isWorksheet,
        string pdfPath)
    {
        try
        {
            sheet.Select(true);
        }
        catch
        {
            // 選択できなくても書き出しは試みる。
        }

        try
        {
            sheet.ExportAsFixedFormat(0 /* xlTypePDF */, pdfPath);
        }
        catch
        {
            // A partial file is removed first. Only worksheets can be classified as empty, so a
            // failing non-worksheet sheet rethrows the original exception.
            TryDeleteFile(pdfPath);

            if (isWorksheet && IsEmptyWorksheet(app, sheet))
            {
                return false;
            }

            throw;
        }

        // An export that raises no error but leaves no file goes through the same emptiness test:
        // an empty worksheet is skipped, and anything else becomes an InvalidOperationException.
        if (File.Exists(pdfPath)) return true;

        if (isWorksheet && IsEmptyWorksheet(app, sheet))
        {
            return false;
        }

        throw new InvalidOperationException("Excelのシートを PDF にできませんでした（エラーは出ませんでしたが、PDFが作られませんでした）。");
    }

    /// <summary>
    /// 値／数式が空かつ図形が無いシートを空とみなす。
    /// </summary>
    private static bool IsEmptyWorksheet(dynamic app, dynamic sheet)
    {
        dynamic? worksheetFunction = null;
        dynamic? cells = null;
        dynamic? shapes = null;

        try
        {
            worksheetFunction = app.WorksheetFunction;
            cells = sheet.Cells;

            // CountA over every cell counts non-blank values and formulas, so any non-zero result
            // means the sheet is not empty, and Shapes is fetched only when the cells are blank.
            if (System.Convert.ToDouble(worksheetFunction.CountA(cells)) > 0) return false;

            shapes = sheet.Shapes;
            // A sheet with blank cells but at least one shape is not empty.
            return System.Convert.ToInt32(shapes.Count) == 0;
        }
        catch
        {
            // 判定できない場合は空ではないものとして扱う。
            return false;
        }
        finally
        {
            LateBoundCom.Release(shapes);
            LateBoundCom.Release(cells);
            LateBoundCom.Release(worksheetFunction);
        }
    }

    /// <summary>
    /// グラフシートなどと区別するために、ワークシートの名前を集める。
    /// </summary>
    private static HashSet<string> ReadWorksheetNames(dynamic workbook)
    {
        // Ordinal comparison matches names exactly as Excel returns them, with no case folding.
        var names = new HashSet<string>(StringComparer.Ordinal);

        dynamic? worksheets = null;
        try
        {
            worksheets = workbook.Worksheets;
            foreach (var sheet in worksheets)
            {
                try
                {
                    // A null name is stored as the empty string, the same mapping ConvertSheets
                    // uses, so its lookups line up.
                    names.Add(System.Convert.ToString(sheet.Name) ?? string.Empty);
                }
                finally
                {
                    LateBoundCom.Release(sheet);
                }
            }
        }
        finally
        {
            LateBoundCom.Release(worksheets);
        }

        return names;
    }

    /// <summary>
    /// Passed to the session as the setup callback for the Excel instance that Convert and
    /// ConvertSheets open workbooks with.
    /// </summary>
    private static void PrepareForUntrustedFile(dynamic app)
    {
        // Excel 自体を画面に出さない方が安全（ユーザーの作業スペースを汚しにくい）。
        app.Visible = false;
        // 確認ダイアログを出さない。
        app.DisplayAlerts = false;
        // 埋め込みマクロの実行は危険なので無効化する。
        app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
        // 外部参照（リンク先）の取得は行わない。
        app.AskToUpdateLinks = false;
    }

    /// <summary>
    /// UpdateLinks 0 opens the file without refreshing external links, and together with
    /// Close(SaveChanges: false) the source file is not written back.
    /// </summary>
    private static object OpenReadOnly(dynamic workbooks, string sourcePath)
        => workbooks.Open(sourcePath, UpdateLinks: 0, ReadOnly: true);

    private static void ApplyPageSetup(dynamic sheet)
    {
        dynamic? pageSetup = null;
        try
        {
            pageSetup = sheet.PageSetup;
            // Zoom must be false for the FitToPages settings to apply; one page wide with
            // FitToPagesTall false lets the height run over as many pages as needed.
            pageSetup.Zoom = false;
            pageSetup.FitToPagesWide = 1;
            pageSetup.FitToPagesTall = false;
            pageSetup.PaperSize = 9; // xlPaperA4
        }
        finally
        {
            LateBoundCom.Release(pageSetup);
        }
    }

    private static void CloseWorkbook(dynamic? workbooks, dynamic? workbook)
    {
        try
        {
            // The null-conditional skips Close when Open never returned a workbook, and
            // SaveChanges false discards the page-setup edits.
            workbook?.Close(SaveChanges: false);
        }
        catch
        {
            // ignore close errors so that the root cause can propagate
        }

        // Both references are released even if Close threw.
        LateBoundCom.Release(workbook);
        LateBoundCom.Release(workbooks);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // ignore cleanup errors
        }
    }
}
