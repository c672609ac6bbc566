/*
 * Gives PdfEditView one static items-panel template that lays items out left to right and wraps
 * them onto new rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvidenceStamper.App.Helpers;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    /// <summary>
    /// FuncTemplate runs the lambda on each Build, so every items control using this shared
    /// template gets its own new WrapPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
}
