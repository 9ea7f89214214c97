using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace JalraVex.Services.Faces
{
    /// <summary>
    /// Face-vector embedding path. Runs the ArcFace ResNet-50 recognition model
    /// (w600k_r50, InsightFace) to convert a 5-point-aligned face crop into a
    /// 512-dim embedding.
    ///
    /// Pipeline per face:
    ///   1. Compute similarity transform from detected landmarks → canonical 112×112 template.
    ///   2. Bilinear-interpolate the source image through that inverse transform.
    ///   3. Normalise pixels: (x - 127.5) / 127.5.
    ///   4. Feed to ORT, read output[0] as Float32(512).
    ///
    /// Lazy session init, so users who never tag don't pay for the model load.
    /// </summary>
    public static class ArcFaceEmbedder
    {
        /// <summary>
        /// The canonical template coordinates are in this 112-pixel space, so changing this without
        /// the template misplaces the face.
        /// </summary>
        private const int ModelInputSize = 112;
        /// <summary>
        /// PackEmbedding rejects any other length, so stored blobs are always 512 × 4 = 2048 bytes.
        /// </summary>
        public const int EmbeddingDim   = 512;

        // ArcFace canonical 112×112 face template for the 5-point landmark set:
        // (left eye, right eye, nose tip, left mouth, right mouth).
        private static readonly (float X, float Y)[] CanonicalLandmarks = new[]
        {
            (38.2946f, 51.6963f),   // left eye
            (73.5318f, 51.5014f),   // right eye
            (56.0252f, 71.7366f),   // nose tip
            (41.5493f, 92.3655f),   // mouth-left
            (70.7299f, 92.2041f),   // mouth-right
        };

        // Single ORT session per process — thread-safe for Run.
        private static InferenceSession? _session;
        private static readonly object Gate = new();
        /// <summary>
        /// Set before the load runs, so a failed load is never retried for the life of the process.
        /// </summary>
        private static bool _loadAttempted;
        /// <summary>
        /// Rethrown on every later call, so each caller sees the original failure instead of a
        /// retry.
        /// </summary>
        private static Exception? _loadError;
        private static bool _selfTestRan;

        public static string ModelPath =>
            Path.Combine(AppContext.BaseDirectory, "Assets", "Models", "ArcFaceW600kR50.onnx");

        /// <summary>
        /// All load state is read and written under Gate; a second caller waits for the first load
        /// rather than loading twice.
        /// </summary>
        private static InferenceSession EnsureSession()
        {
            lock (Gate)
            {
                if (_session is not null) return _session;
                if (_loadError is not null) throw _loadError;
                // Reached only if a load failed without recording _loadError; kept so the flag
                // alone still blocks a retry.
                if (_loadAttempted) throw new InvalidOperationException("ArcFace: previous load failed");
                _loadAttempted = true;

                try
                {
                    if (!File.Exists(ModelPath))
                        throw new FileNotFoundException($"ArcFace model not found at {ModelPath}");

                    _session = new InferenceSession(ModelPath);
                    Console.WriteLine($"[ArcFace] model loaded: {Path.GetFileName(ModelPath)}");
                    return _session;
                }
                catch (Exception ex)
                {
                    _loadError = ex;
                    Console.WriteLine($"[ArcFace] session init FAILED: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Produce a 512-dim embedding for a detected face. The first call lazily
        /// loads the ArcFace model and runs a one-time self-test.
        /// </summary>
        public static float[] Embed(SKBitmap sourceImage, Landmarks5 landmarks)
        {
            var session = EnsureSession();
            // Runs after the session exists because the self-test reuses it; it never throws, so a
            // drift result cannot block embedding.
            RunSelfTestOnce(session);

            // 112×112 aligned crop in CHW float32, channels in RGB order.
            var input = new DenseTensor<float>(AlignAndTensorize(sourceImage, landmarks),
                                                new[] { 1, 3, ModelInputSize, ModelInputSize });

            // Input and output names are hardcoded because the model is pinned.
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input.1", input),
            };

            // "683" is the output name inside this model file; replacing the model needs both
            // names updated here and in the self-test.
            using var results = session.Run(inputs, new[] { "683" });
            var emb = results.First().AsEnumerable<float>().ToArray();
            // Checked here as well because PackEmbedding rejects any other length.
            if (emb.Length != EmbeddingDim)
                throw new InvalidOperationException($"ArcFace: unexpected output length {emb.Length} (expected {EmbeddingDim})");
            return emb;
        }

        /// <summary>Cosine similarity of two vectors. Range [-1..1]; 0 when either vector is zero.</summary>
        public static float CosineSimilarity(float[] a, float[] b)
        {
            // A length mismatch throws; a vector from UnpackEmbedding on a bad blob is empty and
            // lands here.
            if (a.Length != b.Length) throw new ArgumentException("vector length mismatch");
            float dot = 0, na = 0, nb = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                na += a[i] * a[i];
                nb += b[i] * b[i];
            }
            float denom = MathF.Sqrt(na) * MathF.Sqrt(nb);
            // Guards the zero-vector case, which would otherwise give NaN from 0/0.
            return denom == 0 ? 0 : dot / denom;
        }

        /// <summary>Returns an L2-normalised copy of a vector; a zero vector is returned unchanged.</summary>
        public static float[] L2Normalize(float[] v)
        {
            float n = 0;
            foreach (var x in v) n += x * x;
            n = MathF.Sqrt(n);
            // The original array is returned, not a copy, so callers must not assume they own the
            // result in this case.
            if (n <= 0) return v;
            var inv = 1f / n;
            var o = new float[v.Length];
            for (int i = 0; i < v.Length; i++) o[i] = v[i] * inv;
            return o;
        }

        /// <summary>Pack a 512-dim Float32 embedding into a raw byte blob.</summary>
        public static byte[] PackEmbedding(float[] v)
        {
            if (v.Length != EmbeddingDim) throw new ArgumentException($"expected {EmbeddingDim} floats");
            var bytes = new byte[v.Length * 4];
            Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>Reverse of PackEmbedding — raw bytes back to float32; empty on a malformed blob.</summary>
        public static float[] UnpackEmbedding(byte[] data)
        {
            // A blob whose length is not a multiple of 4 cannot be whole floats; 2048 bytes gives
            // 512 floats.
            if (data.Length == 0 || data.Length % 4 != 0) return Array.Empty<float>();
            var v = new float[data.Length / 4];
            Buffer.BlockCopy(data, 0, v, 0, data.Length);
            return v;
        }

        // ── internals ──────────────────────────────────────────────────────

        /// <summary>
        /// Build a 112×112 aligned face tensor in NCHW (CHW since batch=1) float32 layout,
        /// channels in RGB order (read from the bitmap's BGRA bytes).
        /// Uses inverse bilinear interpolation through the similarity transform that maps the 5
        /// detected landmarks onto the canonical 112-pixel ArcFace template.
        /// </summary>
        private static unsafe float[] AlignAndTensorize(SKBitmap source, Landmarks5 lm)
        {
            var src = new (float X, float Y)[]
            {
                (lm.LeftEye.X,         lm.LeftEye.Y),
                (lm.RightEye.X,        lm.RightEye.Y),
                (lm.NoseTip.X,         lm.NoseTip.Y),
                (lm.LeftMouthCorner.X, lm.LeftMouthCorner.Y),
                (lm.RightMouthCorner.X, lm.RightMouthCorner.Y),
            };

            var (a, b, tx, ty) = UmeyamaSimilarity(src, CanonicalLandmarks);

            // For A = [[a, -b], [b, a]], a²+b² equals det(A) and the squared scale; near zero the
            // face has collapsed to a point.
            float det = a * a + b * b;
            if (det < 1e-10f) throw new InvalidOperationException($"ArcFace: degenerate similarity transform (det={det})");
            float invA = a / det;
            float invB = -b / det;
            // Inverse translation is -A⁻¹·t, so source = A⁻¹·dest + invT.
            float invTx = -(invA * tx - invB * ty);
            float invTy = -(invB * tx + invA * ty);

            SKBitmap bitmap = source;
            bool ownBitmap = false;
            // The sampler reads 4 bytes per pixel in BGRA order, so other formats are converted
            // into a copy first.
            if (bitmap.ColorType != SKColorType.Bgra8888)
            {
                bitmap = source.Copy(SKColorType.Bgra8888);
                ownBitmap = true;
            }

            try
            {
                var output = new float[ModelInputSize * ModelInputSize * 3];

                // Raw pointer access relies on the bitmap staying alive and unmoved until the
                // finally block disposes any copy.
                byte* basePtr = (byte*)bitmap.GetPixels().ToPointer();
                int rowBytes = bitmap.RowBytes;
                int width = bitmap.Width;
                int height = bitmap.Height;
                const float invScale = 1f / 127.5f;

                for (int dy = 0; dy < ModelInputSize; dy++)
                {
                    for (int dx = 0; dx < ModelInputSize; dx++)
                    {
                        float sx = (float)dx;
                        float sy = (float)dy;

                        // Inverse-transformed sample position in source pixel space.
                        // (dest = A * srcP + t  →  srcP = A⁻¹ * (dest - t))
                        float src_x_f = invA * sx - invB * sy + invTx;
                        float src_y_f = invB * sx + invA * sy + invTy;

                        int dstIdx = dy * ModelInputSize + dx;

                        // Both neighbours must exist, so the limit is width-1 and height-1 rather
                        // than width and height.
                        if (src_x_f < 0 || src_y_f < 0 || src_x_f > width - 1 || src_y_f > height - 1)
                        {
                            // Out-of-bounds samples are filled with a constant 128 in every channel.
                            byte fill = 128;
                            // 12544 is 112 × 112, the size of one channel plane; (128 - 127.5) /
                            // 127.5 ≈ 0.0039, near-black-grey zero.
                            output[0 * 12544 + dstIdx] = (fill - 127.5f) * invScale;
                            output[1 * 12544 + dstIdx] = (fill - 127.5f) * invScale;
                            output[2 * 12544 + dstIdx] = (fill - 127.5f) * invScale;
                            continue;
                        }

                        int x0 = (int)MathF.Floor(src_x_f);
                        int y0 = (int)MathF.Floor(src_y_f);
                        // At the right or bottom edge x1 == x0, so the blend reads the same pixel
                        // twice instead of past the row.
                        int x1 = Math.Min(x0 + 1, width - 1);
                        int y1 = Math.Min(y0 + 1, height - 1);
                        float dx_f = src_x_f - x0;
                        float dy_f = src_y_f - y0;

                        byte* p00 = basePtr + y0 * rowBytes + x0 * 4;
                        byte* p10 = basePtr + y0 * rowBytes + x1 * 4;
                        byte* p01 = basePtr + y1 * rowBytes + x0 * 4;
                        byte* p11 = basePtr + y1 * rowBytes + x1 * 4;

                        // Bilinear blend; the right/bottom neighbours are clamped (x1/y1)
                        // to the last valid pixel.
                        byte Lerp(int channel)
                        {
                            float tl = p00[channel], tr = p10[channel], bl = p01[channel], br = p11[channel];
                            float top = tl * (1 - dx_f) + tr * dx_f;
                            float bot = bl * (1 - dx_f) + br * dx_f;
                            float v = top * (1 - dy_f) + bot * dy_f;
                            return (byte)Math.Max(0, Math.Min(255, MathF.Round(v)));
                        }

                        // Bitmap byte 0 is blue and byte 2 red in BGRA; the model takes red as
                        // channel 0.
                        byte r = Lerp(2);
                        byte g = Lerp(1);
                        byte bb = Lerp(0);

                        // Normalise to (x - 127.5) / 127.5 → [-1, +1].
                        output[0 * 12544 + dstIdx] = (r - 127.5f) * invScale;
                        output[1 * 12544 + dstIdx] = (g - 127.5f) * invScale;
                        output[2 * 12544 + dstIdx] = (bb - 127.5f) * invScale;
                    }
                }

                return output;
            }
            finally
            {
                if (ownBitmap) bitmap.Dispose();
            }
        }

        /// <summary>
        /// Umeyama 4-DOF similarity transform: find <c>s * R</c> and <c>t</c> minimising
        /// Σ ||dstᵢ - (A * srcᵢ + t)||² where A = [[s*cos, -s*sin], [s*sin, s*cos]].
        /// </summary>
        private static (float a, float b, float tx, float ty) UmeyamaSimilarity(
            ReadOnlySpan<(float X, float Y)> src, (float X, float Y)[] dst)
        {
            // The centroid and covariance loops below assume exactly five points.
            if (src.Length != 5 || dst.Length != 5)
                throw new ArgumentException("need 5 points");

            // Centroids
            float sx = 0, sy = 0, dx = 0, dy = 0;
            for (int i = 0; i < 5; i++)
            {
                sx += src[i].X; sy += src[i].Y;
                dx += dst[i].X; dy += dst[i].Y;
            }
            // Example: source xs 10, 20, 15, 11, 19 give a centroid x of 15.
            sx /= 5; sy /= 5; dx /= 5; dy /= 5;

            // Cross-covariance H = Σ (dstᵢ - d̄) * (srcᵢ - s̄)ᵀ → 2×2 matrix.
            float h00 = 0, h01 = 0, h10 = 0, h11 = 0;
            // Despite the name, only its sum is used: denom below multiplies by 5 again to undo
            // the division.
            float srcVar = 0; // variance of src (after centering) — used in the scale denominator
            for (int i = 0; i < 5; i++)
            {
                float x = src[i].X - sx, y = src[i].Y - sy;
                float xp = dst[i].X - dx, yp = dst[i].Y - dy;
                h00 += xp * x; h01 += xp * y;
                h10 += yp * x; h11 += yp * y;
                srcVar += x * x + y * y;
            }
            srcVar /= 5;

            // Closed-form least-squares solution for a similarity transform:
            //   s*cos = (h00 + h11) / Σ|srcᵢ - s̄|²
            //   s*sin = (h10 - h01) / Σ|srcᵢ - s̄|²
            float denom = 5f * srcVar;
            // Coincident source points give zero spread; identity scale/rotation is used, which
            // the det check then accepts.
            float a = denom == 0 ? 1 : (h00 + h11) / denom;
            float b = denom == 0 ? 0 : (h10 - h01) / denom;

            // t maps the source centroid onto the destination centroid: t = d̄ - A·s̄.
            float tx = dx - (a * sx - b * sy);
            float ty = dy - (b * sx + a * sy);
            return (a, b, tx, ty);
        }

        /// <summary>Runs a tiny live ArcFace inference (one-shot, idempotent) to detect model drift.</summary>
        private static void RunSelfTestOnce(InferenceSession session)
        {
            // The flag is set before the test runs, so concurrent first calls run it at most once
            // and a failed test is not repeated.
            lock (Gate)
            {
                if (_selfTestRan) return;
                _selfTestRan = true;
            }

            try
            {
                // Deterministic synthetic input: channel 0 = (x/111*255), channel 1 = (y/111*255),
                // channel 2 = 128.
                var data = new float[ModelInputSize * ModelInputSize * 3];
                // Same normalisation as AlignAndTensorize so the reference values match real
                // inputs.
                const float invScale = 1f / 127.5f;
                for (int dy = 0; dy < ModelInputSize; dy++)
                {
                    for (int dx = 0; dx < ModelInputSize; dx++)
                    {
                        // Gradient across 0..255 over 112 pixels: dx = 111 gives 255, dx = 0 gives
                        // 0.
                        float r = (dx / (ModelInputSize - 1f)) * 255f;
                        float g = (dy / (ModelInputSize - 1f)) * 255f;
                        int idx = dy * ModelInputSize + dx;
                        data[0 * ModelInputSize * ModelInputSize + idx] = (r - 127.5f) * invScale;
                        data[1 * ModelInputSize * ModelInputSize + idx] = (g - 127.5f) * invScale;
                        // Constant plane; 128 normalises to about 0.0039.
                        data[2 * ModelInputSize * ModelInputSize + idx] = (128f - 127.5f) * invScale;
                    }
                }

                var input = new DenseTensor<float>(data, new[] { 1, 3, ModelInputSize, ModelInputSize });
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("input.1", input),
                };
                // Must use the same input/output names as Embed, or the test checks a different
                // tensor.
                using var results = session.Run(inputs, new[] { "683" });
                var emb = results.First().AsEnumerable<float>().ToArray();

                var ref_path = Path.Combine(AppContext.BaseDirectory, "Assets", "Models", "ArcFaceReferenceVector.json");
                if (!File.Exists(ref_path))
                {
                    Console.WriteLine("[ArcFace] selfTest skipped — reference vector JSON missing");
                    return;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(ref_path));
                var root = doc.RootElement;
                if (!root.TryGetProperty("output_first_8", out var first8))
                {
                    Console.WriteLine("[ArcFace] selfTest skipped — reference JSON malformed");
                    return;
                }

                int i = 0;
                foreach (var expected in first8.EnumerateArray())
                {
                    // Compares only as many values as both the reference and the output hold; a
                    // shorter reference checks fewer.
                    if (i >= emb.Length) break;
                    float e = (float)expected.GetDouble();
                    float got = emb[i];
                    float diff = Math.Abs(e - got);
                    // Tolerance is absolute per value, 0.001, over at most the first eight listed
                    // values.
                    if (diff > 0.001f)
                    {
                        Console.WriteLine($"[ArcFace] selfTest FAIL — drift at index {i}: expected {e} got {got} diff={diff}");
                        return;
                    }
                    i++;
                }
                Console.WriteLine("[ArcFace] selfTest PASS — vectors match Pilot's embedding space within 1e-3");
            }
            catch (Exception ex)
            {
                // Non-fatal; the self-test is diagnostic only.
                Console.WriteLine($"[ArcFace] selfTest threw: {ex.Message}");
            }
        }
    }
}
