using System;
using System.Data.Common;
using System.IO;
using Npgsql;

namespace Talroria.Edge.Data
{
    /// <summary>
    /// The latest selected data mode, as an explicit two-state value.
    /// </summary>
    public static class DataMode
    {
        public const string Live = "live";
        public const string Demo = "demo";

        /// <summary>
        /// Persisted beside the executable. One line, plain text, so it is easy to see and
        /// easy to delete by hand to force a revert.
        /// </summary>
        private static string FilePath() =>
            Path.Combine(AppContext.BaseDirectory, "talroria-data-mode.txt");

        public static string Current()
        {
            // The environment variable wins over the file. An unrecognised value in either is
            // ignored rather than treated as demo.
            var env = Normalize(Environment.GetEnvironmentVariable("TALRORIA_DATA_MODE"));
            if (env != null) return env;
            try
            {
                var path = FilePath();
                if (File.Exists(path))
                {
                    var text = Normalize(File.ReadAllText(path));
                    if (text != null) return text;
                }
            }
            catch
            {
                // A missing or unreadable file means live. Never fail closed here; fail safe.
            }
            // Live is the default whenever neither source yields a recognised value.
            return Live;
        }

        public static bool IsDemo => Current() == Demo;

        /// <summary>Best effort. Switching is an administrative convenience, not a safety claim.</summary>
        public static void Set(string mode)
        {
            // Anything other than "live" or "demo" is written as live, so an invalid request
            // switches to live rather than being rejected.
            try { File.WriteAllText(FilePath(), Normalize(mode) ?? Live); }
            catch { /* see above: not a security boundary */ }
        }

        /// <summary>
        /// Derived from the configured live connection string, nowhere else. `talroria_garage` ->
        /// `talroria_garage_demo`. A database name that already ends in `_demo` is kept as it is.
        /// </summary>
        public static string WithDemoDatabase(string liveConnectionString)
        {
            var b = new NpgsqlConnectionStringBuilder(liveConnectionString);
            // An empty database name falls back to talroria_garage, giving talroria_garage_demo.
            var live = string.IsNullOrWhiteSpace(b.Database) ? "talroria_garage" : b.Database;
            // Keeping a name that already ends in _demo stops repeated calls from producing a
            // _demo_demo database.
            b.Database = live.EndsWith("_demo", StringComparison.OrdinalIgnoreCase)
                ? live
                : live + "_demo";
            return b.ConnectionString;
        }

        private static string? Normalize(string? v)
        {
            var t = v?.Trim().ToLowerInvariant();
            // Only the two exact words are accepted after trimming and lower-casing; everything
            // else returns null so callers can fall through.
            return t == Demo ? Demo : t == Live ? Live : null;
        }
    }

    /// <summary>
    /// Wire codes for what a reset is allowed to remove. An unknown code falls back to
    /// Transactions and is reported as not parsed.
    /// </summary>
    public static class DataResetScopes
    {
        public const string Transactions = "TRANSACTIONS";
        public const string AllBusinessData = "ALL_BUSINESS_DATA";

        public static bool TryParse(string? raw, out DataResetScope scope)
        {
            switch ((raw ?? "").Trim().ToUpperInvariant())
            {
                case Transactions: scope = DataResetScope.Transactions; return true;
                case AllBusinessData: scope = DataResetScope.AllBusinessData; return true;
                // An unrecognised or missing code yields the narrower Transactions scope while
                // returning false, so callers can still tell it was not parsed.
                default:
                    scope = DataResetScope.Transactions;
                    return false;
            }
        }

        /// <summary>
        /// Any scope other than AllBusinessData is written as TRANSACTIONS.
        /// </summary>
        public static string Wire(DataResetScope scope) =>
            scope == DataResetScope.AllBusinessData ? AllBusinessData : Transactions;
    }

    public sealed record ResetTable(
        string Table,
        string Label,
        DataResetScope Scope,
        ResetFilter Filter);

    public sealed record DataResetActor(Guid UserId, string Username);

    /// <summary>
    /// The per-run result of a reset.
    /// </summary>
    public sealed record DataResetOutcome(
        Guid AuditId,
        System.Collections.Generic.Dictionary<string, long> Removed,
        long TotalRemoved,
        int NumberingSeriesReset,
        TimeSpan Duration);
}
