using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>Settings of a run: source connection fields and Talroria connection.</summary>
public sealed class ConnectionSettings
{
    public string SourceId { get; set; } = "SELMETIX";

    /// <summary>Source connection values.</summary>
    public Dictionary<string, string> Source { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string EdgeUrl { get; set; } = "http://127.0.0.1:8443";
    public string TalroriaUser { get; set; } = "";
    public string TalroriaPassword { get; set; } = "";

    /// <summary>
    /// Keys are case-insensitive, so "Server" and "server" are the same field. A missing key reads
    /// as "".
    /// </summary>
    private string Get(string key) => Source.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// A null value is stored as "".
    /// </summary>
    private void Set(string key, string value) => Source[key] = value ?? "";

    /// <summary>Selmetix configuration fields.</summary>
    public string SqlServer { get => Get("server"); set => Set("server", value); }
    public string Database { get => Get("database"); set => Set("database", value); }
    public bool WindowsAuthentication
    {
        // Defaults to true when the key is missing or not a parsable bool. Only a stored "false"
        // turns it off.
        get => !Source.TryGetValue("windowsAuth", out var v) || !bool.TryParse(v, out var b) || b;
        set => Set("windowsAuth", value ? "true" : "false");
    }
    public string SqlUser { get => Get("user"); set => Set("user", value); }
    public string SqlPassword { get => Get("password"); set => Set("password", value); }

    /// <summary>Selmetix only: raw connection string; null when not set.</summary>
    public string? SelmetixConnectionString
    {
        // An empty stored value counts as not set. Setting null stores "", so it reads back as
        // null.
        get => Source.TryGetValue("connectionString", out var v) && v.Length > 0 ? v : null;
        set => Set("connectionString", value ?? "");
    }

    /// <summary>Converts the form values to <see cref="SourceConnection"/> for the adapter.</summary>
    public SourceConnection ToSourceConnection(ISourceAdapter adapter)
        => new(Source, adapter.Descriptor.ConnectionFields.Where(f => f.Kind == FieldKind.Secret).Select(f => f.Key));

    /// <summary>
    /// Only "password" is passed as the secret key here, independent of any adapter.
    /// TalroriaPassword is not included.
    /// </summary>
    public override string ToString()
        => $"{SourceId} ({new SourceConnection(Source, ["password"])}); Talroria {EdgeUrl} as {TalroriaUser}";

    /// <summary>Talroria client for <see cref="EdgeUrl"/> with the configured credentials.</summary>
    public TalroriaClient CreateTalroriaClient()
    {
        if (string.IsNullOrWhiteSpace(EdgeUrl))
        {
            throw new InvalidOperationException("Enter the address of the Talroria server.");
        }

        // The user must contain non-whitespace, but the password only has to be non-empty.
        if (string.IsNullOrWhiteSpace(TalroriaUser) || string.IsNullOrEmpty(TalroriaPassword))
        {
            throw new InvalidOperationException("Enter the Talroria user name and password.");
        }

        return new TalroriaClient(EdgeUrl, TalroriaUser, TalroriaPassword, SourceId);
    }
}
