using System.Net;
using System.Runtime.CompilerServices;

namespace Talroria.Edge.Security.Model;

/// <summary>The effective policy of one principal — the most restrictive merge of its user row and
/// its role rows (the co-principal shape). Lists are intersected (a value absent
/// from any non-empty list is denied), booleans or'ed, numeric caps the smallest present one. An
/// empty effective policy restricts nothing.</summary>
public sealed record EffectiveAccessPolicy(
    bool RequireTwoFactor,
    IReadOnlyList<string[]> NetworkLists,
    IReadOnlyList<string[]> ClientLists,
    IReadOnlyList<string[]> TerminalLists,
    int? SessionMinutes,
    int? MaxSessions)
{
    /// <summary>The merge of user + role rows; user rows win where present — the policy is who you
    /// are, not where you stand (a user row is the specific one).</summary>
    public static EffectiveAccessPolicy Merge(
        IReadOnlyList<AccessPolicyRow> userRows, IReadOnlyList<AccessPolicyRow> roleRows)
    {
        var rows = userRows.Count > 0 ? userRows : roleRows;
        if (rows.Count == 0) return None;
        return new EffectiveAccessPolicy(
            rows.Any(r => r.RequireTwoFactor),
            rows.Where(r => r.AllowedNetworks.Length > 0).Select(r => r.AllowedNetworks).ToList(),
            rows.Where(r => r.AllowedClients.Length > 0).Select(r => r.AllowedClients).ToList(),
            rows.Where(r => r.AllowedTerminals.Length > 0).Select(r => r.AllowedTerminals).ToList(),
            rows.Where(r => r.SessionMinutes is not null).Select(r => r.SessionMinutes).Min(),
            rows.Where(r => r.MaxSessions is not null).Select(r => r.MaxSessions).Min());
    }

    /// <summary>True when the origin is allowed by every network list — empty lists restrict nothing.</summary>
    public bool NetworkAllowed(IPAddress? address) =>
        NetworkLists.All(list => address is not null && list.Any(entry => NetworkMatches(entry, address)));

    /// <summary>True when the claimed client belongs to every client list or none is set. A request
    /// with no client claim (interactive session) passes.</summary>
    public bool ClientAllowed(string? client) =>
        client is null || ClientLists.All(list => list.Contains(client, StringComparer.OrdinalIgnoreCase));

    public bool TerminalAllowed(string? terminal) =>
        terminal is null || TerminalLists.All(list => list.Contains(terminal, StringComparer.OrdinalIgnoreCase));

    /// <summary>A single address or a CIDR range; IPv4-mapped IPv6 matches its IPv4 entry.</summary>
    public static bool NetworkMatches(string entry, IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        entry = entry.Trim();
        if (entry.Contains('/'))
            return IPNetwork.TryParse(entry, out var net) && net.Contains(address);
        if (!IPAddress.TryParse(entry, out var single)) return false;
        if (single.IsIPv4MappedToIPv6) single = single.MapToIPv4();
        return single.Equals(address);
    }

    public static bool IsValidNetwork(string entry)
    {
        entry = entry.Trim();
        return entry.Contains('/') ? IPNetwork.TryParse(entry, out _) : IPAddress.TryParse(entry, out _);
    }

    /// <summary>A plain-language clause for each active measure — the shared verdict wording;
    /// the caller composes them after the access either gives or refuses.</summary>
    public IEnumerable<string> Describe()
    {
        if (RequireTwoFactor) yield return "two-factor sign-in is required";
        if (NetworkLists.Count > 0) yield return "sign-in is limited to approved networks";
        if (ClientLists.Count > 0) yield return "sign-in is limited to approved apps";
        if (TerminalLists.Count > 0) yield return "POS sign-in is limited to approved terminals";
        if (SessionMinutes is { } sm) yield return $"a session lasts at most {sm} minutes";
        if (MaxSessions is { } ms) yield return $"at most {ms} session(s) at a time";
    }

    public static EffectiveAccessPolicy None { get; } = new(false, Array.Empty<string[]>(),
        Array.Empty<string[]>(), Array.Empty<string[]>(), null, null);

    public bool IsEmpty => !RequireTwoFactor && NetworkLists.Count == 0 && ClientLists.Count == 0
                           && TerminalLists.Count == 0 && SessionMinutes is null && MaxSessions is null;
}
