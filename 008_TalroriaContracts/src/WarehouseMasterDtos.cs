/*
 * Defines the shapes exchanged for warehouse setup: a branch with an optional address record,
 * warehouses that refer to their branch by code and name, and racks that refer to their warehouse
 * the same way. WarehouseMastersDto bundles all three lists into one payload. Normalized builds a
 * new address record rather than changing the current one, and IsEmpty is meant to be checked on
 * that result.
 */
namespace Talroria.Contracts;

public sealed record BranchAddressDto(
    string? Line1 = null, string? Line2 = null, string? City = null, string? Emirate = null,
    string? Country = null, string? PoBox = null, string? Email = null,
    string? ContactPerson = null)
{
    /// <summary>
    /// Clean applies this limit after trimming, so surrounding whitespace does not count toward it.
    /// </summary>
    public const int MaxFieldLength = 200;

    /// <summary>
    /// Null and whitespace-only input both become null; otherwise the trimmed text keeps only its
    /// first MaxFieldLength characters, so a 250-character city keeps characters 0 to 199. IsEmpty
    /// tests only for null, so a whitespace-only field counts as empty only after Normalized has
    /// run.
    /// </summary>
    private static string? Clean(string? v)
    {
        var t = (v ?? "").Trim();
        if (t.Length == 0) return null;
        return t.Length <= MaxFieldLength ? t : t[..MaxFieldLength];
    }

    /// <summary>Trimmed, length-capped copy. Empty strings collapse to null.</summary>
    public BranchAddressDto Normalized() => new(
        Clean(Line1), Clean(Line2), Clean(City), Clean(Emirate), Clean(Country),
        Clean(PoBox), Clean(Email), Clean(ContactPerson));

    /// <summary>True when no field carries any text — used to avoid storing an empty
    /// address blob when a request sends sections that were all left blank.</summary>
    public bool IsEmpty => Line1 == null && Line2 == null && City == null && Emirate == null
        && Country == null && PoBox == null && Email == null && ContactPerson == null;
}

public sealed class BranchDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string? Phone { get; init; }
    // Address is a JSON blob in the DB; this is the parsed view for the edit screen.
    // Profile is embedded on this DTO (not a separate profile endpoint) so the branch's
    // TRN / first series / default warehouse can be set up-front in the same request.
    public string? TrnSuffix { get; init; }
    public string? SeriesPrefix { get; init; }
    public string? DefaultWarehouseCode { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Null when the branch holds no address.
    /// </summary>
    public BranchAddressDto? Address { get; init; }
}

/// <summary>
/// Refers to its branch through BranchCode and BranchName, not the branch Guid; both are nullable,
/// so a warehouse can carry no branch.
/// </summary>
public sealed class WarehouseDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string Type { get; init; } = ""; // "standard" | "external"
    public string? BranchCode { get; init; }
    public string? BranchName { get; init; }
    public bool AllowNegative { get; init; }
    public bool RackEnabled { get; init; }
    public bool IsDefaultForBranch { get; init; }
    public bool IsActive { get; init; }
    public int RackCount { get; init; }
    public long RowVersion { get; init; }
}

/// <summary>
/// Names its warehouse by code and name, as WarehouseDto does for its branch.
/// </summary>
public sealed class RackDto
{
    public Guid Id { get; init; }
    public string WarehouseCode { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public string Code { get; init; } = "";
    public string? Description { get; init; }
    public string? CapacityNote { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>Single round-trip payload for the warehouse master screen — every branch,
/// warehouse and rack in the tenant. Datasets stay well under a few hundred rows for
/// typical tenants so loading the lot up-front keeps the UI simple (filter + search
/// client-side rather than refetching on every keystroke).</summary>
public record WarehouseMastersDto(List<BranchDto> Branches, List<WarehouseDto> Warehouses, List<RackDto> Racks);
