/*
 * Shows the file name and, after a wrong attempt, a warning, then closes with the typed password
 * on OK or with null on cancel; the caller receives that value from ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EvidenceStamper.App.Views;

/// <summary>
/// 暗号化された PDF のパスワードを尋ねるウィンドウ。OK で入力値、キャンセルや×で null を返して閉じる。
/// </summary>
public partial class PdfPasswordWindow : Window
{
    public PdfPasswordWindow()
        : this(string.Empty, false)
    {
    }

    public PdfPasswordWindow(string fileName, bool previousAttemptWasWrong)
    {
        InitializeComponent();
        MessageText.Text = $"「{fileName}」はパスワードで保護されています。開くためのパスワードを入力してください。";
        WrongPasswordText.IsVisible = previousAttemptWasWrong;
        // Focus is requested once the window has opened, so typing goes straight into the password
        // box.
        Opened += (_, _) => PasswordBox.Focus();
    }

    /// <summary>
    /// An empty box gives an empty string, so OK never yields null.
    /// </summary>
    private void OnOkClick(object? sender, RoutedEventArgs e) => Close(PasswordBox.Text ?? string.Empty);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
