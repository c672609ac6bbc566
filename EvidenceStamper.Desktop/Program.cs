using System.Runtime.Versioning;
using Avalonia;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;

namespace EvidenceStamper.Desktop;

/// <summary>プログラムの起動点。OS ごとのサービスを組み立てて App へ渡す（配線点）。</summary>
// The PDFium services, used on every OS, run on these three.
[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppWorkFolder.StartAndCleanUpLeftovers();
        try
        {
            App.App.MainViewModelFactory = CreateMainViewModel;
            App.App.PdfOpenWithRegistration = CreatePdfOpenWithRegistration();
            App.App.PrintService = CreatePrintService();
            // Held until the shell sets its handler, so files named on the command line open then.
            ExternalOpenRequests.Default.Submit(args);

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            AppWorkFolder.End();
        }
    }

    // Also found by the Avalonia designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>().UsePlatformDetect();

    /// <summary>この OS のサービスで [証拠PDF化] タブの ViewModel を作る。起動とテストが共有する。</summary>
    public static MainViewModel CreateMainViewModel()
    {
        IDocumentConverter documentConverter =
            OperatingSystem.IsWindows() ? new OfficeInteropDocumentConverter()
            : OperatingSystem.IsMacOS() ? new OfficeAppleScriptDocumentConverter()
            : new UnsupportedDocumentConverter();
        IHeicDecoder heicDecoder =
            OperatingSystem.IsWindows() ? new LibheifHeicDecoder() : new UnsupportedHeicDecoder();

        return new MainViewModel(
            new PdfiumPdfRenderer(),
            documentConverter,
            heicDecoder,
            new PdfiumTextExtractor(),
            new PdfiumOutsideContentInspector(),
            new PdfiumStructureRepairer());
    }

    /// <summary>Windows の印刷・macOS のプレビュー印刷。それ以外の OS では null（印刷できない表示）。</summary>
    private static IPrintService? CreatePrintService() =>
        OperatingSystem.IsWindows() ? new WindowsPrintService(new PdfiumPdfRenderer())
        : OperatingSystem.IsMacOS() ? new MacPreviewPrintService()
        : null;

    private static IPdfOpenWithRegistration? CreatePdfOpenWithRegistration()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var registration = WindowsPdfOpenWithRegistration.ForCurrentUser();
        // Follows a moved, renamed or updated exe.
        registration.SyncExePathIfRegistered();
        return registration;
    }
}
