// The product's public signing key is not part of this source tree, and none may be made up:
// this verifier holds no key, so every licence token and every online lease fails its signature
// check and is refused. Prefix, length and encoding are checked before that, as for a real key.
using System.Security.Cryptography;
using System.Text.Json;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Reads a signed token "PREFIX.payload.signature" (both parts Base64url): the payload is JSON,
/// signed with ECDSA P-256 / SHA-256 by the product's private key.
/// </summary>
internal static class LicenseSignatureVerifier
{
    private static readonly byte[] ProductPublicKey = [];

    public static T DecodeAndVerify<T>(string token, string prefix, int maximumLength)
    {
        // The length is checked before splitting, so oversized input is never split or decoded.
        if (string.IsNullOrWhiteSpace(token) || token.Length > maximumLength)
        {
            throw new FormatException("Der Lizenzcode ist leer oder ungewöhnlich lang.");
        }

        var parts = token.Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], prefix, StringComparison.Ordinal))
        {
            throw new FormatException("Das ist kein gültiger DokumentenPilot-Lizenzcode.");
        }

        // A malformed part throws FormatException here, before any signature work.
        var payload = DecodeBase64Url(parts[1]);
        var signature = DecodeBase64Url(parts[2]);
        if (ProductPublicKey.Length == 0)
        {
            throw new CryptographicException("Die Signatur kann nicht bestätigt werden: in dieser Ausgabe ist kein Prüfschlüssel von TORDAREX LABS enthalten.");
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(ProductPublicKey, out _);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("Die Signatur des Lizenzcodes ist ungültig. Der Code wurde verändert oder stammt nicht von TORDAREX LABS.");
        }

        // The payload is deserialised only after the signature over exactly these decoded bytes
        // has verified.
        return JsonSerializer.Deserialize<T>(payload) ?? throw new JsonException("Der Lizenzcode enthält keine Lizenzdaten.");
    }

    private static byte[] DecodeBase64Url(string value)
    {
        // Restores standard Base64 ("-" to "+", "_" to "/") and pads to a multiple of four. A
        // 22-character part gets "==" because (4 - 22 % 4) % 4 = 2.
        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '=');
        return Convert.FromBase64String(base64);
    }
}
