using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

/// <summary>A read/completion field policy. <c>FieldPath</c> is a dotted path into the
/// form's JSON (e.g. "diagnosis.serialNumber"); the client can HIDE the field or render it
/// READ-ONLY for the listed roles.</summary>
public record SecurityFieldPolicyDto(
    string FormKey = "",
    string FieldPath = "",
    List<string>? HideForRoles = null,
    List<string>? ReadOnlyForRoles = null,
    bool Mask = false)
{
    /// <summary>
    /// Form keys become trimmed upper case so they compare exactly. Null role lists become empty
    /// lists, while Mask passes through unchanged.
    /// </summary>
    public SecurityFieldPolicyDto Normalized() => this with
    {
        FormKey = (FormKey ?? "").Trim().ToUpperInvariant(),
        FieldPath = (FieldPath ?? "").Trim(),
        HideForRoles = CleanRoles(HideForRoles),
        ReadOnlyForRoles = CleanRoles(ReadOnlyForRoles),
    };

    /// <summary>
    /// Drops blank roles and case-insensitive duplicates, keeping the first spelling seen, then
    /// sorts them; e.g. [" b", "B", "a", ""] gives ["a", "b"].
    /// </summary>
    private static List<string> CleanRoles(IEnumerable<string>? roles) =>
        roles?.Select(r => (r ?? "").Trim()).Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(r => r, StringComparer.OrdinalIgnoreCase).ToList()
        ?? new List<string>();
}

/// <summary>Root FormSecurity settings contract stored as one typed site setting.</summary>
public record SecurityPolicySettingsDto(
    List<SecurityFieldPolicyDto>? FieldPolicies = null)
{
    public const string SettingKey = "security.policy";
    public const int MaxFieldPolicies = 500;
    public const int MaxRolesPerPolicy = 50;
    public const int MaxFormKeyLength = 40;
    public const int MaxFieldPathLength = 120;
    public const int MaxRoleNameLength = 80;

    public static SecurityPolicySettingsDto Defaults { get; } = new(new List<SecurityFieldPolicyDto>());

    /// <summary>
    /// Null entries become empty policies rather than being dropped, so the list keeps its length
    /// and order.
    /// </summary>
    public SecurityPolicySettingsDto Normalized() => this with
    {
        FieldPolicies = (FieldPolicies ?? new List<SecurityFieldPolicyDto>())
            .Select(p => (p ?? new SecurityFieldPolicyDto()).Normalized()).ToList(),
    };
}
