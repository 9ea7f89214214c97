/*
 * Tests the face features against generated ONNX models and a PilotStandIn fixture. Helpers build
 * the models once with a Python script, draw synthetic face photos with SkiaSharp, read IPTC back
 * with exiftool, and swap the user's face-tag-mapping.json around a test. UI tests open Face Lab,
 * the manual marker and the mapping editor in headless windows, then pump the dispatcher until
 * async work lands. Service tests check detection geometry, the embedder's colour order, the
 * clustering threshold and per-field IPTC writing. AppState.Shared, FaceState.Shared and the
 * mapping file are shared, so the collection runs alone and each test resets PilotConnected.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Services.Faces;
using JalraVex.Views.AirFaces;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>
/// Turns off parallel runs for this collection, since its tests change shared singletons and the
/// user's mapping file.
/// </summary>
[CollectionDefinition("Faces alone", DisableParallelization = true)]
public class FacesAloneCollection { }

/// <summary>Face Lab (J37–J40): detection on the stand-in models, clustering, IPTC tagging, Pilot identify.</summary>
[Collection("Faces alone")]
public class FacesTests : IClassFixture<PilotStandIn>
{
    /// <summary>
    /// One fixture instance serves the whole class; tests change its tokens and face settings
    /// through AdminAsync.
    /// </summary>
    private readonly PilotStandIn _pilot;

    public FacesTests(PilotStandIn pilot) => _pilot = pilot;

    // ── helpers ──────────────────────────────────────────────────────

    private static readonly object ModelGate = new();

    /// <summary>Writes the stand-in models next to the test binaries (stubs/make-face-models.py).</summary>
    private static void EnsureModels()
    {
        // The lock keeps two tests from running the script into the same folder at once.
        lock (ModelGate)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Assets", "Models");
            // Both files already present means an earlier test built them, so the script is
            // skipped.
            if (File.Exists(Path.Combine(dir, "ScrfdDet10g.onnx")) && File.Exists(Path.Combine(dir, "ArcFaceW600kR50.onnx"))) return;
            using var p = Process.Start("/usr/bin/python3", [TestEnv.Stub("make-face-models.py"), dir])!;
            p.WaitForExit();
            // A nonzero exit from the script fails the test here rather than later at model load.
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>A grey photo with one face-like disc (skin, two eyes, a mouth) of the given diameter.</summary>
    private static string MakePhoto(string dir, string name, SKColor skin, float cx = 400, float cy = 300, float d = 160)
    {
        // With the default d = 160 the disc has radius 80, the eyes sit 27.2 px either side and 16
        // px above centre with radius 8, and the mouth bar is 44.8 px wide, 35.2 px below.
        using var bmp = new SKBitmap(800, 600);
        using (var canvas = new SKCanvas(bmp))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            canvas.Clear(new SKColor(128, 128, 128));
            paint.Color = skin;
            canvas.DrawCircle(cx, cy, d / 2, paint);
            paint.Color = new SKColor(40, 30, 30);
            canvas.DrawCircle(cx - d * 0.17f, cy - d * 0.1f, d * 0.05f, paint);
            canvas.DrawCircle(cx + d * 0.17f, cy - d * 0.1f, d * 0.05f, paint);
            canvas.DrawRect(cx - d * 0.14f, cy + d * 0.22f, d * 0.28f, d * 0.04f, paint);
        }
        var path = Path.Combine(dir, name);
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 92);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "faces-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static JsonElement ReadTags(string path)
    {
        // exiftool -j prints a JSON array with one object per file, and -IPTC:all limits it to the
        // IPTC group.
        var psi = new ProcessStartInfo("exiftool", ["-j", "-IPTC:all", path]) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var json = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Clone detaches the element so it stays usable apart from the parsed document.
        return JsonDocument.Parse(json).RootElement[0].Clone();
    }

    /// <summary>
    /// exiftool prints one value as a scalar and several as an array, and List turns both into a
    /// string array, empty when the tag is absent.
    /// </summary>
    private static string[] List(JsonElement tags, string name) =>
        !tags.TryGetProperty(name, out var v) ? []
        : v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(e => e.ToString()).ToArray()
        : [v.ToString()];

    /// <summary>Runs the given mapping with the user's face-tag-mapping.json restored afterwards.</summary>
    private static async Task WithMapping(FaceTagMappingConfig cfg, Func<Task> body)
    {
        // The current file is kept before Save overwrites it. finally writes it back, or deletes
        // the file if there was none, so the user's mapping survives the test.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "face-tag-mapping.json");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        cfg.Save();
        try { await body(); }
        finally { if (saved is null) File.Delete(file); else File.WriteAllText(file, saved); }
    }

    // ── J37: Face Lab from the toolbar's entry point ─────────────────

    [AvaloniaFact]
    public async Task FaceLab_DetectsClustersAndNamingWritesKeyword()
    {
        EnsureModels();
        var dir = TempDir();
        var path = MakePhoto(dir, "portrait.jpg", new SKColor(224, 172, 140));
        var asset = new MediaAsset { FilePath = path, Filename = "portrait.jpg", Type = AssetType.Photo };
        var owner = new Window();
        owner.Show();
        // Detection needs a signed-in Pilot, as the detection test below shows by expecting
        // PilotLoginRequiredException.
        AppState.Shared.PilotConnected = true;
        FaceLabWindow? lab = null;
        try
        {
            await WithMapping(new FaceTagMappingConfig { OnlyIfEmpty = true }, async () =>
            {
                FaceLab.OpenFor(asset, owner);
                // OpenFor opens the lab as a window owned by owner, and Single asserts there is
                // exactly one.
                lab = owner.OwnedWindows.OfType<FaceLabWindow>().Single();
                FaceCluster? cluster = null;
                // Polls up to 300 times at 20 ms for a cluster holding a face from this photo.
                // RunJobs lets work posted to the dispatcher run in the headless test.
                for (int i = 0; i < 300 && cluster is null; i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    cluster = FaceState.Shared.FaceClusters.FirstOrDefault(c => c.Faces.Any(f => f.SourcePath == path));
                    await Task.Delay(20);
                }
                Assert.NotNull(cluster);
                // "scrfd" marks a face found by the model, as against "manual" from the marker
                // window.
                Assert.Equal("scrfd", cluster!.Faces[0].DetectionMethod);

                // Goes through the card's naming flow: begin, type a name, save, which confirms
                // the cluster.
                cluster.BeginNamingCommand.Execute(null);
                cluster.NameInput = "Anna Ruiz";
                cluster.SaveEditCommand.Execute(null);
                Assert.True(cluster.ModeConfirmed);
                string[] keywords = [];
                for (int i = 0; i < 300 && !keywords.Contains("Anna Ruiz"); i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    await Task.Delay(20);
                    // Spawning exiftool is slow, so the file is only re-read every tenth pass,
                    // about every 200 ms.
                    if (i % 10 == 9) keywords = List(ReadTags(path), "Keywords");
                }
                Assert.Contains("Anna Ruiz", keywords);
                // The in-memory asset must carry the new keyword as well as the file.
                Assert.Contains("Anna Ruiz", asset.IptcKeywords);

                // A large photo shown just before this one decodes slower; this one stays shown.
                using (var big = new SKBitmap(6000, 4000))
                using (var data = big.Encode(SKEncodedImageFormat.Jpeg, 92))
                    File.WriteAllBytes(Path.Combine(dir, "big.jpg"), data.ToArray());
                lab!.ShowAsset(new MediaAsset { FilePath = Path.Combine(dir, "big.jpg"), Filename = "big.jpg", Type = AssetType.Photo });
                lab.ShowAsset(asset);
                var view = lab.GetVisualDescendants().OfType<FaceBBoxView>().Single();
                // The view exposes no bitmap, so the private _bitmap field is read by reflection.
                var bitmap = typeof(FaceBBoxView).GetField("_bitmap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                for (int i = 0; i < 300 && bitmap.GetValue(view) is null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
                var shown = bitmap.GetValue(view);
                // Keeps pumping for about 2 s so a late decode of the big photo would have landed;
                // Assert.Same then checks the instance never changed.
                for (int i = 0; i < 100; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
                Assert.Same(shown, bitmap.GetValue(view));

                // Once the window is closed, a cluster change no longer repaints its card.
                var shell = lab.GetLogicalDescendants().OfType<Border>().Single(b => b.CornerRadius == new CornerRadius(12));
                var card = shell.Child;
                lab.Close();
                // Changing a cluster property after Close must not rebuild the card, so the same
                // instance stays in place.
                cluster.ShowDiagnostics = true;
                Dispatcher.UIThread.RunJobs();
                Assert.Same(card, shell.Child);

                // With the first owner closed, the face service's sign-in prompt goes over the latest one.
                owner.Close();
                var owner2 = new Window();
                owner2.Show();
                // Signed out, detection raises the sign-in prompt; owner2 then owns the lab and
                // the prompt, two windows in all.
                AppState.Shared.PilotConnected = false;
                FaceLab.OpenFor(asset, owner2);
                FaceState.Shared.DetectFacesInAsset(asset);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(2, owner2.OwnedWindows.Count);
                owner2.Close();
            });
        }
        finally
        {
            // Closes the lab here too in case the body threw before its own Close.
            lab?.Close();
            owner.Close();
            AppState.Shared.PilotConnected = false;
        }
    }

    // ── J38: manual face marker ──────────────────────────────────────

    [AvaloniaFact]
    public async Task ManualMarker_AddsAFaceFromTheDraggedRectangle()
    {
        var path = MakePhoto(TempDir(), "missed.jpg", new SKColor(224, 172, 140));
        FaceCluster? added = null;
        // The callback stores the cluster the marker creates, so the loop below can wait for it.
        var marker = new ManualFaceMarkerWindow(path, c => added = c);
        marker.Show();
        var canvas = marker.GetVisualDescendants().OfType<MarkerCanvas>().Single();
        // Forces render ticks until the canvas knows where the photo was fitted, which the drag
        // needs to map fractions to points.
        for (int i = 0; i < 200 && canvas.FittedRect is null; i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        var fit = canvas.FittedRect!.Value;
        // Drag over the photo's middle half: source pixels (200,150)–(600,450) of 800×600.
        Point At(double fx, double fy) => canvas.TranslatePoint(new Point(fit.X + fit.Width * fx, fit.Y + fit.Height * fy), marker)!.Value;
        marker.MouseDown(At(0.25, 0.25), MouseButton.Left);
        marker.MouseMove(At(0.75, 0.75));
        marker.MouseUp(At(0.75, 0.75), MouseButton.Left);
        // The Add button is the window's default button, and it must be enabled once a rectangle
        // has been dragged.
        var add = marker.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault);
        Assert.True(add.IsEnabled);
        add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (int i = 0; i < 300 && added is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        var face = Assert.Single(added!.Faces);
        Assert.Equal(("manual", path), (face.DetectionMethod, face.SourcePath));
        // TightBbox is in source pixels: left 0.25·800 = 200 and bottom 0.75·600 = 450, each
        // within 2 px.
        Assert.Equal(200, face.TightBbox.Left, 2.0);
        Assert.Equal(450, face.TightBbox.Bottom, 2.0);
        Assert.True(face.CropData.Length > 0);
    }

    // ── J39: tag mapping editor ──────────────────────────────────────

    [AvaloniaFact]
    public async Task TagMappingEditor_SavesEachToggleToTheMappingFile()
    {
        await WithMapping(new FaceTagMappingConfig(), () =>
        {
            // Loads the defaults that WithMapping has just saved.
            var editor = new FaceTagMappingEditorWindow(FaceTagMappingConfig.Load());
            editor.Show();
            var special = editor.GetLogicalDescendants().OfType<CheckBox>()
                .Single(c => c.Content is TextBlock { Text: "Special Instructions" });
            // Setting IsChecked stands for the click. Reloading from disk after Close shows the
            // toggle reached the mapping file.
            special.IsChecked = true;
            editor.Close();
            Assert.True(FaceTagMappingConfig.Load().WriteToSpecialInstructions);
            return Task.CompletedTask;
        });
    }

    // ── J40: identify and save through the Pilot stand-in ────────────

    [AvaloniaFact]
    public async Task Identify_ShowsPackageBannerOn402AndMatchesSavedPerson()
    {
        var token = Guid.NewGuid().ToString("N");
        // A fresh random token is registered on the server and then used by the client, so calls
        // in this test authenticate.
        await _pilot.AdminAsync("tokens", new { token });
        PilotApiClient.Token = token;
        AppState.Shared.PilotConnected = true;
        var faces = FaceState.Shared;
        // Cleared so no site state cached by an earlier test is reused.
        faces.InvalidateSiteCache();
        var cluster = new FaceCluster { Id = "j40-" + token[..6] };
        // A single face with a zeroed face print. Its CropData is random GUID bytes, so the crop
        // differs on every run.
        cluster.Faces.Add(new DetectedFace
        {
            SourcePath = "/nowhere/p.jpg", CropData = Guid.NewGuid().ToByteArray(), SourceImageData = [],
            SourceImageWidth = 10, SourceImageHeight = 10, FacePrint = new byte[2048], DetectionMethod = "scrfd",
            TightBbox = new SKRect(1, 1, 5, 5), Bbox = new SKRect(0, 0, 6, 6),
        });
        faces.FaceClusters.Add(cluster);
        try
        {
            await _pilot.AdminAsync("faces", new { active = false });
            // With face recognition off on the server, identify must set
            // FacialRecognitionNotActive and leave the name unset.
            await faces.IdentifyUnknownFacesAsync(allowAws: false);
            Assert.True(faces.FacialRecognitionNotActive);
            Assert.Null(cluster.IdentifiedName);

            await _pilot.AdminAsync("faces", new { active = true });
            cluster.IdentifiedName = "Anna Ruiz";
            // Pushing a correction saves the person on the server and stores its id. Clearing the
            // name and identifying again must then find it, with source "local" since allowAws is
            // false.
            await faces.PushFaceCorrectionAsync(cluster);
            Assert.NotNull(cluster.IdentifiedPersonId);
            cluster.IdentifiedName = null;
            await faces.IdentifyUnknownFacesAsync(allowAws: false);
            Assert.Equal("Anna Ruiz", cluster.IdentifiedName);
            Assert.Equal("local", cluster.IdentificationSource);

            await _pilot.AdminAsync("faces", new { active = false });
            await faces.RecheckClusterAsync(cluster.Id);      // 402: the name found before stays
            Assert.Equal("Anna Ruiz", cluster.IdentifiedName);
        }
        finally
        {
            faces.FaceClusters.Remove(cluster);
            PilotApiClient.Token = null;
            AppState.Shared.PilotConnected = false;
        }
    }

    // ── Detection and clustering on the stand-in models ──────────────

    [Fact]
    public async Task Detection_NeedsPilotThenFindsFacesThatClusterByLikeness()
    {
        EnsureModels();
        var dir = TempDir();
        var a1 = MakePhoto(dir, "a1.jpg", new SKColor(224, 172, 140));
        var a2 = MakePhoto(dir, "a2.jpg", new SKColor(224, 172, 140), cx: 240, cy: 200);
        var b = MakePhoto(dir, "b.jpg", new SKColor(150, 95, 70));
        // A small blank image with no face shows that a faceless file adds nothing to the results.
        File.WriteAllBytes(Path.Combine(dir, "empty.jpg"), SKImage.FromBitmap(new SKBitmap(64, 64)).Encode().ToArray());

        // Signed out, detection refuses to run and throws PilotLoginRequiredException.
        await Assert.ThrowsAsync<PilotLoginRequiredException>(() => FaceDetectionService.DetectFacesInFileAsync(a1));
        AppState.Shared.PilotConnected = true;
        try
        {
            var faces = await FaceDetectionService.DetectFacesInFolderAsync(dir);
            // Three photos with one face each; the blank file adds none.
            Assert.Equal(3, faces.Count);
            var f = faces.Single(x => x.SourcePath == a1);
            // The 160 px disc at (400,300) is the stride-16 window: 8×16 input px = 160 source px.
            Assert.Equal(400, f.TightBbox.MidX, 1.0);
            Assert.Equal(300, f.TightBbox.MidY, 1.0);
            Assert.Equal(160, f.TightBbox.Width, 1.0);
            Assert.True(f.CropData.Length > 0);

            // The two light-skinned faces group together and the darker one stands alone. Order
            // makes the check independent of the order within the cluster.
            var clusters = FaceDetectionService.Cluster(faces);
            Assert.Equal(2, clusters.Count);
            Assert.Equal(new[] { a1, a2 }, clusters[0].Faces.Select(x => x.SourcePath).Order());
            Assert.Equal(b, clusters[1].Faces.Single().SourcePath);

            // The embedder feeds the model RGB: a skin-coloured square aligned in place embeds as
            // the same colour put straight into the model.
            using var skin = new SKBitmap(112, 112);
            skin.Erase(new SKColor(224, 172, 140));
            // These five points are the usual ArcFace 112×112 alignment template, so aligning the
            // uniform square leaves it unchanged.
            var lm = new Landmarks5(new(38.2946f, 51.6963f), new(73.5318f, 51.5014f), new(56.0252f, 71.7366f),
                                    new(41.5493f, 92.3655f), new(70.7299f, 92.2041f));
            // Normalises a byte to (v − 127.5) / 127.5, in the range −1 to 1, repeated over one
            // 112×112 plane.
            float[] Plane(byte v) => Enumerable.Repeat((v - 127.5f) / 127.5f, 112 * 112).ToArray();
            using var model = new Microsoft.ML.OnnxRuntime.InferenceSession(ArcFaceEmbedder.ModelPath);
            // The planes are stacked red, green, blue into an NCHW tensor, the order the embedder
            // must match.
            using var res = model.Run([Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("input.1",
                new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(Plane(224).Concat(Plane(172)).Concat(Plane(140)).ToArray(), [1, 3, 112, 112]))]);
            var expected = res.First().AsEnumerable<float>().ToArray();
            // Each value of the embedder's output must match the direct run within 0.001.
            Assert.All(ArcFaceEmbedder.Embed(skin, lm).Zip(expected), p => Assert.Equal(p.Second, p.First, 0.001f));
        }
        finally { AppState.Shared.PilotConnected = false; }
    }

    [Fact]
    public void Cluster_JoinsAtThresholdAndSkipsEmptyFaceprints()
    {
        // Unit vectors at a chosen cosine to e0.
        static DetectedFace Face(float cos, int axis = 1)
        {
            var v = new float[ArcFaceEmbedder.EmbeddingDim];
            v[0] = cos;
            v[axis] = MathF.Sqrt(1 - cos * cos);
            return new DetectedFace
            {
                SourcePath = "x.jpg", CropData = [], SourceImageData = [], SourceImageWidth = 1, SourceImageHeight = 1,
                FacePrint = ArcFaceEmbedder.PackEmbedding(v), DetectionMethod = "scrfd", TightBbox = default, Bbox = default,
            };
        }
        var empty = new DetectedFace
        {
            SourcePath = "x.jpg", CropData = [], SourceImageData = [], SourceImageWidth = 1, SourceImageHeight = 1,
            FacePrint = [], DetectionMethod = "scrfd", TightBbox = default, Bbox = default,
        };
        var seed = Face(1);
        var near = Face(0.45f);          // ≥ 0.42: joins
        // near has 0.893 on axis 1. If the centroid is the mean of seed and near, its cosine to
        // far is 1.45·0.40 / √(1.45² + 0.893²) ≈ 0.58 / 1.70 ≈ 0.34, below 0.42.
        var far = Face(0.40f, axis: 2);  // < 0.42 to the seed and to the moved centroid: new cluster

        // The face with an empty FacePrint must be skipped, not put into a cluster.
        var clusters = FaceDetectionService.Cluster([seed, empty, near, far], 0.42f);

        Assert.Equal(2, clusters.Count);
        Assert.Equal(new[] { seed, near }, clusters[0].Faces);
        Assert.Equal(new[] { far }, clusters[1].Faces);
        Assert.DoesNotContain(clusters, c => c.Faces.Contains(empty));
    }

    // ── PeopleTagging per mapping ────────────────────────────────────

    [Fact]
    public async Task PeopleTagging_KeepsFileValuesAndFillsFieldsPerMapping()
    {
        var dir = TempDir();
        var path = MakePhoto(dir, "tagged.jpg", new SKColor(224, 172, 140));
        // Pre-fills Keywords and Caption-Abstract, so the test can check that existing values
        // survive.
        using (var p = Process.Start("exiftool", ["-overwrite_original", "-IPTC:Keywords=Beach", "-IPTC:Caption-Abstract=Sunset", path])!)
            p.WaitForExit();
        var asset = new MediaAsset { FilePath = path, Filename = "tagged.jpg", Type = AssetType.Photo };
        // Keywords and title are on, with the title built from {firstname}. The caption is only
        // written if empty, and the other fields are off.
        var cfg = new FaceTagMappingConfig
        {
            WriteToKeywords = true, WriteToSupplementalCategories = false, WriteToHeadline = false,
            WriteToTitle = true, TitleTemplate = "{firstname}", WriteToCaption = true, OnlyIfEmpty = true,
        };

        await WithMapping(cfg, async () =>
        {
            Assert.True(await PeopleTagging.AddNameAsync(asset, "Anna Ruiz"));
            // The padded name is trimmed before writing, as the keyword list below shows.
            Assert.True(await PeopleTagging.AddNameAsync(asset, " Li Wei "));
        });

        var tags = ReadTags(path);
        // The existing keyword stays alongside both added names.
        Assert.Equal(new[] { "Anna Ruiz", "Beach", "Li Wei" }, List(tags, "Keywords"));
        Assert.Equal("Anna, Li", tags.GetProperty("ObjectName").GetString());   // refilled: it held our own text
        Assert.Equal("Sunset", tags.GetProperty("Caption-Abstract").GetString()); // only if empty: kept
        // SupplementalCategories is turned off in the mapping, so nothing is written there.
        Assert.Empty(List(tags, "SupplementalCategories"));
    }
}
