using SkiaSharp;

namespace JalraVex.Services.Faces;

/// <summary>
/// A face the local detector has found on this machine, with its crop,
/// a downscaled copy of the source image and its faceprint.
/// </summary>
public sealed class DetectedFace
{
    /// <summary>
    /// Assigned per instance, so detecting the same photo again yields new ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>The source file.</summary>
    public required string SourcePath { get; set; }

    public required byte[] CropData { get; init; }
    /// <summary>
    /// May be empty when encoding failed. Otherwise it is downscaled to at most 2048 px on its
    /// longer side.
    /// </summary>
    public required byte[] SourceImageData { get; init; }
    /// <summary>
    /// These hold the full upright bitmap size, not the size of SourceImageData.
    /// </summary>
    public required int SourceImageWidth { get; init; }
    public required int SourceImageHeight { get; init; }
    public required byte[] FacePrint { get; init; }
    public required string DetectionMethod { get; init; }

    /// <summary>The raw SCRFD box, before padding and squaring.</summary>
    public required SkiaSharp.SKRect TightBbox { get; init; }

    /// <summary>Padded + squared, in source-pixel coordinates.</summary>
    public required SkiaSharp.SKRect Bbox { get; init; }

    public DateTime? CaptureDate { get; init; }

    /// <summary>Bounding box in 0–1 normalised coordinates (UI overlays).</summary>
    public SkiaSharp.SKRect BboxNormalized =>
        SourceImageWidth > 0 && SourceImageHeight > 0
            ? new SkiaSharp.SKRect(
                Bbox.Left / SourceImageWidth, Bbox.Top / SourceImageHeight,
                Bbox.Right / SourceImageWidth, Bbox.Bottom / SourceImageHeight)
            : SkiaSharp.SKRect.Empty;
}
