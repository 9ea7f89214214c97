/*
 * Tests the Settings window's Metadata tab, reading C2PA manifests, and refusing a Pilot-issued
 * certificate. PlaceToolStandIn runs when the assembly loads and copies the c2patool stub next to
 * the test binaries. C2paManager.ToolPath then resolves to that copy, and SignWithStandIn runs it
 * to build signed JPEGs for the read test. The enrolment test serves one JSON answer from a
 * loopback HttpListener. It points FTX_PILOT_URL and PilotApiClient.Token at it and puts both
 * back, along with the key store, in its finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Services.C2pa;
using JalraVex.Views;
using Xunit;

namespace JalraVex.Tests;

// Shares the Pilot token and FTX_PILOT_URL with the other Pilot tests, so it never runs beside them.
[Collection("Pilot session")]
public class SettingsC2paTests
{
    /// <summary>Puts the c2patool stand-in where C2paManager's own search looks (next to the
    /// executable), before anything resolves the tool.</summary>
    [ModuleInitializer]
    internal static void PlaceToolStandIn()
    {
        // Runs before any test because of ModuleInitializer. Overwriting lets a rerun in the same
        // output folder replace an earlier copy.
        var target = Path.Combine(AppContext.BaseDirectory, "c2patool", "c2patool");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // TestEnv.Stub resolves the path from this source file's location through CallerFilePath,
        // so the copy comes from the checkout's stubs folder.
        File.Copy(TestEnv.Stub("c2patool/c2patool"), target, overwrite: true);
        // Sets octal mode 755 (rwx for the owner, r-x for group and others) so the copied file can
        // be started as a process.
        File.SetUnixFileMode(target, (UnixFileMode)0b111_101_101);
    }

    /// <summary>
    /// Raises KeyDown with Enter directly on the box, with no keyboard device, so whatever Enter
    /// handler the window attached to that box runs.
    /// </summary>
    private static void PressEnter(TextBox box) =>
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

    [AvaloniaFact]
    public void Settings_opens_on_the_requested_tab_and_checks_new_custom_fields()
    {
        // Opening with Tab.Metadata should show only that panel, which the next two asserts check.
        var w = new SettingsWindow(SettingsWindow.Tab.Metadata);
        w.Show();
        Assert.True(w.FindControl<Control>("MetadataPanel")!.IsVisible);
        Assert.False(w.FindControl<Control>("GeneralPanel")!.IsVisible);

        var name = w.FindControl<TextBox>("NewFieldName")!;
        var xmp = w.FindControl<TextBox>("NewFieldXmp")!;
        var error = w.FindControl<TextBlock>("NewFieldError")!;

        // A name of only spaces counts as blank.
        name.Text = "   ";
        PressEnter(name);
        Assert.Equal("Enter a field name.", error.Text);

        name.Text = "Shot #1";
        xmp.Text = "DC:title";
        PressEnter(name);
        // StartsWith is used because the message goes on past the quoted prefix.
        Assert.StartsWith("Unknown prefix 'DC'", error.Text);

        // With the XMP box empty, the field is accepted and the error clears. Reading
        // SettingsService.Load afterwards shows the new field was saved, not just shown.
        xmp.Text = "";
        PressEnter(name);
        Assert.Equal("", error.Text);
        Assert.Contains(SettingsService.Load().IptcPanelConfig!.CustomFields, d => d.Label == "Shot #1");

        // "Shot 1" sanitises to the same ftx:Shot_1 destination.
        name.Text = "Shot 1";
        PressEnter(name);
        Assert.Equal("A field already writes to ftx:Shot_1.", error.Text);
        w.Close();
    }

    /// <summary>
    /// Writes a P-256 key and self-signed certificate as PEM, plus a manifest naming them, into
    /// dir. It then runs the tool on a tiny a.jpg and returns the signed copy's path. The
    /// organisation in the subject is what the read test expects as the signer.
    /// </summary>
    private static string SignWithStandIn(string dir, string digitalSourceType)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Validity starts a day back so the certificate is already valid when it is used.
        using var cert = new CertificateRequest("CN=Test Photographer, O=Test Studio", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        File.WriteAllText(Path.Combine(dir, "cert.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        // With three dollar signs, only triple braces interpolate, so the JSON's single and double
        // braces stay literal; digitalSourceType fills the end of the IPTC URI.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), $$$"""
            {"sign_cert": "cert.pem", "private_key": "key.pem", "alg": "es256",
             "claim_generator": "Camera/1.0", "title": "a.jpg", "format": "image/jpeg",
             "assertions": [{"label": "stds.iptc", "data": {"digitalSourceType":
               "http://cv.iptc.org/newscodes/digitalsourcetype/{{{digitalSourceType}}}"}}]}
            """);
        var src = Path.Combine(dir, "a.jpg");
        File.WriteAllBytes(src, [0xFF, 0xD8, 0xFF, 0xD9]);
        var dest = Path.Combine(dir, "signed.jpg");
        var psi = new ProcessStartInfo(C2paManager.ToolPath!) { ArgumentList = { src, "-m", Path.Combine(dir, "manifest.json"), "-o", dest } };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        // A failing sign stops the test here rather than showing up later as a wrong read result.
        Assert.Equal(0, p.ExitCode);
        return dest;
    }

    [AvaloniaFact]
    public async Task A_stand_in_signed_photo_shows_its_signer_and_a_tampered_copy_is_invalid()
    {
        Assert.NotNull(C2paManager.ToolPath);
        // Each call makes a new uniquely named folder, so the second signing below does not
        // overwrite these files.
        var dir = Directory.CreateTempSubdirectory("c2pa-read").FullName;
        var signed = SignWithStandIn(dir, "digitalCapture");

        var asset = new MediaAsset { FilePath = signed, Filename = "signed.jpg" };
        // With digitalCapture in the manifest, the asset should come back as HumanCaptured. The
        // signer should be the certificate's O value, and the shared status line should combine
        // both.
        await AppState.Shared.ShowC2paAsync(asset);
        Assert.True(asset.C2paChecked && asset.C2paHasManifest);
        Assert.Equal(C2paStatus.HumanCaptured, asset.C2paStatus);
        Assert.Equal("Test Studio", asset.C2paSigner);
        Assert.Equal("C2PA: Human Captured · Test Studio", AppState.Shared.StatusC2pa);

        var bytes = File.ReadAllBytes(signed);
        // Flipping every bit of the second byte makes the file differ from what was signed, so the
        // manifest no longer validates.
        bytes[1] ^= 0xFF;
        var tampered = Path.Combine(dir, "tampered.jpg");
        File.WriteAllBytes(tampered, bytes);
        Assert.Equal(C2paStatus.Invalid, (await C2paManager.ReadAsync(tampered)).Status);
        // The unsigned source left in dir should report no manifest at all.
        Assert.False((await C2paManager.ReadAsync(Path.Combine(dir, "a.jpg"))).HasManifest);

        // A composite with no AI signal takes the edit branch, which the code maps to EditedWithAi.
        var composite = SignWithStandIn(Directory.CreateTempSubdirectory("c2pa-read").FullName, "compositeCapture");
        Assert.Equal(C2paStatus.EditedWithAi, (await C2paManager.ReadAsync(composite)).Status);
    }

    [Fact]
    public async Task Enrolment_refuses_a_certificate_that_does_not_chain_to_the_embedded_root()
    {
        // A Pilot answer carrying a certificate for this device's own key, self-signed.
        C2paKeyStore.Reset();
        // The certificate uses the device's own key, so only its chain should fail enrolment.
        using var deviceKey = C2paKeyStore.GenerateKeyPair();
        using var issued = new CertificateRequest("CN=device", deviceKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(365));
        int port = TestEnv.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request, with the default 200 status and a JSON body, then closes
        // the response.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            { ["certificate_pem"] = issued.ExportCertificatePem(), ["serial_number"] = "1", ["expires_at"] = "2027-01-01" });
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });

        // Saved so the finally block can give the other Pilot-session tests back their URL and
        // token.
        var oldUrl = Environment.GetEnvironmentVariable("FTX_PILOT_URL");
        var oldToken = PilotApiClient.Token;
        try
        {
            // The URL does not point at the listener yet, so its single answer stays for the
            // second call.
            PilotApiClient.Token = null;
            var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(C2paProvisioner.EnrollAsync);
            Assert.Contains("Sign in to Pilot", signedOut.Message);

            // FTX_PILOT_URL needs a trailing slash to match the listener prefix exactly.
            Environment.SetEnvironmentVariable("FTX_PILOT_URL", $"http://127.0.0.1:{port}/");
            PilotApiClient.Token = "test-token";
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(C2paProvisioner.EnrollAsync);
            Assert.Contains("does not chain to the embedded", refused.Message);
            // The refused certificate is never kept, so the device does not look ready to sign.
            Assert.False(C2paKeyStore.HasCertificate);
            Assert.NotEqual(C2paProvisioner.State.Ready, C2paProvisioner.CurrentState());
        }
        finally
        {
            Environment.SetEnvironmentVariable("FTX_PILOT_URL", oldUrl);
            PilotApiClient.Token = oldToken;
            // Clears the key pair generated above so later tests start without one.
            C2paKeyStore.Reset();
        }
    }
}
