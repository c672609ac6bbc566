using System.Runtime.Versioning;

namespace EvidenceStamper.Desktop.Services;

[SupportedOSPlatform("windows")]
internal static class PowerPointToPdfConverter
{
    public const string ProgId = "PowerPoint.Application";

    public static void Convert(OfficeAutomationSession session, string sourcePath, string outputPdfPath)
    {
        // The session receives Prepare and Quit as callbacks for the application it hands back.
        Convert(session.GetApplication(ProgId, Prepare, Quit), sourcePath, outputPdfPath);
    }

    private static void Prepare(dynamic app)
    {
        // PowerPoint refuses Visible = false; presentations are opened without a window instead.
        app.DisplayAlerts = 1; // ppAlertsNone
        app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
    }

    private static void Quit(dynamic app)
    {
        app.Quit();
    }

    private static void Convert(dynamic app, string sourcePath, string outputPdfPath)
    {
        dynamic? presentations = null;
        dynamic? presentation = null;
        try
        {
            // The Presentations collection is kept in a variable so it can be released explicitly
            // in finally.
            presentations = app.Presentations;
            presentation = presentations.Open(
                sourcePath,
                -1, // ReadOnly: msoTrue
                0, // Untitled: msoFalse
                0); // WithWindow: msoFalse

            presentation.SaveAs(outputPdfPath, 32); // ppSaveAsPDF
        }
        finally
        {
            // Close failures are swallowed so the Release calls below still run and an exception
            // from the export is not replaced by one from closing.
            try { presentation?.Close(); } catch { }
            LateBoundCom.Release(presentation);
            LateBoundCom.Release(presentations);
        }
    }
}
