/*
 * Describes the owner's scheduled digest settings as a record whose defaults are disabled, a 21:00
 * send time and no recipients or send history.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.ControllerKernel;
using Talroria.Edge.Auth;
using Talroria.Edge.Tenancy;
using Dapper;
using Npgsql;
using static Talroria.Edge.Api.ApiUtils;
using static Talroria.Edge.Auth.AuthHelpers;

namespace Talroria.Edge.Api;

public sealed record OwnerDigestSettingsDto(
    bool Enabled = false,
    string? SendTime = "21:00",
    List<int>? Days = null,
    string? EmailTo = null,
    string? WhatsAppTo = null,
    string? LastSentDate = null,
    string? LastError = null)
{
    public const string SettingKey = "owner.digest";
    /// <summary>
    /// A null or empty Days list counts as all seven days, 0 through 6, and each call then builds a
    /// new list.
    /// </summary>
    public List<int> DaysOrAll => Days is { Count: > 0 } ? Days : new() { 0, 1, 2, 3, 4, 5, 6 };
}
