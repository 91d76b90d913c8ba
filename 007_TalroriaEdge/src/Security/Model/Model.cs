using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Security.Model
{
    /// <summary>
    /// Everything one relationship (read or write) allows the user to reach.
    /// Null array/scalar means unrestricted for that dimension. All-null with
    /// <see cref="UserId"/> set = open (admin); see <see cref="DataScopeSet.Unrestricted"/>
    /// as the safe-by-default state: without rules the old behaviour is unchanged.
    /// </summary>
    public sealed partial class DataScopeSet
    {
        public Guid UserId { get; init; }
        public Guid[]? Branches { get; init; }
        public Guid[]? Warehouses { get; init; }
        public Guid[]? CostCenters { get; init; }
        public Guid[]? JobCenters { get; init; }
        public Guid[]? ProjectCenters { get; init; }
        public Guid[]? PartyGroups { get; init; }
        public bool OwnOnly { get; init; }
        public string[]? DocStatuses { get; init; }
        public decimal? MaxAmount { get; init; }

        public static DataScopeSet Unrestricted(Guid userId) => new() { UserId = userId };

        public bool IsUnrestricted => Branches == null && !HasAdvanced;
        /// <summary>Old branch-only behaviour - one kind of rule, branch values.</summary>
        public bool BranchOnly => Branches != null && !HasAdvanced;

        /// <summary>Which dimensions this set narrows.</summary>
        public IEnumerable<string> RestrictedDimensions()
        {
            if (Branches != null) yield return "BRANCH";
            if (Warehouses != null) yield return "WAREHOUSE";
            if (CostCenters != null) yield return "COST_CENTER";
            if (JobCenters != null) yield return "JOB_CENTER";
            if (ProjectCenters != null) yield return "PROJECT_CENTER";
            if (PartyGroups != null) yield return "PARTY_GROUP";
            if (OwnOnly) yield return "OWN_RECORDS";
            if (DocStatuses != null) yield return "DOC_STATUS";
            if (MaxAmount != null) yield return "MAX_AMOUNT";
        }

        private static string UuidArray(IEnumerable<Guid> ids)
        {
            var list = ids.ToArray();
            // An empty list still yields a typed empty array, so "= ANY(...)" matches nothing; a
            // dimension narrowed to no values hides every row instead of being dropped.
            return list.Length == 0
                ? "ARRAY[]::uuid[]"
                : $"ARRAY[{string.Join(",", list.Select(i => $"'{i:D}'"))}]::uuid[]";
        }

        private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal) { "DRAFT", "SUBMITTED", "AMENDED", "CANCELLED" };

        /// <summary>
        /// Clause for a document header row (alias the caller passes in).
        /// Branch/warehouse/party/status/own rules filter the header directly. The
        /// centres are line-level dimensions, so a document reaches them through its
        /// posted GL - except while it is still the user's own DRAFT, which has none
        /// yet and would otherwise vanish from its own author's sight.
        /// </summary>
        public string DocSql(string d = "d")
        {
            if (IsUnrestricted) return "";
            var and = new List<string>();
            if (Branches != null) and.Add($"{d}.branch_id = ANY({UuidArray(Branches)})");
            if (Warehouses != null)
                and.Add($"({d}.warehouse_id IS NULL OR {d}.warehouse_id = ANY({UuidArray(Warehouses)}))");
            if (PartyGroups != null)
                and.Add(
                    $"({d}.party_id IS NULL OR EXISTS (SELECT 1 FROM party sp WHERE sp.id = {d}.party_id " +
                    $"AND sp.territory_id = ANY({UuidArray(PartyGroups)})))");

            AddCentre(and, d, "cost_center_id", CostCenters);
            AddCentre(and, d, "job_center_id", JobCenters);
            AddCentre(and, d, "project_center_id", ProjectCenters);
            // The user id is a Guid formatted with "D", so only hex digits and hyphens reach the
            // SQL text.
            if (OwnOnly) and.Add($"{d}.created_by = '{UserId:D}'");
            if (DocStatuses != null)
            {
                // Only the four known status codes survive, and each is quoted straight into SQL
                // text; if none survive, the clause becomes "false", so an unknown status hides
                // every document rather than lifting the filter.
                var ok = DocStatuses.Where(Statuses.Contains).ToArray();
                and.Add(ok.Length == 0
                    ? "false"
                    : $"{d}.status IN ({string.Join(",", ok.Select(s => $"'{s}'"))})");
            }
            if (MaxAmount is decimal max)
                and.Add($"COALESCE({d}.grand_total, 0) <= {max.ToString(CultureInfo.InvariantCulture)}");
            // The leading "AND" expects the caller's query to already have a WHERE clause.
            return "\n  AND (" + string.Join(" AND ", and) + ")";
        }

        private void AddCentre(List<string> parts, string d, string column, Guid[]? ids)
        {
            if (ids == null) return; // dimension not narrowed - skip the ledger subquery
            // The draft exception lets the author see a DRAFT before it has ledger lines; other
            // users' drafts, and posted documents with no matching ledger line, are filtered out.
            parts.Add(
                $"(EXISTS (SELECT 1 FROM gl_entry sg WHERE sg.doc_id = {d}.id AND NOT sg.is_deleted " +
                $"AND sg.{column} = ANY({UuidArray(ids)})) " +
                $"OR ({d}.status = 'DRAFT' AND {d}.created_by = '{UserId:D}'))");
        }

        /// <summary>Branch-only clause - stock_balance and anything else with a
        /// plain nullable <c>branch_id</c>. No-op when the user has plain rules
        /// without a branch dimension.</summary>
        public string BranchSql(string a)
            => Branches == null ? "" : $"\n  AND ({a}.branch_id IS NULL OR {a}.branch_id = ANY({UuidArray(Branches)}))";

        /// <summary>Territory/group filter for a <c>party</c> row.</summary>
        public string PartySql(string p = "p")
            => PartyGroups == null ? "" : $"\n  AND {p}.territory_id = ANY({UuidArray(PartyGroups)})";

        /// <summary>Branch and warehouse clauses for a <c>warehouse</c> row.</summary>
        public string WarehouseSql(string w = "w")
        {
            var and = new List<string>();
            if (Branches != null) and.Add($"{w}.branch_id = ANY({UuidArray(Branches)})");
            // A warehouse must meet both its branch rule and its own id rule.
            if (Warehouses != null) and.Add($"{w}.id = ANY({UuidArray(Warehouses)})");
            return and.Count == 0 ? "" : "\n  AND (" + string.Join(" AND ", and) + ")";
        }

        /// <summary>
        /// The facts a write assertion checks a document against.
        /// </summary>
        public sealed record DocFacts(
            Guid? BranchId,
            Guid? WarehouseId,
            Guid? CreatedBy,
            string Status,
            decimal GrandTotal,
            Guid? PartyTerritoryId,
            bool HasParty,
            Guid[] LedgerCostCenters,
            Guid[] LedgerJobCenters,
            Guid[] LedgerProjectCenters);
    }

    /// <summary>
    /// The user's resolved read and write access for one session.
    /// </summary>
    public sealed record UserScope(DataScopeSet Read, DataScopeSet Write, bool LegacyOnly = false)
    {
        /// <summary>
        /// Both directions must be open; a write-only restriction still counts as restricted.
        /// </summary>
        public bool IsUnrestricted => Read.IsUnrestricted && Write.IsUnrestricted;
        public bool HasAdvanced => Read.HasAdvanced || Write.HasAdvanced;

        public static UserScope Open(Guid userId)
            => new(DataScopeSet.Unrestricted(userId), DataScopeSet.Unrestricted(userId));
    }

    /// <summary>Raw effective rule row - subject already expanded to user + own roles.</summary>
    public sealed class ScopeRuleRow
    {
        public Guid Id { get; set; }
        public string SubjectKind { get; set; } = "";
        public Guid SubjectId { get; set; }
        public string Dimension { get; set; } = "";
        public Guid[] ValueIds { get; set; } = Array.Empty<Guid>();
        public string[] ValueText { get; set; } = Array.Empty<string>();
        public decimal? MaxAmount { get; set; }
        public string AppliesTo { get; set; } = "BOTH";
        public string? Note { get; set; }
        public bool IsActive { get; set; }
    }

    public static class DataScopeResolver
    {
        public const string SelectRules = """
            SELECT id AS Id, subject_kind AS SubjectKind, subject_id AS SubjectId, dimension AS Dimension,
                   value_ids AS ValueIds, value_text AS ValueText, max_amount AS MaxAmount,
                   applies_to AS AppliesTo, note AS Note, is_active AS IsActive
            FROM data_scope_rule
            """;

        public static async Task<UserScope> ResolveAsync(
            NpgsqlConnection conn, Guid userId, bool isAdmin,
            IReadOnlyList<Guid> legacyBranches, CancellationToken ct)
        {
            // Admins skip both the rule query and the legacy branch grants.
            if (isAdmin) return UserScope.Open(userId);

            IReadOnlyList<ScopeRuleRow> rules;
            try
            {
                rules = (await conn.QueryAsync<ScopeRuleRow>(new CommandDefinition(
                    SelectRules + """

WHERE NOT is_deleted AND is_active
  AND ((subject_kind = 'USER' AND subject_id = @UserId)
    OR (subject_kind = 'ROLE' AND subject_id IN
        (SELECT ur.role_id FROM user_role ur WHERE ur.user_id = @UserId AND NOT ur.is_deleted)))
""",
                    new { UserId = userId }, cancellationToken: ct))).AsList();
            }
            // Migration not applied yet -> behave exactly as before.
            catch (PostgresException ex) when (ex.SqlState == "42P01")
            {
                rules = Array.Empty<ScopeRuleRow>();
            }

            return Merge(userId, rules, legacyBranches);
        }

        /// <summary>
        /// Pure fold of rows to the two per-direction sets. Kept off the DB so the
        /// merge rules are unit-testable. Warehouses, centres and party groups are
        /// UNION (you reach either area), branch is UNION with the legacy branch
        /// grants, statuses are UNION, and amount takes the highest cap.
        /// </summary>
        public static UserScope Merge(
            Guid userId,
            IEnumerable<ScopeRuleRow> rules,
            IReadOnlyList<Guid> legacyBranches)
        {
            var all = rules.ToList();
            // An AppliesTo value other than READ, WRITE or BOTH puts the row in neither direction,
            // so it has no effect.
            var read = all.Where(r => r.AppliesTo is "READ" or "BOTH").ToList();
            var write = all.Where(r => r.AppliesTo is "WRITE" or "BOTH").ToList();
            // LegacyOnly is set only when no rule row applies to the user at all and legacy branch
            // grants exist.
            var legacy = all.Count == 0 && legacyBranches.Count > 0;
            // Each direction is built from its own rows, but both get the same legacy branches.
            return new UserScope(Build(userId, read, legacyBranches), Build(userId, write, legacyBranches), legacy);
        }

        private static DataScopeSet Build(Guid userId, List<ScopeRuleRow> rules, IReadOnlyList<Guid> legacyBranches)
        {
            Guid[]? Dim(string dimension)
            {
                var rows = rules.Where(r => r.Dimension == dimension).ToList();
                // No row for the dimension gives null, meaning unrestricted; rows with no value
                // ids give an empty array, which matches nothing.
                return rows.Count == 0
                    ? null
                    : rows.SelectMany(r => r.ValueIds).Distinct().ToArray();
            }

            var branches = Dim("BRANCH");
            // Legacy grants widen the BRANCH rule rows; when there are no branch rows, they alone
            // become the branch limit.
            if (legacyBranches.Count > 0)
                branches = (branches ?? Array.Empty<Guid>()).Union(legacyBranches).ToArray();

            var statuses = rules.Where(r => r.Dimension == "DOC_STATUS").ToList();
            var caps = rules.Where(r => r.Dimension == "MAX_AMOUNT").ToList();

            return new DataScopeSet
            {
                UserId = userId,
                Branches = branches,
                Warehouses = Dim("WAREHOUSE"),
                CostCenters = Dim("COST_CENTER"),
                JobCenters = Dim("JOB_CENTER"),
                ProjectCenters = Dim("PROJECT_CENTER"),
                PartyGroups = Dim("PARTY_GROUP"),
                OwnOnly = rules.Any(r => r.Dimension == "OWN_RECORDS"),
                DocStatuses = statuses.Count == 0
                    ? null
                    : statuses.SelectMany(r => r.ValueText).Distinct().ToArray(),
                MaxAmount = caps.Count == 0 ? null : caps.Max(r => r.MaxAmount)
            };
        }
    }
}
