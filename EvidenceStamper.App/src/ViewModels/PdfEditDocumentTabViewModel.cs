/*
 * Holds the state of one open document tab in the PDF editing view: a fixed Guid identity, its
 * page view models, a display name, a merge-selection flag and the state of an inline rename.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditDocumentTabViewModel : ObservableObject
{
    public PdfEditDocumentTabViewModel(Guid id, string displayName)
    {
        Id = id;
        // Assigning the backing field skips the generated setter, so no change notification is
        // raised during construction.
        this.displayName = displayName;
    }

    public Guid Id { get; }

    public ObservableCollection<PdfEditPageViewModel> Pages { get; } = new();

    [ObservableProperty]
    private string displayName;

    [ObservableProperty]
    private bool isSelectedForMerge;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEditing))]
    private bool isEditing;

    [ObservableProperty]
    private string editText = string.Empty;

    /// <summary>
    /// The NotifyPropertyChangedFor on isEditing is what makes bindings to this inverse refresh
    /// whenever IsEditing changes.
    /// </summary>
    public bool IsNotEditing => !IsEditing;
}
