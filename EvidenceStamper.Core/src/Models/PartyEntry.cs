/*
 * Mutable record of one party's details: its own, service and workplace addresses and phones, its
 * representative and its corporate number, plus a display order and a selection flag. Category and
 * Side start at the first label of their options classes, and every text field starts as an empty
 * string, so a newly created entry reports itself as blank.
 */
namespace EvidenceStamper.Core.Models;

public sealed class PartyEntry
{
    /// <summary>
    /// A new Guid is made at creation and cannot be reassigned afterwards, so the entry keeps one
    /// identity while DisplayOrder and its other settable fields change.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public int DisplayOrder { get; set; }

    public bool IsSelected { get; set; }

    /// <summary>
    /// Plain text holding one of the labels in PartyCategoryOptions.All. Nothing here stops other
    /// text, which ToCsvCode then maps to "01".
    /// </summary>
    public string Category { get; set; } = PartyCategoryOptions.PartyOrRelated;

    /// <summary>
    /// Plain text holding one of the labels in PartySideOptions.All. Any other value maps to code
    /// "01".
    /// </summary>
    public string Side { get; set; } = PartySideOptions.Petitioner;

    public string Title { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Address1 { get; set; } = string.Empty;

    public string Address2 { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string FaxNumber { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string RepresentativeName { get; set; } = string.Empty;

    public string RepresentativeTitle { get; set; } = string.Empty;

    public string ServiceAddressPostalCode { get; set; } = string.Empty;

    public string ServiceAddress1 { get; set; } = string.Empty;

    public string ServiceAddress2 { get; set; } = string.Empty;

    public string ServiceAddressPhoneNumber { get; set; } = string.Empty;

    public string ServiceAddressFaxNumber { get; set; } = string.Empty;

    public string ServiceAddressRecipient { get; set; } = string.Empty;

    public string WorkplacePostalCode { get; set; } = string.Empty;

    public string WorkplaceAddress1 { get; set; } = string.Empty;

    public string WorkplaceAddress2 { get; set; } = string.Empty;

    public string CorporateNumber { get; set; } = string.Empty;

    /// <summary>
    /// True only when all twenty text fields are null, empty or whitespace. Category, Side, Id,
    /// DisplayOrder and IsSelected are not checked, so an entry whose only change is its side still
    /// counts as blank.
    /// </summary>
    public bool IsBlank()
    {
        return string.IsNullOrWhiteSpace(Title)
            && string.IsNullOrWhiteSpace(Name)
            && string.IsNullOrWhiteSpace(Address1)
            && string.IsNullOrWhiteSpace(Address2)
            && string.IsNullOrWhiteSpace(PostalCode)
            && string.IsNullOrWhiteSpace(PhoneNumber)
            && string.IsNullOrWhiteSpace(FaxNumber)
            && string.IsNullOrWhiteSpace(Email)
            && string.IsNullOrWhiteSpace(RepresentativeName)
            && string.IsNullOrWhiteSpace(RepresentativeTitle)
            && string.IsNullOrWhiteSpace(ServiceAddressPostalCode)
            && string.IsNullOrWhiteSpace(ServiceAddress1)
            && string.IsNullOrWhiteSpace(ServiceAddress2)
            && string.IsNullOrWhiteSpace(ServiceAddressPhoneNumber)
            && string.IsNullOrWhiteSpace(ServiceAddressFaxNumber)
            && string.IsNullOrWhiteSpace(ServiceAddressRecipient)
            && string.IsNullOrWhiteSpace(WorkplacePostalCode)
            && string.IsNullOrWhiteSpace(WorkplaceAddress1)
            && string.IsNullOrWhiteSpace(WorkplaceAddress2)
            && string.IsNullOrWhiteSpace(CorporateNumber);
    }
}
