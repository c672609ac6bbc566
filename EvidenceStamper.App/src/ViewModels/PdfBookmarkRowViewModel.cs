/*
 * Holds the state of one editable PDF bookmark row. Its Id and draft flag are fixed at
 * construction. Title, level, page, selection and editing state are observable, and the derived
 * layout properties are re-announced whenever the fields they read change.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>PDFしおりの編集用の行。</summary>
public sealed partial class PdfBookmarkRowViewModel : ObservableObject
{
    public PdfBookmarkRowViewModel(Guid id, bool isDraft)
    {
        Id = id;
        IsDraft = isDraft;
    }

    public Guid Id { get; }

    public bool IsDraft { get; }

    /// <summary>
    /// Unlike the other state, this is a plain property, so assigning it raises no change
    /// notification.
    /// </summary>
    public Guid PageId { get; set; }

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IndentWidth))]
    private int level;

    [ObservableProperty]
    private int pageNumber;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowActions))]
    private bool isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowActions))]
    [NotifyPropertyChangedFor(nameof(IsNotEditing))]
    private bool isEditing;

    [ObservableProperty]
    private string editText = string.Empty;

    [ObservableProperty]
    private bool isReading;

    [ObservableProperty]
    private bool canIndent;

    [ObservableProperty]
    private bool canOutdent;

    /// <summary>
    /// Each level indents by 16, so level 2 gives 32.
    /// </summary>
    public double IndentWidth => Level * 16;

    public bool IsNotEditing => !IsEditing;

    /// <summary>
    /// True only when selected and not editing; a row that is selected while being edited returns
    /// false.
    /// </summary>
    public bool ShowActions => IsSelected && !IsEditing;
}
