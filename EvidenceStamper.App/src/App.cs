/*
 * Starts the Avalonia application. It loads the XAML, strips the fixed minimum sizes from calendar
 * templates, applies the palette, then picks a startup path based on the lifetime. On desktop, the
 * license status decides whether the main window opens at once or only after a license window
 * closes with a successful authentication. In single-view mode the shell is built directly. The
 * static factory and services must be set before startup, and files passed in through activation
 * go to the shared ExternalOpenRequests.Default queue, which the main shell subscribes to once its
 * window is shown.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.App.Views;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App;

/// <summary>
/// Avalonia のアプリケーションクラス。ドメインモデル（Core/Infrastructure）を直接参照せず、
/// <see cref="MainViewModelFactory"/> 経由で <see cref="MainViewModel"/> を受け取る。
/// </summary>
public partial class App : Application
{
    /// <summary>UI 起動前に配線点（Program.cs）が必ず設定する。未設定なら起動できない。</summary>
    public static Func<MainViewModel>? MainViewModelFactory { get; set; }

    /// <summary>PDF の「このアプリで開く」登録サービス。配線点（Program.cs）で設定する。</summary>
    public static IPdfOpenWithRegistration? PdfOpenWithRegistration { get; set; }

    /// <summary>印刷サービス。配線点（Program.cs）で設定する（未設定なら null）。</summary>
    public static IPrintService? PrintService { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The handler is registered once for the class, so every CalendarItem created later has
        // its Grid minimums cleared whenever its template is applied.
        UnpinCalendarSize();
    }

    // CalendarItem のテンプレートは Grid に固定の MinWidth/MinHeight を持つため、
    // テンプレート適用時に子孫の Grid の最小サイズを解除する。
    private static void UnpinCalendarSize()
    {
        // The handler runs on each template application, so a re-templated item is unpinned again.
        CalendarItem.TemplateAppliedEvent.AddClassHandler<CalendarItem>(
            static (item, _) =>
            {
                foreach (var grid in item.GetVisualDescendants().OfType<Grid>())
                {
                    grid.MinWidth = 0;
                    grid.MinHeight = 0;
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Fails before any window is created, because both startup paths below call the factory.
        if (MainViewModelFactory is null)
            throw new InvalidOperationException(
                "App.MainViewModelFactory を設定してから Avalonia を起動してください。" +
                "（EvidenceStamper.Desktop の Program.cs で BuildAvaloniaApp() 呼び出し前に設定する）");

        // With no lifetime neither branch below builds a view, so the palette is only applied when
        // one exists.
        if (ApplicationLifetime is not null)
            AppPalette.Apply(Resources, AppPalette.Load());

        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                // Subscribing before StartDesktop means activations that arrive while the license
                // window is open are already forwarded to the queue.
                SubscribeFileActivation();
                StartDesktop(desktop);
                break;
            case ISingleViewApplicationLifetime singleView:
                // デスクトップ以外では MainView だけ作る（ライセンス認証ウィンドウは扱わない）
                singleView.MainView = new ShellView
                {
                    DataContext = new ShellViewModel(MainViewModelFactory(), false, null, null, null)
                };
                break;
        }

        base.OnFrameworkInitializationCompleted();
    }

    // ファイルの関連付けから起動された時などに渡されたファイルのパスを ExternalOpenRequests へ渡す。
    private void SubscribeFileActivation()
    {
        // On platforms without an activatable lifetime, file activation is simply not handled.
        if (this.TryGetFeature<IActivatableLifetime>() is not { } activatable) return;

        activatable.Activated += (_, e) =>
        {
            if (e is not FileActivatedEventArgs file) return;
            // Entries with no local path give null from TryGetLocalPath, and OfType<string> drops
            // them.
            ExternalOpenRequests.Default.Submit(
                file.Files.Select(f => f.TryGetLocalPath()).OfType<string>());
        };
    }

    // 外部からファイルを渡された時に最小化されていても表へ持ってくる（Activate だけでは
    // 最小化が解除されないケースがあるため解除を明示する）。
    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void StartDesktop(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // ライセンス認証が完了するまでメイン画面は作らない。
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // With OnExplicitShutdown set just above, closing the license window does not end the app,
        // so the Closed handler decides between shutting down and showing the main window.
        var status = LicenseService.GetStatus();

        // Full and TrialActive open the main window directly. TrialExpired shows the name and the
        // expiry date as yyyy/MM/dd. Any other kind opens an empty license window.
        switch (status.Kind)
        {
            case LicenseKind.Full:
            case LicenseKind.TrialActive:
                ShowMainWindow(desktop, devLicenseBypass: false);
                break;
            case LicenseKind.TrialExpired:
                var expiredWindow = new LicenseWindow(
                    status.Name,
                    $"試供期間が終了しました（期限：{status.ExpiresOn:yyyy/MM/dd}）。製品版のライセンスキーをご入力ください。");
                ShowLicenseThenMain(desktop, expiredWindow);
                break;
            default:
                var unauthenticatedWindow = new LicenseWindow(null, null);
                ShowLicenseThenMain(desktop, unauthenticatedWindow);
                break;
        }
    }

    private void ShowLicenseThenMain(IClassicDesktopStyleApplicationLifetime desktop, LicenseWindow licenseWindow)
    {
        // 認証ウィンドウが閉じられて（認証成功・又は×で終了）から初めてメインウィンドウを開く。
        // 認証成功＝AuthenticatedName が設定されている。
        licenseWindow.Closed += (_, _) =>
        {
            // A null or empty name means the window was closed without authenticating, and an
            // explicit Shutdown is needed because of OnExplicitShutdown.
            if (string.IsNullOrEmpty(licenseWindow.AuthenticatedName))
            {
                desktop.Shutdown();
                return;
            }
            ShowMainWindow(desktop, devLicenseBypass: false);
        };
        // The license window stays MainWindow only until ShowMainWindow replaces it.
        desktop.MainWindow = licenseWindow;
        licenseWindow.Show();
    }

    private void ShowMainWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool devLicenseBypass)
    {
        // The lambda reads desktop.MainWindow each time it runs, so later prompts get the main
        // window assigned below rather than the license window.
        var dialogPrompt = new PdfPasswordDialogPrompt(() => desktop.MainWindow);
        var shell = new ShellViewModel(
            MainViewModelFactory!(),
            devLicenseBypass,
            dialogPrompt,
            PdfOpenWithRegistration,
            PrintService);
        var view = new ShellView { DataContext = shell };
        var window = new Window
        {
            Title = "これを「甲」するアプリ",
            Icon = LoadAppIcon(),
            Content = view,
            Width = 1120,
            Height = 660,
            MinWidth = 820,
            MinHeight = 470,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        desktop.MainWindow = window;
        // This is switched only after the new window becomes MainWindow, so from here on closing
        // the main window ends the app.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();

        // 外部から開く要求（二重起動・ファイルの関連付け）を受け取り、その都度ウィンドウを前面に出す。
        shell.AcceptExternalOpenRequests(ExternalOpenRequests.Default, () => BringToFront(window));
    }

    private static WindowIcon? LoadAppIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://EvidenceStamper.App/Assets/kore-wo-kou-512.png"));
            return new WindowIcon(stream);
        }
        catch
        {
            // Any failure to open or decode the asset gives null, and the window keeps the default
            // icon.
            return null;
        }
    }
}
