using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Security;

/// <summary>
/// Endpoint filter that records API activity to <c>audit_log</c>.
///
/// <para>Two kinds of events are written. Refusals (402/403): <c>api.denied.&lt;method&gt;.&lt;route&gt;</c>,
/// with the permission key and the error code and message when available. Successful writes
/// (POST/PUT/PATCH/DELETE below 400): <c>api.&lt;method&gt;.&lt;route&gt;</c>. Everything else is
/// not audited.</para>
///
/// <para>The payload holds the route values and every loggable argument the handler bound —
/// primitives, enums, strings, dates, GUIDs and the contract types. Other arguments
/// (<c>HttpContext</c>, <c>CancellationToken</c>, <c>ClaimsPrincipal</c> …) are skipped. The result
/// is redacted recursively: <see cref="IsSecret"/> keys become <c>***</c> and strings are clipped
/// at <see cref="MaxStringLength"/>.</para>
///
/// <para>For PUT/PATCH/DELETE on the routes in <see cref="BeforeImageTables"/> the current row is
/// captured before the handler runs and stored as <c>before</c>.</para>
/// </summary>
public sealed class AuditFilter : IEndpointFilter
{
    // Generous enough for any real form post; small enough that a hostile or malformed
    // payload cannot bloat the ledger.
    private const int MaxStringLength = 256;
    /// <summary>
    /// Arrays longer than this keep their first 50 items plus one marker entry naming how many were
    /// dropped, so 80 items store as 50 items and "…30 more".
    /// </summary>
    private const int MaxArrayItems = 50;
    /// <summary>
    /// Nesting at this depth is replaced by a "…" marker, so a deep or self-similar payload cannot
    /// expand the stored row without limit.
    /// </summary>
    private const int MaxDepth = 6;
    /// <summary>
    /// Measured on the redacted payload, so secrets and clipped strings are already reduced before
    /// the size check runs.
    /// </summary>
    private const int MaxPayloadChars = 8192;

    /// <summary>
    /// Web defaults give camelCase names, so stored keys match what the client sent and IsSecret
    /// sees the same spelling.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Any type from the contracts assembly counts as loggable; a new contract type is included in
    /// payloads without being listed here.
    /// </summary>
    private static readonly Assembly ContractsAssembly = typeof(ApiError).Assembly;

    private static readonly HashSet<string> MutatingMethods =
        new(StringComparer.OrdinalIgnoreCase) { "POST", "PUT", "PATCH", "DELETE" };

    // Keys that must never be stored, matched as a suffix of the normalised key
    // (lower-cased, letters and digits only).
    private static readonly string[] SecretSuffixes =
    [
        "password", "passwd", "pwd", "pin", "token", "secret", "apikey",
        "hash", "otp", "credential", "credentials", "keyword", "keymaterial",
    ];

