using System;
using EvidenceStamper.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// One image patch, stored as a normalized rect, a rotation in degrees and PNG bytes; records
/// compare the byte array by reference, so two patches with equal pixels differ unless they share
/// one array.
/// </summary>
public sealed record PatchOverlayItem(
    Guid Id,
    PdfRedactionGeometry.NormalizedRect Rect,
    int RotationDegrees,
    byte[] Png);

/// <summary>
/// One marker rectangle, stored as a normalized rect + ARGB ink colour.
/// </summary>
public sealed record MarkerOverlayItem(
    PdfRedactionGeometry.NormalizedRect Rect,
    uint ColorArgb);

/// <summary>
/// One stamped text overlay: text + anchor + rotation + font size + ARGB colour,
/// together with its layout and its bounds in normalised page space.
/// </summary>
public sealed record TextOverlayItem(
    Guid Id,
    string Text,
    double AnchorX,
    double AnchorY,
    int RotationDegrees,
    double FontSizePoint,
    uint ColorArgb,
    PdfTextLayout.Layout Layout,
    PdfRedactionGeometry.NormalizedRect Bounds);

/// <summary>
/// A page-number mark: its <see cref="PdfPageNumberLayout"/> placement together
/// with the page size in points.
/// </summary>
public sealed record PdfPageNumberMark(
    PdfPageNumberLayout.Placement Placement,
    double PageWidthPt,
    double PageHeightPt);
