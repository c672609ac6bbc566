/*
 * Headless UI tests of the licence window and the colour palette. One test types a name and a
 * malformed key, clicks the confirm button through a routed Click event, and expects an error
 * message, a window still open and no authenticated name. The other saves a palette to a temp file
 * and loads it back as the same instance. It then applies the palette to a fresh resource
 * dictionary and checks each written brush against a key the application's own resources define.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.Views;

namespace EvidenceStamper.Tests;

/// <summary>The licence window and the colour palette, as the shell uses them.</summary>
public sealed class LicenceAndPaletteTests
{
    [AvaloniaFact]
    public void Licence_window_refuses_a_wrong_key_and_stays_open()
    {
        var window = new LicenseWindow();
        window.Show();
        window.FindControl<TextBox>("NameBox")!.Text = "山田法律事務所";
        window.FindControl<TextBox>("KeyBox")!.Text = "XXXX-XXXX-XXXX-XXXX";

        // The confirm button is found by its label among the visual descendants; Single fails the
        // test if that label is missing or appears on more than one button.
        var ok = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "認証する"));
        // Raising the routed Click event runs the button's handler without any pointer input.
        ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(window.FindControl<TextBlock>("ErrorText")!.IsVisible);
        Assert.True(window.IsVisible);
        Assert.Equal(string.Empty, window.AuthenticatedName);
        window.Close();
    }

    [AvaloniaFact]
    public void Palette_choice_is_saved_loaded_and_written_to_the_brushes_the_app_defines()
    {
        var folder = Directory.CreateTempSubdirectory("palette-").FullName;
        var before = AppPalette.Current;
        var resources = new ResourceDictionary();
        try
        {
            var path = Path.Combine(folder, "palette.txt");
            // Index 3 needs at least four palettes in AppPalette.All; Assert.Same then checks that
            // Load hands back that listed instance, not an equal copy.
            var chosen = AppPalette.All[3];
            AppPalette.Save(chosen, path);
            Assert.Same(chosen, AppPalette.Load(path));

            // Every brush the palette writes is one that App.axaml defines and the views read.
            var appResources = Application.Current!.Resources;
            AppPalette.Apply(resources, chosen);
            foreach (var (key, hex) in AppPalette.ResourceColors(chosen))
            {
                Assert.True(appResources.ContainsKey(key), key);
                Assert.Equal(Avalonia.Media.Color.Parse(hex), ((Avalonia.Media.ISolidColorBrush)resources[key]!).Color);
            }
        }
        finally
        {
            // Apply also switches AppPalette.Current, which the views read: put back the one in force.
            AppPalette.Apply(resources, before);
            Directory.Delete(folder, recursive: true);
        }
    }
}
