/*
 * Decides whether a client-update offer may proceed by checking, in order, availability, a newer
 * version, an HTTPS URL, a well-formed SHA-256 and a bounded size. The first failing check returns
 * its reason. CompareVersions and NormalizeSha256 are also public for reuse, and NumericCore and
 * the generated regex support them.
 */
using System.Security.Cryptography.X509Certificates;

namespace Talroria.Contracts;

/// <summary>Local authority verdict for a client update before the installer runs.</summary>
public sealed record ClientUpdateValidation(bool Allowed, string Detail);

/// <summary>Pure update-admission policy.</summary>
public static partial class ClientUpdatePolicy
{
    /// <summary>Maximum accepted installer size: 250 MB.</summary>
    public const long MaxInstallerBytes = 262_144_000;

    /// <summary>
    /// Checks the versions, HTTPS URL and SHA-256 contract of a client-update offer.
    /// </summary>
    public static ClientUpdateValidation Validate(ClientUpdateStatusDto status)
    {
        if (status.UpdateAvailable is not true)
        {
            // UpdateAvailable is nullable, so both false and null reject and pass the catalogue's
            // own detail through.
            return new ClientUpdateValidation(false, status.Detail);
        }
        if (string.IsNullOrWhiteSpace(status.LatestVersion))
        {
            return new ClientUpdateValidation(false, "The client catalogue did not publish a version.");
        }
        if (CompareVersions(status.LatestVersion, status.CurrentVersion) <= 0)
        {
            return new ClientUpdateValidation(false, "The offered client version is not newer than the installed version.");
        }
        if (!Uri.TryCreate(status.Url, UriKind.Absolute, out var installerUri)
            || !installerUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return new ClientUpdateValidation(false, "The client catalogue did not publish a valid HTTPS installer URL.");
        }
        if (NormalizeSha256(status.Sha256) is null)
        {
            return new ClientUpdateValidation(false, "The client catalogue did not publish a valid SHA-256 hash.");
        }
        // Accepts 1 to 262,144,000 bytes (250 × 1024 × 1024); a missing size is rejected.
        if (status.Bytes is null or <= 0 or > MaxInstallerBytes)
        {
            return new ClientUpdateValidation(false, "The client catalogue published an invalid installer size.");
        }
        return new ClientUpdateValidation(true, $"Client {status.LatestVersion} is available and has verifiable metadata.");
    }

    /// <summary>Compares a version's numeric core, ignoring prerelease/build suffixes.</summary>
    public static int CompareVersions(string left, string right)
    {
        var leftParts = NumericCore(left);
        var rightParts = NumericCore(right);
        // Missing trailing parts count as zero, so "1.2" equals "1.2.0", while "1.10" beats "1.9"
        // because the parts compare numerically.
        var length = Math.Max(leftParts.Length, rightParts.Length);
        for (var index = 0; index < length; index++)
        {
            var leftValue = index < leftParts.Length ? leftParts[index] : 0;
            var rightValue = index < rightParts.Length ? rightParts[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue.CompareTo(rightValue);
            }
        }
        return 0;
    }

    /// <summary>Normalizes a SHA-256 value, accepting optional dashes and lower-case hex.</summary>
    public static string? NormalizeSha256(string? value)
    {
        // Null becomes empty and fails the match. "ab-cd…" becomes "ABCD…", so only exactly 64 hex
        // digits, after dashes are removed, survive.
        var candidate = (value ?? "").Trim().Replace("-", "").ToUpperInvariant();
        return Sha256Pattern().IsMatch(candidate) ? candidate : null;
    }

    private static int[] NumericCore(string value)
    {
        // Only the text before the first '-' or '+' is kept: "2.0.1-beta+5" yields [2, 0, 1].
        var core = (value ?? "").Trim().Split(['-', '+'], 2)[0];
        var parts = core.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return [];
        }
        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            // Any non-numeric or out-of-range part discards the whole version, so it compares like
            // all zeros. An unparseable LatestVersion is then never treated as newer.
            if (!int.TryParse(parts[index], out numbers[index]))
            {
                return [];
            }
            if (numbers[index] < 0)
            {
                return [];
            }
        }
        return numbers;
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[A-F0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Sha256Pattern();
}
