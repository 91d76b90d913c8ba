/*
 * Record carrying an item, quantity, optional warehouse code and its component lines.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record ProductionEntryPreview(
  string ItemCode,
  decimal Qty,
  string? WarehouseCode,
  List<ProductionEntryPreviewLine> Components);
