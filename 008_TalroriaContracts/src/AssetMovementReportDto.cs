/*
 * Carries asset movement rows, category rows, a total row and reconciliation rows for a From–To
 * period.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record AssetMovementReportDto(
    string From,
    string To,
    List<AssetMovementRowDto> Rows,
    List<AssetMovementRowDto> Categories,
    AssetMovementRowDto Total,
    List<AssetGlReconRowDto> Reconciliation);
