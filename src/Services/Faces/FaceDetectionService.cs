using System.IO;
using JalraVex.AppCore;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;

namespace JalraVex.Services.Faces;

/// <summary>
/// Person-discovery on the local machine. Detection is SCRFD (<see cref="ScrfdDetector"/>);
/// identity is ArcFace (<see cref="ArcFaceEmbedder"/>) over the five-landmark
/// alignment. Nothing about faces leaves the machine.
/// </summary>
public static class FaceDetectionService
{
    // Minimum SCRFD score for a detection to be kept.
    private const float ScrfdScoreThreshold = 0.35f;

    /// <summary>
    /// Minimum cosine similarity between a faceprint and a cluster's centroid
    /// for the face to join that cluster.
    /// </summary>
    public const float ClusterThreshold = 0.42f;

    /// <summary>
    /// Never reset, so cluster ids are not reused across calls to Cluster within the process.
    /// </summary>
    private static int _clusterSeq;

    /// <summary>
    /// Called first by both detection entry points, so no file is read unless the pilot is
    /// connected. Cluster does not call it.
    /// </summary>
    private static void RequirePilot()
    {
        if (!AppState.Shared.PilotConnected)
            throw new PilotLoginRequiredException();
    }

    /// <summary>
    /// Detect faces in a single image — the preview's per-image control.
    /// Discarded ones (bad pose, background dominance) are omitted.
    /// </summary>
    public static async Task<List<DetectedFace>> DetectFacesInFileAsync(string path)
    {
        RequirePilot();
        var result = await Task.Run(() => DetectInImage(path));
        Console.WriteLine($"[FTX-Faces] detect single: {Path.GetFileName(path)} → {result.Faces.Count} faces " +
                          $"(skip pose={result.SkippedPose} dom={result.SkippedDominance})");
        return result.Faces;
    }