    /// <summary>
    /// Normalized route → table whose current row is captured as the before-image.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BeforeImageTables = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["items"] = "item",
        ["parties"] = "party",
        ["accounts"] = "account",
        ["warehouses"] = "warehouse",
        ["warehouses.racks"] = "rack",
        ["tax-codes"] = "tax_code",
        ["price-lists"] = "price_list",
        ["price-lists.rates"] = "price_list_rate",
        ["discount-rules"] = "discount_rule",
        ["employees"] = "employee",
        ["employees.designations"] = "designation",
        ["employees.departments"] = "department",
        ["branches"] = "branch",
        ["currencies"] = "currency",
        ["payment-modes"] = "payment_mode",
        ["users"] = "app_user",
        ["users.roles"] = "role",
        ["templates"] = "print_template",
        ["docs"] = "doc",
        ["settings.cost-centers"] = "cost_center",
        ["settings.job-centers"] = "job_center",
        ["settings.project-centers"] = "project_center",
        ["settings.bank-accounts"] = "bank_account",
        ["settings.numbering"] = "numbering_series",
        ["settings.payment-terms"] = "payment_term",
        ["settings.fiscal-years"] = "fiscal_year",
        ["garage.vehicles"] = "garage_vehicle",
        ["garage.vehicles.active"] = "garage_vehicle",
        ["garage.checklist-templates"] = "garage_checklist_template",
        ["garage.checklists"] = "garage_job_checklist",
        ["garage.jobs.header"] = "doc",
        ["garage.technicians"] = "garage_technician",
    };

    // Route prefixes whose request bodies are never stored; the audit row itself is still written.
    private static readonly string[] BodyOmittedRoutes =
    [
        "garage.import.batches.files",
    ];

    private readonly IAuditWriter _audit;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<AuditFilter> _log;

    public AuditFilter(IAuditWriter audit, NpgsqlDataSource db, ILogger<AuditFilter> log)
    {
        _audit = audit;
        _db = db;
        _log = log;
    }

    /// <summary>
    /// The before-image must be read before next runs, because a PUT or DELETE handler changes or
    /// removes the row it would show.
    /// </summary>
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        JsonNode? before = null;
        try
        {
            // A failed capture leaves before null and the request still proceeds; the audit row is
            // written without the prior state.
            before = await CaptureBeforeAsync(ctx);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Audit before-image failed for {Method} {Path}.", ctx.HttpContext.Request.Method, ctx.HttpContext.Request.Path.Value);
        }

        // Exceptions from the handler are not caught here, so a request that throws writes no
        // audit row at all.
        var result = await next(ctx);

        try
        {
            await RecordAsync(ctx, result, before);
        }
        catch (Exception ex)
        {
            // Auditing must never break the request it observes.
            _log.LogWarning(ex, "Audit recording failed for {Method} {Path}.", ctx.HttpContext.Request.Method, ctx.HttpContext.Request.Path.Value);
        }

        return result;
    }

    // The row as it stands before a PUT/PATCH/DELETE on a route listed in BeforeImageTables.
    private async Task<JsonNode?> CaptureBeforeAsync(EndpointFilterInvocationContext ctx)
    {
        var http = ctx.HttpContext;
        var method = http.Request.Method;

        // POST creates a new row, so there is nothing prior to capture; only PUT, PATCH and DELETE
        // read a before-image.
        if (!MutatingMethods.Contains(method) || method.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var segments = PermissionCatalog.NormalizedSegments(http.Request.Path.Value ?? "/");
        // Wildcard segments are dropped so "/warehouses/{id}/racks/{id}" becomes
        // "warehouses.racks", the key shape used by BeforeImageTables.
        var route = string.Join('.', segments.Where(s => s != "*"));

        if (!BeforeImageTables.TryGetValue(route, out var table))
        {
            return null;
        }

        // With no GUID among the route values there is no row to select, so the capture is
        // skipped.
        var id = EntityId(http);
        if (id is null)
        {
            return null;
        }

        await using var conn = await _db.OpenConnectionAsync(http.RequestAborted);

        // The table name comes from BeforeImageTables and the id is a parsed GUID bound as a
        // parameter — no request text reaches the SQL text.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"SELECT to_jsonb(t)::text FROM {table} t WHERE t.id = @Id",
            new { Id = id.Value }, cancellationToken: http.RequestAborted));

        // Redacted the same way as the payload, so secret columns of the stored row never reach
        // the ledger.
        return string.IsNullOrWhiteSpace(json)
            ? null
            : Redact(JsonNode.Parse(json), depth: 0);
    }

    private async Task RecordAsync(EndpointFilterInvocationContext ctx, object? result, JsonNode? before)
    {
        var http = ctx.HttpContext;
        var method = http.Request.Method;
        var path = http.Request.Path.Value ?? "/";
        // A typed result's own status wins; the response status is only read when the result
        // carries none, which happens before the response is written.
        var status = StatusOf(result, http);
        // 402 counts as a refusal alongside 403, so both are audited even for GET requests.
        var denied = status is 402 or 403;

        var mutating = MutatingMethods.Contains(method);
        // Refusals are always recorded; otherwise only successful writes.
        if (!denied)
        {
            if (!mutating || status >= 400)
            {
                return;
            }
        }

        var segments = PermissionCatalog.NormalizedSegments(path);
        var route = string.Join('.', segments.Where(s => s != "*"));
        // The first normalised segment is the entity, so "/warehouses/{id}/racks" is recorded
        // under "warehouses".
        var entity = segments.Length > 0 ? segments[0] : null;

        var @event = denied
            ? "api.denied." + method.ToLowerInvariant() + "." + route
            : "api." + method.ToLowerInvariant() + "." + route;

        var data = new JsonObject
        {
            ["method"] = method.ToUpperInvariant(),
            ["path"] = path,
            ["status"] = status,
        };

        if (http.Request.RouteValues.Count > 0)
        {
            var route_ = new JsonObject();
            foreach (var (key, value) in http.Request.RouteValues)
            {
                // Route values are stored as plain strings and are not passed through Redact.
                route_[key] = value?.ToString();
            }
            data["route"] = route_;
        }

        // Matched as a prefix of the dotted route, so child routes of an omitted route also keep
        // no body.
        if (OmitsBody(route))
        {
            data["body"] = new JsonObject { ["omitted"] = "personal working data" };
        }
        else
        {
            var payload = Payload(ctx);
            if (payload is not null)
            {
                data["body"] = payload;
            }
        }

        // A refused request changed nothing, so its before-image is not stored.
        if (before is not null && !denied)
        {
            // Only stored for successful writes; a refusal happens before any change, so its prior
            // row would add nothing.
            data["before"] = before;
        }

        if (denied)
        {
            // The key is set by AuthorizationFilter when it refuses; a 403 produced elsewhere
            // carries no permKey.
            if (http.Items.TryGetValue(AuthorizationFilter.DeniedPermKeyItem, out var permKey) && permKey is string permKeyText)
            {
                data["permKey"] = permKeyText;
            }

            // No stack trace. Code + message only — what was denied and why; the path answers where.
            if (result is IValueHttpResult { Value: ApiError error })
            {
                data["code"] = error.Code;
                data["message"] = error.Message;
                if (error.Feature is not null)
                {
                    data["feature"] = error.Feature;
                }
            }
        }

        // EntityId is resolved again here rather than reused from the capture, so a denied request
        // still records the target id.
        await _audit.WriteAsync(@event, entity, EntityId(http), data, CancellationToken.None);
    }

    /// <summary>
    /// The null pattern on StatusCode means results that expose no code fall through to the
    /// response status.
    /// </summary>
    private static int StatusOf(object? result, HttpContext http) =>
        result is IStatusCodeHttpResult { StatusCode: { } code } ? code : http.Response.StatusCode;

    /// <summary>True for routes whose request body is never stored — see <see cref="BodyOmittedRoutes"/>.</summary>
    internal static bool OmitsBody(string route) =>
        Array.Exists(BodyOmittedRoutes, r => route.StartsWith(r, StringComparison.Ordinal));

    private static Guid? EntityId(HttpContext http)
    {
        // A route value named "id" takes precedence; otherwise the first value that parses as a
        // GUID is used, in route-value order.
        if (http.Request.RouteValues.TryGetValue("id", out var id) && Guid.TryParse(id?.ToString(), out var guid))
        {
            return guid;
        }

        foreach (var (_, value) in http.Request.RouteValues)
        {
            if (Guid.TryParse(value?.ToString(), out guid))
            {
                return guid;
            }
        }

        return null;
    }

    // The payload: every loggable argument, serialised and redacted. Framework handles
    // (HttpContext, CancellationToken, ClaimsPrincipal) are skipped — serialising a live
    // HttpContext both throws and leaks. Names come from the endpoint's own signature when
    // it lines up with the argument list, otherwise argN.
    private JsonNode? Payload(EndpointFilterInvocationContext ctx)
    {
        // Null when the endpoint signature and argument count differ, in which case every argument
        // is stored as argN.
        var names = ParameterNames(ctx.HttpContext, ctx.Arguments.Count);
        JsonObject? payload = null;
        string? json;
        for (var i = 0; i < ctx.Arguments.Count; i++)
        {
            var argument = ctx.Arguments[i];
            if (argument is null)
            {
                continue;
            }

            var type = argument.GetType();
            if (!IsLoggable(type))
            {
                continue;
            }

            JsonNode? node;
            try
            {
                // An argument that fails to serialise is dropped alone, so one bad argument does
                // not lose the rest of the payload.
                node = JsonSerializer.SerializeToNode(argument, type, WebJson);
            }
            catch (Exception)
            {
                continue;
            }

            payload ??= new JsonObject();
            payload[names?[i] ?? $"arg{i}"] = Redact(node);
        }

        if (payload is null)
        {
            return null;
        }

        json = payload.ToJsonString(WebJson);
        // Oversized payloads are replaced whole rather than cut, so the stored JSON stays
        // well-formed; only the length is kept.
        return json.Length <= MaxPayloadChars
            ? payload
            : new JsonObject { ["omitted"] = "payload too large", ["chars"] = json.Length };
    }

    private static string[]? ParameterNames(HttpContext http, int argumentCount)
    {
        // Only endpoints that expose their MethodInfo in metadata supply names.
        var method = http.GetEndpoint()?.Metadata.GetMetadata<MethodInfo>();
        var parameters = method?.GetParameters();
        if (parameters is null || parameters.Length != argumentCount)
        {
            return null;
        }

        var names = new string[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            names[i] = parameters[i].Name ?? $"arg{i}";
        }

        return names;
    }

    private static bool IsLoggable(Type type)
    {
        // Nullable wrappers are unwrapped so int? is treated like int.
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t.IsPrimitive || t.IsEnum)
        {
            return true;
        }

        if (t == typeof(string) || t == typeof(decimal) || t == typeof(Guid)
            || t == typeof(DateTime) || t == typeof(DateTimeOffset)
            || t == typeof(DateOnly) || t == typeof(TimeOnly))
        {
            return true;
        }

        return t.Assembly == ContractsAssembly;
    }

    private static JsonNode? Redact(JsonNode? node, int depth = 0)
    {
        if (node is null)
        {
            return null;
        }

        if (depth >= MaxDepth)
        {
            return JsonValue.Create("…");
        }

        switch (node)
        {
            case JsonObject obj:
            {
                var redacted = new JsonObject();
                foreach (var (key, value) in obj)
                {
                    // A secret key is masked regardless of its value's shape, so an object under
                    // "password" is not walked.
                    redacted[key] = IsSecret(key) ? JsonValue.Create("***") : Redact(value, depth + 1);
                }
                return redacted;
            }

            case JsonArray arr:
            {
                var redacted = new JsonArray();
                var taken = 0;
                foreach (var item in arr)
                {
                    if (taken >= MaxArrayItems)
                    {
                        // The count is taken from the whole source array, so the marker names
                        // every dropped item.
                        redacted.Add(JsonValue.Create($"…{arr.Count - MaxArrayItems} more"));
                        break;
                    }
                    taken++;
                    redacted.Add(Redact(item, depth + 1));
                }
                return redacted;
            }

            case JsonValue value:
            {
                if (value.TryGetValue<string>(out var text) && text is not null && text.Length > MaxStringLength)
                {
                    // The stored text keeps the first 256 characters and appends the full length,
                    // for example "…(1000 chars)".
                    return JsonValue.Create($"{text[..MaxStringLength]}…({text.Length} chars)");
                }
                // Values are copied by reparsing because a JsonNode can only belong to one parent.
                return JsonNode.Parse(value.ToJsonString());
            }

            default:
                return JsonNode.Parse(node.ToJsonString());
        }
    }

    private static bool IsSecret(string key)
    {
        var normalised = new char[key.Length];
        var n = 0;
        foreach (var ch in key)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // Separators and case are dropped, so "api_key", "Api-Key" and "APIKEY" all
                // normalise to "apikey".
                normalised[n++] = char.ToLowerInvariant(ch);
            }
        }

        if (n == 0)
        {
            // A key with no letters or digits cannot match any suffix or fragment.
            return false;
        }

        var name = new string(normalised, 0, n);

        foreach (var suffix in SecretSuffixes)
        {
            // Suffix matching catches "userPassword" or "resetToken" but also masks any key that
            // merely ends this way, such as one ending in "pin".
            if (name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Fragments catch a secret word in the middle of a key, such as "refreshTokenExpiry",
        // which the suffix check alone misses.
        foreach (var fragment in SecretFragments)
        {
            if (name.Contains(fragment, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    // Matched anywhere in the normalised key, for secrets embedded in a longer key.
    private static readonly string[] SecretFragments =
    [
        "password", "passphrase", "secret", "apikey",
        "refreshtoken", "accesstoken", "pincode", "pinhash",
        "policyno", "claimno", "policereportno",
    ];
}
