/*
 * Inventory reconciliation request: a list of lines plus optional date, reason, notes, account and
 * reason codes, each defaulting to null.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record InventoryReconciliationRequest(
        List<InventoryReconciliationLineRequest> Lines,
        string? Date = null,      
        string? Reason = null,    
        string? Notes = null,     
        string? AccountCode = null,
        string? ReasonCode = null
    );
}
