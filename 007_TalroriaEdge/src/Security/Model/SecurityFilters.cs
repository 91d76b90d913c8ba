using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talroria.Contracts;

namespace Talroria.Edge.Security.Model;

/// <summary>Small helpers shared by the field filter.</summary>
internal static class FilterSupport
{
    // Same serializer settings the endpoints' responses use, so the shaped body round-trips.
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>First normalized path segment ("products" for "/api/products/12") — the
    /// module root a field belongs to.</summary>
    public static string RouteRoot(string path)
    {
        var segs = PermissionCatalog.NormalizedSegments(path);
        return segs.Length == 0 ? "" : segs[0];
    }

    public static IResult Deny(HttpContext http, string code, string message, string? permKey = null)
    {
        http.Items["talroria.security.deniedPermKey"] = permKey ?? code;
        return Results.Json(new ApiError(code, message, null, null), statusCode: StatusCodes.Status403Forbidden);
    }

    public static bool IsMutating(string method) =>
        HttpMethods.IsPost(method) || HttpMethods.IsPut(method) ||
        HttpMethods.IsPatch(method) || HttpMethods.IsDelete(method);
}

/// <summary>
/// Webapp-only field security. Enforces the user's <see cref="FieldAccess"/> on the
/// requests and responses of endpoints that declare a <see cref="FieldContext"/>:
/// a write to a <see cref="FieldAccess.ReadOnly"/> field is rejected outright, mutating
/// requests touching a protected module must say what they change, and JSON responses
/// have <see cref="FieldAccess.Hidden"/> fields removed and
/// <see cref="FieldAccess.Masked"/> fields redacted.
/// The module still opts in: endpoints that never declare a context, requests that
/// don't involve the module's fields, admins, and users without a field grant on the
/// module all pass through untouched.
/// </summary>
public sealed class FieldSecurityFilter : IEndpointFilter
{
    /// <summary>HTTP 403 code for a write blocked by a READ_ONLY field.</summary>
    public const string ProtectedCode = "FIELD_PROTECTED";

    private readonly IUserContextAccessor _users;

    public FieldSecurityFilter(IUserContextAccessor users) => _users = users;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var user = await _users.GetAsync(http.RequestAborted);
        var fields = user?.EffectiveFields;
        if (fields is null || fields.IsEmpty) return await next(ctx);

        var root = FilterSupport.RouteRoot(http.Request.Path.Value ?? "/");
        if (!fields.Touches(root)) return await next(ctx);

        // Writes: reject any request argument that carries a value for a protected field.
        if (FilterSupport.IsMutating(http.Request.Method))
        {
            foreach (var arg in ctx.Arguments)
            {
                if (arg is null || arg.GetType().Assembly != typeof(ApiError).Assembly) continue;
                JsonNode? node;
                try { node = JsonSerializer.SerializeToNode(arg, arg.GetType(), FilterSupport.Web); }
                catch { continue; } // objects that don't serialize
                var hit = FindWrite(node, fields, root);
                if (hit is not null)
                    return FilterSupport.Deny(http, ProtectedCode,
                        $"The field '{hit.Value.Label}' is {(hit.Value.Access == FieldAccess.ReadOnly ? "read-only" : "not available")} " +
                        "for your role, so it cannot be changed.", "field." + hit.Value.Key);
            }
        }

