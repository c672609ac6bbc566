/*
 * Hosts the evidence tab's view model and a PDF edit view model, building the edit side from the
 * evidence side's renderer, conversion, text extraction and inspection services so both tabs share
 * them. Hand-off callbacks switch SelectedTabIndex to the receiving tab before awaiting that tab's
 * AddFilesAsync. Files opened from outside are routed through a one-slot semaphore, so each batch
 * finishes loading before the next starts. The open-with registration state is re-read after every
 * register or unregister attempt, and the outcome is reported through a dismissible notice.
 */
namespace EvidenceStamper.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.App.Services;
using EvidenceStamper.Core.Services;

/// <summary>
/// 2 つのタブ（<c>[証拠PDF化]</c> / <c>[PDF編集]</c>）を持つ Shell の ViewModel。
/// タブの切替・編集対象の受け渡し（差し戻し）・共有データの集約を担う。
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Switching tabs is done by assigning one of these two values to SelectedTabIndex.
    /// </summary>
    public const int EvidenceTabIndex = 0;
    public const int PdfEditTabIndex = 1;

    [ObservableProperty]
    private int selectedTabIndex;

    // ---- 「PDFを開くアプリで開く」登録 ------------------------------------
    private readonly IPdfOpenWithRegistration? _pdfOpenWithRegistration;

    /// <summary>
    /// Changes also raise CanRegisterPdfOpenWith, which is derived from this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRegisterPdfOpenWith))]
    private bool isPdfOpenWithRegistered;

    /// <summary>
    /// Changes also raise HasPdfOpenWithNotice, which is derived from this text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPdfOpenWithNotice))]
    private string? pdfOpenWithNotice;

    public ShellViewModel(
        MainViewModel mainViewModel,
        bool devLicenseBypass = false,
        IPdfPasswordPrompt? passwordPrompt = null,
        IPdfOpenWithRegistration? pdfOpenWithRegistration = null,
        IPrintService? printService = null)
    {
        _pdfOpenWithRegistration = pdfOpenWithRegistration;
        // Read through SafeIsRegistered, so a registration check that throws leaves the flag false
        // instead of failing construction.
        IsPdfOpenWithRegistered = SafeIsRegistered(pdfOpenWithRegistration);

        Main = mainViewModel;
        Parties = new PartyListViewModel();
        PdfEdit = new PdfEditViewModel(
            mainViewModel.PdfRenderer,
            mainViewModel.ConversionService,
            mainViewModel.PdfTextExtractor,
            mainViewModel.OutsideContentInspector,
            printService);

        // Both tabs get the same prompt instance, which may be null.
        Main.PasswordPrompt = passwordPrompt;
        PdfEdit.PasswordPrompt = passwordPrompt;
        DevLicenseBypass = devLicenseBypass;

        // The tab is switched before the await, so the receiving tab is already selected while its
        // files load; ConfigureAwait(true) resumes on the captured context.
        PdfEdit.SendToEvidenceRequested = async paths =>
        {
            SelectedTabIndex = EvidenceTabIndex;
            await Main.AddFilesAsync(paths).ConfigureAwait(true);
        };

        // The reverse hand-off passes display names along with the paths.
        Main.SendToPdfEditRequested = async (paths, names) =>
        {
            SelectedTabIndex = PdfEditTabIndex;
            await PdfEdit.AddFilesAsync(paths, names).ConfigureAwait(true);
        };
    }

    /// <summary>[証拠PDF化] タブの ViewModel（既存機能）。</summary>
    public MainViewModel Main { get; }

    /// <summary>共有データ：当事者・代表者の設定。</summary>
    public PartyListViewModel Parties { get; }

    /// <summary>[PDF編集] タブの ViewModel。</summary>
    public PdfEditViewModel PdfEdit { get; }

    /// <summary>
    /// 開発者モードの利用許諾バイパスが有効か。ヘッダーに警告バッジを表示するのに使う。
    /// </summary>
    public bool DevLicenseBypass { get; }

    /// <summary>
    /// 外部から開くよう渡されたファイルを <see cref="ExternalOpenRequests"/> を通じて受け取る。
    /// 受け取ったら編集タブを前面に出して開き、ウィンドウも前面に戻す。
    /// 受け取ったファイルはビューアで開くだけで何も保存しない。
    /// 複数ファイルを同時に渡しても1つずつ順に開く。
    /// </summary>
    public void AcceptExternalOpenRequests(ExternalOpenRequests requests, Action? bringToFront = null)
    {
        // Each delivery overwrites ExternalOpenTask with the newest receive. Earlier receives keep
        // running, and their order is enforced by the gate in OpenFilesFromSystemAsync.
        requests.SetHandler(paths =>
        {
            ExternalOpenTask = ReceiveExternalOpenAsync(paths, bringToFront);
        });
    }

    /// <summary>
    /// The catch-all means the returned task never faults, even when bringToFront or the open
    /// throws.
    /// </summary>
    private async Task ReceiveExternalOpenAsync(IReadOnlyList<string> paths, Action? bringToFront)
    {
        // 成功・失敗にかかわらず「受け取りを開始した時点」でウィンドウを前面へ戻す。
        try
        {
            bringToFront?.Invoke();
            await OpenFilesFromSystemAsync(paths).ConfigureAwait(true);
        }
        catch
        {
            // 受け取りの失敗で呼び出し元を止めない。
        }
    }

    /// <summary>
    /// 起動引数・「別プロセスから開かれた」のいずれでも、端末のファイルを
    /// PDF編集タブにそのまま開いて読む。何も保存しない。
    /// </summary>
    public async Task OpenFilesFromSystemAsync(IReadOnlyList<string> paths)
    {
        // An empty list returns before taking the gate, so the selected tab is left unchanged.
        if (paths.Count == 0)
        {
            return;
        }

        // With a count of 1, a second call waits here. If batches A and B arrive together, B
        // starts only after A's OpenFilesToReadAsync completes or throws.
        await _openFromSystemGate.WaitAsync().ConfigureAwait(true);
        try
        {
            SelectedTabIndex = PdfEditTabIndex;
            await PdfEdit.OpenFilesToReadAsync(paths).ConfigureAwait(true);
        }
        finally
        {
            // Releasing in finally keeps a failed open from blocking every later request.
            _openFromSystemGate.Release();
        }
    }

    /// <summary>外側から開かれたファイルの読み込みを 1 件ずつ順に行うためのゲート。</summary>
    private readonly SemaphoreSlim _openFromSystemGate = new(1, 1);

    /// <summary>
    /// the latest external-open receive to be started, if any (outcome ignored).
    /// Internal so a test can observe the receive path settling.
    /// </summary>
    internal Task ExternalOpenTask { get; private set; } = Task.CompletedTask;

    // ---- 「PDFを開くアプリで開く」登録 ------------------------------------

    /// <summary>PDFを開くアプリの候補に登録できる環境か（ボタンを出すかどうか）。</summary>
    public bool ShowPdfOpenWith => _pdfOpenWithRegistration is not null;

    /// <summary>
    /// Example: with no registration service this is false, and after a successful registration it
    /// is also false.
    /// </summary>
    public bool CanRegisterPdfOpenWith => ShowPdfOpenWith && !IsPdfOpenWithRegistered;

    public bool HasPdfOpenWithNotice => !string.IsNullOrEmpty(PdfOpenWithNotice);

    private static bool SafeIsRegistered(IPdfOpenWithRegistration? registration)
    {
        try
        {
            // A null registration gives null == true, which is false.
            return registration?.IsRegistered == true;
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    private void RegisterPdfOpenWith()
    {
        if (_pdfOpenWithRegistration is null)
        {
            return;
        }

        try
        {
            _pdfOpenWithRegistration.Register();
        }
        catch (Exception ex)
        {
            // The state is re-read even on failure, and the settings screen is not opened in this
            // case.
            IsPdfOpenWithRegistered = SafeIsRegistered(_pdfOpenWithRegistration);
            PdfOpenWithNotice = "登録できませんでした：" + ex.Message;
            return;
        }

        IsPdfOpenWithRegistered = SafeIsRegistered(_pdfOpenWithRegistration);
        _pdfOpenWithRegistration.OpenDefaultAppsSettings();
        PdfOpenWithNotice =
            "PDFを開くアプリの候補に登録しました。開いた設定画面で、一覧から「これを「甲」するアプリ」を選んで『既定に設定』を押してください"
            + "（既定にしなくても、PDFを右クリック→「プログラムから開く」で選べます）。";
    }

    [RelayCommand]
    private void OpenDefaultAppsSettings()
    {
        _pdfOpenWithRegistration?.OpenDefaultAppsSettings();
    }

    [RelayCommand]
    private void UnregisterPdfOpenWith()
    {
        if (_pdfOpenWithRegistration is null)
        {
            return;
        }

        try
        {
            // The notice is set on both success and failure, and the registration state is
            // refreshed afterwards either way.
            _pdfOpenWithRegistration.Unregister();
            PdfOpenWithNotice = "PDFを開くアプリの登録を外しました。";
        }
        catch (Exception ex)
        {
            PdfOpenWithNotice = "登録を外せませんでした：" + ex.Message;
        }

        IsPdfOpenWithRegistered = SafeIsRegistered(_pdfOpenWithRegistration);
    }

    [RelayCommand]
    private void DismissPdfOpenWithNotice()
    {
        // Setting the notice to null makes HasPdfOpenWithNotice false.
        PdfOpenWithNotice = null;
    }
}
