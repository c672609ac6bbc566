/*
 * Wraps one PartyEntry for editing in bound controls: every property reads from and writes to the
 * same Data object, so edits reach the model at once with no separate commit step. Each setter
 * compares the incoming value with Data and returns early on a match, so PropertyChanged fires
 * only for real changes. No value is validated, trimmed or cross-checked. Id and IsBlank pass
 * straight through to Data and raise no notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

public sealed class PartyEntryViewModel(PartyEntry data) : ObservableObject
{
    public PartyEntry Data { get; } = data;

    /// <summary>
    /// Id has no setter and raises no notification; it always reflects Data.Id.
    /// </summary>
    public Guid Id => Data.Id;

    /// <summary>
    /// Delegates to the model, so the result follows edits made through any property here.
    /// </summary>
    public bool IsBlank() => Data.IsBlank();

    /// <summary>
    /// Builds the view model around a newly constructed PartyEntry instead of an existing one.
    /// </summary>
    public PartyEntryViewModel() : this(new PartyEntry()) { }

    /// <summary>
    /// DisplayOrder is stored as given; nothing here keeps values unique or contiguous across
    /// entries, so code that reorders a list must set this on each entry.
    /// </summary>
    public int DisplayOrder
    {
        get => Data.DisplayOrder;
        set { if (Data.DisplayOrder == value) return; Data.DisplayOrder = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Selection state is kept in Data alongside the contact fields, not only in the view.
    /// </summary>
    public bool IsSelected
    {
        get => Data.IsSelected;
        set { if (Data.IsSelected == value) return; Data.IsSelected = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// String setters compare with ==, which is ordinal value equality, so a change of case alone,
    /// e.g. "a" to "A", still counts as a change and notifies.
    /// </summary>
    public string Category
    {
        get => Data.Category;
        set { if (Data.Category == value) return; Data.Category = value; OnPropertyChanged(); }
    }

    public string Side
    {
        get => Data.Side;
        set { if (Data.Side == value) return; Data.Side = value; OnPropertyChanged(); }
    }

    public string Title
    {
        get => Data.Title;
        set { if (Data.Title == value) return; Data.Title = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Name and the fields below follow the same pattern; null is compared and stored like any
    /// other value.
    /// </summary>
    public string Name
    {
        get => Data.Name;
        set { if (Data.Name == value) return; Data.Name = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Address1 and Address2 are two independent strings; nothing here joins or splits them.
    /// </summary>
    public string Address1
    {
        get => Data.Address1;
        set { if (Data.Address1 == value) return; Data.Address1 = value; OnPropertyChanged(); }
    }

    public string Address2
    {
        get => Data.Address2;
        set { if (Data.Address2 == value) return; Data.Address2 = value; OnPropertyChanged(); }
    }

    public string PostalCode
    {
        get => Data.PostalCode;
        set { if (Data.PostalCode == value) return; Data.PostalCode = value; OnPropertyChanged(); }
    }

    public string PhoneNumber
    {
        get => Data.PhoneNumber;
        set { if (Data.PhoneNumber == value) return; Data.PhoneNumber = value; OnPropertyChanged(); }
    }

    public string FaxNumber
    {
        get => Data.FaxNumber;
        set { if (Data.FaxNumber == value) return; Data.FaxNumber = value; OnPropertyChanged(); }
    }

    public string Email
    {
        get => Data.Email;
        set { if (Data.Email == value) return; Data.Email = value; OnPropertyChanged(); }
    }

    public string RepresentativeName
    {
        get => Data.RepresentativeName;
        set { if (Data.RepresentativeName == value) return; Data.RepresentativeName = value; OnPropertyChanged(); }
    }

    public string RepresentativeTitle
    {
        get => Data.RepresentativeTitle;
        set { if (Data.RepresentativeTitle == value) return; Data.RepresentativeTitle = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The ServiceAddress group is stored apart from the main address fields; setting one group
    /// never copies into the other.
    /// </summary>
    public string ServiceAddressPostalCode
    {
        get => Data.ServiceAddressPostalCode;
        set { if (Data.ServiceAddressPostalCode == value) return; Data.ServiceAddressPostalCode = value; OnPropertyChanged(); }
    }

    public string ServiceAddress1
    {
        get => Data.ServiceAddress1;
        set { if (Data.ServiceAddress1 == value) return; Data.ServiceAddress1 = value; OnPropertyChanged(); }
    }

    public string ServiceAddress2
    {
        get => Data.ServiceAddress2;
        set { if (Data.ServiceAddress2 == value) return; Data.ServiceAddress2 = value; OnPropertyChanged(); }
    }

    public string ServiceAddressPhoneNumber
    {
        get => Data.ServiceAddressPhoneNumber;
        set { if (Data.ServiceAddressPhoneNumber == value) return; Data.ServiceAddressPhoneNumber = value; OnPropertyChanged(); }
    }

    public string ServiceAddressFaxNumber
    {
        get => Data.ServiceAddressFaxNumber;
        set { if (Data.ServiceAddressFaxNumber == value) return; Data.ServiceAddressFaxNumber = value; OnPropertyChanged(); }
    }

    public string ServiceAddressRecipient
    {
        get => Data.ServiceAddressRecipient;
        set { if (Data.ServiceAddressRecipient == value) return; Data.ServiceAddressRecipient = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Workplace fields are likewise independent of both other address groups.
    /// </summary>
    public string WorkplacePostalCode
    {
        get => Data.WorkplacePostalCode;
        set { if (Data.WorkplacePostalCode == value) return; Data.WorkplacePostalCode = value; OnPropertyChanged(); }
    }

    public string WorkplaceAddress1
    {
        get => Data.WorkplaceAddress1;
        set { if (Data.WorkplaceAddress1 == value) return; Data.WorkplaceAddress1 = value; OnPropertyChanged(); }
    }

    public string WorkplaceAddress2
    {
        get => Data.WorkplaceAddress2;
        set { if (Data.WorkplaceAddress2 == value) return; Data.WorkplaceAddress2 = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// As with every setter here, only this property's own name is announced; no dependent property
    /// is re-raised.
    /// </summary>
    public string CorporateNumber
    {
        get => Data.CorporateNumber;
        set { if (Data.CorporateNumber == value) return; Data.CorporateNumber = value; OnPropertyChanged(); }
    }
}
