/*
 * Describes the Selmetix source to the migration tool and turns its settings into a session. The
 * descriptor lists the connection fields, the scope groups a user can pick and what is carried
 * over. ExpandScope turns the picked groups into the document type codes the reader handles and
 * rejects any code outside Types. Open builds the connection string with BuildConnectionString and
 * hands a SelmetixReader to a SelmetixSession. DescribeError turns SQL Server failures raised
 * along the way into plain messages, and Register adds an instance to SourceRegistry.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// The Selmetix adapter (technical name SELMETIX). Selmetix is a SQL Server ERP that the
/// owner restores as a database; the tool connects to it read-only and reads the
/// source rows.
/// </summary>
public sealed class SelmetixAdapter : ISourceAdapter
{
    public const string Id = "SELMETIX";

    /// <summary>
    /// The descriptor is built once per adapter instance. The user and password fields take
    /// "windowsAuth=false" as their last argument, which ties them to Windows sign-in being off,
    /// and windowsAuth itself defaults to "true". The scope codes here are what ExpandScope
    /// receives: PDC, STK and CN are groups, and every other code is already in Types.
    /// </summary>
    public SourceDescriptor Descriptor { get; } = new(
        Id,
        "Selmetix",
        "An Selmetix ERP database on SQL Server (restore the customer's backup, then point the tool at it). Read-only: the tool never writes to it.",
        new[]
        {
            new ConnectionField("server", "SQL Server", FieldKind.Text, true, null, "For example SERVER\\SQLEXPRESS."),
            new ConnectionField("database", "Database", FieldKind.Text, true, null, "The restored Selmetix database."),
            new ConnectionField("windowsAuth", "Sign in with Windows", FieldKind.Flag, false, "true"),
            new ConnectionField("user", "SQL user", FieldKind.Text, false, null, null, null, "windowsAuth=false"),
            new ConnectionField("password", "SQL password", FieldKind.Secret, false, null, null, null, "windowsAuth=false"),
            new ConnectionField("connectionString", "Connection string", FieldKind.Secret, false, null, "Optional: a ready connection string wins over the fields above.")
        },
        new[]
        {
            new ScopeItem("OB", "Opening balances", "Masters and openings", true, true),
            new ScopeItem("SI", "Sales invoices", "Sales", true, true),
            new ScopeItem("PI", "Purchase invoices", "Purchases", true, true),
            new ScopeItem("PR", "Purchase returns", "Purchases", true, true),
            new ScopeItem("RV", "Receipts", "Money", true, true),
            new ScopeItem("PV", "Payments", "Money", true, true),
            new ScopeItem("JV", "Journals", "Accounting", true, true),
            new ScopeItem("EXP", "Expenses", "Accounting", true, true),
            new ScopeItem("SR", "Sales returns", "Sales", true, true),
            new ScopeItem("CN", "Credit and debit notes", "Accounting", true, true),
            new ScopeItem("AP", "Asset purchases", "Purchases", true, true),
            new ScopeItem("ADR", "Advances", "Money", true, true),
            new ScopeItem("PDC", "Cheques (PDC) and their clearances", "Money", true, true),
            new ScopeItem("STK", "Stock documents (queued for the owner decision)", "Stock", true, true)
        },
        new[]
        {
            new SourceCapability("Chart of accounts, customers, suppliers, items, units", Support.ThisTime, "Created in Talroria through its own API; an existing record with the same code is adopted."),
            new SourceCapability("Sales and purchase documents (invoices, returns, credit and debit notes)", Support.ThisTime, "Posted through the posting engine in date order; Selmetix's own numbers are kept."),
            new SourceCapability("Receipts, payments, advances, journals, expenses", Support.ThisTime, "Receipts and payments settle the bills Selmetix's bill table named."),
            new SourceCapability("Opening balances", Support.ThisTime, "One-sided openings are posted with the difference on Opening Balance Suspense (3900), as proposed in the queue."),
            new SourceCapability("Post-dated cheques and their clearances", Support.ThisTime, "Cheques register in Talroria's cheque register; a clearance clears or bounces the register row."),
            new SourceCapability("Stock quantities and stock documents", Support.WithReview, "Selmetix's stock is one placeholder item in mixed units: no quantity is invented; stock starts from a counted opening stock."),
            new SourceCapability("Bank reconciliation", Support.WithReview, "Selmetix's bank-reconciliation tables are empty."),
            new SourceCapability("Users, roles, settings, history tables", Support.ArchivedOnly, "Kept complete in the Legacy Archive (passwords removed); not recreated as live records.")
        });

    /// <summary>The contract's type letters the adapter knows how to read.</summary>
    public static readonly string[] Types =
    {
        "OB", "SI", "PI", "SR", "PR", "CRN", "DRN", "AP",
        "RV", "PV", "ADR", "PDCR", "PDCP", "PDCRC", "PDCPC",
        "JV", "EXP", "STJ", "PHY", "OST"
    };

    /// <summary>
    /// "PDC" expands to its four types, "STK" to stock journal, physical stock and
    /// opening stock, "CN" to credit and debit notes.
    /// </summary>
    public IReadOnlyList<string> ExpandScope(IEnumerable<string> scope)
    {
        // Input is trimmed, upper-cased, stripped of blanks and de-duplicated before expansion.
        // For example, " pdc", "CRN", "cn" gives PDCR, PDCP, PDCRC, PDCPC, CRN, CRN, DRN here, and
        // the final Distinct reduces that to PDCR, PDCP, PDCRC, PDCPC, CRN, DRN in first-seen
        // order.
        var expanded = new List<string>();
        foreach (var raw in scope.Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).Distinct())
        {
            if (raw == "PDC")
            {
                expanded.AddRange(new[] { "PDCR", "PDCP", "PDCRC", "PDCPC" });
                continue;
            }
            if (raw == "STK")
            {
                expanded.AddRange(new[] { "STJ", "PHY", "OST" });
                continue;
            }
            if (raw == "CN")
            {
                expanded.AddRange(new[] { "CRN", "DRN" });
                continue;
            }
            expanded.Add(raw);
        }
        // This check runs after expansion, so the group codes never reach it. Any other code not
        // in Types, such as a typo, makes the whole call throw instead of being skipped.
        var unknown = expanded.Where(t => !Types.Contains(t)).ToList();
        if (unknown.Count > 0)
            throw new InvalidOperationException(
                $"These document types are not built yet: {string.Join(", ", unknown)} " +
                "(Phase 3: sales returns, credit and debit notes, stock, PDC and bank, asset purchases, advances).");
        // A group and one of its own members can both be picked, as with CN and CRN above, so the
        // expanded list can hold duplicates.
        return expanded.Distinct().ToList();
    }

    /// <summary>A plain message for the usual SQL Server errors; null for any other exception.</summary>
    public string? DescribeError(Exception ex)
    {
        // Null tells the caller that the exception did not come from SQL Server.
        if (ex is not SqlException sql) return null;
        // Several connection-level error numbers share one reachability message. Any number not
        // listed falls to the default arm, which quotes only the first line of the server's
        // message.
        return sql.Number switch
        {
            -1 or 0 or 2 or 53 or 1231 or 11001 => "Could not reach the SQL Server. Check the server name (for example SERVER\\SQLEXPRESS) and that SQL Server is running.",
            -2 => "SQL Server did not answer in time. Check the server name and the network.",
            18456 => "SQL Server refused the sign-in. Check the user name and password, or use Windows sign-in.",
            4060 => "The Selmetix database name was not found on that server. Check the database name.",
            229 or 262 => "The SQL user is not allowed to read the Selmetix database. Give it read access.",
            _ => $"SQL Server reported a problem while reading Selmetix: {FirstLine(sql.Message)}"
        };
    }

    private static string FirstLine(string s)
    {
        // Splitting on either \n or \r covers both line-ending styles. The first line is trimmed
        // and cut to 300 characters.
        var line = s.Split('\n', '\r')[0].Trim();
        return line.Length <= 300 ? line : line[..300];
    }

    /// <summary>
    /// The ready connection string wins. Otherwise the named fields become a builder
    /// string.
    /// </summary>
    public static string BuildConnectionString(SourceConnection c)
    {
        // A non-blank ready string is returned as it is, so none of the checks, the read-only
        // intent or the timeout below apply to it.
        var ready = c.Get("connectionString");
        if (!string.IsNullOrWhiteSpace(ready)) return ready;

        if (string.IsNullOrWhiteSpace(c.Get("server")))
            throw new InvalidOperationException("Enter the SQL Server that holds the Selmetix database.");
        if (string.IsNullOrWhiteSpace(c.Get("database")))
            throw new InvalidOperationException("Enter the name of the Selmetix database.");

        // The builder escapes each value itself. It sets read-only application intent and a
        // 15-second connect timeout, and TrustServerCertificate makes the client accept the
        // server's certificate without validating its chain.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = c.Get("server").Trim(),
            InitialCatalog = c.Get("database").Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = 15,
            ApplicationIntent = ApplicationIntent.ReadOnly
        };
        // The true passed with the flag matches the descriptor's "true" default for windowsAuth.
        // Only the SQL sign-in branch requires a user name.
        if (c.Flag("windowsAuth", true))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(c.Get("user")))
                throw new InvalidOperationException("Enter the SQL user name, or choose Windows sign-in.");
            // The user name is trimmed, but the password is passed untouched, so any leading or
            // trailing spaces stay part of it.
            builder.UserID = c.Get("user").Trim();
            builder.Password = c.Get("password");
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// BuildConnectionString runs first, so a missing server, database or user throws here before
    /// any reader or session exists. The reader does not contact the server until its first query.
    /// </summary>
    public ISourceSession Open(SourceConnection connection) =>
        new SelmetixSession(new SelmetixReader(BuildConnectionString(connection)));

    /// <summary>
    /// Each call registers a new adapter instance.
    /// </summary>
    public static void Register() => SourceRegistry.Register(new SelmetixAdapter());
}
