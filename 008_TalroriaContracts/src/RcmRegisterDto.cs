/*
 * Records shaping a register report: a From–To range, summary totals, and one row per document.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record RcmRegisterSummaryDto(decimal SalesValue, decimal PurchaseValue,
    decimal SelfAccountedOutputVat, decimal RecoveredInputVat, decimal NetVatEffect, int DeclarationGaps);

/// <summary>
/// Date and Direction are plain strings and Box may be null, so no row format is enforced here.
/// </summary>
public record RcmRegisterRowDto(string Date, string DocNo, string DocType, string PartyCode, string PartyName,
    string Direction, string CategoryCode, string TaxCode, short? Box, decimal Taxable, decimal Vat);

public record RcmRegisterDto(string From, string To, RcmRegisterSummaryDto Summary,
    List<RcmRegisterRowDto> Rows);
