namespace JalraVex.Services;

/// <summary>File kinds the browser lists, by extension (no dot, any case).</summary>
public static class SupportedFormats
{
    /// <summary>Stills SkiaSharp decodes itself; every other still goes through its embedded preview.</summary>
    public static readonly HashSet<string> DirectlyDecodable = new(StringComparer.OrdinalIgnoreCase)
        { "jpg", "jpeg", "png", "gif", "bmp", "webp", "ico", "wbmp" };

    /// <summary>Stills previewed through exiftool (RAW and containers Skia can't open).</summary>
    private static readonly HashSet<string> OtherStills = new(StringComparer.OrdinalIgnoreCase)
        { "cr2", "cr3", "crw", "nef", "nrw", "arw", "srf", "sr2", "dng", "orf", "rw2", "raf", "pef", "srw", "rwl", "3fr", "iiq", "x3f", "erf", "kdc", "mrw", "heic", "heif", "tif", "tiff" };

    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
        { "mp4", "mov", "m4v", "avi", "mkv", "mts", "m2ts", "3gp", "webm", "mpg", "mpeg", "wmv" };

    private static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase) { "pdf" };

    /// <summary>The kind of a file by its extension; null for files the browser doesn't list.</summary>
    public static Models.AssetType? TypeOf(string extension) =>
        DirectlyDecodable.Contains(extension) || OtherStills.Contains(extension) ? Models.AssetType.Photo
        : Videos.Contains(extension) ? Models.AssetType.Video
        : Documents.Contains(extension) ? Models.AssetType.Document
        : null;
}
