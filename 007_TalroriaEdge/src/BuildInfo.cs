using System.Reflection;

namespace Talroria.Edge;

/// <summary>
/// Build identity of the running app, taken from the assembly's
/// <c>[AssemblyInformationalVersion]</c> "&lt;version&gt;+&lt;sha&gt;" rather than the
/// framework assembly version, so the deployed version and its source commit can be told apart.
/// </summary>
internal static class BuildInfo
{
    /// <summary>
    /// Stamped version with the source SHA stripped (<c>"1.4.73+abc123"</c> →
    /// <c>"1.4.73"</c>). Falls back to the framework assembly version when the attribute
    /// is absent.
    /// </summary>
    private static string ResolveProductVersion(string? informational)
    {
        // Everything before the first '+' is the version, so "1.4.73+abc123" gives "1.4.73" and a
        // value with no '+' is returned whole.
        if (!string.IsNullOrWhiteSpace(informational)) return informational.Split('+', 2)[0];
        return typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// The source SHA half of the informational version, or <c>"unknown"</c> when it is
    /// absent or not a plausible commit hash.
    /// </summary>
    internal static string ResolveSourceRevision(string? informational)
    {
        // A suffix such as "abc1234.dirty" keeps only the part before the first '.', and
        // surrounding whitespace is trimmed.
        var sha = informational?.Split('+', 2).ElementAtOrDefault(1)?.Split('.', 2)[0].Trim();
        // Fewer than seven characters or any non-hex character is not treated as a commit hash.
        if (sha is null || sha.Length < 7 || !sha.All(Uri.IsHexDigit)) return "unknown";
        // At most 12 characters are kept and lowercased, so a 40-character SHA is shortened to its
        // first 12.
        return sha[..Math.Min(sha.Length, 12)].ToLowerInvariant();
    }

    /// <summary>
    /// This initializer must stay above the two properties: static fields initialize in textual
    /// order, and moving it below would hand them null.
    /// </summary>
    private static readonly string? InformationalVersion = typeof(BuildInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    public static string ProductVersion { get; } = ResolveProductVersion(InformationalVersion);

    public static string SourceRevision { get; } = ResolveSourceRevision(InformationalVersion);
}
