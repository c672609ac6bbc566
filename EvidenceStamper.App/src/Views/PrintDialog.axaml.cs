/*
 * A window that gathers print settings, prefilled from the previous preferences, and closes with a
 * PrintJobSettings, or with null on cancel. The constructor fills the lists, restores the saved
 * values and picks a printer. ApplyCapabilities then limits paper size, duplex and colour to what
 * that printer reports, and it runs again on every printer change. Print checks any typed page
 * range against the request's page count before closing.
 */
using EvidenceStamper.App.Services;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EvidenceStamper.App.Views;

// 印刷の設定ダイアログ。プリンタ名・部数・色・印刷範囲・用紙サイズ・向き・両面をここで指定します
// （前回値を初期値として表示）。
public partial class PrintDialog : Window
{
    // 用紙サイズの一覧を取れないときに用紙サイズ欄へ表示する項目（この場合は用紙サイズを送らない）。
    private const string PrinterDefaultPaperLabel = "プリンタの既定";

    private readonly PrintDialogRequest _request;
    private static readonly string[] OrientationLabels =
        ["自動（ページに合わせる）", "縦", "横"];
    private static readonly string[] DuplexLabels =
        ["片面", "両面（長辺とじ）", "両面（短辺とじ）"];

    /// <summary>
    /// Passes an empty summary, zero pages, an empty printer list and null for the last three
    /// arguments.
    /// </summary>
    public PrintDialog()
        : this(new PrintDialogRequest(string.Empty, 0, [], null, null, null))
    {
    }

    public PrintDialog(PrintDialogRequest request)
    {
        InitializeComponent();
        _request = request;

        TargetSummaryText.Text = request.TargetSummary;
        PrinterComboBox.ItemsSource = request.PrinterNames;
        PaperSizeComboBox.ItemsSource = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Concat([PrinterDefaultPaperLabel], PrinterCapabilityCatalog.CommonPaperLabels));
        OrientationComboBox.ItemsSource = OrientationLabels;
        DuplexComboBox.ItemsSource = DuplexLabels;
        SelectedPagesRadio.IsCheckedChanged += OnPageRangeChanged;
        PagesTextBox.TextChanged += OnPagesTextChanged;

        var previous = request.PreviousPreferences;
        if (previous is not null)
        {
            // Clamp keeps a saved copy count inside the spin box range.
            CopiesBox.Value = NumberSpinBox.Clamp(previous.Copies, CopiesBox.Minimum, CopiesBox.Maximum);
            ColorCheckBox.IsChecked = previous.Color;
            // The saved enum value doubles as the list index, so orientation and duplex values
            // must stay in label order.
            OrientationComboBox.SelectedIndex = IndexOrDefault((int)previous.Orientation, OrientationLabels.Length);
            // Selects the saved paper only if it is one of the common labels, and otherwise falls
            // back to the printer-default entry. ApplyCapabilities later replaces this list.
            PaperSizeComboBox.SelectedItem =
                PrinterCapabilityCatalog.CommonPaperLabels.FirstOrDefault(
                    x => x == previous.PaperSizeName)
                ?? null;
            if (PaperSizeComboBox.SelectedItem is null)
            {
                PaperSizeComboBox.SelectedIndex = 0; // プリンタの既定
            }

            DuplexComboBox.SelectedIndex = IndexOrDefault((int)previous.Duplex, DuplexLabels.Length);
        }
        else
        {
            OrientationComboBox.SelectedIndex = 0;
            DuplexComboBox.SelectedIndex = 0;
            PaperSizeComboBox.SelectedIndex = 0;
        }

