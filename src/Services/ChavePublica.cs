namespace ElbeBex.Services;

/// <summary>Chave pública ECDSA P-256 embutida no build (X.509 SubjectPublicKeyInfo).</summary>
public static class ChavePublica
{
    /// <summary>
    /// Only the public key is embedded, so licence signatures can be checked here but never
    /// created.
    /// </summary>
    public const string Pem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEukxMWBDvjv2XMe4246M7My2Q6yfY
        68u5yst3SzaBQgdwEk3ohyf8ioqGm7+jVQtxCjoHKmiutk3DCtKa569PWA==
        -----END PUBLIC KEY-----
        """;
}
