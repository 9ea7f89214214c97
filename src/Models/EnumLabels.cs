namespace JalraVex.Models;

/// <summary>
/// Display labels for the enums that surface in the UI (view modes,
/// C2PA status, the library's sort field). Each method is named
/// <c>Label</c> and the type itself carries the domain.
/// </summary>
public static class EnumLabels
{
    /// <summary>Label for a view (display) mode.</summary>
    public static string Label(this DisplayMode m) => m switch
    {
        DisplayMode.Grid => "Grid",
        DisplayMode.List => "List",
        DisplayMode.Edit => "IPTC",
        DisplayMode.Full => "Full",
        _                => m.ToString(),
    };

    /// <summary>
    /// Human-readable label for a C2PA status.
    /// </summary>
    public static string Label(this C2paStatus s) => s switch
    {
        C2paStatus.Unknown        => "No Content Credentials",
        C2paStatus.HumanCaptured  => "Human Captured",
        C2paStatus.AiGenerated    => "AI Generated",
        C2paStatus.HumanEdited    => "Human Edited",
        C2paStatus.EditedWithAi   => "Edited with AI",
        C2paStatus.Unverified     => "Unverified",
        C2paStatus.Invalid        => "Invalid",
        _                         => s.ToString(),
    };

    /// <summary>Label for a library sort field.</summary>
    public static string Label(this SortField f) => f switch
    {
        SortField.LastModified => "Last Modified",
        SortField.Filename     => "Filename",
        SortField.CaptureDate  => "Capture Date",
        SortField.ImportDate   => "Import Date",
        SortField.FileSize     => "File Size",
        SortField.Rating       => "Rating",
        SortField.Dimensions   => "Dimensions",
        _                      => f.ToString(),
    };
}
