/*
 * Keeps a fixed table of five named colour sets, stores the chosen set's ID in a small text file,
 * and pushes the chosen colours into an Avalonia resource dictionary. Load reads the ID and
 * matches it against All. It falls back to the first entry when the file is missing, the ID is
 * unknown or any exception occurs. Save writes the ID and swallows every error. Apply records the
 * set as Current, replaces each brush resource, then either sets or removes the Fluent
 * SystemAccent colours. CurrentColor always reads Current, which stays Default until Apply runs.
 */
using Avalonia.Controls;
using Avalonia.Media;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Services;

/// <summary>
/// アプリの配色プレーンセット 5 種と、その保存・読込・切替適用の基点。
/// 標準（空 × 深柿）を既定とする。
/// </summary>
public static class AppPalette
{
    /// <summary>
    /// The file holds only the palette ID, with no other content.
    /// </summary>
    private const string SettingFileName = "palette.txt";

    /// <summary>アクセント色の薄塗りに使う不透明度。</summary>
    internal const byte AccentTintAlpha = 51;

    /// <summary>アクセント色の微かな薄塗りに使う不透明度。</summary>
    internal const byte AccentFaintTintAlpha = 20;

    /// <summary>既定の配色 — 標準（空 × 深柿）。設定ファイル無しの環境はこれで動く。</summary>
    public static Palette Default => All[0];

    /// <summary>
    /// Only Save uses this path; Load goes through AppDataFolder.ReadPath instead.
    /// </summary>
    private static string SettingFilePath => AppDataFolder.FilePath(SettingFileName);

    /// <summary>保存済みの配色 ID を読む。読めない/該当なしは <see cref="Default"/>。</summary>
    public static Palette Load()
        => Load(AppDataFolder.ReadPath(SettingFileName));

    /// <summary>指定パスから配色 ID を読む。読めない/該当なしは <see cref="Default"/>。</summary>
    internal static Palette Load(string path)
    {
        try
        {
            // A first run with no setting file lands here and gets Default.
            if (!File.Exists(path)) return Default;
            // Trim drops a trailing newline or spaces so a hand-edited file still matches.
            var id = File.ReadAllText(path).Trim();
            // The ID match uses string ==, so it is ordinal and case-sensitive. "Wakakusa" would
            // not match and falls back to Default.
            return All.FirstOrDefault(p => p.Id == id) ?? Default;
        }
        catch
        {
            // Any read or permission error also yields Default, so startup never fails on this
            // file.
            return Default;
        }
    }

    /// <summary>配色を保存する。失敗は無視（設定は再選択可能）。</summary>
    public static void Save(Palette palette) => Save(palette, SettingFilePath);

    /// <summary>指定パスへ配色 ID を書き込む。</summary>
    internal static void Save(Palette palette, string path)
    {
        try
        {
            // GetDirectoryName gives null or empty for a bare file name, and that case skips
            // directory creation.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // This overwrites any previous content with just the ID, without a newline.
            File.WriteAllText(path, palette.Id);
        }
        catch
        {
            // 配色設定に失敗しても起動・編集は止めない
        }
    }

    /// <summary>配色プレーンセットから、アプリ資源辞書の既存キーへ書き込む値の対応を返す。</summary>
    internal static IReadOnlyList<(string BrushKey, string Hex)> ResourceColors(Palette palette) => new[]
    {
        ("AccentBrush", palette.Accent),
        ("AccentHoverBrush", palette.AccentDark),
        ("AccentDisabledBrush", palette.AccentDisabled),
        ("AccentPressedBrush", palette.AccentStrongText),
        ("AccentSubtleBrush", palette.AccentSoft),
        ("AccentSoftBrush", palette.AccentPale),
        ("AccentBorderBrush", palette.AccentSoftBorder),
        // アクセント色の半透明の薄塗り
        ("AccentTint20Brush", WithAlpha(palette.Accent, AccentTintAlpha)),
        ("AccentTint8Brush", WithAlpha(palette.Accent, AccentFaintTintAlpha)),
        ("MutedTextBrush", palette.MutedText),
        ("BorderBrush2", palette.Border),
        ("PageBgBrush", palette.PageBackground),
        ("ErrorBrush", palette.Error),
        ("DangerPressedBrush", palette.ErrorDark),
    };

    /// <summary>16 進色 '#RRGGBB' の前に指定の不透明度を付けて '#AARRGGBB' を返す。</summary>
    private static string WithAlpha(string rgb, byte alpha)
        => "#" + alpha.ToString("X2") + rgb.TrimStart('#');

    /// <summary>配色をアプリ資源へ適用する（<see cref="Current"/> を切り替える）。</summary>
    public static void Apply(Avalonia.Controls.IResourceDictionary resources, Palette palette)
    {
        // Current switches first, so CurrentColor returns colours from the new set once Apply has
        // run.
        Current = palette;
        // ResourceColors yields 14 key/hex pairs. The two tint entries are #AARRGGBB strings:
        // accent #2F6FE0 with alpha 51 (0x33, 20% of 255) becomes #332F6FE0, and alpha 20 gives
        // 0x14. Color.Parse accepts both the 6- and 8-digit forms.
        foreach (var (brushKey, hex) in ResourceColors(palette))
        {
            // The indexer overwrites an existing key or adds a missing one. Each call creates
            // fresh brush objects.
            resources[brushKey] = new SolidColorBrush(Color.Parse(hex));
        }

        ApplyThemeAccent(resources, palette);
    }

