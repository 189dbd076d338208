namespace BrareVan.LabelDesigner;

/// <summary>A rectangle on the label, measured in millimetres.</summary>
internal sealed record Bounds(float XMm, float YMm, float WidthMm, float HeightMm);
