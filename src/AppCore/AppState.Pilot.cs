using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Services.Pilot;

namespace JalraVex.AppCore;

// The Pilot session (signed-in user, companies) and Pilot browsing: the
// active company's catalogs, a catalog's stories as grid tiles
// (PilotCatalogCovers) and a story's assets as remote MediaAssets.
public partial class AppState
{
    [ObservableProperty] private bool _pilotConnected;
    [ObservableProperty] private string? _pilotUserName;
    [ObservableProperty] private List<PilotCompany> _pilotCompanies = new();
    /// <summary>The account's default company: the saved active one when it is still listed, else the first.</summary>
    [ObservableProperty] private int? _pilotDefaultCompanyId;
    /// <summary>The company whose catalogs are browsed.</summary>
    [ObservableProperty] private int? _pilotActiveCompanyId;
    [ObservableProperty] private bool _pilotBrowsing;
    [ObservableProperty] private bool _pilotIsLoading;
    [ObservableProperty] private string? _pilotActiveCatalogName;
    [ObservableProperty] private string? _pilotActiveStoryName;

    /// <summary>The active company's catalogs (the sidebar's Pilot list).</summary>
    public ObservableCollection<PilotCatalog> PilotCatalogs { get; } = new();
    /// <summary>The stories of the open catalog, one grid tile each.</summary>
    public ObservableCollection<PilotStory> PilotCatalogCovers { get; } = new();

    /// <summary>Sets (user and token given) or clears (nulls) the Pilot session and keeps it in
    /// the settings file.</summary>
    public void SetPilotSession(string? user, string? token, List<PilotCompany> companies)
    {
        PilotApiClient.Token = token;
        var s = SettingsService.Load();
        PilotUserName = token is null ? null : user;
        PilotCompanies = token is null ? new List<PilotCompany>() : companies;
        var saved = s.PilotActiveCompanyId;
        PilotDefaultCompanyId = PilotCompanies.Any(c => c.Id == saved) ? saved : PilotCompanies.FirstOrDefault()?.Id;
        PilotActiveCompanyId = PilotDefaultCompanyId;
        PilotConnected = token is not null;

        s.PilotToken = token;
        s.PilotUser = PilotUserName;
        s.PilotCompanies = token is null ? null : JsonSerializer.Serialize(PilotCompanies);
        SettingsService.Save(s);

        PilotCatalogs.Clear();
        if (token is null) PilotStopBrowsing();
        else _ = PilotLoadCatalogsAsync();
    }

    /// <summary>Takes back the session kept in the settings file (start of the program).</summary>
    public void RestorePilotSession()
    {
        var s = SettingsService.Load();
        if (string.IsNullOrEmpty(s.PilotToken)) return;
        List<PilotCompany>? companies = null;
        try { if (s.PilotCompanies is { } json) companies = JsonSerializer.Deserialize<List<PilotCompany>>(json); }
        catch (JsonException) { }
        SetPilotSession(s.PilotUser, s.PilotToken, companies ?? new List<PilotCompany>());
    }

    /// <summary>Lists the active company's catalogs.</summary>
    public async Task PilotLoadCatalogsAsync()
    {
        if (PilotActiveCompanyId is not { } companyId) return;
        try
        {
            var catalogs = await PilotApiClient.GetCatalogsAsync(companyId);
            PilotCatalogs.Clear();
            foreach (var c in catalogs) PilotCatalogs.Add(c);
        }
        catch (Exception ex)
        {
            StatusMessage = "Pilot: " + ex.Message;
        }
    }

    /// <summary>Opens a catalog: its stories become the Pilot grid's tiles.</summary>
    public async Task PilotOpenCatalogAsync(PilotCatalog catalog)
    {
        PilotBrowsing = true;
        PilotActiveStoryName = null;
        PilotIsLoading = true;
        PilotActiveCatalogName = catalog.Name;
        PilotCatalogCovers.Clear();
        try
        {
            var stories = await PilotApiClient.GetStoriesAsync(catalog.Id);
            // A newer catalog opened while this one loaded wins.
            if (PilotActiveCatalogName != catalog.Name) return;
            foreach (var st in stories) PilotCatalogCovers.Add(st);
        }
        catch (Exception ex)
        {
            StatusMessage = "Pilot: " + ex.Message;
        }
        finally
        {
            PilotIsLoading = false;
        }
    }

    /// <summary>Opens a story: its assets replace the library view as remote assets.</summary>
    public async Task PilotLoadStoryAsync(PilotStory story)
    {
        PilotIsLoading = true;
        PilotActiveStoryName = story.Name;
        try
        {
            var items = await PilotApiClient.GetStoryAssetsAsync(story.Id);
            if (PilotActiveStoryName != story.Name) return;
            // Same steps as opening a folder: the story's assets replace the library's.
            ThumbnailService.ResetResident();
            Assets.Clear();
            _clickOrder.Clear();
            _anchor = null;
            foreach (var a in items.Select(ToRemoteAsset)) Assets.Add(a);
            AfterScan();
            SelectionChanged();
            StatusMessage = $"{story.Name}: {Assets.Count} assets";
        }
        catch (Exception ex)
        {
            StatusMessage = "Pilot: " + ex.Message;
            PilotActiveStoryName = null;
        }
        finally
        {
            PilotIsLoading = false;
        }
    }

    /// <summary>Leaves Pilot browsing (a local folder opened, or signed out).</summary>
    public void PilotStopBrowsing()
    {
        PilotBrowsing = false;
        PilotActiveCatalogName = null;
        PilotActiveStoryName = null;
        PilotCatalogCovers.Clear();
    }

    private static MediaAsset ToRemoteAsset(PilotStoryAsset p)
    {
        var ext = Path.GetExtension(p.Filename).TrimStart('.');
        var video = ext.ToLowerInvariant() is "mp4" or "mov" or "m4v" or "avi" or "mkv";
        var when = p.Created ?? DateTime.UtcNow;
        return new MediaAsset
        {
            IsRemote = true,
            RemoteId = p.Id.ToString(),
            RemoteThumbUrl = p.ThumbUrl,
            RemoteBigUrl = p.OriginalUrl,
            FilePath = p.OriginalUrl ?? "",
            Filename = p.Filename,
            FileExtension = ext,
            FileSize = p.FileSize,
            PixelWidth = p.Width,
            PixelHeight = p.Height,
            Created = when,
            LastModified = when,
            ImportDate = when,
            Type = video ? AssetType.Video : AssetType.Photo,
            IptcCaption = p.Caption ?? "",
            IptcHeadline = p.Headline ?? "",
            IptcByline = p.Byline ?? "",
            IptcCredit = p.Credit ?? "",
            IptcCopyright = p.Copyright ?? "",
            IptcCity = p.City ?? "",
            IptcCountryName = p.CountryName ?? "",
            MetadataLoaded = true,
        };
    }
}
