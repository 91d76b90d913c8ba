using System.Globalization;
using Talroria.Migrate;

namespace Talroria.Migrate.Cli;

public sealed class Opts
{
    public string Verb { get; init; } = "";
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

    public static Opts Parse(string[] args)
    {
        // The verb is only taken from the first argument, and only if that argument is not an
        // option. An empty verb shows the usage text.
        var o = new Opts { Verb = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0].ToLowerInvariant() : "" };
        for (int i = o.Verb.Length > 0 ? 1 : 0; i < args.Length; i++)
        {
            // Bare tokens that do not follow an option name are ignored.
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            string name = args[i][2..];
            // A name followed by a token that does not start with "--" takes that token as its
            // value; otherwise the name is a flag. So a value can never itself begin with "--",
            // and a repeated option keeps its last value.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) o._values[name] = args[++i];
            else o._flags.Add(name);
        }
        return o;
    }

    public string? Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
    public bool Flag(string key) => _flags.Contains(key);

    public string OutDir => Get("out") ?? "migrate-out";
    public DateTime? From => Date(Get("from"));
    public DateTime? To => Date(Get("to"));
    /// <summary>
    /// A missing or non-numeric --limit gives null rather than an error.
    /// </summary>
    public int? Limit => int.TryParse(Get("limit"), out var n) ? n : null;

    /// <summary>A date that is not written yyyy-MM-dd errors here rather than reading as "no limit".</summary>
    private static DateTime? Date(string? v) =>
        string.IsNullOrWhiteSpace(v) ? null
        : DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
        : throw new ArgumentException($"Dates are written yyyy-MM-dd; got '{v}'.");

    /// <summary>Each source's connection fields are read through <see cref="ISourceAdapter"/>'s descriptor;
    /// Selmetix additionally takes its SQL connection string from --selmetix or SELMETIX_CONN.</summary>
    public ConnectionSettings Connection()
    {
        var c = new ConnectionSettings
        {
            SourceId = (Get("source") ?? Environment.GetEnvironmentVariable("TALRORIA_MIGRATE_SOURCE") ?? "SELMETIX")
                .ToUpperInvariant(),
            EdgeUrl = Get("edge") ?? Environment.GetEnvironmentVariable("TALRORIA_EDGE_URL") ?? "http://127.0.0.1:8443",
            TalroriaUser = Environment.GetEnvironmentVariable("TALRORIA_MIGRATE_USER") ?? "",
            TalroriaPassword = Environment.GetEnvironmentVariable("TALRORIA_MIGRATE_PASSWORD") ?? "",
        };

        foreach (var f in SourceRegistry.Get(c.SourceId).Descriptor.ConnectionFields)
        {
            // A secret is read from the environment only, so a connection string never lands in shell history
            // or `ps` output.
            string? v = (f.Kind == FieldKind.Secret ? null : Get("src-" + f.Key))
                        ?? Environment.GetEnvironmentVariable("TALRORIA_SOURCE_" + f.Key.ToUpperInvariant());
            // Fields with no value get no key at all, so the adapter sees them as absent rather
            // than empty.
            if (v != null) c.Source[f.Key] = v;
        }

        // The order is --selmetix, then SELMETIX_CONN, then the value the settings already carry.
        if (c.SourceId == "SELMETIX")
            c.SelmetixConnectionString = Get("selmetix")
                                       ?? Environment.GetEnvironmentVariable("SELMETIX_CONN")
                                       ?? c.SelmetixConnectionString;
        return c;
    }
}
