/*
 * Tests the app's Pilot features against a local Python stub server that the PilotStandIn fixture
 * starts once for the class. The features covered are callback sign-in and sign-out, uploads from
 * the Send to Pilot window and from an export destination, upload errors, template sync and
 * catalog browsing. Tests seed the server through its _admin endpoints and inspect what it
 * received through _admin/state. Most tests begin with SignInAsync, which registers a fresh token
 * and waits for AppState.Shared to report a connection. Because that state and
 * PilotApiClient.Token are process-wide, tests clear the tray, destinations and token when they
 * finish.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Views;
using JalraVex.Views.Pilot;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>The Pilot stand-in (stubs/pilot-server) on a free 127.0.0.1 port for the class.</summary>
public sealed class PilotStandIn : IDisposable
{
    /// <summary>
    /// The stub server process, kept so Dispose can kill it.
    /// </summary>
    private readonly Process _server;
    public string Url { get; }
    /// <summary>
    /// One HttpClient is shared by every fixture instance for the admin calls.
    /// </summary>
    private static readonly HttpClient Http = new();

    public PilotStandIn()
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { TestEnv.Stub("pilot-server/pilot_server.py"), "--port", "0" })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        // stderr is drained and discarded asynchronously so a full pipe cannot block the server.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        var line = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
        Url = line.Split(' ').First(w => w.StartsWith("http://"));
        // The URL is set as FTX_PILOT_URL for the whole test process before any test in the class
        // runs.
        Environment.SetEnvironmentVariable("FTX_PILOT_URL", Url);
    }

    /// <summary>
    /// Uses GET when body is null and otherwise POSTs the body as JSON to Url + "_admin/" + call.
    /// No slash is inserted, so Url must end with one, as the share/ check below also assumes. The
    /// reply is parsed as JSON whatever its status code.
    /// </summary>
    public async Task<JsonElement> AdminAsync(string call, object? body = null)
    {
        var resp = body is null
            ? await Http.GetAsync(Url + "_admin/" + call)
            : await Http.PostAsync(Url + "_admin/" + call, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Killing the process ends the server once the class's tests are done.
    /// </summary>
    public void Dispose() => _server.Kill();
}

/// <summary>
/// Tests in the "Pilot session" collection do not run in parallel with each other, since they share
/// one signed-in session.
/// </summary>
[Collection("Pilot session")]
public class PilotTests : IClassFixture<PilotStandIn>
{
    private readonly PilotStandIn _pilot;
    private readonly AppState _state = AppState.Shared;

    public PilotTests(PilotStandIn pilot) => _pilot = pilot;

    /// <summary>
    /// Unlike the metadata helper, this one polls up to 500 times at 20 ms (about ten seconds) and
    /// fails the test if the condition still does not hold.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    /// <summary>Signs in by the callback link with a fresh token the stand-in knows.</summary>
    private async Task SignInAsync()
    {
        // A new token per sign-in keeps each test independent of tokens an earlier test has logged
        // out.
        var token = Guid.NewGuid().ToString("N");
        await _pilot.AdminAsync("tokens", new { token });
        // Clearing the session first makes PilotConnected false, so the wait below passes only
        // once this callback has connected.
        _state.SetPilotSession(null, null, new List<PilotCompany>());
        PilotWebAuth.HandleCallback($"jalravex-port://auth?token={token}&user_name=Tester");
        await Until(() => _state.PilotConnected);
    }

    private static MediaAsset Photo(string name, string caption)
    {
        var path = Path.Combine(Path.GetTempPath(), "jalravex-pilot-" + Guid.NewGuid().ToString("N") + "-" + name);
        using (var bmp = new SKBitmap(320, 200))
        {
            bmp.Erase(SKColors.Orange);
            using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 80);
            File.WriteAllBytes(path, data.ToArray());
        }
        // The caption lives in the file only: the upload reads what nothing has shown yet.
        using (var p = Process.Start("exiftool", new[] { "-q", "-overwrite_original", "-IPTC:Caption-Abstract=" + caption, path })!)
            p.WaitForExit();
        return new MediaAsset { FilePath = path, Filename = name, FileExtension = "jpg", Type = AssetType.Photo };
    }

    [AvaloniaFact]
    public async Task Sign_in_by_callback_connects_with_the_stand_ins_companies_and_sign_out_ends_the_session()
    {
        await SignInAsync();
        // The status names "Pilot Tester", not the "Tester" sent in the link. Both companies and
        // the default company id 1 come from the stub server's data.
        Assert.Equal("Connected to Pilot as Pilot Tester", _state.StatusMessage);
        Assert.Equal(new[] { "Demo Newsroom", "Second Agency" }, _state.PilotCompanies.Select(c => c.Name));
        Assert.Equal(1, _state.PilotDefaultCompanyId);

        // The token is saved before logout so it can be replayed below.
        var token = PilotApiClient.Token;
        await PilotApiClient.LogoutAsync();
        _state.SetPilotSession(null, null, new List<PilotCompany>());
        Assert.False(_state.PilotConnected);
        Assert.Null(PilotApiClient.Token);
        // The stand-in forgot the token too.
        PilotApiClient.Token = token;
        // Replaying the old token must get a 401 from the server, which surfaces as an
        // HttpRequestException carrying the status code.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(PilotApiClient.GetMeAsync);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
        // Reset so later tests start with no token.
        PilotApiClient.Token = null;
    }

    /// <summary>
    /// Each link lacks one requirement: the right scheme, the auth host, a token, or any link form
    /// at all. None of them may set a token.
    /// </summary>
    [Theory]
    [InlineData("https://auth?token=abc")]
    [InlineData("jalravex-port://other?token=abc")]
    [InlineData("jalravex-port://auth?user_name=abc")]
    [InlineData("not a link")]
    public void Links_that_are_not_a_Pilot_sign_in_are_ignored(string link)
    {
        PilotApiClient.Token = null;
        PilotWebAuth.HandleCallback(link);
        Assert.Null(PilotApiClient.Token);
    }

    [AvaloniaFact]
    public async Task Send_to_Pilot_window_uploads_the_tray_into_the_picked_gallery()
    {
        await SignInAsync();
        // The gallery gets a unique "Window …" name so the picker can find it among galleries
        // other tests left on the server.
        var gallery = await PilotApiClient.CreateCollectionAsync(1, "Window " + Guid.NewGuid().ToString("N")[..6], "gallery");
        Assert.True(gallery.Success);
        Assert.StartsWith(_pilot.Url + "share/", gallery.ShareUrl);
        var photos = new[] { Photo("a.jpg", "First caption"), Photo("b.jpg", "Second caption") };
        _state.Tray.Clear();
        foreach (var p in photos) _state.Tray.Add(p);
        try
        {
            var window = new SendToPilotWindow();
            window.Show();
            var pickers = window.GetLogicalDescendants().OfType<ComboBox>().ToList();
            // The second combo box is taken as the gallery list. It fills asynchronously, so the
            // test waits for more than one entry and then selects the new gallery by its name
            // prefix.
            await Until(() => pickers[1].ItemCount > 1);
            pickers[1].SelectedIndex = pickers[1].Items.Cast<string>().ToList().FindIndex(s => s.StartsWith("Window "));
            // The send button is found by the ⬆ text in its label.
            var send = window.GetLogicalDescendants().OfType<Button>()
                .First(b => b.Content is StackPanel sp && sp.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("⬆") == true));
            Assert.True(send.IsEnabled);
            // Raising Click runs the same handler a user click would. The upload continues in the
            // background, so the test polls until both photos are Sent.
            send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => photos.All(p => p.SendStatus == SendStatus.Sent));

            // Uploads are filtered to this gallery's id because the server keeps uploads from
            // every earlier test.
            var uploads = (await _pilot.AdminAsync("state")).GetProperty("uploads").EnumerateArray()
                .Where(u => u.GetProperty("collection_id").GetInt32() == gallery.CollectionId).ToList();
            // Each caption exists only in the file (written by exiftool in Photo), so this proves
            // the upload reads metadata from disk and that uploads arrive in tray order.
            Assert.Equal(new[] { "a.jpg:First caption", "b.jpg:Second caption" },
                uploads.Select(u => u.GetProperty("filename").GetString() + ":" + u.GetProperty("fields").GetProperty("caption").GetString()));
            // With no routing chosen in the window, uploads are expected to arrive routed as
            // "incoming".
            Assert.All(uploads, u => Assert.Equal("incoming", u.GetProperty("routing").GetString()));
            Assert.Contains(_state.SendLog, e => e.Filename == "b.jpg" && e.Success);
            window.Close();
        }
        finally { _state.Tray.Clear(); }
    }

    [AvaloniaFact]
    public async Task Pilot_destination_fails_while_signed_out_and_uploads_once_signed_in()
    {
        var photo = Photo("dest.jpg", "Via destination");
        var dest = new ExportDestination { Name = "Pilot DAM test", Type = DestinationType.PilotDam, PilotRouting = "dam" };
        _state.Tray.Clear();
        _state.Tray.Add(photo);
        _state.Destinations.Add(dest);
        try
        {
            // With a signed-out session, the send must log "Not signed in to Pilot" and mark the
            // photo Failed rather than throw.
            _state.SetPilotSession(null, null, new List<PilotCompany>());
            await SendService.SendTrayAsync();
            Assert.Contains(_state.SendLog, e => e.Destination == dest.Name && !e.Success && e.Error == "Not signed in to Pilot");
            Assert.Equal(SendStatus.Failed, photo.SendStatus);

            // After sign-in the same tray item is sent again, and the destination's "dam" routing
            // and default company 1 must reach the server.
            await SignInAsync();
            await SendService.SendTrayAsync();
            var uploads = (await _pilot.AdminAsync("state")).GetProperty("uploads").EnumerateArray();
            Assert.Contains(uploads, u => u.GetProperty("filename").GetString() == "dest.jpg"
                                          && u.GetProperty("routing").GetString() == "dam" && u.GetProperty("company_id").GetInt32() == 1);
        }
        finally
        {
            _state.Destinations.Remove(dest);
            _state.Tray.Clear();
        }
    }

    [AvaloniaFact]
    public async Task Upload_failures_come_back_in_the_result()
    {
        await SignInAsync();
        // A missing local file comes back as Success false with an error text, not as an
        // exception.
        var missing = await PilotApiClient.UploadAssetAsync(new MediaAsset { FilePath = "/nonexistent/x.jpg", Filename = "x.jpg" }, 1, null, null);
        Assert.False(missing.Success);
        Assert.NotNull(missing.Error);
        // An unknown gallery id does the same, and the error carries the server's HTTP status and
        // its reply text.
        var unknownGallery = await PilotApiClient.UploadAssetAsync(Photo("c.jpg", ""), 1, 999999, null);
        Assert.False(unknownGallery.Success);
        Assert.Equal("HTTP 404: No such gallery", unknownGallery.Error);
    }

    [AvaloniaFact]
    public async Task Template_sync_creates_then_updates_the_local_template()
    {
        await SignInAsync();
        // Seeds a template with one upper-case field key, a keyword list with uneven spacing and
        // an unknown key.
        await _pilot.AdminAsync("templates", new { company_id = 1, id = 777, name = "Sync Test", keyword_mode = "REPLACE",
            fields = new Dictionary<string, string> { ["IPTCCREDIT"] = "Stand-in", ["keywords"] = "a,b , c", ["unknownKey"] = "x" } });
        // The first sync creates the local template. Keywords are normalised to "a, b, c", REPLACE
        // maps to Replace, and the unknown key is counted as ignored.
        var first = await PilotTemplateSync.SyncAsync(1);
        try
        {
            Assert.Null(first.Error);
            var t = TemplateStorage.LoadAll().Single(x => x.PilotId == 777);
            Assert.Equal(("Sync Test", "Stand-in", "a, b, c", TemplateKeywordMode.Replace), (t.Name, t.Credit, t.Keywords, t.Mode));
            Assert.True(first.Ignored >= 1);

            // A second sync must update the template, not add another, so exactly one local
            // template keeps PilotId 777.
            var second = await PilotTemplateSync.SyncAsync(1);
            Assert.Equal(0, second.Added);
            Assert.Single(TemplateStorage.LoadAll(), x => x.PilotId == 777);
        }
        finally
        {
            // Deletes local templates with PilotId 777 or 101 so the template store is not left
            // holding synced entries.
            foreach (var t in TemplateStorage.LoadAll().Where(x => x.PilotId is 777 or 101)) TemplateStorage.Delete(t);
        }
    }

    [AvaloniaFact]
    public async Task A_catalogs_stories_become_tiles_and_a_story_opens_into_remote_assets()
    {
        await SignInAsync();
        // Catalogs load by themselves after sign-in, so the test waits for them.
        await Until(() => _state.PilotCatalogs.Count > 0);
        // The grid view exists before the catalog opens and is expected to show one tile per story
        // cover in its WrapPanel.
        var grid = new PilotGridView();
        await _state.PilotOpenCatalogAsync(_state.PilotCatalogs.First(c => c.Name == "Sports"));
        Assert.True(_state.PilotBrowsing);
        Assert.Equal(new[] { "Match Day", "Training Camp", "Press Conference" }, _state.PilotCatalogCovers.Select(s => s.Name));
        Assert.Equal(3, grid.GetLogicalDescendants().OfType<WrapPanel>().Single().Children.Count);

        // Loading the first story replaces Assets with six remote items served by the stub server.
        await _state.PilotLoadStoryAsync(_state.PilotCatalogCovers[0]);
        Assert.Equal("Match Day", _state.PilotActiveStoryName);
        Assert.Equal(6, _state.Assets.Count);
        var first = _state.Assets[0];
        Assert.True(first.IsRemote);
        // The thumbnail URL is fetched and decoded directly; it is expected to be 384 pixels wide,
        // and the big URL to end with "original-" and the remote id.
        using var thumb = SKBitmap.Decode(await new HttpClient().GetByteArrayAsync(first.RemoteThumbUrl));
        Assert.Equal(384, thumb.Width);
        Assert.EndsWith("original-" + first.RemoteId, first.RemoteBigUrl);

        // Full view shows the stand-in's larger render in place of the thumbnail.
        var view = new PhotoEditView();
        _state.Select(first);
        _state.DisplayMode = DisplayMode.Full;
        // Full mode counts as done once an Image shows a source other than the asset's Thumbnail.
        await Until(() => view.GetLogicalDescendants().OfType<Image>().Any(i => i.Source is { } shown && shown != first.Thumbnail));
        // Grid mode and the end of browsing restore the shared state for later tests.
        _state.DisplayMode = DisplayMode.Grid;
        _state.PilotStopBrowsing();
    }
}
