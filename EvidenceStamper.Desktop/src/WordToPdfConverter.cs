using System.Runtime.Versioning;

namespace EvidenceStamper.Desktop.Services;

[SupportedOSPlatform("windows")]
internal static class WordToPdfConverter
{
    public const string ProgId = "Word.Application";

    public static bool IsAvailable()
    {
        return LateBoundCom.IsProgIdRegistered(ProgId);
    }

    /// <summary>
    /// Hands the ProgId, Prepare and Quit to the session, which supplies the Word instance; this
    /// class only opens and exports.
    /// </summary>
    public static void Convert(OfficeAutomationSession session, string sourcePath, string outputPdfPath)
    {
        Convert(session.GetApplication(ProgId, Prepare, Quit), sourcePath, outputPdfPath);
    }

    /// <summary>
    /// Keeps the instance hidden, applies the alert and automation-security levels given here, and
    /// turns off link updating at open.
    /// </summary>
    private static void Prepare(dynamic app)
    {
        app.Visible = false;
        app.DisplayAlerts = 0;
        app.AutomationSecurity = 3;
        app.Options.UpdateLinksAtOpen = false;
    }

    private static void Quit(dynamic app)
    {
        app.Quit(SaveChanges: 0);
    }

    private static void Convert(dynamic app, string sourcePath, string outputPdfPath)
    {
        // Both references start null so the finally block can release whichever ones were obtained
        // before a failure.
        dynamic? documents = null;
        dynamic? document = null;
        try
        {
            documents = app.Documents;
            // The source is opened read-only and hidden, and is kept out of the recent-files list.
            document = documents.Open(
                sourcePath,
                ReadOnly: true,
                AddToRecentFiles: false,
                Visible: false,
                ConfirmConversions: false);

            dynamic? setup = null;
            // Failures reading PageSetup or setting PaperSize are swallowed, so the export still
            // runs.
            try
            {
                setup = document.PageSetup;
                setup.PaperSize = 7;
            }
            catch
            {
                // Source documents keep their own layout when the setting is unavailable.
            }
            finally
            {
                LateBoundCom.Release(setup);
            }

            document.ExportAsFixedFormat(
                outputPdfPath,
                17, // wdExportFormatPDF
                OpenAfterExport: false,
                OptimizeFor: 0,
                CreateBookmarks: 0);
        }
        finally
        {
            // Close errors are ignored so both Release calls still run, releasing the document
            // before the collection it came from.
            try { document?.Close(SaveChanges: 0); } catch { }
            LateBoundCom.Release(document);
            LateBoundCom.Release(documents);
        }
    }
}
