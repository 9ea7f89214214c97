using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace JalraVex.Services.C2pa;

/// <summary>
/// C2PA trust-list material.
///
/// A manifest is verifiable only against a certificate chain the verifier already
/// trusts. The root certificate ships with the app so verification works offline.
///
/// The private key never appears here or in the app. Only the certificate is fixed;
/// rotating it means re-vendoring this file and reshipping.
/// </summary>
public static class C2paCertificates
{
    // ---------------------------------------------------------------------
    // C2PA root CA. Appended last to the signing chain built by C2paKeyStore.
    // ---------------------------------------------------------------------
    public const string RootCaPem = """
        -----BEGIN CERTIFICATE-----
        MIIB7TCCAZOgAwIBAgIULy+Zn7eKZcN2olkBUsmBRjo9M94wCgYIKoZIzj0EAwIw
        RDEgMB4GA1UEAwwXQWlyNC5tZWRpYSBDMlBBIFJvb3QgQ0ExEzARBgNVBAoMCkFp
        cjQubWVkaWExCzAJBgNVBAYTAlVTMB4XDTI2MDYwNTE4NTkzOFoXDTM2MDYwMjE4
        NTkzOFowRDEgMB4GA1UEAwwXQWlyNC5tZWRpYSBDMlBBIFJvb3QgQ0ExEzARBgNV
        BAoMCkFpcjQubWVkaWExCzAJBgNVBAYTAlVTMFkwEwYHKoZIzj0CAQYIKoZIzj0D
        AQcDQgAEoPfPP9JBQ6/GcPOIolqPOhOzymW1kpnXrPoUj18ZzN+rk0qcUnjSa1iq
        UZa0DMyNPzBYpYddsVhC0d3tCnIwhKNjMGEwHQYDVR0OBBYEFAJKj+JquudCgIqe
        qAGxBc58nDbFMB8GA1UdIwQYMBaAFAJKj+JquudCgIqeqAGxBc58nDbFMA8GA1Ud
        EwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMAoGCCqGSM49BAMCA0gAMEUCIQDA
        Bam9cDPDxs517bHDIRx3lpTaQk3kudWQW71qFKkVdwIgGE89QGtgUFTqpWigHgmp
        dUwRFm66ZN1aXWJWPs2Z1e0=
        -----END CERTIFICATE-----
        """;

    /// <summary>
    /// Cached after the first parse. Two threads racing on first use can each parse and assign; the
    /// last assignment wins, and either instance is an equivalent certificate.
    /// </summary>
    private static X509Certificate2? _root;

    /// <summary>Parsed on first use; the file ships in the app so verification works offline.</summary>
    public static X509Certificate2 Root =>
        _root ??= X509Certificate2.CreateFromPem(RootCaPem);

    /// <summary>
    /// Proves the vendored root parses and reports its subject, validity and a short
    /// SHA-256 fingerprint. Returns a one-line description.
    /// </summary>
    public static string Assert()
    {
        // Touching Root forces the parse, so a malformed PEM throws here rather than at first
        // verification.
        var r = Root;
        // The fingerprint is the first 16 hex characters (8 bytes) of the SHA-256 hash, enough to
        // compare by eye.
        return $"C2PA root OK: {r.Subject} valid {r.NotBefore:yyyy-MM-dd}..{r.NotAfter:yyyy-MM-dd} " +
               $"sha256={Convert.ToHexString(r.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256))[..16]}…";
    }

    /// <summary>
    /// Normalises PEM text: every line is trimmed, blank lines are dropped and each
    /// remaining line ends with a single LF, so what is stored is byte-stable.
    /// </summary>
    public static string Clean(string pem) =>
        string.Concat(pem.Split('\n').Select(l => l.Trim())
                         .Where(l => l.Length > 0).Select(l => l + "\n"));
}
