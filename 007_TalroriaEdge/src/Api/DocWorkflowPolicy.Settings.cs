/*
 * Serves the document-workflow settings page and a read-out of effective workflow values. GetAsync
 * and SaveAsync first pass the feature gate, then read or upsert the company's "docflow.policy"
 * row in app_setting. Both reply through Build, which wraps the policy with capabilities, the
 * profile list, the key catalogue and defaults resolved from DocFlowPolicyDto.Defaults.
 * EffectiveAsync resolves the stored policy, or the defaults, for an optional party and branch,
 * and returns either one step or a list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// GET/PUT settings/doc-workflow, GET docs/workflow/effective, and the routes of the close,
/// reopen and backorder endpoints. Gate: Feature.DocFlowPolicy, with Feature.PosWorkflow as the fallback.
/// </summary>
public static partial class DocWorkflowPolicy
{
    /// <summary>The settings page payload: the policy, the capabilities, the profile list, the key catalogue and the defaults.</summary>
    public record DocFlowSettingsResponse(
        DocFlowPolicyDto Policy,
        DocFlowCapabilities Capabilities,
        IReadOnlyList<DocFlowProfileDto> Profiles,
        IReadOnlyList<DocFlowKeyInfo> Catalogue,
        DocFlowDefaultsView Defaults);

    /// <summary>The defaults serialised: effective values with enums as their stored tokens.</summary>
    public record DocFlowDefaultsView(
        IReadOnlyDictionary<string, DocFlowStepEffective> Steps,
        IReadOnlyDictionary<string, DocFlowDocTypeEffective> DocTypes,
        DocFlowGlobalEffective Global);

    /// <summary>Capabilities of this deployment.</summary>
    public record DocFlowCapabilities(bool EngineV2);

    public record DocFlowProfileDto(
        string Id,
        string Name,
        string Description,
        DocFlowPolicyDto Patch,
        IReadOnlyList<string> EngineGated);

    /// <summary>The Document Workflow routes, relative to the group they are mapped on.</summary>
    public static void MapTalroriaDocWorkflow(this IEndpointRouteBuilder api)
    {
        api.MapGet("settings/doc-workflow", GetAsync);
        api.MapPut("settings/doc-workflow", SaveAsync);
        api.MapGet("docs/workflow/effective", EffectiveAsync);
        api.MapGet("docs/{id:guid}/workflow/backorder", BackorderAsync);
        api.MapPost("docs/{id:guid}/close", CloseAsync);
        api.MapPost("docs/{id:guid}/reopen", ReopenAsync);
    }

    static DocFlowSettingsResponse Build(DocFlowPolicyDto policy) =>
        new(policy,
            new DocFlowCapabilities(EngineV2),
            DocFlowProfiles.All.Select(p => new DocFlowProfileDto(p.Id, p.Name, p.Description, p.Patch, p.RequiresFlag)).ToList(),
            DocFlowCatalogue.All,
            BuildDefaults());

    static DocFlowDefaultsView BuildDefaults()
    {
        // The resolver gets a null party code, party type and branch, so the values come from the
        // defaults alone, with no party or branch input.
        var r = new DocFlowResolver(DocFlowPolicyDto.Defaults, null, null, null);
        return new DocFlowDefaultsView(
            DocFlowPolicyDto.StepIds.ToDictionary(x => x, x => r.Step(x)),
            DocFlowPolicyDto.DocTypeIds.ToDictionary(x => x, x => r.DocType(x)),
            r.Global());
    }

    /// <summary>
    /// Holding either feature passes the gate, but a refusal always names DocFlowPolicy, even when
    /// the caller has neither feature.
    /// </summary>
    static IResult? SettingsGate(IEntitlements ent) =>
        ent.Has(Feature.DocFlowPolicy) || ent.Has(Feature.PosWorkflow)
            ? null
            : ApiErrors.FeatureGate(ent, Feature.DocFlowPolicy);

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (SettingsGate(ent) is { } gate) { return gate; }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // When no stored row comes back, the defaults are used, so the page always has a policy to
        // show.
        var stored = await LoadStoredAsync(conn, null, companyId, ct) ?? DocFlowPolicyDto.Defaults;
        return Results.Ok(Build(stored));
    }

    public static async Task<IResult> SaveAsync(
        DocFlowPolicyDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (SettingsGate(ent) is { } gate) { return gate; }

        // A null body saves the defaults. Normalizing runs before Validate, so the checks see the
        // normalized form.
        var policy = (req ?? DocFlowPolicyDto.Defaults).Normalized();
        IReadOnlyList<string> errors = policy.Validate();
        if (errors.Count > 0)
        {
            // All validation messages are joined with spaces into a single error.
            return ApiErrors.Validation(string.Join(" ", errors));
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var value = JsonSerializer.Serialize(policy, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        // This upserts one row per company and key. A row that was soft-deleted is revived,
        // because is_deleted is reset to false, and RETURNING gives back the stored text.
        var stored = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "INSERT INTO app_setting (company_id, key, value, updated_by)\r\n" +
            "VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)\r\n" +
            "ON CONFLICT (company_id, key) DO UPDATE\r\n" +
            "SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false\r\n" +
            "RETURNING value::text",
            new { CompanyId = companyId, Key = "docflow.policy", Value = value, UserId = userId },
            cancellationToken: ct));

        // The reply is built from what the database stored, and falls back to the submitted policy
        // only when Parse returns null.
        return Results.Ok(Build(Parse(stored) ?? policy));
    }

    /// <summary>
    /// Debug endpoint: the effective values for a party, optionally for one step. The UI can show
    /// "why is this document allowed" without re-implementing the precedence.
    /// </summary>
    public static async Task<IResult> EffectiveAsync(
        string? from, string? to, string? partyCode, string? branchCode,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var stored = await LoadStoredAsync(conn, null, companyId, ct);
        // The party type is looked up by a case-insensitive code match. A blank code skips the
        // query and leaves the type null.
        string? partyType = string.IsNullOrWhiteSpace(partyCode) ? null : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT type FROM party WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted LIMIT 1",
            new { CompanyId = companyId, Code = partyCode!.Trim() }, cancellationToken: ct));

        // A missing or disabled stored policy resolves against the defaults, and the reply's
        // enabled flag then reports false.
        var r = new DocFlowResolver(stored is { Enabled: true } ? stored : DocFlowPolicyDto.Defaults, partyCode, partyType, branchCode);
        // f holds the "to" value and t holds the "from" value. The step id below is from>to, so
        // from " so " and to "dn" give "SO>DN".
        var f = (to ?? "").Trim().ToUpperInvariant();
        var t = (from ?? "").Trim().ToUpperInvariant();
        // A single step is returned only when both ends are given. A pair that is not in StepIds
        // gives a null step rather than an error.
        if (t.Length > 0 && f.Length > 0)
        {
            string s = t + ">" + f;
            return Results.Ok(new
            {
                enabled = stored is { Enabled: true },
                step = DocFlowPolicyDto.StepIds.Contains(s) ? r.Step(s) : null,
                global = r.Global(),
            });
        }
        // When only "to" is given, the list narrows to the steps into that type. When neither end
        // is given, every step id is listed.
        var steps = f.Length > 0 ? DocFlowResolver.StepsInto(f) : DocFlowPolicyDto.StepIds;
        return Results.Ok(new
        {
            enabled = stored is { Enabled: true },
            steps = steps.Select(s => r.Step(s)).ToList(),
            docTypes = DocFlowPolicyDto.DocTypeIds.Select(d => r.DocType(d)).ToList(),
            global = r.Global(),
        });
    }
}
