using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JalraVex.Services.C2pa;

/// <summary>
/// Device-local signing identity for C2PA manifest signing.
///
/// ES256: one P-256 keypair per device. The private half is kept in this app's data
/// directory, encrypted on Windows with DPAPI (CurrentUser scope), so the file alone is
/// not enough — it must be the same Windows account on the same machine.
///
/// On macOS/Linux there is no DPAPI equivalent wired up, so the key is stored as-is.
///
/// The certificate for the key is handed back with <see cref="StoreCertificate"/>.
/// </summary>
public static class C2paKeyStore
{
    /// <summary>
    /// Resolves under the current user's roaming application data, so each OS account has its own
    /// identity, key and certificate.
    /// </summary>
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalraVex", "c2pa");
    static string DeviceIdPath => Path.Combine(Dir, "device.id");
    static string KeyPath => Path.Combine(Dir, "key.dpapi");
    static string CertPath => Path.Combine(Dir, "cert.pem");

    /// <summary>
    /// Extra DPAPI entropy must be byte-identical at protect and unprotect time. Changing this
    /// string makes every existing key.dpapi unreadable, and LoadPrivateKey then reports no key.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalraVex.C2PA.v1");
    /// <summary>
    /// One lock guards every file in Dir, so a key replacement and its certificate deletion are
    /// never seen half-done by another caller.
    /// </summary>
    static readonly object Gate = new();

    // --- identity ---------------------------------------------------------