    /// <summary>Fluent テーマが参照する <c>SystemAccent*</c> のキー。標準配色ではこれらを取り除いて
    /// テーマの既定値へ戻し、それ以外は選択した配色のアクセント 2 値から Dark1〜3 / Light1〜3 を
    /// 混色で作って適用する。</summary>
    private static readonly string[] ThemeAccentKeys =
    {
        "SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2",
        "SystemAccentColorDark3", "SystemAccentColorLight1", "SystemAccentColorLight2",
        "SystemAccentColorLight3",
    };

    private static void ApplyThemeAccent(Avalonia.Controls.IResourceDictionary resources, Palette palette)
    {
        // This is a reference check, so it matches only the instance held in All[0]. Load and
        // Default both return that instance, but an equal record built elsewhere would not match.
        if (ReferenceEquals(palette, Default))
        {
            // Removing the keys lets the Fluent theme fall back to its own accent values. Removing
            // a key that is absent has no effect.
            foreach (var key in ThemeAccentKeys) resources.Remove(key);
            return;
        }

        var accent = Color.Parse(palette.Accent);
        var accentDark = Color.Parse(palette.AccentDark);
        resources["SystemAccentColor"] = accent;
        // Dark1 uses AccentDark unchanged, while Dark2 and Dark3 push it 15% and 30% toward black.
        resources["SystemAccentColorDark1"] = accentDark;
        resources["SystemAccentColorDark2"] = Mix(accentDark, Colors.Black, 0.15);
        resources["SystemAccentColorDark3"] = Mix(accentDark, Colors.Black, 0.30);
        // The light steps blend Accent toward white by 30%, 55% and 80%.
        resources["SystemAccentColorLight1"] = Mix(accent, Colors.White, 0.30);
        resources["SystemAccentColorLight2"] = Mix(accent, Colors.White, 0.55);
        resources["SystemAccentColorLight3"] = Mix(accent, Colors.White, 0.80);
    }

    /// <summary>
    /// Linear blend per channel with an opaque result. Since t stays between 0 and 1, each value
    /// stays in 0..255. For example, #4E9C74 mixed toward white at 0.30 gives R
    /// 78+177*0.3=131.1→131, G 156+99*0.3=185.7→186, B 116+139*0.3=157.7→158, so the result is
    /// #83BA9E. Math.Round rounds exact halves to even.
    /// </summary>
    private static Color Mix(Color from, Color to, double t)
        => Color.FromRgb(
            (byte)Math.Round(from.R + (to.R - from.R) * t),
            (byte)Math.Round(from.G + (to.G - from.G) * t),
            (byte)Math.Round(from.B + (to.B - from.B) * t));

    /// <summary>現在の配色プレーンセット（<see cref="Apply"/> で切り替わる）の任意の色を、指定の不透明度で返す。
    /// 固定色ではなく選択配色を参照するため、描画も切替に追従する。</summary>
    public static Color CurrentColor(Func<Palette, string> pick, byte alpha = 0xFF)
    {
        // pick selects one hex field of the current set, such as p => p.Error.
        var hex = pick(Current);
        var rgb = Color.Parse(hex);
        // Any alpha in the parsed colour is discarded and replaced by the argument. The default
        // 0xFF makes the colour opaque.
        return Color.FromArgb(alpha, rgb.R, rgb.G, rgb.B);
    }

    /// <summary>標準 5 配色。</summary>
    public static IReadOnlyList<Palette> All { get; } = new[]
    {
        new Palette("standard", "空 × 深柿",
            // Accent        Dark      Disabled   StrongText Soft      Pale      SoftBorder Muted     Border    Page      Error     ErrorDark
            "#2F6FE0", "#2A63C7", "#9FB6E6", "#1F55B8", "#EAF1FD", "#F4F8FE", "#BFD3F6", "#8A8A8A", "#E2E2E2", "#F7F7F8", "#C0392B", "#A93226"),
        new Palette("wakakusa", "若草 × 桜",
            "#4E9C74", "#3C7C5B", "#A6CEBA", "#3C7C5B", "#E8F5EE", "#F4FAF6", "#C5E1D2", "#6B7770", "#DCE8E1", "#F4F9F6", "#C04A6E", "#A33D5C"),
        new Palette("koke", "苔 × 臙脂",
            "#5C8C6E", "#446B53", "#AEC6B6", "#446B53", "#EBF2EC", "#F5F8F6", "#CADBCF", "#6B756E", "#DFE6DF", "#F6F8F5", "#B5555C", "#96434A"),
        new Palette("ai", "藍 × 朱",
            "#3E5F8A", "#2C486B", "#9EAFC4", "#2C486B", "#EAEFF6", "#F4F7FA", "#C2CEDD", "#6B7280", "#DFE3EB", "#F5F6F9", "#C8503A", "#A63E2B"),
        new Palette("rikyu", "利休鼠 × 山吹",
            "#6E7B72", "#525E56", "#B6BDB8", "#525E56", "#EEF1EE", "#F6F8F6", "#D1D6D1", "#6F756F", "#E2E6E1", "#F7F8F6", "#A3651E", "#8A5519"),
    };

    /// <summary>現在適用中の配色。</summary>
    public static Palette Current { get; private set; } = Default;

    /// <summary>配色プレーンセット（ID・表示名と各色の 16 進値）。</summary>
    public sealed record Palette(
        string Id,
        string Name,
        string Accent,
        string AccentDark,
        string AccentDisabled,
        string AccentStrongText,
        string AccentSoft,
        string AccentPale,
        string AccentSoftBorder,
        string MutedText,
        string Border,
        string PageBackground,
        string Error,
        string ErrorDark)
    {
        /// <summary>
        /// Lists and combo boxes without an item template show the display name instead of the
        /// record dump.
        /// </summary>
        public override string ToString() => Name;
    }
}
