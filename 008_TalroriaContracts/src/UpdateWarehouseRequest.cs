/*
 * Immutable positional record that holds the new settings for a storage location.
 */
namespace Talroria.Contracts;

/// <summary>
/// Omitted arguments give type MAIN, active true, and the other flags false.
/// </summary>
public record UpdateWarehouseRequest(
    string Name, string Type = "MAIN",
    string? NameAr = null, string? BranchCode = null,
    bool AllowNegative = false, bool RackEnabled = false, bool DefaultForBranch = false, bool IsActive = true,
    long? ExpectedRowVersion = null);
