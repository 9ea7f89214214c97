using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace JalraVex.Services.Faces;

/// <summary>
/// Face detector on the SCRFD model (InsightFace, with keypoints). The photo is letterboxed into a
/// 640×640 RGB input normalised as (x - 127.5) / 128; the model answers, per stride 8/16/32, scores,
/// box distances and five keypoints for two anchors in every cell. Those are decoded back into
/// source pixels and reduced by non-maximum suppression. One session per process, so Detect may
/// be called from several threads at once.
/// </summary>
public static class ScrfdDetector
{
    /// <summary>A face: box and landmarks in source pixels, score 0–1.</summary>
    public readonly record struct Detection(SKRect Bbox, Landmarks5 Landmarks, float Score);

    private const int InputSize = 640;
    private const int AnchorsPerCell = 2;
    private const float NmsThreshold = 0.4f;
    private static readonly int[] Strides = [8, 16, 32];

    private static InferenceSession? _session;
    private static Exception? _loadError;
    private static readonly object Gate = new();

    public static string ModelPath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Models", "ScrfdDet10g.onnx");

    /// <summary>Loaded once; a failed load is remembered and rethrown rather than retried.</summary>
    private static InferenceSession EnsureSession()
    {
        lock (Gate)
        {
            if (_session is not null) return _session;
            if (_loadError is not null) throw _loadError;
            try
            {
                if (!File.Exists(ModelPath))
                    throw new FileNotFoundException($"SCRFD model not found at {ModelPath}");
                _session = new InferenceSession(ModelPath);
                Console.WriteLine($"[SCRFD] model loaded: {Path.GetFileName(ModelPath)}");
                return _session;
            }
            catch (Exception ex)
            {
                _loadError = ex;
                Console.WriteLine($"[SCRFD] session init FAILED: {ex.Message}");
                throw;
            }
        }
    }

    public static List<Detection> Detect(SKBitmap bitmap, float scoreThreshold)
    {
        var session = EnsureSession();
        var (input, scale) = Preprocess(bitmap);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input),
        };
        // Outputs come in the model's order: scores 8/16/32, boxes 8/16/32, keypoints 8/16/32.
        using var results = session.Run(inputs);
        var outputs = results.Select(r => r.AsEnumerable<float>().ToArray()).ToList();
        return Nms(Decode(outputs, scoreThreshold, scale), NmsThreshold);
    }

    /// <summary>
    /// Letterbox into the top-left of a black 640×640 square, keeping the aspect ratio; returns the
    /// NCHW RGB tensor and the source→input scale.
    /// </summary>
    private static (DenseTensor<float> Tensor, float Scale) Preprocess(SKBitmap bitmap)
    {
        float scale = Math.Min((float)InputSize / bitmap.Width, (float)InputSize / bitmap.Height);
        int w = Math.Max(1, (int)MathF.Round(bitmap.Width * scale));
        int h = Math.Max(1, (int)MathF.Round(bitmap.Height * scale));
        using var canvasBitmap = new SKBitmap(InputSize, InputSize, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(canvasBitmap))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium })
        {
            canvas.Clear(SKColors.Black);
            canvas.DrawBitmap(bitmap, new SKRect(0, 0, bitmap.Width, bitmap.Height), new SKRect(0, 0, w, h), paint);
        }
        var pixels = canvasBitmap.GetPixelSpan();
        var data = new float[3 * InputSize * InputSize];
        const int plane = InputSize * InputSize;
        for (int i = 0; i < plane; i++)
        {
            data[i] = (pixels[i * 4] - 127.5f) / 128f;
            data[plane + i] = (pixels[i * 4 + 1] - 127.5f) / 128f;
            data[2 * plane + i] = (pixels[i * 4 + 2] - 127.5f) / 128f;
        }
        return (new DenseTensor<float>(data, new[] { 1, 3, InputSize, InputSize }), scale);
    }

    /// <summary>
    /// Decodes the nine output tensors (flattened) of a 640×640 input. Anchor centres are the cell
    /// corners (x·stride, y·stride), two anchors per cell; box values are distances to the left,
    /// top, right and bottom edges and keypoints offsets from the centre, all in stride units.
    /// Coordinates are divided by <paramref name="scale"/> to come back to source pixels.
    /// </summary>
    private static List<Detection> Decode(IReadOnlyList<float[]> outputs, float scoreThreshold, float scale)
    {
        if (outputs.Count < 9)
            throw new InvalidOperationException($"SCRFD: expected 9 outputs, got {outputs.Count}");
        var dets = new List<Detection>();
        for (int si = 0; si < Strides.Length; si++)
        {
            int stride = Strides[si];
            int fw = InputSize / stride;
            int count = fw * (InputSize / stride) * AnchorsPerCell;
            float[] scores = outputs[si], boxes = outputs[si + 3], kps = outputs[si + 6];
            if (scores.Length != count || boxes.Length != count * 4 || kps.Length != count * 10)
                throw new InvalidOperationException($"SCRFD: unexpected output sizes for stride {stride}");
            for (int k = 0; k < count; k++)
            {
                float score = scores[k];
                if (score < scoreThreshold) continue;
                int cell = k / AnchorsPerCell;
                float cx = cell % fw * stride, cy = cell / fw * stride;
                var box = new SKRect(
                    (cx - boxes[k * 4] * stride) / scale, (cy - boxes[k * 4 + 1] * stride) / scale,
                    (cx + boxes[k * 4 + 2] * stride) / scale, (cy + boxes[k * 4 + 3] * stride) / scale);
                SKPoint P(int j) => new((cx + kps[k * 10 + j * 2] * stride) / scale,
                                        (cy + kps[k * 10 + j * 2 + 1] * stride) / scale);
                dets.Add(new Detection(box, new Landmarks5(P(0), P(1), P(2), P(3), P(4)), score));
            }
        }
        return dets;
    }

    /// <summary>Greedy non-maximum suppression: highest score first, drops boxes overlapping a kept one by more than the IoU threshold.</summary>
    private static List<Detection> Nms(List<Detection> dets, float iouThreshold)
    {
        var kept = new List<Detection>();
        foreach (var d in dets.OrderByDescending(d => d.Score))
            if (kept.All(k => IoU(k.Bbox, d.Bbox) <= iouThreshold)) kept.Add(d);
        return kept;
    }

    private static float IoU(SKRect a, SKRect b)
    {
        var inter = SKRect.Intersect(a, b);
        if (inter.IsEmpty) return 0;
        float i = inter.Width * inter.Height;
        float u = a.Width * a.Height + b.Width * b.Height - i;
        return u <= 0 ? 0 : i / u;
    }
}
