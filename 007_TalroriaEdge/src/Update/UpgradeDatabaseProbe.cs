using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Talroria.Edge.Update;

/// <summary>What the database holds just before it is migrated.</summary>
/// <param name="HasBackupBookkeeping">The backup bookkeeping table (<c>backup_run</c>) exists.</param>
/// <param name="HasBusinessData">At least one business table, or a real (non-placeholder) login, holds rows.</param>
/// <param name="Evidence">Which tables were found to hold rows, for the upgrade log.</param>
public sealed record UpgradeDatabaseFacts(bool HasBackupBookkeeping, bool HasBusinessData, string Evidence);

/// <summary>Inspects the database <b>before</b> a migration touches it.</summary>
public static class UpgradeDatabaseProbe
{
    /// <summary>Tables that hold customer work: documents, ledger entries, stock movements,
    /// parties and items. A table that does not exist is skipped.</summary>
    private static readonly string[] BusinessTables = ["doc", "gl_entry", "stock_ledger", "party", "item"];

    /// <summary>Whether the <c>backup_run</c> table exists.</summary>
    public static bool HasBackupBookkeeping(NpgsqlConnection conn) => TableExists(conn, "backup_run");

    /// <summary>null = no connection, or the database could not be inspected.</summary>
    public static UpgradeDatabaseFacts? TryInspect(NpgsqlConnection conn, ILogger logger)
    {
        // Without a connection nothing can be inspected, so the caller gets the same null as a
        // failed inspection.
        if (conn is null) return null;
        try
        {
            var holds = new List<string>();
            foreach (var table in BusinessTables)
            {
                // Missing tables are skipped so a fresh or partly created schema still yields
                // facts instead of a failure.
                if (!TableExists(conn, table)) continue;
                // The table name is spliced into the SQL, which is only sound because it comes
                // from the fixed BusinessTables list.
                using var cmd = new NpgsqlCommand($"SELECT EXISTS (SELECT 1 FROM {table})", conn);
                // Only a boolean true counts; a null or any other scalar leaves the table out of
                // the evidence.
                if (cmd.ExecuteScalar() is not true) continue;
                holds.Add(table);
            }

            // A login whose password is no longer the seed placeholder was set up by someone.
            if (TableExists(conn, "app_user"))
            {
                using var cmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM app_user WHERE password_hash IS NOT NULL AND password_hash <> @placeholder)", conn);
                // Logins still carrying the seeded hash count as untouched, so a seeded but unused
                // database reports no business data.
                cmd.Parameters.AddWithValue("placeholder", "$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA");
                if (cmd.ExecuteScalar() is true) holds.Add("app_user(set-up login)");
            }

            var withBackups = HasBackupBookkeeping(conn);
            var evidence = holds.Count == 0
                ? "no documents, ledger rows, parties, items or set-up users"
                : "found rows in " + string.Join(", ", holds);
            // HasBusinessData is true exactly when Evidence names at least one table, so the two
            // never disagree.
            return new UpgradeDatabaseFacts(withBackups, holds.Count > 0, evidence);
        }
        catch (Exception ex)
        {
            // Any failure, even part-way through the loop, discards partial findings; null tells
            // the caller to assume customer data is present.
            logger.LogWarning(ex, "Could not inspect the database before migrating; treating it as holding customer data.");
            return null;
        }
    }

    private static bool TableExists(NpgsqlConnection conn, string table)
    {
        // to_regclass returns NULL instead of raising for an unknown name, so a missing table is a
        // plain false rather than an exception.
        using var cmd = new NpgsqlCommand("SELECT to_regclass(@t) IS NOT NULL", conn);
        cmd.Parameters.AddWithValue("t", table);
        return cmd.ExecuteScalar() is true;
    }
}
