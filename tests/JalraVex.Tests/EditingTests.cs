/*
 * Tests photo and video editing through the shared AppState. Photo tests put a selected asset at
 * the head of AppState.Shared.Assets so EditingActions act on it. They then drive rotate, crop,
 * undo/redo and save-copy and check sizes and pixels of the result. A headless window with a
 * CropOverlay checks edge clamping and the 1:1 lock with simulated mouse drags. Video tests
 * generate clips with ffmpeg's lavfi sources, trim them, and play a range in ffplay, whose
 * arguments are read back from /proc. Because the state is shared, each test removes its asset and
 * temp folder in finally.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Views;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Photo edits (rotate, crop, undo, save a copy), video trim through ffmpeg, and the
/// transcription availability rule.</summary>
public class EditingTests
{
    /// <summary>
    /// Makes a new folder under the temp path, named with eight hex characters of a fresh GUID so
    /// parallel tests never share files.
    /// </summary>
    static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "jalravex-edit-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A 600×400 JPEG whose top-left quarter is red and the rest blue.</summary>
    static string MakeJpeg(string dir)
    {
        using var bmp = new SKBitmap(600, 400);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Blue);
            c.DrawRect(0, 0, 300, 200, new SKPaint { Color = SKColors.Red });
        }
        var path = Path.Combine(dir, "photo.jpg");
        // Quality 95 keeps the red and blue close to pure, so the later pixel checks have a wide
        // margin.
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Callers must remove the returned asset from the shared list when done, as every finally
    /// block here does.
    /// </summary>
    static MediaAsset Select(string path, AssetType type)
    {
        var asset = new MediaAsset
        {
            FilePath = path, Filename = Path.GetFileName(path),
            FileExtension = Path.GetExtension(path).TrimStart('.'), Type = type, IsSelected = true,
        };
        // First in the list, so it is the selected asset the actions pick up.
        AppState.Shared.Assets.Insert(0, asset);
        return asset;
    }

    [AvaloniaFact]
    public async Task Rotate_crop_and_save_a_copy_writes_the_edited_size_and_leaves_the_original()
    {
        var dir = TempDir();
        var path = MakeJpeg(dir);
        var before = SHA256.HashData(File.ReadAllBytes(path));
        var asset = Select(path, AssetType.Photo);
        var edit = AppState.Shared.EditingState;
        try
        {
            EditingActions.RotateBy(90);                       // 400×600 now
            EditingActions.ToggleCrop();
            Assert.True(edit.IsCropping);
            // PendingCrop is normalised to the rotated 400×600 image, so its top-left quarter is
            // 200×300 px, the size checked after saving.
            EditingActions.PendingCrop = new Rect(0, 0, 0.5, 0.5);
            EditingActions.ApplyCrop();
            Assert.False(edit.IsCropping);
            // Given null, the copy is written beside the original as photo_edit.jpg, which is
            // where the next lines read it.
            await EditingActions.SaveCopyAsAsync(null);

            var copy = Path.Combine(dir, "photo_edit.jpg");
            using (var saved = SKBitmap.Decode(copy))
            {
                Assert.Equal(200, saved.Width);
                Assert.Equal(300, saved.Height);
            }
            // Equal SHA-256 hashes before and after show the original bytes were not touched.
            Assert.Equal(before, SHA256.HashData(File.ReadAllBytes(path)));

            // Undo returns to the state before the crop (rotated, uncropped); redo brings it back.
            edit.Undo();
            Assert.Null(edit.CropRect);
            Assert.Equal(90, edit.RotationDegrees);
            edit.Redo();
            Assert.Equal(new Rect(0, 0, 0.5, 0.5), edit.CropRect);

            // Escape while cropping drops the new frame and keeps the committed one.
            EditingActions.ToggleCrop();
            EditingActions.PendingCrop = new Rect(0.2, 0.2, 0.3, 0.3);
            EditingActions.CancelCrop();
            Assert.Equal(new Rect(0, 0, 0.5, 0.5), edit.CropRect);

            // A handle dragged past the image's edge stops there: the opposite edge stays, and a
            // locked 1:1 ratio still holds (the 600×400 image sits at 100,100 in the overlay).
            var overlay = new CropOverlay { ImageBounds = new Rect(100, 100, 600, 400), SourceWidth = 600, SourceHeight = 400 };
            var win = new Window { Width = 900, Height = 700, Content = overlay };
            win.Show();
            void Drag(Point from, Point to) { win.MouseDown(from, MouseButton.Left); win.MouseMove(to); win.MouseUp(to, MouseButton.Left); }
            overlay.SetRect(new Rect(0.25, 0.25, 0.5, 0.5));
            // The rect spans window x 250 to 550, so (250,300) grabs the west handle at mid
            // height. Dragging it to 20 passes the left edge at 100, so X clamps to 0 while Right
            // stays at 0.75; rounding to 9 places absorbs float error.
            Drag(new Point(250, 300), new Point(20, 300));              // W handle past the left edge
            Assert.Equal((0, 0.75), (overlay.CropRect.X, Math.Round(overlay.CropRect.Right, 9)));
            overlay.Aspect = CropAspectRatio.R1x1;
            overlay.SetRect(new Rect(0.25, 0.25, 0.4, 0.6));            // 240×240 px
            // The SE corner is at (100 + 0.65·600, 100 + 0.85·400) = (490, 440), and moving it to
            // 790 goes past the image's right edge at 700.
            Drag(new Point(490, 440), new Point(790, 440));             // SE handle past the right edge
            // Scaling by the source size compares width and height in pixels, which must stay
            // equal to 6 places after the clamp.
            Assert.Equal(overlay.CropRect.Width * 600, overlay.CropRect.Height * 400, 6);
            // The opposite, north-west corner must not move while the SE handle is clamped.
            Assert.Equal((0.25, 0.25), (overlay.CropRect.X, overlay.CropRect.Y));
            win.Close();

            // A colour slider narrower than its thumb still draws.
            var slider = new PhotosStyleSlider();
            // The slider gets 10 px of width, less than its thumb; the render into a bitmap must
            // simply not throw.
            slider.Measure(new Size(10, 18));
            slider.Arrange(new Rect(0, 0, 10, 18));
            new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(10, 18)).Render(slider);
        }
        finally
        {
            AppState.Shared.Assets.Remove(asset);
            // Re-syncs the editing target once the test asset has left the list, so later tests do
            // not edit it.
            EditingActions.SyncTarget();
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public void A_crop_turns_with_the_image_and_renders_the_same_pixels()
    {
        var dir = TempDir();
        var path = MakeJpeg(dir);
        var asset = Select(path, AssetType.Photo);
        var edit = AppState.Shared.EditingState;
        try
        {
            // Points the editing state at the asset just inserted before any edit is made.
            EditingActions.SyncTarget();
            // Crop the red quarter, then turn the photo right: the frame follows the red area.
            EditingActions.ToggleCrop();
            EditingActions.PendingCrop = new Rect(0, 0, 0.5, 0.5);
            EditingActions.ApplyCrop();
            EditingActions.RotateBy(90);
            // A right turn maps a normalised rect to X' = 1 − (Y + Height), Y' = X, and swaps the
            // sizes: (0,0,0.5,0.5) becomes (0.5,0,0.5,0.5).
            Assert.Equal(new Rect(0.5, 0, 0.5, 0.5), edit.CropRect);

            using var src = ImageProcessingService.Decode(path)!;
            // Render applies the rotation and crop to the decoded source, giving half of 400 by
            // half of 600.
            using var outp = ImageProcessingService.Render(src, edit.Snapshot());
            Assert.Equal((200, 300), (outp.Width, outp.Height));
            // (100,150) is the centre of the output, far from the edges where JPEG blending mixes
            // red and blue.
            var mid = outp.GetPixel(100, 150);
            Assert.True(mid.Red > 200 && mid.Blue < 60, $"expected red, got {mid}");

            // Turning back left restores the original frame exactly.
            EditingActions.RotateBy(-90);
            // The inverse turn gives exactly the original rect, and Rect equality here has no
            // tolerance.
            Assert.Equal(new Rect(0, 0, 0.5, 0.5), edit.CropRect);
            Assert.Equal(0, edit.RotationDegrees);
        }
        finally
        {
            AppState.Shared.Assets.Remove(asset);
            EditingActions.SyncTarget();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Undo_keeps_eight_steps_and_a_new_edit_drops_redo()
    {
        var e = new EditingState();
        // Each pass saves the current state, then sets Exposure: the ten saves hold 0 to 9. With
        // eight steps kept, only 2 to 9 remain, so undoing everything ends at 2.
        for (int i = 1; i <= 10; i++) { e.PushUndo(); e.Exposure = i; }
        int undos = 0;
        while (e.CanUndo) { e.Undo(); undos++; }
        Assert.Equal(8, undos);
        Assert.Equal(2, e.Exposure);                 // the two oldest states fell off

        // One redo after eight undos still leaves seven to redo.
        e.Redo();
        Assert.True(e.CanRedo);
        // A new PushUndo after redo must clear the redo history.
        e.PushUndo(); e.Exposure = 42;
        Assert.False(e.CanRedo);

        // Reset clears history, so undo cannot reach the pre-reset state.
        e.Reset();
        Assert.False(e.CanUndo);
        Assert.False(e.HasEdits);
    }

    [AvaloniaFact]
    public async Task Trim_of_seconds_one_to_two_writes_a_one_second_file()
    {
        // Both video tests need ffmpeg to be found.
        Assert.NotNull(ThumbnailService.FfmpegPath);
        var dir = TempDir();
        var clip = Path.Combine(dir, "clip.mp4");
        // lavfi generates a 160×120, 25 fps test pattern and a 440 Hz tone with no source file.
        // They are encoded as 3 s of H.264 with AAC audio.
        var ff = Process.Start(new ProcessStartInfo(ThumbnailService.FfmpegPath!,
            ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25",
             "-f", "lavfi", "-i", "sine=frequency=440", "-t", "3", "-c:v", "libx264", "-pix_fmt", "yuv420p",
             "-c:a", "aac", clip]))!;
        await ff.WaitForExitAsync();
        try
        {
            var length = new FileInfo(clip).Length;
            // The probed duration must be within 0.1 s of the 3 s requested.
            Assert.InRange(await VideoService.GetDurationAsync(clip), 2.9, 3.1);

            // The result is written next to the source with a _trim suffix, and the unchanged
            // length below shows the source file is not rewritten.
            var result = await VideoService.TrimAsync(clip, 1, 2);
            Assert.Equal(Path.Combine(dir, "clip_trim.mp4"), result.OutputPath);
            Assert.InRange(result.Duration, 0.9, 1.15);
            Assert.Equal(length, new FileInfo(clip).Length);

            // A second trim does not overwrite the first; an empty range is refused.
            Assert.Equal(Path.Combine(dir, "clip_trim2.mp4"), (await VideoService.TrimAsync(clip, 0, 1)).OutputPath);
            // Equal start and end form an empty range, which TrimAsync rejects with
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => VideoService.TrimAsync(clip, 2, 2));

            // Asks for the filmstrip frames with these arguments and expects exactly four back.
            var frames = await VideoService.ExtractTrimFramesAsync(clip, 3, 4, CancellationToken.None);
            Assert.Equal(4, frames.Count);
        }
        finally { Directory.Delete(dir, true); }
    }

    [AvaloniaFact]
    public async Task Play_on_the_trim_bar_plays_the_chosen_range_in_ffplay()
    {
        var dir = TempDir();
        var clip = Path.Combine(dir, "six.mp4");
        // Six seconds of video only, so the handle positions below land on round times.
        await Process.Start(ThumbnailService.FfmpegPath!, ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25", "-t", "6", "-pix_fmt", "yuv420p", clip])!.WaitForExitAsync();
        Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "dummy");   // ffplay without a screen or sound card
        Environment.SetEnvironmentVariable("SDL_AUDIODRIVER", "dummy");
        var asset = Select(clip, AssetType.Video);
        // PhotoEditView holds the trim bar once IsTrimming is set.
        var win = new Window { Width = 800, Height = 600, Content = new PhotoEditView() };
        win.Show();
        var edit = AppState.Shared.EditingState;
        try
        {
            edit.IsTrimming = true;
            // Polls up to 200 times at 25 ms, running queued UI jobs each time, until the clip's
            // duration is known; handle times are derived from it.
            for (int i = 0; i < 200 && edit.TrimDuration <= 0; i++) { await Task.Delay(25); Dispatcher.UIThread.RunJobs(); }
            // Drag the handles to a quarter and three quarters of the strip: 1.5 s to 4.5 s.
            var strip = win.GetVisualDescendants().OfType<Control>().Single(c => c.GetType().Name == "FilmstripControl");
            // Maps a fraction of the strip's width, at its vertical middle, to window coordinates
            // for the simulated mouse.
            Point At(double f) => strip.TranslatePoint(new Point(f * strip.Bounds.Width, strip.Bounds.Height / 2), win)!.Value;
            // The start handle goes from 0 to 0.25 and the end handle from 1 to 0.75; on 6 s that
            // is 1.5 s and 4.5 s.
            foreach (var (from, to) in new[] { (0.0, 0.25), (1.0, 0.75) })
            {
                win.MouseDown(At(from), MouseButton.Left);
                win.MouseMove(At(to));
                win.MouseUp(At(to), MouseButton.Left);
            }
            Assert.Equal((1.5, 4.5), (Math.Round(edit.TrimStartTime, 1), Math.Round(edit.TrimEndTime, 1)));

            // The first Button beside the strip in its parent is raised as the play button.
            strip.GetVisualParent()!.GetVisualChildren().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Reading /proc/<pid>/cmdline picks the ffplay started for this clip and ignores any
            // other instance; this only works on Linux.
            var ffplay = Process.GetProcessesByName("ffplay").Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(clip));
            var args = File.ReadAllText($"/proc/{ffplay.Id}/cmdline").Split('\0');
            // cmdline is NUL-separated: -ss carries the start, 1.5, and -t the length, 4.5 − 1.5 =
            // 3.
            Assert.Equal(("1.5", "3"), (args[Array.IndexOf(args, "-ss") + 1], args[Array.IndexOf(args, "-t") + 1]));
            Assert.True(ffplay.WaitForExit(15_000));   // it stops by itself at the end handle
        }
        finally
        {
            // Leaving trim mode first lets the shared editing state start clean for later tests.
            edit.IsTrimming = false;
            win.Close();
            AppState.Shared.Assets.Remove(asset);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Transcription_without_the_model_is_unavailable_and_names_the_missing_file()
    {
        // The tests' own home holds no model.
        var missing = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".config", "JalraVex", "whisper", "ggml-base.bin");
        Assert.False(VideoService.TranscriptionAvailable);
        // The reason text must name the exact path where the model is looked for.
        Assert.Contains(missing, VideoService.TranscriptionUnavailableReason);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => VideoService.TranscribeAsync("any.mp4", _ => { }, CancellationToken.None));
        Assert.Contains("Whisper model", ex.Message);
    }
}
