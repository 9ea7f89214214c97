using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JalraVex.Services.C2pa
{
    /// <summary>
    /// Orchestrates on-device key generation and certificate enrollment with the Pilot backend.
    ///
    /// Flow:
    ///   1. Generate the per-device signing key when none exists.
    ///   2. Build a CSR signed with that key; send it to the Pilot backend → C2PA cert.
    ///   3. Store the issued cert and verify it chains to the embedded root.
    ///
    /// Only the CSR goes to the server — no private key material ever leaves this device.
    /// </summary>
    public static class C2paProvisioner
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);

        public static string? LastError { get; private set; }
        public static string? Serial { get; private set; }
        public static DateTime? ExpiresAt { get; private set; }

        /// <summary>Fires once a certificate has been issued and validated.</summary>
        public static event Action? Enrolled;

        public enum State { Ready, NeedsPilotLogin, NotEnrolled, ToolMissing }

        public static State CurrentState()
        {
            // Order matters: a missing tool outranks everything, and a ready certificate outranks
            // login status, so Ready is reported even when signed out.
            if (C2paManager.ToolPath is null)
                return State.ToolMissing;
            if (C2paKeyStore.IsSigningReady && !C2paKeyStore.NeedsEnrollment())
                return State.Ready;
            return PilotApiClient.Token is null ? State.NeedsPilotLogin : State.NotEnrolled;
        }

        /// <summary>
        /// Makes sure a signing key exists; only enrolls when the cert is missing/stale and the
        /// user is signed in to Pilot.
        /// </summary>
        public static async Task EnsureProvisionedAsync()
        {
            // Non-blocking try: a second concurrent call returns at once instead of queuing, so
            // provisioning never runs twice in parallel and overlapping callers simply skip.
            if (!await Gate.WaitAsync(0))
                return;
            try
            {
                // Fast path: a usable, non-stale certificate means no key generation and no
                // network call.
                if (C2paKeyStore.IsSigningReady && !C2paKeyStore.NeedsEnrollment())
                {
                    ExpiresAt = C2paKeyStore.CertificateExpiry();
                    FtxLog.Info($"[C2PA] signing ready (cert expires {ExpiresAt:yyyy-MM-dd})");
                    return;
                }
                if (!C2paKeyStore.HasKey)
                {
                    FtxLog.Info("[C2PA] generating per-device signing key (EC P-256)");
                    // The key is only generated and persisted here; the returned handle is
                    // disposed straight away because EnrollAsync reloads it from the key store.
                    using var key = C2paKeyStore.GenerateKeyPair();
                }
                // With no Pilot token, enrollment is deferred rather than treated as an error, so
                // any earlier LastError is cleared.
                if (PilotApiClient.Token is null)
                {
                    LastError = null;
                    FtxLog.Info("[C2PA] not signed in to Pilot; enrollment deferred");
                    return;
                }
                await EnrollAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including a chain check failure from EnrollAsync, is surfaced
                // through LastError rather than rethrown.
                LastError = ex.Message;
                FtxLog.Error("[C2PA] provisioning failed", ex);
            }
            finally
            {
                Gate.Release();
            }
        }

        public static async Task EnrollAsync()
        {
            using var key = C2paKeyStore.LoadPrivateKey()
                ?? throw new InvalidOperationException("No signing key on this device");
            if (PilotApiClient.Token is null)
                throw new InvalidOperationException("Sign in to Pilot to enable C2PA signing");

            var deviceId = C2paKeyStore.DeviceId;
            var csrPem = BuildCsrPem(key, deviceId);
            FtxLog.Info($"[C2PA] CSR built ({csrPem.Length} bytes) for device {deviceId}");

            var result = await PilotApiClient.EnrollC2paAsync(
                csrPem, deviceId, C2paKeyStore.DeviceName, "windows");

            // An empty or whitespace PEM is rejected before anything is stored, leaving any
            // previous certificate in place.
            if (string.IsNullOrWhiteSpace(result.CertificatePem))
                throw new InvalidOperationException("Backend returned no certificate");

            // The chain is checked before the certificate is stored, so a certificate that fails
            // verification is never written and cannot make the device look ready to sign.
            VerifyChainsToRoot(result.CertificatePem);
            C2paKeyStore.StoreCertificate(result.CertificatePem);
            Serial = result.SerialNumber;
            ExpiresAt = C2paKeyStore.CertificateExpiry();
            LastError = null;
            FtxLog.Info($"[C2PA] enrolled: serial={result.SerialNumber} expires={result.ExpiresAt}");
            // Raised only after the certificate was stored and verified; a throw earlier in this
            // method means no event.
            Enrolled?.Invoke();
        }

        /// <summary>
        /// PKCS#10 request signed with the per-device P-256 key.
        /// </summary>
        private static string BuildCsrPem(ECDsa key, string deviceId)
        {
            // The device id goes straight into the CN, so the CSR subject identifies this device
            // to the backend.
            var subject = new X500DistinguishedName($"CN={deviceId}, O=Garmenex.media, C=US");
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
            return request.CreateSigningRequestPem();
        }

        /// <summary>
        /// Checks that the issued certificate chains to the embedded root, without revocation
        /// checks, so a bad certificate is caught at enrollment time instead of on the first sign.
        /// </summary>
        private static void VerifyChainsToRoot(string certPem)
        {
            using var issued = X509Certificate2.CreateFromPem(certPem);
            using var chain = new X509Chain();
            // Only the embedded root is trusted; system root stores play no part in the chain
            // result.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(C2paCertificates.Root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Key-usage mismatches are ignored; only trust to the embedded root is checked, and
            // revocation is never consulted.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
            if (!chain.Build(issued))
            {
                var err = string.Join("; ", System.Array.ConvertAll(chain.ChainStatus, s => s.StatusInformation.Trim()));
                throw new InvalidOperationException(
                    $"Issued certificate does not chain to the embedded Garmenex root ({err}). The app's root certificate is out of date — update JalraVex.");
            }
        }
    }
}
