/*
 * Request record taking material lines plus an optional warehouse, note and idempotency key, each
 * null when omitted.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record WorkshopUseRequest(
    List<JobMaterialLineRequest> Lines,
    string? WarehouseCode = null,
    string? Note = null,
    string? IdempotencyKey = null);
