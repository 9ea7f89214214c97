namespace JalraVex.Models;

/// <summary>
/// Display and ratio helpers for crop presets. A label reads width:height and matches Ratio, so
/// "3:2" gives 1.5.
/// </summary>
public static class CropAspectRatioExtensions
{
    /// <summary>
    /// R4x5 has no arm of its own: the discard supplies "4:5", so any unlisted value, including a
    /// member added to the enum later, is also labelled "4:5".
    /// </summary>
    public static string Label(this CropAspectRatio r) => r switch
    {
        CropAspectRatio.Free => "Free",
        CropAspectRatio.Original => "Original",
        CropAspectRatio.Rotated => "Rotated",
        CropAspectRatio.R1x1 => "1:1",
        CropAspectRatio.R4x3 => "4:3",
        CropAspectRatio.R3x4 => "3:4",
        CropAspectRatio.R16x9 => "16:9",
        CropAspectRatio.R9x16 => "9:16",
        CropAspectRatio.R3x2 => "3:2",
        CropAspectRatio.R2x3 => "2:3",
        CropAspectRatio.R5x4 => "5:4",
        _ => "4:5"
    };

    /// <summary>
    /// Target W/H for the constrained preset ratios (R1x1…R4x5). Portrait ratios are expressed as wide/tall values
    /// (e.g. R4x5 → 0.8). Returns <c>null</c> for Free, Original, and Rotated.
    /// </summary>
    public static double? Ratio(this CropAspectRatio r) => r switch
    {
        CropAspectRatio.R1x1 => 1.0,
        CropAspectRatio.R4x3 => 4.0 / 3.0,
        CropAspectRatio.R3x4 => 3.0 / 4.0,
        CropAspectRatio.R16x9 => 16.0 / 9.0,
        CropAspectRatio.R9x16 => 9.0 / 16.0,
        CropAspectRatio.R3x2 => 3.0 / 2.0,
        CropAspectRatio.R2x3 => 2.0 / 3.0,
        CropAspectRatio.R5x4 => 5.0 / 4.0,
        CropAspectRatio.R4x5 => 4.0 / 5.0,
        _ => null
    };

    /// <summary>True when <see cref="Ratio"/> depends on the image's natural pixel dimensions.</summary>
    public static bool NeedsImageDimensions(this CropAspectRatio r)
        => r is CropAspectRatio.Original or CropAspectRatio.Rotated;
}
