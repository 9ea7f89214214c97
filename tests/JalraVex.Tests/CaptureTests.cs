/*
 * Tests capture from two kinds of camera. The webcam test enumerates devices and starts a preview.
 * It then saves a JPEG into the library and records a movie that must still be finalised when the
 * service is disposed. The CCAPI tests start a local Python camera server on a free port, then
 * connect, change ISO, read live view and wait for the shutter's download event. A closed port
 * must make ConnectAsync return false with a status text.
 */
using System.Diagnostics;
using JalraVex.Services.Capture;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Webcam capture through the stand-in camera (stubs/webcam/ffmpeg in /usr/local/bin)
/// and the Canon CCAPI client against the stand-in camera server.</summary>
public class CaptureTests
{
    [Fact]
    public async Task Webcam_lists_the_camera_previews_and_saves_a_photo_into_the_library()
    {
        var devices = await LocalCameraService.EnumerateAsync();
        var cam = Assert.Single(devices);
        using var svc = new LocalCameraService();
        svc.StartPreview(cam);
        // Polls up to 100 times at 100 ms, about 10 s, until the preview has produced a first
        // frame, so the photo is taken from a running preview.
        for (int i = 0; i < 100 && svc.LatestJpeg is null; i++) await Task.Delay(100);
        var path = await svc.CapturePhotoAsync();
        Assert.NotNull(path);
        Assert.StartsWith(JalraVex.Services.LibraryService.Root, path);
        var bytes = await File.ReadAllBytesAsync(path!);
        // A JPEG begins with the FF D8 start-of-image marker and ends with FF D9, so both checks
        // show a whole file was written.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes[..2]);
        Assert.Equal(new byte[] { 0xFF, 0xD9 }, bytes[^2..]);
        File.Delete(path!);

        // Closing the window while recording disposes the service: the movie is still finalised.
        var movie = svc.StartRecording();
        await Task.Delay(2000);
        svc.Dispose();
        // An MP4 is only playable once its "moov" index box is written, so finding those bytes
        // shows Dispose closed the recording properly.
        Assert.True(File.ReadAllBytes(movie!).AsSpan().IndexOf("moov"u8) >= 0);
        File.Delete(movie!);
    }

    [Fact]
    public async Task Canon_connects_changes_iso_and_downloads_a_new_shot()
    {
        int port = TestEnv.FreePort();
        // The server takes the port as its argument, and stdout is redirected so the test can wait
        // for its ready line.
        using var server = Process.Start(new ProcessStartInfo("python3", [TestEnv.Stub("canon-camera/canon_camera.py"), port.ToString()])
            { RedirectStandardOutput = true })!;
        try
        {
            await server.StandardOutput.ReadLineAsync();   // the server prints once it listens
            var cam = new CanonCcapiService();
            var downloaded = new TaskCompletionSource<string>();
            // TrySetResult ignores later events, so only the first downloaded path completes the
            // task.
            cam.CaptureDownloaded += p => downloaded.TrySetResult(p);

            Assert.True(await cam.ConnectAsync("127.0.0.1", port));
            Assert.Equal("Stand-in EOS", cam.Device?.ProductName);
            Assert.InRange(cam.BatteryLevel, 0, 100);

            await cam.SetSettingAsync("iso", "800");
            Assert.Equal("800", cam.Iso);
            await cam.SetSettingAsync("iso", "123");          // not in the camera's ability list
            // The refused value leaves the earlier setting in place.
            Assert.Equal("800", cam.Iso);

            await cam.StartLiveViewAsync();
            for (int i = 0; i < 50 && cam.LatestLiveJpeg is null; i++) await Task.Delay(100);
            Assert.NotNull(cam.LatestLiveJpeg);
            cam.StopLiveView();

            await cam.TriggerShutterAsync(true);
            // WaitAsync throws after 15 s, failing the test instead of hanging if no download
            // event arrives.
            var path = await downloaded.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(File.Exists(path));
            Assert.Equal(path, cam.LastCapturedPath);
            File.Delete(path);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task Canon_connect_to_a_closed_port_fails_with_a_status()
    {
        var cam = new CanonCcapiService();
        // Nothing is started on this port, so ConnectAsync must return false and report through
        // Status rather than throw.
        Assert.False(await cam.ConnectAsync("127.0.0.1", TestEnv.FreePort()));
        Assert.False(cam.IsConnected);
        Assert.Contains("Couldn't connect", cam.Status);
    }
}