    /// <summary>
    /// Stable per-install UUID, persisted in the app's data directory.
    /// </summary>
    public static string DeviceId
    {
        get
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(DeviceIdPath))
                    {
                        // Trimmed so a trailing newline added by hand or by another tool does not
                        // change the id. An empty file falls through and gets a new id.
                        var existing = File.ReadAllText(DeviceIdPath).Trim();
                        if (existing.Length > 0) return existing;
                    }
                }
                catch (Exception) { /* regenerate below */ }

                // If this write fails, the next read generates a different id, so the id is stable
                // only once it has been persisted.
                var id = Guid.NewGuid().ToString();
                try
                {
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(DeviceIdPath, id);
                }
                catch (Exception) { /* in-memory id for this run */ }
                return id;
            }
        }
    }

    /// <summary>Human-readable device name.</summary>
    public static string DeviceName
    {
        get
        {
            try { return Environment.MachineName; }
            catch (Exception) { return "Windows PC"; }
        }
    }

    /// <summary>True once a key exists.</summary>
    public static bool HasKey => File.Exists(KeyPath);

    /// <summary>True once a certificate for the key has been stored.</summary>
    public static bool HasCertificate => File.Exists(CertPath);

    /// <summary>True once both halves of the identity exist — i.e. signing can happen.</summary>
    public static bool IsSigningReady => HasKey && HasCertificate;

    // --- keypair ----------------------------------------------------------

    /// <summary>
    /// Generates (or replaces) this device's P-256 keypair and persists the private
    /// half encrypted. Returns the live key.
    ///
    /// Replacing an existing key removes the stored certificate, since it was issued
    /// for the previous key.
    /// </summary>
    public static ECDsa GenerateKeyPair()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            // The PKCS#8 export is a fresh plaintext buffer. It is zeroed right after writing so
            // the unencrypted key does not linger in managed memory.
            var der = key.ExportPkcs8PrivateKey();
            File.WriteAllBytes(KeyPath, Protect(der));
            CryptographicOperations.ZeroMemory(der);
            // A certificate for a different key is worse than no certificate — it would
            // fail at sign time with an opaque x509 mismatch instead of a clear "missing".
            if (File.Exists(CertPath)) File.Delete(CertPath);
        }
        // Returned undisposed; the caller owns the live key.
        return key;
    }

    /// <summary>Loads the existing key, or null if none has been generated yet. Caller disposes.</summary>
    public static ECDsa? LoadPrivateKey()
    {
        byte[]? der = null;
        try
        {
            lock (Gate)
            {
                if (!File.Exists(KeyPath)) return null;
                // File reading and decryption happen under the lock. The import below runs outside
                // it, on the local copy.
                der = Unprotect(File.ReadAllBytes(KeyPath));
            }
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(der, out _);
            return key;
        }
        catch (Exception)
        {
            // Includes Windows DPAPI failures (corrupted blob, different account): treated as
            // "no key" so enrollment can simply run again rather than wedging on a bad file.
            return null;
        }
        finally
        {
            // Zeroed on every path, including import failure, because der holds the decrypted
            // private key.
            if (der != null) CryptographicOperations.ZeroMemory(der);
        }
    }

    /// <summary>PKCS#8 PEM of the stored private key. Null when no key exists yet.</summary>
    public static string? ExportPrivateKeyPem()
    {
        using var key = LoadPrivateKey();
        if (key is null) return null;
        // The trailing LF matches the one-line-per-LF form that Clean produces for certificates.
        return new string(PemEncoding.Write("PRIVATE KEY", key.ExportPkcs8PrivateKey())) + "\n";
    }

    // --- certificate ------------------------------------------------------

    /// <summary>
    /// Stores the issued leaf certificate. When a key exists, verifies the certificate is
    /// EC and that its public key matches the stored private key — a mismatch means the
    /// certificate is for a different key, and signing with it would produce manifests
    /// that can never verify.
    /// </summary>
    public static void StoreCertificate(string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        // With no key yet, the certificate is stored without the match check.
        using var key = LoadPrivateKey();
        if (key is not null)
        {
            using var pub = cert.GetECDsaPublicKey()
                ?? throw new InvalidOperationException("Issued certificate is not an EC certificate");
            var certKey = pub.ExportSubjectPublicKeyInfo();
            var ourKey = key.ExportSubjectPublicKeyInfo();
            // This compares the full SubjectPublicKeyInfo DER, so curve and point must both match,
            // not just the key bytes.
            if (!CryptographicOperations.FixedTimeEquals(certKey, ourKey))
                throw new InvalidOperationException("Issued certificate does not match the stored signing key");
        }

        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            // Stored normalised so that SigningChainPem's Clean is a no-op on it and the chain
            // bytes do not depend on the caller's line endings or indentation.
            File.WriteAllText(CertPath, C2paCertificates.Clean(certPem));
        }
    }

    public static string? LoadCertificatePem()
    {
        try
        {
            lock (Gate) return File.Exists(CertPath) ? File.ReadAllText(CertPath) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Parsed leaf, for local expiry checks without a network round-trip.</summary>
    public static X509Certificate2? LoadCertificate()
    {
        var pem = LoadCertificatePem();
        if (pem is null) return null;
        try { return X509Certificate2.CreateFromPem(pem); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The x5chain to embed in a manifest: signer leaf first, root last.
    /// </summary>
    public static string? SigningChainPem()
    {
        var leaf = LoadCertificatePem();
        if (leaf is null) return null;
        // Clean ends every line with LF, so the two PEM blocks concatenate without a separator.
        // The root's raw string indentation is also stripped.
        return C2paCertificates.Clean(leaf) + C2paCertificates.Clean(C2paCertificates.RootCaPem);
    }

    /// <summary>notAfter of the stored leaf (local time), or null when there is none.</summary>
    public static DateTime? CertificateExpiry() => LoadCertificate()?.NotAfter;

    /// <summary>
    /// True when there is no usable certificate — or it expires within 30 days.
    /// </summary>
    public static bool NeedsEnrollment()
    {
        var leaf = LoadCertificate();
        if (leaf is null) return true;
        // With a notAfter of June 30, enrollment is requested from May 31 onward. Both sides are
        // local time, since NotAfter is reported in local time.
        return DateTime.Now >= leaf.NotAfter.AddDays(-30);
    }

    /// <summary>Clears identity material (e.g. on sign-out). The key is destroyed, not archived.</summary>
    public static void Reset(bool keepDeviceId = true)
    {
        lock (Gate)
        {
            foreach (var path in new[] { KeyPath, CertPath })
            {
                // Deletion failures are swallowed. A key file that could not be deleted still
                // makes HasKey true afterwards.
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception) { }
            }
            // Keeping the device id by default means a re-enrollment after sign-out presents the
            // same device.
            if (!keepDeviceId)
            {
                try { if (File.Exists(DeviceIdPath)) File.Delete(DeviceIdPath); }
                catch (Exception) { }
            }
        }
    }

    // --- local wrapping of the private key --------------------------------
    // DPAPI binds the blob to this Windows account on this machine. Elsewhere there is
    // no equivalent wired up: the key is stored raw.

    static byte[] Protect(byte[] plain)
    {
        // On non-Windows the returned array is the same buffer the caller passed in. The caller
        // zeroes it only after the write has finished.
        if (!OperatingSystem.IsWindows())
            return plain;
        return ProtectWindows(plain);
    }

    /// <summary>
    /// The trailing underscore avoids the C# contextual keyword "sealed".
    /// </summary>
    static byte[] Unprotect(byte[] sealed_)
    {
        if (!OperatingSystem.IsWindows())
            return sealed_;
        return UnprotectWindows(sealed_);
    }

    [SupportedOSPlatform("windows")]
    static byte[] ProtectWindows(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    static byte[] UnprotectWindows(byte[] sealed_) =>
        ProtectedData.Unprotect(sealed_, Entropy, DataProtectionScope.CurrentUser);
}
