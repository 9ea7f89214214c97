using System;
using System.Collections.Generic;
using System.Text.Json;
using JalraVex.Models;

namespace JalraVex.Services;

// Everything that should outlive a launch: tray contents, window geometry,
// panel layout, Pilot login, that kind of thing. One JSON file in AppData.
public sealed class SessionSettings
{
    public double ThumbnailSize { get; set; } = 160;
    public string? LastFolder { get; set; }
    public string? LastFile { get; set; }
    public bool AutoClearTray { get; set; } = true;
    public string? DisplayMode { get; set; }
    public bool AutoSendEnabled { get; set; } = true;
    // MB: the thumbnail memory cache's ceiling and the thumbnail disk
    // store's ceiling
    public int ThumbnailMemoryCapMb { get; set; } = 2048;
    public int ThumbnailDiskCapMb { get; set; } = 10240;

    /// <summary>
    /// The token is written to the plain JSON settings file like every other field.
    /// </summary>
    public string? PilotToken { get; set; }
    public string? PilotUser { get; set; }
    public string? PilotCompanies { get; set; }
    public List<string>? TrayFiles { get; set; }
    // Favourite folder paths
    public List<string>? FavoritePaths { get; set; }
    public int? PilotActiveCompanyId { get; set; }
    // per-company DAM visibility
    public List<int>? HiddenDamSiteIds { get; set; }
    public string? CaptureCameraId { get; set; }
    public bool CaptureAutoTray { get; set; }

    // Connected VKC: policy mode, recents/pins, the last-used pack path,
    // and a catalog count
    public string? CvkcPolicyMode { get; set; }
    public List<int>? CvkcRecents { get; set; }
    public List<int>? CvkcPinned { get; set; }
    public string? CvkcPackPath { get; set; }
    public int CvkcCatalogCount { get; set; }

    // UI language — a culture code, or null for the default.
    public string? UiLanguage { get; set; }

    // Where to keep the thumbnail disk cache; null = the default location.
    public string? ThumbnailCacheDir { get; set; }

    // App colour scheme.
    public string? AppAppearance { get; set; }

    // Preview canvas background.
    public string? CanvasStyle { get; set; }
    public int? WinX { get; set; }
    public int? WinY { get; set; }
    public int? WinW { get; set; }
    public int? WinH { get; set; }
    public double? SidebarWidth { get; set; }
    public double? DetailWidth { get; set; }

    // Export defaults — format, quality, resize dimension and metadata strip.
    public string ExportDefaultFormat { get; set; } = "jpeg";
    /// <summary>
    /// Quality is on a 0–1 scale. The default 0.92 means 92 %.
    /// </summary>
    public double ExportDefaultQuality { get; set; } = 0.92;
    /// <summary>
    /// 0 is the default here, and it is not treated as a size of zero pixels.
    /// </summary>
    public int ExportDefaultMaxDimension { get; set; } = 0;
    public bool ExportStripMetadata { get; set; } = false;
    // C2PA signing on export — on by default.
    public bool ExportSignC2pa { get; set; } = true;
    // Default rename pattern.
    public string ExportRenamePattern { get; set; } = "{original}";

    // which IPTC templates drive the Details panel
    public IptcPanelConfig? IptcPanelConfig { get; set; }
}

public static class SettingsService
{
    private static readonly string Dir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex");
    private static readonly string FilePath = System.IO.Path.Combine(Dir, "settings.json");
    private static readonly object Gate = new();

    public static SessionSettings Load()
    {
        try
        {
            // A missing or malformed file gives all defaults. A bad file is then overwritten on
            // the next Save.
            if (System.IO.File.Exists(FilePath))
                return JsonSerializer.Deserialize<SessionSettings>(System.IO.File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception) { }
        return new();
    }

    public static void Save(SessionSettings s)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Dir);
                var json = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true });
                // Writing to a temp file and then moving it over the real one means a crash
                // mid-write leaves the old settings intact instead of a truncated file.
                var tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, json);
                // Any failure, in the write or the move, is swallowed. The caller cannot tell
                // whether settings were saved.
                System.IO.File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception) { }
    }
}
