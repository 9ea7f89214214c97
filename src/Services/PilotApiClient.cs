/*
 * Every call builds its message with Request, which joins the base URL, "api/" and the path,
 * attaches the current token and serializes any body with the shared snake_case options. SendAsync
 * sends it on one shared HttpClient and turns a non-success status into an HttpRequestException,
 * and GetJsonAsync deserializes the body into the expected type. The public methods are thin
 * wrappers over this chain. The three that return result records catch every exception and carry
 * its message instead. Token is static state read by each Request, so signing in or out affects
 * all later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using JalraVex.Models;
using JalraVex.Services.Pilot;

namespace JalraVex.Services;

// Client for the Pilot web service: profile and companies, galleries
// (collections), DAM uploads, metadata templates, catalog browsing and C2PA
// enrolment. Plain REST under "{BaseUrl}api/" with JSON bodies (snake_case)
// and the signed-in user's Bearer token. The base URL is FTX_PILOT_URL when
// set, else PilotWebBase.
//
// Failed requests throw HttpRequestException ("HTTP 401: …", StatusCode set),
// except where the callers expect a result object (CreateCollectionAsync,
// UploadAssetAsync, LogoutAsync).
public static class PilotApiClient
{
    public const string PilotWebBase = "https://pilot.example/pilot-beta/";

    /// <summary>The signed-in user's token; null when signed out.</summary>
    public static string? Token { get; set; }

    public static string BaseUrl
    {
        get
        {
            // The variable is read on every access, so a change takes effect on the next request
            // without a restart.
            var url = Environment.GetEnvironmentVariable("FTX_PILOT_URL");
            if (string.IsNullOrWhiteSpace(url)) url = PilotWebBase;
            // A trailing slash is added when missing, so BaseUrl + "api/" never runs two path
            // segments together.
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    /// <summary>
    /// One client serves every request; the five-minute timeout applies to uploads as well as small
    /// JSON calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Property names map to snake_case in both directions, e.g. DisplayName ↔ "display_name";
    /// case-insensitive matching also accepts other casings in replies.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public sealed class MeResult
    {
        public string? DisplayName { get; set; }
        public List<PilotCompany> Companies { get; set; } = new();
    }

    public sealed class PilotCollection
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// On failure CollectionId and ShareUrl are null and Error holds the exception message. On
    /// success Error is null.
    /// </summary>
    public sealed record CreateCollectionResult(bool Success, int? CollectionId, string? ShareUrl, string? Error);

    public sealed record UploadResult(bool Success, string? Error, string? ShareUrl);

    public sealed class PilotTemplate
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public Dictionary<string, string> Fields { get; set; } = new();
        public string? KeywordMode { get; set; }
    }

    public sealed class C2paEnrollResult
    {
        public string? CertificatePem { get; set; }
        public string? SerialNumber { get; set; }
        public string? ExpiresAt { get; set; }
    }

    /// <summary>
    /// Reply shape shared by collection creation and asset upload. Either value may be missing from
    /// the reply.
    /// </summary>
    private sealed class IdAndShare
    {
        public int? Id { get; set; }
        public string? ShareUrl { get; set; }
    }

    internal static HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, BaseUrl + "api/" + path);
        // Without a token the request goes out with no Authorization header.
        if (Token is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), System.Text.Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>Sends the request and returns the body, or throws "HTTP nnn: message".</summary>
    internal static async Task<string> SendAsync(HttpRequestMessage req)
    {
        // The request is disposed once sent, so each message from Request can be sent only once.
        using (req)
        using (var resp = await Http.SendAsync(req))
        {
            var text = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return text;
            string? message = null;
            // The server's "error" string is preferred. A body that isn't JSON, lacks that
            // property or holds a non-string falls back to the reason phrase. For example, 401
            // with {"error":"expired"} gives "HTTP 401: expired".
            try { message = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); }
            catch { }
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {message ?? resp.ReasonPhrase}",
                null, resp.StatusCode);
        }
    }

    internal static async Task<T> GetJsonAsync<T>(HttpRequestMessage req)
    {
        var text = await SendAsync(req);
        // A body of literal JSON null deserializes to null and becomes InvalidDataException rather
        // than a null result.
        return JsonSerializer.Deserialize<T>(text, Json)
            ?? throw new InvalidDataException("Empty answer from Pilot");
    }

    public static Task<MeResult> GetMeAsync() => GetJsonAsync<MeResult>(Request(HttpMethod.Get, "me"));

    /// <summary>Ends the session on the server (best effort) and forgets the token.</summary>
    public static async Task LogoutAsync()
    {
        try
        {
            // A failed logout is only logged, and the token is cleared below in every case.
            if (Token is not null) await SendAsync(Request(HttpMethod.Post, "logout"));
        }
        catch (Exception ex)
        {
            FtxLog.Warn("pilot logout: " + ex.Message);
        }
        Token = null;
    }

    public static Task<List<PilotCollection>> GetCollectionsAsync(int companyId) =>
        GetJsonAsync<List<PilotCollection>>(Request(HttpMethod.Get, $"companies/{companyId}/collections"));

    public static async Task<CreateCollectionResult> CreateCollectionAsync(int companyId, string name, string type)
    {
        try
        {
            // Any failure, HTTP or otherwise, becomes a result with Success false and the
            // exception's message.
            var r = await GetJsonAsync<IdAndShare>(Request(HttpMethod.Post, $"companies/{companyId}/collections",
                new { name, type }));
            return new CreateCollectionResult(true, r.Id, r.ShareUrl, null);
        }
        catch (Exception ex)
        {
            return new CreateCollectionResult(false, null, null, ex.Message);
        }
    }

    /// <summary>Multipart upload of the asset's file with its IPTC fields. Failures come back in
    /// the result.</summary>
    public static async Task<UploadResult> UploadAssetAsync(MediaAsset asset, int? companyId, int? collectionId, string? routing)
    {
        try
        {
            // The IPTC fields go along, so they are read first when nothing has shown them yet.
            if (!asset.MetadataLoaded && !asset.IsRemote) await MetadataService.ReadMetadataAsync(asset);
            // The file stream is passed to StreamContent, so it must stay open until the request
            // has been sent below.
            await using var file = File.OpenRead(asset.FilePath);
            using var form = new MultipartFormDataContent();
            var fileContent = new StreamContent(file);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "file", asset.Filename);
            void Field(string name, string? value)
            {
                // Null or empty values are left out of the form entirely. For example, a null
                // companyId sends no company_id part.
                if (!string.IsNullOrEmpty(value)) form.Add(new StringContent(value), name);
            }
            Field("filename", asset.Filename);
            Field("company_id", companyId?.ToString());
            Field("collection_id", collectionId?.ToString());
            Field("routing", routing);
            Field("object_name", asset.IptcObjectName);
            Field("caption", asset.IptcCaption);
            Field("headline", asset.IptcHeadline);
            Field("byline", asset.IptcByline);
            Field("credit", asset.IptcCredit);
            Field("copyright", asset.IptcCopyright);
            Field("source", asset.IptcSource);
            Field("city", asset.IptcCity);
            Field("country_name", asset.IptcCountryName);
            // Request is called without a body, and the multipart form is set afterwards, so this
            // call is not sent as JSON.
            var req = Request(HttpMethod.Post, "assets");
            req.Content = form;
            var r = await GetJsonAsync<IdAndShare>(req);
            // Only the share URL is passed back; the returned Id is not used.
            return new UploadResult(true, null, r.ShareUrl);
        }
        catch (Exception ex)
        {
            return new UploadResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Awaiting inside adds no handling: errors still surface as exceptions to the caller.
    /// </summary>
    public static async Task<List<PilotTemplate>> GetTemplatesAsync(int companyId) =>
        await GetJsonAsync<List<PilotTemplate>>(Request(HttpMethod.Get, $"companies/{companyId}/templates"));

    /// <summary>
    /// The certificate PEM, serial number and expiry come back as the server's strings, unparsed.
    /// </summary>
    public static Task<C2paEnrollResult> EnrollC2paAsync(string csrPem, string deviceId, string deviceName, string platform) =>
        GetJsonAsync<C2paEnrollResult>(Request(HttpMethod.Post, "c2pa/enroll",
            new { csr_pem = csrPem, device_id = deviceId, device_name = deviceName, platform }));

    // ---- catalog browsing ----------------------------------------------------

    public static Task<List<PilotCatalog>> GetCatalogsAsync(int companyId) =>
        GetJsonAsync<List<PilotCatalog>>(Request(HttpMethod.Get, $"companies/{companyId}/catalogs"));

    public static Task<List<PilotStory>> GetStoriesAsync(int catalogId) =>
        GetJsonAsync<List<PilotStory>>(Request(HttpMethod.Get, $"catalogs/{catalogId}/stories"));

    public static Task<List<PilotStoryAsset>> GetStoryAssetsAsync(int storyId) =>
        GetJsonAsync<List<PilotStoryAsset>>(Request(HttpMethod.Get, $"stories/{storyId}/assets"));
}
