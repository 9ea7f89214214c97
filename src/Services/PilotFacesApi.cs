using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalraVex.Services;

// Pilot's face-recognition calls (DAM sites, identify, person upsert). Same
// base URL and token as PilotApiClient. Errors are HttpRequestExceptions whose
// message starts "HTTP nnn"; "HTTP 402" with the server's "Facial Recognition
// Package" text means the company has not bought the package.
public static class PilotFacesApi
{
    public sealed class DamSite
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string? Name { get; set; }
    }

    public sealed class FaceCropRequest
    {
        public string ClusterId { get; set; } = "";
        public byte[] Crop { get; set; } = Array.Empty<byte>();
        public byte[]? SourceImage { get; set; }
        public SkiaSharp.SKRect? FaceBboxNormalized { get; set; }
        public string? SourceFilename { get; set; }
    }

    public sealed class FaceMatch
    {
        public string Name { get; set; } = "";
        public int? PersonId { get; set; }
        public string? Source { get; set; }
        public double Confidence { get; set; }
    }

    public sealed class FaceCandidate
    {
        public string Name { get; set; } = "";
        public double Confidence { get; set; }
    }

    public sealed class FaceIdentifyResult
    {
        public string ClusterId { get; set; } = "";
        public FaceMatch? Match { get; set; }
        public List<FaceCandidate>? Candidates { get; set; }
    }

    public sealed class FaceIdentifyStats
    {
        public int MatchesLocal { get; set; }
        public int MatchesAws { get; set; }
        public double AwsCostEstimateUsd { get; set; }
    }

    public sealed class FaceIdentifyResponse
    {
        public List<FaceIdentifyResult> Results { get; set; } = new();
        public FaceIdentifyStats Stats { get; set; } = new();
    }

    public sealed class UpsertPersonResponse
    {
        public int? PersonId { get; set; }
    }

    public static Task<List<DamSite>> GetDamSitesAsync() =>
        PilotApiClient.GetJsonAsync<List<DamSite>>(PilotApiClient.Request(HttpMethod.Get, "faces/sites"));

    public static Task<FaceIdentifyResponse> IdentifyFacesAsync(int siteId, IReadOnlyList<FaceCropRequest> crops,
        string mode, double threshold, bool allowAws)
    {
        var faces = crops.Select(c => new
        {
            cluster_id = c.ClusterId,
            crop = Convert.ToBase64String(c.Crop),
            source_image = c.SourceImage is { Length: > 0 } s ? Convert.ToBase64String(s) : null,
            bbox = c.FaceBboxNormalized is { } b ? new[] { b.Left, b.Top, b.Right, b.Bottom } : null,
            source_filename = c.SourceFilename,
        }).ToList();
        return PilotApiClient.GetJsonAsync<FaceIdentifyResponse>(PilotApiClient.Request(HttpMethod.Post,
            $"faces/sites/{siteId}/identify", new { mode, threshold, allow_aws = allowAws, faces }));
    }

    public static Task<UpsertPersonResponse> UpsertPersonAsync(int siteId, string name, byte[] crop, string type,
        IReadOnlyDictionary<string, string>? characteristics, int? wrongPersonId) =>
        PilotApiClient.GetJsonAsync<UpsertPersonResponse>(PilotApiClient.Request(HttpMethod.Post,
            $"faces/sites/{siteId}/persons", new
            {
                name, crop = Convert.ToBase64String(crop), type, characteristics, wrong_person_id = wrongPersonId,
            }));
}
