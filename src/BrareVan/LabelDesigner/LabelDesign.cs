/*
 * Immutable records describe a label layout: a logo, three text fields and a barcode, each with a
 * position and size, plus the issues and preview image that are reported for a design.
 */
using System.Collections.Generic;

namespace BrareVan.LabelDesigner;

internal sealed record LabelDesign(
    LogoField Logo,
    TextField Description,
    TextField Price,
    TextField Details,
    BarcodeField Barcode);

internal sealed record LogoField(
    bool Visible,
    LogoSource Image,
    float XMm,
    float YMm,
    float WidthMm,
    float HeightMm);

internal sealed record LogoSource(string Format, string Data);

internal sealed record TextField(
    string Text,
    float XMm,
    float YMm,
    float WidthMm,
    float HeightMm,
    float SizePt);

/// <summary>
/// Unlike the other fields, a barcode carries a height but no width.
/// </summary>
internal sealed record BarcodeField(
    string Value,
    float XMm,
    float YMm,
    float HeightMm);

/// <summary>
/// BlocksExport defaults to false, so an issue is advisory unless its creator sets it.
/// </summary>
internal sealed record LabelIssue(string Field, string Message, bool BlocksExport = false);

internal sealed record LabelPreview(
    string Png,
    IReadOnlyList<LabelIssue> Issues,
    Bounds BarcodeBounds);