    public static async Task<List<DetectedFace>> DetectFacesInFolderAsync(
        string folder, Action<int, int>? progress = null)
    {
        RequirePilot();
        // Only the folder's top level is searched. Extensions are lower-cased before lookup, so
        // "PHOTO.JPG" matches. The ordinal sort fixes the face order that Cluster depends on.
        var files = System.IO.Directory.EnumerateFiles(folder)
            .Where(f => DefaultExtensions.Contains(Path.GetExtension(f).TrimStart('.').ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (files.Count == 0)
        {
            Console.WriteLine($"[FTX-Faces] detect: 0 images in {Path.GetFileName(folder)}");
            return [];
        }
        Console.WriteLine($"[FTX-Faces] detect: backend=scrfd folder={Path.GetFileName(folder)} total={files.Count}");

        var all = new List<DetectedFace>();
        int processed = 0, skippedPose = 0, skippedDominance = 0;
        // Files are processed one at a time. Progress is reported for every file, including ones
        // that fail to decode or have no faces.
        foreach (var file in files)
        {
            var r = await Task.Run(() => DetectInImage(file));
            all.AddRange(r.Faces);
            skippedPose += r.SkippedPose;
            skippedDominance += r.SkippedDominance;
            processed++;
            progress?.Invoke(processed, files.Count);
        }
        Console.WriteLine($"[FTX-Faces] detect done: {all.Count} subject faces from {files.Count} images " +
                          $"(skip pose={skippedPose} dom={skippedDominance})");
        return all;
    }

    /// <summary>
    /// Greedy grouping over the embeddings: a face joins the cluster whose
    /// running centroid is most similar, if that cosine similarity reaches
    /// <paramref name="threshold"/>; otherwise it starts a new cluster.
    /// Clusters are returned largest first.
    /// </summary>
    public static List<FaceCluster> Cluster(List<DetectedFace> faces, float threshold = ClusterThreshold)
    {
        var clusters = new List<FaceCluster>();
        // Each centroid starts as the face's own vector, which was L2-normalised at detection.
        var centroids = new List<float[]>(); // unit-normalised running centroids

        foreach (var face in faces)
        {
            var vec = ArcFaceEmbedder.UnpackEmbedding(face.FacePrint);
            // An empty faceprint is left out of every cluster but still counts in the logged face
            // total.
            if (vec.Length == 0) continue;

            int best = -1;
            float bestCos = -1f;
            for (int i = 0; i < centroids.Count; i++)
            {
                float cos = ArcFaceEmbedder.CosineSimilarity(vec, centroids[i]);
                if (cos > bestCos) { bestCos = cos; best = i; }
            }

            // best is -1 only while there are no centroids. The result depends on input order,
            // because a face can only join clusters created before it.
            if (best >= 0 && bestCos >= threshold)
            {
                // n is the size before adding, which UpdateCentroid needs as the weight of the old
                // centroid.
                int n = clusters[best].Faces.Count;
                clusters[best].Faces.Add(face);
                centroids[best] = UpdateCentroid(centroids[best], n, vec);
            }
            else
            {
                var cluster = new FaceCluster { Id = $"local-cluster-{_clusterSeq++}" };
                cluster.Faces.Add(face);
                clusters.Add(cluster);
                centroids.Add(vec);
            }
        }

        // List.Sort is not stable, so clusters of equal size may come back in any order.
        clusters.Sort((a, b) => b.Faces.Count.CompareTo(a.Faces.Count));
        Console.WriteLine($"[FTX-Faces] cluster: {faces.Count} faces → {clusters.Count} people " +
                          $"(threshold={threshold})");
        return clusters;
    }

    /// <summary>
    /// Weighted mean, then renormalised. For example, n=3, current[i]=0.5, newVec[i]=0.1 gives
    /// (3·0.5+0.1)/4 = 0.4 before normalising.
    /// </summary>
    private static float[] UpdateCentroid(float[] current, int n, float[] newVec)
    {
        var merged = new float[current.Length];
        float denom = n;
        for (int i = 0; i < current.Length; i++)
            merged[i] = (denom * current[i] + newVec[i]) / (denom + 1);
        return ArcFaceEmbedder.L2Normalize(merged);
    }

    private static ImageResult DetectInImage(string path)
    {
        using var bitmap = LoadUprightBitmap(path);
        if (bitmap is null)
        {
            Console.WriteLine($"[FTX-Faces] skip: {Path.GetFileName(path)} — decode failed");
            return new ImageResult([], 0, 0);
        }
        // Read even when no face is found, because it comes from the file rather than from the
        // pixels.
        var captureDate = CaptureDateFor(path);

        List<ScrfdDetector.Detection> detections;
        try { detections = ScrfdDetector.Detect(bitmap, ScrfdScoreThreshold); }
        catch (Exception ex)
        {
            Console.WriteLine($"[FTX-Faces] skip: {Path.GetFileName(path)} — scrfd error: {ex.Message}");
            return new ImageResult([], 0, 0);
        }
        if (detections.Count == 0) return new ImageResult([], 0, 0);

        // Pose gate before cropping.
        var poseOk = new List<ScrfdDetector.Detection>();
        int skippedPose = 0;
        foreach (var det in detections)
        {
            if (IsPoseUsable(det.Landmarks, det.Bbox)) poseOk.Add(det);
            else skippedPose++;
        }
        if (poseOk.Count == 0) return new ImageResult([], skippedPose, 0);

        // Background-dominance gate: keep faces whose area is at least 40 % of
        // the image's largest face, so background faces don't become clusters.
        var subjects = PickSubjects(poseOk);
        int skippedDominance = poseOk.Count - subjects.Count;

        var result = new List<DetectedFace>();
        var bounds = new SKRect(0, 0, bitmap.Width, bitmap.Height);
        // An encode failure leaves an empty array, and the faces are still kept.
        var sourceJpeg = JpegResized(bitmap, 2048, 92) ?? [];

        foreach (var det in subjects)
        {
            // Inflate adds 30 % of the width and height on each side. A 100×100 box grows to
            // 160×160 before clipping.
            var padded = ExpandRect(det.Bbox, 0.3f, bounds);
            var squared = SquarePad(padded, bounds);

            // Report subjects whose padded crop overlaps other subject faces.
            int neighbours = subjects.Count(other =>
                other.Bbox != det.Bbox && other.Bbox.IntersectsWith(squared));
            if (neighbours > 0)
                Console.WriteLine($"[FTX-Faces] WARN {Path.GetFileName(path)}: face at " +
                    $"{(int)det.Bbox.Left},{(int)det.Bbox.Top} ({(int)det.Bbox.Width}×{(int)det.Bbox.Height}) — " +
                    $"padded crop swallowed {neighbours} neighbour face(s).");

            float[] vec;
            try { vec = ArcFaceEmbedder.L2Normalize(ArcFaceEmbedder.Embed(bitmap, det.Landmarks)); }
            catch (Exception ex)
            {
                Console.WriteLine($"[FTX-Faces] embed failed on {Path.GetFileName(path)}: {ex.Message}");
                // A face that fails to embed is dropped without being counted in either skip
                // total.
                continue;
            }

            var crop = CropAndEncode(bitmap, squared, 320, 85);
            // Same for a failed crop: the face is dropped and not counted.
            if (crop is null) continue;

            result.Add(new DetectedFace
            {
                SourcePath = path,
                CropData = crop,
                SourceImageData = sourceJpeg,
                SourceImageWidth = bitmap.Width,
                SourceImageHeight = bitmap.Height,
                FacePrint = ArcFaceEmbedder.PackEmbedding(vec),
                DetectionMethod = "scrfd",
                TightBbox = det.Bbox,
                Bbox = squared,
                CaptureDate = captureDate,
            });
        }

        return new ImageResult(result, skippedPose, skippedDominance);
    }

    /// <summary>
    /// Decode with the EXIF origin applied, so SCRFD sees the picture the viewer shows.
    /// </summary>
    public static SKBitmap? LoadUprightBitmap(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null) return null;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var src = SKBitmap.Decode(codec, info);
            // Coordinates from SCRFD are therefore in upright-image pixels, and the stored boxes
            // use the same space.
            return src is null ? null : ImageDecoder.ApplyOriginPublic(src, codec.EncodedOrigin);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Pose gate: an eye gap above 0.1×bbox.Width, eye tilt ≤0.5 of that gap,
    /// eyes in the upper 65 % of the box and above the mouth ⇒ usable.
    /// </summary>
    private static bool IsPoseUsable(Landmarks5 lm, SKRect bbox)
    {
        // Image Y grows downward, and a mirrored landmark order makes eyeGap negative. A negative
        // gap fails the first test.
        float eyeGap = lm.RightEye.X - lm.LeftEye.X;
        float tilt = Math.Abs(lm.RightEye.Y - lm.LeftEye.Y);
        // With bbox width 200, the eyes must be more than 20 px apart. With a 40 px gap, a
        // vertical offset over 20 px is rejected.
        if (eyeGap <= bbox.Width * 0.1f) return false;
        if (tilt / Math.Abs(eyeGap) > 0.5f) return false;

        var eyeY = (lm.LeftEye.Y + lm.RightEye.Y) / 2f;
        // With bbox Top 100 and Height 200, the eye line must be at or above y=230.
        if (eyeY > bbox.Top + bbox.Height * 0.65f) return false;
        var mouthY = (lm.LeftMouthCorner.Y + lm.RightMouthCorner.Y) / 2f;
        return mouthY >= eyeY;
    }

    private static List<ScrfdDetector.Detection> PickSubjects(List<ScrfdDetector.Detection> dets)
    {
        if (dets.Count == 0) return [];
        // Sort descending by bbox area.
        var sorted = dets.OrderByDescending(d => d.Bbox.Width * d.Bbox.Height).ToList();
        // The largest face always passes its own test, so the result is non-empty whenever the
        // input is. Largest 100×100 gives minArea 4000, so a 60×70 face (4200) is kept.
        float dominantArea = sorted[0].Bbox.Width * sorted[0].Bbox.Height;
        float minArea = dominantArea * 0.4f;
        return sorted.Where(d => d.Bbox.Width * d.Bbox.Height >= minArea).ToList();
    }

    public static SKRect ExpandRect(SKRect rect, float ratio, SKRect bounds)
    {
        var expanded = SKRect.Inflate(rect, rect.Width * ratio, rect.Height * ratio);
        expanded.Intersect(bounds);
        return expanded;
    }

    /// <summary>
    /// Square up by growing the shorter axis around the center, shifted to stay
    /// inside <paramref name="bounds"/>. Used only for the display crop, never
    /// for embedding.
    /// </summary>
    public static SKRect SquarePad(SKRect rect, SKRect bounds)
    {
        // A 100×160 rect becomes 160×160 around the same centre. The final Intersect can leave it
        // non-square if the side exceeds the image.
        float side = Math.Max(rect.Width, rect.Height);
        float cx = rect.MidX, cy = rect.MidY;
        var padded = new SKRect(cx - side / 2, cy - side / 2, cx + side / 2, cy + side / 2);
        if (padded.Left < 0) padded.Offset(-padded.Left, 0);
        if (padded.Top < 0) padded.Offset(0, -padded.Top);
        if (padded.Right > bounds.Right) padded.Offset(bounds.Right - padded.Right, 0);
        if (padded.Bottom > bounds.Bottom) padded.Offset(0, bounds.Bottom - padded.Bottom);
        padded.Intersect(bounds);
        return padded;
    }

    /// <summary>Crop a region and scale so its longer side is at most <paramref name="maxSide"/> — JPEG bytes.</summary>
    public static byte[]? CropAndEncode(SKBitmap source, SKRect region, int maxSide, int quality)
    {
        try
        {
            int cw = Math.Max(1, (int)MathF.Round(region.Width));
            int ch = Math.Max(1, (int)MathF.Round(region.Height));
            // Capped at 1, so crops are never upscaled. With a 900×600 region and maxSide 320,
            // scale ≈0.356 gives 320×213.
            float scale = Math.Min(1f, (float)maxSide / Math.Max(cw, ch));
            int tw = Math.Max(1, (int)(cw * scale));
            int th = Math.Max(1, (int)(ch * scale));

            using var dst = new SKBitmap(tw, th, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(dst))
            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
            {
                canvas.DrawBitmap(source, region, new SKRect(0, 0, tw, th), paint);
            }
            using var image = SKImage.FromBitmap(dst);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            // Any failure returns null, which callers treat as "no crop".
            return data?.ToArray();
        }
        catch (Exception) { return null; }
    }

    public static byte[]? JpegResized(SKBitmap source, int maxSide, int quality) =>
        CropAndEncode(source, new SKRect(0, 0, source.Width, source.Height), maxSide, quality);

    /// <summary>EXIF DateTimeOriginal, falling back to the file creation time.</summary>
    private static DateTime? CaptureDateFor(string path)
    {
        try
        {
            var exif = ImageMetadataReader.ReadMetadata(path).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif is not null && exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dt))
                return dt;
        }
        catch (Exception) { /* fall through */ }
        // Reached when EXIF is absent, has no DateTimeOriginal, or cannot be read. Both values are
        // returned without a time zone.
        try { return File.GetCreationTime(path); } catch (Exception) { return null; }
    }

    private static readonly HashSet<string> DefaultExtensions = new()
    {
        "jpg", "jpeg", "png", "heic", "heif", "tiff", "tif"
    };

    private readonly record struct ImageResult(List<DetectedFace> Faces, int SkippedPose, int SkippedDominance);
}