        // 印刷するプリンタを選ぶと、その機種の機能（用紙サイズ・両面・色）に絞る。
        PrinterComboBox.SelectionChanged += (_, _) => ApplyCapabilities(CurrentPaperName() ?? previous?.PaperSizeName);
        // The handler is attached before the selection is set below, so choosing the preferred
        // printer also runs ApplyCapabilities.
        if (request.PrinterNames.Count > 0)
        {
            // The saved printer wins only if it is still listed, compared without case. Otherwise
            // the request's default is used, then the first name.
            var preferred = previous?.PrinterName is { } name && request.PrinterNames.Any(
                x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))
                ? name
                : request.DefaultPrinter ?? request.PrinterNames[0];
            PrinterComboBox.SelectedItem = preferred;
        }

        // Runs even when there are no printers and no selection event fires, so the controls still
        // match PrinterCapabilities.Unknown.
        ApplyCapabilities(previous?.PaperSizeName);
    }

    /// <summary>
    /// A value outside 0..count-1 maps to the first entry: (3, 3) gives 0.
    /// </summary>
    private static int IndexOrDefault(int index, int count) => index >= 0 && index < count ? index : 0;

    // 選択中のプリンタが受け取れる設定（用紙サイズ・両面・色）だけを選ばせる。
    private void ApplyCapabilities(string? preferredPaper)
    {
        PrinterCapabilities capabilities;
        try
        {
            // With no selected printer or no lookup delegate, the capabilities are Unknown. The
            // catch below does the same if the lookup throws.
            capabilities = PrinterComboBox.SelectedItem is string printerName && _request.GetCapabilities is { } getCapabilities
                ? getCapabilities(printerName)
                : PrinterCapabilities.Unknown;
        }
        catch
        {
            capabilities = PrinterCapabilities.Unknown;
        }

        if (capabilities.PaperSizes.Count == 0)
        {
            // 一覧を取れない場合は用紙サイズを送らず、プリンタの初期値に任せる。
            PaperSizeComboBox.ItemsSource = new[] { PrinterDefaultPaperLabel };
            PaperSizeComboBox.SelectedIndex = 0;
            PaperSizeComboBox.IsEnabled = false;
        }
        else
        {
            PaperSizeComboBox.ItemsSource = capabilities.PaperSizes;
            // Picks the caller's paper, then the printer's default, then the first listed size,
            // each only if the printer lists it.
            PaperSizeComboBox.SelectedItem =
                preferredPaper is not null && capabilities.PaperSizes.Contains(preferredPaper)
                    ? preferredPaper
                    : capabilities.DefaultPaperSize is { } suggested && capabilities.PaperSizes.Contains(suggested)
                        ? suggested
                        : capabilities.PaperSizes[0];
            PaperSizeComboBox.IsEnabled = true;
        }

        DuplexComboBox.IsEnabled = capabilities.CanDuplex;
        // The notice shows only when the paper list is non-empty. An empty list means nothing
        // could be read, not that duplex is missing.
        DuplexUnsupportedText.IsVisible = !capabilities.CanDuplex && capabilities.PaperSizes.Count > 0;
        if (!capabilities.CanDuplex)
        {
            // Duplex is reset to single-sided so a disabled list cannot carry a duplex choice into
            // the job.
            DuplexComboBox.SelectedIndex = 0;
        }

        // Colour is turned off only when real capabilities were read and they lack colour.
        var monochrome = capabilities.PaperSizes.Count > 0 && !capabilities.SupportsColor;
        ColorCheckBox.IsEnabled = !monochrome;
        if (monochrome)
        {
            ColorCheckBox.IsChecked = false;
        }
    }

    private void OnPageRangeChanged(object? sender, RoutedEventArgs e)
    {
        // IsCheckedChanged fires on both checking and unchecking, so this enables or disables the
        // page box and clears any old error.
        PagesTextBox.IsEnabled = SelectedPagesRadio.IsChecked == true;
        PagesErrorText.IsVisible = false;
        if (PagesTextBox.IsEnabled)
        {
            PagesTextBox.Focus();
        }
    }

    private void OnPagesTextChanged(object? sender, TextChangedEventArgs e) => PagesErrorText.IsVisible = false;

    private string? CurrentPaperName()
    {
        // 一覧を取れない場合は用紙サイズを送らない。
        return PaperSizeComboBox.IsEnabled ? PaperSizeComboBox.SelectedItem as string : null;
    }

    /// <summary>
    /// A null result tells the caller nothing should print.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        // With no printer selected the click is ignored and the dialog stays open.
        if (PrinterComboBox.SelectedItem is not string printerName)
        {
            return;
        }

        IReadOnlyList<int>? pageIndexes = null;
        if (SelectedPagesRadio.IsChecked == true)
        {
            // On a parse error the message is shown and the dialog stays open. Editing the text
            // hides it again.
            var parsed = PageRangeParser.Parse(PagesTextBox.Text, _request.PageCount);
            if (!parsed.Success)
            {
                PagesErrorText.Text = parsed.Error;
                PagesErrorText.IsVisible = true;
                PagesTextBox.Focus();
                return;
            }

            pageIndexes = parsed.Pages;
        }

        // 入力途中の部数も取りこぼさず印刷する。
        CopiesBox.CommitPendingText();
        // Math.Max turns an unselected index of -1 into 0, the first enum value.
        Close(new PrintJobSettings(
            printerName,
            CopiesBox.Value,
            ColorCheckBox.IsChecked == true,
            pageIndexes,
            (PrintDuplex)Math.Max(0, DuplexComboBox.SelectedIndex),
            (PrintOrientation)Math.Max(0, OrientationComboBox.SelectedIndex),
            CurrentPaperName()));
    }
}
