using System.Collections.Generic;
using System;
using Talroria.Contracts;

namespace Talroria.Contracts
{
    // DTO-k a POS kassza felületéhez.

    /// <summary>Egy pénzmozgás-sor a kasszanaplóban (be/ki-fizetés).</summary>
    public record PosCashMovementDto(
        Guid Id,
        Guid ShiftId,
        string Terminal,
        string Kind,
        decimal Amount,
        string Reason,
        string CounterAccountCode,
        string CounterAccountName,
        string DocNo,
        Guid? DocId,
        DateTime OccurredAt,
        string CashierName = null,
        string ApprovedByName = null);

    /// <summary>Pénzmozgások listája összegzéssel.</summary>
    /// <param name="PaidIn">Befizetések összege.</param>
    /// <param name="PaidOut">Ki-fizetések összege.</param>
    /// <param name="Rows">Pénzmozgás-sorok.</param>
    public record PosCashMovementListDto(
        decimal PaidIn,
        decimal PaidOut,
        List<PosCashMovementDto> Rows);

    /// <summary>X-jelentés nyers adata: a Z-jelentés blokkjainak aktuális aggregátuma.</summary>
    public record PosXReportDto(
        PosZReportDto Report,
        DateTime GeneratedAt,
        string CashierName,
        string Currency,
        List<PosCashMovementDto> Movements);

    /// <summary>Kosár-bejegyzés.</summary>
    /// <param name="ItemCode">Cikkkód.</param>
    /// <param name="Qty">Mennyiség.</param>
    /// <param name="Rate">Végleges nettó egységár.</param>
    public record PosPromoCartLine(string ItemCode, decimal Qty, decimal Rate);

    /// <summary>Kosár-promóció kiértékelés kérése.</summary>
    public record PosEvaluateRequest(
        List<PosPromoCartLine> Lines,
        string PartyCode = null,
        List<string> Coupons = null,
        Guid? ShiftId = null,
        string At = null);
}
