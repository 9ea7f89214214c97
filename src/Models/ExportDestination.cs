using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalraVex.Models;

/// <summary>Kind of a send destination; AirGallery is the label of PilotMiniDam.</summary>
public enum DestinationType { Folder, Ftp, PilotMiniDam, PilotDam }

/// <summary>Photo output format; the editor's pills cast their index, so the order is fixed.</summary>
public enum ExportFormat { Jpeg, Tiff, Png, Heic, Dng, Original }

/// <summary>Video output codec (pill order).</summary>
public enum VideoFormat { Original, H264, Hevc }

/// <summary>Video output size (pill order).</summary>
public enum VideoResolution { Original, UHD4K, FullHD1080p, HD720p }

/// <summary>Video output quality (pill order).</summary>
public enum VideoQuality { High, Medium, Low }

/// <summary>
/// One place the tray is sent to, with the processing applied on the way. Stored as one JSON
/// file per destination by DestinationStorage.
/// </summary>
public partial class ExportDestination : ObservableObject
{
    /// <summary>Also the storage file name, so it stays a plain file-name fragment.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [ObservableProperty] private int _sortOrder;
    public DateTime ModifiedDate { get; set; }
    public string Name { get; set; } = "";
    public DestinationType Type { get; set; }
    [ObservableProperty] private bool _isEnabled = true;

    public string FolderPath { get; set; } = "";
    public bool CreateSubfolder { get; set; }
    public string SubfolderName { get; set; } = "";

    public string FtpHost { get; set; } = "";
    public int FtpPort { get; set; } = 21;
    public string FtpUsername { get; set; } = "";
    public string FtpPassword { get; set; } = "";
    public string FtpRemotePath { get; set; } = "/";
    public bool FtpUseSftp { get; set; }

    public int? PilotCompanyId { get; set; }
    public int? PilotCollectionId { get; set; }
    public string? PilotRouting { get; set; }

    public double Quality { get; set; } = 0.92;
    public int? MaxDimension { get; set; }
    public bool IncludeMetadata { get; set; } = true;
    public bool StripGps { get; set; }
    public bool ApplyAutoAdjust { get; set; }
    public bool SignC2pa { get; set; } = true;
    public bool AttachXmpSidecar { get; set; }
    public bool RenameEnabled { get; set; }
    public string RenamePattern { get; set; } = "{original}";
    public int SequenceStart { get; set; } = 1;
    public ExportFormat Format { get; set; }
    public VideoFormat VideoFormat { get; set; }
    public VideoResolution VideoResolution { get; set; }
    public VideoQuality VideoQuality { get; set; }
    public Guid? TemplateId { get; set; }

    public string TypeLabel => Type switch
    {
        DestinationType.Folder => "Folder",
        DestinationType.Ftp => "FTP",
        DestinationType.PilotMiniDam => "AirGallery",
        _ => "Pilot DAM",
    };

    /// <summary>One line under the name: where it goes and what is done on the way.</summary>
    public string Summary => (Type switch
    {
        DestinationType.Folder => FolderPath,
        DestinationType.Ftp => $"{FtpHost}:{FtpPort}{FtpRemotePath}",
        _ => PilotCompanyId?.ToString() ?? "",
    }) + (Format == ExportFormat.Original ? "" : " · " + Format.ToString().ToUpperInvariant())
       + (MaxDimension is { } m ? $" · ≤{m}px" : "");
}
