/*
 * Carries current and latest client versions with update details; optional fields are nullable.
 */
namespace Talroria.Contracts;

public sealed record ClientUpdateStatusDto(
    string CurrentVersion,
    string LatestVersion,
    bool? UpdateAvailable,
    string? Url,
    string? Sha256,
    long? Bytes,
    string Channel,
    string? Detail);
