using System.Text;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Formato del file di licenza <c>.zlic</c>:
/// <code>base64(payload JSON).base64(signature Ed25519)</code>
/// </summary>
public static class LicenseFile
{
    /// <summary>Scrive un file <c>.zlic</c> dal payload JSON e dalla firma grezza.</summary>
    public static string Write(string payloadJson, byte[] signature)
    {
        // Write is the inverse of TryParse: UTF-8 JSON and the raw signature, each base64, joined
        // by a single dot.
        ArgumentNullException.ThrowIfNull(payloadJson);
        ArgumentNullException.ThrowIfNull(signature);
        var json = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson));
        var sig = Convert.ToBase64String(signature);
        return json + "." + sig;
    }

    /// <summary>
    /// Parsa il contenuto di un <c>.zlic</c> in payload (bytes UTF-8 grezzi del
    /// JSON) e firma. Restituisce <c>false</c> (con <paramref name="error"/>) se
    /// il file è malformato o non decodificabile.
    /// </summary>
    public static bool TryParse(string content, out byte[] payloadUtf8, out byte[] signature, out string? error)
    {
        payloadUtf8 = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        error = null;

        if (string.IsNullOrWhiteSpace(content))
        {
            error = "empty license file";
            return false;
        }

        // Surrounding whitespace and trailing newlines are tolerated; standard base64 has no dot,
        // so exactly two parts are required.
        var trimmed = content.Trim();
        var dot = trimmed.Split('.');
        if (dot.Length != 2)
        {
            error = "malformed zlic: expected 'base64(payload).base64(signature)'";
            return false;
        }

        try
        {
            // Both parts must decode; a bad payload or signature fails the same way with no hint
            // of which one.
            payloadUtf8 = Convert.FromBase64String(dot[0]);
            signature = Convert.FromBase64String(dot[1]);
        }
        catch (FormatException)
        {
            error = "malformed zlic: invalid base64";
            return false;
        }

        // Empty parts are rejected here so the caller never verifies or parses an empty input.
        if (payloadUtf8.Length == 0)
        {
            error = "malformed zlic: empty payload";
            return false;
        }

        if (signature.Length == 0)
        {
            error = "malformed zlic: empty signature";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Estrae le fingerprint dispositivo vincolate dal payload di un
    /// <c>.zlic</c> (<c>bindings.deviceFingerprints</c>) senza verificarne la
    /// firma. Un payload senza binding (o non parsabile) restituisce un array
    /// vuoto — non è un errore.
    /// </summary>
    public static string[] BoundFingerprints(string zlic)
    {
        try
        {
            // This reads bindings without checking the signature, so the result must not be used
            // as proof of entitlement.
            if (!TryParse(zlic, out var payloadUtf8, out _, out _))
                return Array.Empty<string>();

            using var doc = System.Text.Json.JsonDocument.Parse(PayloadText(payloadUtf8));
            if (!doc.RootElement.TryGetProperty("bindings", out var bindings) ||
                bindings.ValueKind != System.Text.Json.JsonValueKind.Object)
                return Array.Empty<string>();
            if (!bindings.TryGetProperty("deviceFingerprints", out var fps) ||
                fps.ValueKind != System.Text.Json.JsonValueKind.Array)
                return Array.Empty<string>();

            // Non-string and empty entries are dropped; any parse error yields an empty array,
            // never an exception.
            return fps.EnumerateArray()
                .Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String)
                .Select(e => e.GetString() ?? "")
                .Where(s => s.Length > 0)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Converte i bytes grezzi UTF-8 del payload in testo JSON.</summary>
    public static string PayloadText(byte[] payloadUtf8) => Encoding.UTF8.GetString(payloadUtf8);
}