        // Reads: remove hidden fields, redact masked ones.
        var result = await next(ctx);
        return Shape(http, result, fields, root);
    }

    /// <summary>Is there a non-null value for a protected field anywhere in this request node?</summary>
    private static (string Key, string Label, FieldAccess Access)? FindWrite(JsonNode? node, FieldAccessSet fields, string root)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (name, value) in o)
                {
                    var (access, def) = fields.Lookup(name, root);
                    if (access != FieldAccess.Full && def is not null && IsRealValue(value))
                        return (def.Key, def.Label, access);
                    if (FindWrite(value, fields, root) is { } inner) return inner;
                }
                break;
            case JsonArray a:
                foreach (var item in a)
                    if (FindWrite(item, fields, root) is { } inner) return inner;
                break;
        }
        return null;
    }

    /// <summary>"Not send" for protected fields: null, blank strings, zeros and false don't count
    /// as a change (they're what a caller that never loaded the record would send); only
    /// scalar values count at all.</summary>
    private static bool IsRealValue(JsonNode? v)
    {
        if (v is null) return false;
        if (v is JsonValue jv)
        {
            if (jv.TryGetValue<string>(out var s)) return !string.IsNullOrWhiteSpace(s);
            if (jv.TryGetValue<decimal>(out var d)) return d != 0;
            if (jv.TryGetValue<bool>(out var b)) return b;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Apply field access to a JSON response: strip hidden fields, redact masked ones.
    /// Bodies it can't safely touch (strings, byte arrays, streams, anything that doesn't
    /// serialize) pass through unchanged, as do non-2xx responses.
    /// </summary>
    private static object? Shape(HttpContext http, object? result, FieldAccessSet fields, string root)
    {
        if (result is not IValueHttpResult { Value: { } value }) return result;
        if (result is IStatusCodeHttpResult { StatusCode: { } code } && (code < 200 || code >= 300)) return result;
        if (value is string or byte[] or Stream) return result;

        var opts = http.RequestServices.GetService<IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>()?.Value.SerializerOptions
                   ?? FilterSupport.Web;
        JsonNode? node;
        try { node = JsonSerializer.SerializeToNode(value, value.GetType(), opts); }
        catch { return result; }
        if (node is null) return result;

        var stripped = Strip(node, fields, root);
        return Results.Json(stripped, opts, statusCode: (result as IStatusCodeHttpResult)?.StatusCode ?? StatusCodes.Status200OK);
    }

    private static readonly string[] ColumnKeyProps = { "key", "field", "dataKey", "accessor", "id", "column" };

    /// <summary>Remove <see cref="FieldAccess.Hidden"/> members and redact
    /// <see cref="FieldAccess.Masked"/> ones throughout the response tree; arrays
    /// drop column definitions that point at hidden fields, and all other members
    /// are processed recursively.</summary>
    public static JsonNode? Strip(JsonNode? node, FieldAccessSet fields, string root)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var name in o.Select(p => p.Key).ToList())
                {
                    var (access, def) = fields.Lookup(name, root);
                    if (access == FieldAccess.Hidden)
                    {
                        o.Remove(name);
                        continue;
                    }
                    if (access == FieldAccess.Masked && def is not null)
                    {
                        o[name] = MaskValue(o[name], def.CanMask);
                        continue;
                    }
                    Strip(o[name], fields, root);
                }
                break;
            case JsonArray a:
                // Table column definitions that point at a hidden
                // field are dropped wholesale, not just their accessor/key property.
                for (var i = a.Count - 1; i >= 0; i--)
                {
                    if (a[i] is JsonObject col && IsHiddenColumn(col, fields, root)) a.RemoveAt(i);
                    else Strip(a[i], fields, root);
                }
                break;
        }
        return node;
    }

    /// <summary>A column definition that points at a hidden field — recognized by a
    /// column label plus an accessor/key property naming the field.</summary>
    private static bool IsHiddenColumn(JsonObject col, FieldAccessSet fields, string root)
    {
        if (!(col.ContainsKey("label") || col.ContainsKey("header") || col.ContainsKey("title")))
            return false;
        foreach (var prop in ColumnKeyProps)
            if (col[prop] is JsonValue jv && jv.TryGetValue<string>(out var name) && !string.IsNullOrEmpty(name)
                && fields.Lookup(name, root).Item1 == FieldAccess.Hidden)
                return true;
        return false;
    }

    /// <summary>Redact a masked field's value: keep the last four characters, fill the
    /// rest with bullets (4..8 of them), so it can be confirmed without being read.
    /// Non-string values — and fields whose descriptor disallows masking — are dropped.</summary>
    private static JsonNode? MaskValue(JsonNode? v, bool canMask)
    {
        if (v is JsonValue jv && jv.TryGetValue<string>(out var s) && canMask)
        {
            if (string.IsNullOrEmpty(s)) return JsonValue.Create(s);
            var tail = s.Length > 4 ? s[^4..] : "";
            return JsonValue.Create(new string('•', Math.Min(8, Math.Max(4, s.Length - tail.Length))) + tail);
        }
        return null;
    }
}
