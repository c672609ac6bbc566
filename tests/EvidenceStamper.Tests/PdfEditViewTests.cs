/*
 * Headless view tests of the PDF編集 tab inside the real shell window. The assembly attribute names
 * TestAppBuilder, which starts the program's own App with the main view model factory the desktop
 * program uses, so ShowShell builds the shell as the program would. Each test drives the view
 * model, waits with SettleUntil for layout and off-thread rendering, and finds controls by name or
 * style class. It then sends simulated mouse input at window points got through TranslatePoint and
 * reads the results back from the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvidenceStamper.App;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.App.Views;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;

[assembly: AvaloniaTestApplication(typeof(EvidenceStamper.Tests.TestAppBuilder))]

namespace EvidenceStamper.Tests;

/// <summary>
/// The headless application of the view tests: the program's own App (its theme and resources),
/// with the main view model built as the program builds it.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The program's own composition.
        App.App.MainViewModelFactory = Desktop.Program.CreateMainViewModel;
        // The headless platform runs windows, layout and input with no screen, driven entirely by
        // the test.
        return AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>The PDF編集 tab as the shell shows it.</summary>
public sealed class PdfEditViewTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pdfedit-view-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string MakePdf(int pages) => TestFiles.BoxPdf(Path.Combine(_folder, $"{pages}-pages.pdf"), pages);

    // Layout, the page images (rendered off the UI thread) and what follows them come a moment
    // later, so each step waits until what it needs is there rather than for a fixed number of jobs.
    internal static async Task SettleUntil(Func<bool> condition)
    {
        // The loop runs at most 400 rounds of 25 ms, about 10 seconds, and then returns even if
        // the condition is still false; the assertions that follow each call are what fail a test
        // whose wait ran out.
        for (var i = 0; i < 400 && !condition(); i++)
        {
            await Task.Delay(25);
            // Running queued UI-thread work lets results posted back from background rendering
            // reach the controls before the condition is checked again.
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static PdfEditView? FindPdfEditView(Window window)
        => window.GetVisualDescendants().OfType<PdfEditView>().SingleOrDefault();

    /// <summary>
    /// Only realized containers are searched, so tiles the virtualizing list has not created are
    /// not counted, and borders of the class that are not effectively visible are dropped.
    /// </summary>
    private static List<Border> Tiles(ListBox list, string tileClass)
        => list.GetRealizedContainers()
            .SelectMany(c => c.GetVisualDescendants())
            .OfType<Border>()
            .Where(b => b.Classes.Contains(tileClass) && b.IsEffectivelyVisible)
            .ToList();

    internal static (ShellViewModel Shell, Window Window) ShowShell()
    {
        var shell = new ShellViewModel(App.App.MainViewModelFactory!());
        // A fixed 1400 by 900 window gives layout a definite size to measure the tabs, tiles and
        // overlay against.
        var window = new Window { Width = 1400, Height = 900, Content = new ShellView { DataContext = shell } };
        window.Show();
        return (shell, window);
    }

    [AvaloniaFact]
    public async Task Opened_pdf_shows_its_pages_and_a_drag_on_the_page_adds_a_redaction()
    {
        var (shell, window) = ShowShell();

        // Opened from the system, the file comes up on the PDF編集 tab, one page at a time.
        await shell.OpenFilesFromSystemAsync([MakePdf(2)]);
        await SettleUntil(() => FindPdfEditView(window) is not null);
        // A file opened from the system switches the shell to the PDF編集 tab.
        Assert.Equal(ShellViewModel.PdfEditTabIndex, shell.SelectedTabIndex);
        var view = FindPdfEditView(window)!;
        var vm = shell.PdfEdit;
        Assert.Equal(2, vm.Pages.Count);
        var previews = view.FindControl<ListBox>("PagePreviewList")!;
        await SettleUntil(() => Tiles(previews, "pdfEditPreviewPage").Count > 0);
        // The first realized preview tile must be bound to the first page.
        Assert.Same(vm.Pages[0], Tiles(previews, "pdfEditPreviewPage")[0].DataContext);

        // The thumbnail view lays the same pages out as tiles.
        vm.ShowThumbnailViewCommand.Execute(null);
        var thumbnails = view.FindControl<ListBox>("ThumbnailsList")!;
        await SettleUntil(() => Tiles(thumbnails, "pdfEditThumb").Count == vm.Pages.Count);
        // Every page must be realized as a thumbnail tile, in page order.
        Assert.Equal(vm.Pages, Tiles(thumbnails, "pdfEditThumb").Select(t => t.DataContext));

        // With the redaction panel open, a drag across the page becomes a redaction of that page.
        await vm.OpenEditScreenAsync(vm.Pages[0]);
        // Opening the redaction panel is what the next wait expects to make the plain overlay
        // visible with a laid-out width.
        vm.ToggleFeaturePanelCommand.Execute(PdfEditViewModel.RedactFeatureKey);
        var overlay = view.FindControl<PdfPageOverlay>("PlainOverlay")!;
        await SettleUntil(() => overlay.IsEffectivelyVisible && overlay.Bounds.Width > 0);
        Assert.True(overlay.IsEffectivelyVisible);
        // Points are taken as fractions of the overlay, 20% to 60% across and 20% to 40% down, and
        // converted to window coordinates because the headless mouse calls take window points.
        var from = overlay.TranslatePoint(new Point(overlay.Bounds.Width * 0.2, overlay.Bounds.Height * 0.2), window)!.Value;
        var to = overlay.TranslatePoint(new Point(overlay.Bounds.Width * 0.6, overlay.Bounds.Height * 0.4), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        await SettleUntil(() => vm.Pages[0].RedactionCount > 0);

        // The drag must add exactly one redaction, and only to the page being edited.
        Assert.Equal(1, vm.Pages[0].RedactionCount);
        Assert.Equal(0, vm.Pages[1].RedactionCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task In_split_mode_a_click_on_the_right_half_of_a_tile_splits_the_document_after_it()
    {
        var (shell, window) = ShowShell();
        var vm = shell.PdfEdit;
        shell.SelectedTabIndex = ShellViewModel.PdfEditTabIndex;
        await vm.AddFilesAsync([MakePdf(3)]);
        await SettleUntil(() => FindPdfEditView(window) is not null);
        var view = FindPdfEditView(window)!;

        vm.ToggleSplitModeCommand.Execute(null);
        var list = view.FindControl<ListBox>("ThumbnailsList")!;
        // This list pattern waits until a first tile exists and has been laid out with a nonzero
        // width.
        await SettleUntil(() => Tiles(list, "pdfEditThumb") is [{ Bounds.Width: > 0 }, ..]);
        var first = Tiles(list, "pdfEditThumb")[0];
        // A point 80% across the first tile lies in its right half, which in split mode asks for a
        // split after that page.
        var rightHalf = first.TranslatePoint(new Point(first.Bounds.Width * 0.8, first.Bounds.Height / 2), window)!.Value;
        window.MouseDown(rightHalf, MouseButton.Left);
        window.MouseUp(rightHalf, MouseButton.Left);
        await SettleUntil(() => vm.Documents.Count > 1);

        // Splitting the three-page document after its first page leaves documents of 1 and 2
        // pages, and split mode is expected to switch itself off.
        Assert.Equal([1, 2], vm.Documents.Select(d => d.Pages.Count));
        Assert.False(vm.IsSplitModeActive);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_drag_on_the_page_moves_the_spread_cut_and_the_clipped_area_with_the_pointer()
    {
        var (shell, window) = ShowShell();
        var vm = shell.PdfEdit;
        shell.SelectedTabIndex = ShellViewModel.PdfEditTabIndex;
        await vm.AddFilesAsync([MakePdf(1)]);
        await vm.OpenEditScreenAsync(vm.Pages[0]);
        var overlay = window.GetVisualDescendants().OfType<PdfEditView>().Single().FindControl<PdfPageOverlay>("PlainOverlay")!;
        // At maps fractions of the overlay to window points, and Drag presses, moves and releases
        // the left button as one gesture.
        Point At(double x, double y) => overlay.TranslatePoint(new Point(overlay.Bounds.Width * x, overlay.Bounds.Height * y), window)!.Value;
        void Drag(Point from, Point to)
        {
            window.MouseDown(from, MouseButton.Left);
            // The move carries the left-button modifier so it is reported with the button held, as
            // in a real drag.
            window.MouseMove(to, RawInputModifiers.LeftMouseButton);
            window.MouseUp(to, MouseButton.Left);
        }

        vm.ToggleFeaturePanelCommand.Execute(PdfEditViewModel.SpreadFeatureKey);
        await SettleUntil(() => overlay.IsEffectivelyVisible && overlay.Bounds.Width > 0);
        // Dragging the cut from the middle to 30% across should leave SpreadCutPosition, a
        // fraction of the width, at 0.3.
        Drag(At(0.5, 0.5), At(0.3, 0.5));
        await SettleUntil(() => Math.Abs(vm.SpreadCutPosition - 0.3) < 0.001);
        Assert.Equal(0.3, vm.SpreadCutPosition, 3);

        // The area drawn in clip mode follows the pointer when dragged, and lands as a patch.
        vm.ToggleFeaturePanelCommand.Execute(PdfEditViewModel.ClipFeatureKey);
        await SettleUntil(() => overlay.IsEffectivelyVisible && overlay.Bounds.Width > 0);
        // The first drag draws the clip area from (0.2, 0.2) to (0.6, 0.4).
        Drag(At(0.2, 0.2), At(0.6, 0.4));
        await SettleUntil(() => vm.ClipRect is not null);
        // The second drag starts inside that area and moves by +0.1 across and +0.3 down, so the
        // area's corner should go from (0.2, 0.2) to (0.3, 0.5).
        Drag(At(0.4, 0.3), At(0.5, 0.6));
        await SettleUntil(() => vm.ClipRect is { Y: > 0.45 });
        Assert.Equal((0.3, 0.5), (Math.Round(vm.ClipRect!.Value.X, 3), Math.Round(vm.ClipRect.Value.Y, 3)));
        // Drawing the area and then moving it must leave exactly one patch on the page.
        Assert.Single(vm.Pages[0].Data.Patches);
        window.Close();
    }

    [AvaloniaFact]
    public async Task After_binarizing_the_edited_page_its_button_applies_the_setting_to_all_pages()
    {
        var (shell, window) = ShowShell();
        var vm = shell.PdfEdit;
        shell.SelectedTabIndex = ShellViewModel.PdfEditTabIndex;
        await vm.AddFilesAsync([MakePdf(3)]);
        await vm.OpenEditScreenAsync(vm.Pages[0]);
        vm.ToggleFeaturePanelCommand.Execute(PdfEditViewModel.BinarizeFeatureKey);
        vm.EditingPageBinarize = true;
        // A local function, so each wait scans the visual tree again for the button by its label;
        // SingleOrDefault gives null while the button is absent.
        Button? Apply() => window.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => b.Content as string == "全ページに同じ設定を使う");
        // The wait requires an enabled button with a laid-out width, because a click on a disabled
        // or zero-size button would not reach its handler.
        await SettleUntil(() => Apply() is { IsEffectivelyEnabled: true, Bounds.Width: > 0 });

        var button = Apply()!;
        Assert.True(button.IsEffectivelyEnabled);
        var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        // Pressing and releasing at the button's centre exercises hit-testing and the button's own
        // click handling rather than calling its command.
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        await SettleUntil(() => vm.Pages.All(p => p.Data.Binarize));
        Assert.All(vm.Pages, p => Assert.True(p.Data.Binarize));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_delete_button_on_a_bookmark_row_removes_that_bookmark()
    {
        var (shell, window) = ShowShell();
        var vm = shell.PdfEdit;
        shell.SelectedTabIndex = ShellViewModel.PdfEditTabIndex;
        await vm.AddFilesAsync([MakePdf(2)]);
        vm.ShowTocPaneCommand.Execute(null);
        // A bookmark is added on the second page, and its label is set by editing the row's text
        // and committing the edit.
        vm.AddBookmarkCommand.Execute(vm.Pages[1]);
        vm.BookmarkRows[0].EditText = "第2頁";
        vm.CommitBookmarkEdit(vm.BookmarkRows[0]);
        Button? Delete() => window.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(b => b.Classes.Contains("bookmarkAction") && ToolTip.GetTip(b) is string tip && tip.StartsWith("このしおりを外します"));
        await SettleUntil(() => Delete() is { Bounds.Width: > 0 });

        // The panel's count text must reflect the single bookmark before it is deleted.
        Assert.Equal("1件", vm.BookmarkPanelCountText);
        var button = Delete()!;
        var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        await SettleUntil(() => vm.BookmarkRows.Count == 0);
        Assert.Empty(vm.BookmarkRows);
        window.Close();
    }
}
