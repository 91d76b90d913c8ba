/*
 * Immutable records for item master data: a lookup bundle of units, option lists and tax codes, an
 * option-creation request, and a bulk POS visibility result.
 */
namespace Talroria.Contracts;

public record BulkPosVisibilityResultDto(int Matched, int Updated, bool Show, bool Preview);

/// <summary>
/// Only Code and Name must be given; every other field takes its default when omitted.
/// </summary>
public record CreateItemMasterOptionRequest(
    string Code,
    string Name,
    string? NameAr = null,
    bool AllowDecimals = false,
    int Decimals = 0,
    string? PosTileColor = null,
    int DisplayOrder = 0,
    bool ShowInPos = true,
    bool IsActive = true,
    string? DefaultVatCode = null,
    long? ExpectedRowVersion = null,
    string? ParentCode = null,
    bool ApplyToItems = false);
