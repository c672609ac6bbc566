/*
 * Code-behind for the shell control. At construction it fills the palette menu from AppPalette.All
 * and ties the right-hand tab-row element's position to LastTab's bounds. Once loaded, and again
 * after the license dialog reports an authenticated name, it writes the license state into the
 * hosting Window's title. Choosing a palette updates the menu's check marks, applies the palette
 * to the application resources and saves it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Views;

// アプリの骨格となる単一ウィンドウ。
// タブ（証拠番号付け / PDF編集 / 当事者情報CSV）と、タブ行右端のライセンス・設定ボタンで構成する。
public partial class ShellView : UserControl
{
    // 最後のタブの右外端とタブ行右端の表との間隔
    private const double TabRowGap = 12;

    public ShellView()
    {
        InitializeComponent();
        InitializePaletteMenu();
        // Listening to Bounds, not aligning once, re-fits after every relayout of the last tab,
        // such as a window resize.
        LastTab.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                FitTabRowRight();
        };
        // ライセンス状態は遅延計算のため、ウィンドウ表示後に反映する。
        Loaded += (_, _) => RefreshLicenseDisplay();
    }

    private ShellViewModel? ViewModel
        => DataContext as ShellViewModel;

    // タブ行右端の表を「最後の 当事者情報CSV タブの右外端」に一致させる。
    private void FitTabRowRight()
    {
        // The bottom-right corner of LastTab is mapped into the coordinates of TabRowRight's
        // parent, or this control; a null result means no transform exists, and layout is left
        // untouched.
        var right = LastTab.TranslatePoint(
            new Point(LastTab.Bounds.Width, LastTab.Bounds.Height),
            TabRowRight.Parent as Visual ?? this);
        if (right == null) return;
        // TranslatePoint は DIPで原点が非整数になりうる（原点が非ゼロのレイアウト）。
        // 100%スケールでは DIP＝ピクセルなので、ここでピクセル格子へきちんと載せる：
        // Margin.Left には切り上げ、Height には切り下げ。
        // 値が変わらないときは設定せず、レイアウトの再計算を繰り返さない。
        var margin = new Thickness(
            System.Math.Ceiling(right.Value.X + LastTab.Margin.Right + TabRowGap), 0, 0, 0);
        // Example: corner (412.3, 31.7), tab right margin 0, gap 12 gives Margin.Left ceil(424.3)
        // = 425 and Height floor(31.7) = 31; a negative Y clamps to 0.
        var height = System.Math.Max(0, System.Math.Floor(right.Value.Y));
        if (TabRowRight.Margin != margin)
            TabRowRight.Margin = margin;
        if (!TabRowRight.Height.Equals(height))
            TabRowRight.Height = height;
    }

    // ライセンス状態の表示：
    // 「使用できる状態」表記を、ウィンドウタイトル末尾へ含める。
    // 開発ビルドで認証を省いているときは、その旨を含める。
    private void RefreshLicenseDisplay()
    {
        // A null ViewModel fails this test and falls through to the real license status.
        if (ViewModel?.DevLicenseBypass == true)
        {
            ApplyLicenseDisplay("開発ビルド（認証なし）");
            return;
        }
        var status = LicenseService.GetStatus();
        var trial = FormatTrialRemaining(status);
        // With no trial remaining, only the license name is shown.
        var suffix = trial == null
            ? $"ライセンス: {status.Name}"
            : $"ライセンス: {status.Name}（試供版・{trial}）";
        ApplyLicenseDisplay(suffix);
    }

    private void ApplyLicenseDisplay(string titleSuffix)
    {
        // When the control isn't hosted in a Window, the title stays unchanged.
        if (TopLevel.GetTopLevel(this) is Window window)
            window.Title = $"これを「甲」するアプリ － {titleSuffix}";
    }

    // 試供版の残り表示（例："残り3日と5時間"）。TrialRemaining が null なら null。
    private static string? FormatTrialRemaining(LicenseStatus status)
    {
        if (status.TrialRemaining is not { } left) return null;
        // Minutes are dropped; 18 hours 40 minutes left gives Days 0 and Hours 18, so only hours
        // are shown.
        return left.Days > 0
            ? $"残り{left.Days}日と{left.Hours}時間"
            : $"残り{left.Hours}時間";
    }

    // 配色メニューの項目を配色一覧（AppPalette.All）から組み立てる。
    private void InitializePaletteMenu()
    {
        foreach (var palette in AppPalette.All)
        {
            var item = new MenuItem
            {
                Header = palette.Name,
                Tag = palette,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "palette",
                IsChecked = palette.Id == AppPalette.Current.Id,
            };
            item.Click += (_, _) => OnPaletteChosen(palette);
            PaletteMenu.Items.Add(item);
        }
    }

    private void OnPaletteChosen(AppPalette.Palette palette)
    {
        // Reference comparison works because each Tag holds the same palette instance passed to
        // this handler.
        foreach (var item in PaletteMenu.Items.OfType<MenuItem>())
            item.IsChecked = ReferenceEquals(item.Tag, palette);

        // Without an Application, the check marks still move but nothing is applied or saved.
        if (Application.Current == null) return;
        AppPalette.Apply(Application.Current.Resources, palette);
        AppPalette.Save(palette);
    }

    // タブ行右端の「🔑 ライセンス／製品版キーを入力」から、ライセンス認証（LicenseWindow）を開く。
    private async void OnOpenLicenseButtonClick(object? sender, RoutedEventArgs e)
    {
        var status = LicenseService.GetStatus();
        var licenseWindow = new LicenseWindow(status.Name, null);
        // Without an owning Window the dialog opens modelessly, and the check below runs at once.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await licenseWindow.ShowDialog(owner);
        else
            licenseWindow.Show();

        // 認証されたときは、タイトルの ライセンス 表記を現況へ追従させる。
        if (!string.IsNullOrEmpty(licenseWindow.AuthenticatedName))
            RefreshLicenseDisplay();
    }
}
