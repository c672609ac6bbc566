/*
 * Three plain enums of named states; each one's first member has value zero, so it is the default.
 */
namespace EvidenceStamper.App.ViewModels;

public enum PdfOverlayMode
{
    None,
    Redact,
    Marker,
    Text,
    Spread,
    Trim,
    Clip,
}

public enum PdfPreviewZoomMode
{
    FitPage,
    FitWidth,
    Custom,
}

public enum PdfTextLayerMark
{
    None,
    Present,
    RemovedOnSave,
}
