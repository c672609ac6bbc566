/*
 * Shows a dialog that asks for a name and a license key. It checks the pair first as a permanent
 * key and then as a trial key, and on success it records the activation locally and closes with
 * true. A trial key past its expiry date, or a pair that passes neither check, keeps the dialog
 * open and shows a message in ErrorText. The constructor can prefill the name and show a notice
 * along with the purchase link. The link buttons open pages through the window's launcher.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EvidenceStamper.Core.Services;
using System;
using System.Threading.Tasks;

namespace EvidenceStamper.App.Views;

/// <summary>
/// ライセンス認証ダイアログ。
/// 利用者にお名前とライセンスキーの入力を求める。
/// 正しく認証されていれば <see cref="LicenseService.SaveActivation"/> でネットワーク通信を
/// 行わずローカルに記録する。
/// </summary>
public partial class LicenseWindow : Window
{
    /// <summary>製品版の購入ページ。</summary>
    private const string PurchaseUrl = "https://purchase.example/evidence-license";

    /// <summary>試供版キーのお申し込みフォーム。</summary>
    private const string TrialFormUrl = "https://trial-request.example/evidence-trial";

    /// <summary>認証に成功した利用者のお名前（事務所名）。</summary>
    public string AuthenticatedName { get; private set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor delegates with no prefill and no notice, so it sets neither
    /// the name nor the notice text, and focus goes to the name field.
    /// </summary>
    public LicenseWindow()
        : this(null, null)
    {
    }

    /// <summary>
    /// お名前欄を事前入力し、案内メッセージを渡して開く用のオーバーロード。
    /// 名前が入った状態ではライセンスキー欄へフォーカスを移す。
    /// </summary>
    public LicenseWindow(string? prefillName, string? noticeMessage)
    {
        InitializeComponent(loadXaml: true);

        if (!string.IsNullOrEmpty(prefillName))
        {
            NameBox.Text = prefillName;
        }

        if (!string.IsNullOrEmpty(noticeMessage))
        {
            NoticeText.Text = noticeMessage;
            NoticeText.IsVisible = true;
            PurchaseLinkButton.IsVisible = true;
        }

        // 入力欄だけの画面でキーボード操作が成立するよう、表示と同時にフォーカスを置く。
        // 名前が入力済みならライセンスキー欄へ（利用者は名前を打つ必要がない）。
        Opened += (_, _) =>
        {
            if (string.IsNullOrEmpty(prefillName))
            {
                NameBox.Focus();
            }
            else
            {
                KeyBox.Focus();
            }
        };
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only the name is trimmed, so any spaces around the key reach validation exactly as
        // typed.
        string name = NameBox.Text?.Trim() ?? string.Empty;
        string key = KeyBox.Text ?? string.Empty;

        // 製品版（永久ライセンス）キー。お名前と一致するかだけを判定する。
        if (LicenseService.ValidateKey(name, key))
        {
            Activate(name, key);
            return;
        }

        if (LicenseService.TryParseTrialKey(name, key, out DateTime trialExpiry))
        {
            // Both sides are compared as dates at midnight, so the expiry day itself is still
            // accepted and only a later day is rejected.
            if (DateTime.Today > trialExpiry.Date)
            {
                ErrorText.Text = $"この試供版キーは有効期限（{trialExpiry:yyyy/MM/dd}）が切れています。製品版のライセンスキーをご入力ください。";
                ErrorText.IsVisible = true;
                return;
            }

            // 期限内なら試供版として認証する（製品版と同一の正常経路）。
            Activate(name, key);
            return;
        }

        ErrorText.Text = "お名前とライセンスキーの組み合わせが正しくありません。配布元から受け取ったとおりに入力しているかご確認ください。";
        ErrorText.IsVisible = true;
    }

    /// <summary>
    /// Both key kinds share this success path. AuthenticatedName is set before Close(true), so a
    /// caller reading it after the dialog returns sees the accepted name.
    /// </summary>
    private void Activate(string name, string key)
    {
        // 保存はネットワーク通信を行わないローカルへの記録。保存に失敗しても
        // キーの正当性は変わらないので、認証成功としてダイアログを閉じる。
        try
        {
            LicenseService.SaveActivation(name, key);
        }
        catch (Exception)
        {
            // 保存失敗は無視する。
        }

        AuthenticatedName = name;
        Close(true);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // Cancelling returns false and leaves AuthenticatedName empty.
        Close(false);
    }

    private async void OnOpenPurchaseLinkClick(object? sender, RoutedEventArgs e)
    {
        await TryLaunchAsync(PurchaseUrl);
    }

    private async void OnOpenTrialFormLinkClick(object? sender, RoutedEventArgs e)
    {
        await TryLaunchAsync(TrialFormUrl);
    }

    private async Task TryLaunchAsync(string url)
    {
        // If no top level or launcher is available, the click does nothing.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Launcher is null)
        {
            return;
        }

        try
        {
            await topLevel.Launcher.LaunchUriAsync(new Uri(url));
        }
        catch
        {
            // 既定ブラウザを開けない環境でも入力欄自体は使えるので無視する。
        }
    }
}
