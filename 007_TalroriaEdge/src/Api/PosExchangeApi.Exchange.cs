/*
 * POST pos/exchanges: the return (SR) against the original receipt posts first through the POS
 * return handler, then the new sale through the POS sale handler, each under its own client
 * reference derived from the exchange's, so a retried exchange replays whatever already posted.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosExchangeApi
{
    public static async Task<IResult> ExchangeAsync(
        PosExchangeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, JwtKeys jwtKeys, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } gate) return gate;
        if (req is null) return ApiErrors.Validation("body is required.");
        if (string.IsNullOrWhiteSpace(req.OriginalDocNo))
            return ApiErrors.Validation("originalDocNo is required: an exchange returns goods from a receipt.");
        if (req.NewLines is null || req.NewLines.Count == 0)
            return ApiErrors.Validation("at least one new line is required; a return alone goes through pos/returns.");
        // The retry promise rests on the client reference: without it a retry would post twice.
        if (string.IsNullOrWhiteSpace(req.ClientRef))
            return ApiErrors.Validation("clientRef is required so a retried exchange never posts twice.");
        var clientRef = req.ClientRef.Trim();

        var returned = await PosApi.ReturnAsync(ent, db, scope, new PosReturnRequest(
                req.ShiftId, req.ReturnLines, req.ReturnPayments, req.ReasonCode, req.ManagerUsername, req.ManagerPin,
                req.ReturnAction, req.OriginalDocNo, req.ReasonText, clientRef + "/R", req.Terminal),
            ct, posting);
        // Nothing is posted when the return is refused, so its answer goes back as it is.
        if (!TryPosted(returned, out var ret)) return returned;

        var sold = await PosApi.SubmitSaleAsync(new PosSaleRequest(
                req.ShiftId, req.NewLines, req.SalePayments, clientRef + "/S", req.Terminal,
                PartyCode: req.PartyCode, CustomerName: req.CustomerName),
            scope, db, posting, jwtKeys, ct, ent);
        if (!TryPosted(sold, out var sale))
        {
            var (status, error) = Describe(sold);
            return IsDefiniteRefusal(status, error)
                ? Results.Json(new ApiError(error?.Code ?? "EXCHANGE_SALE_REFUSED",
                    $"Return {ret.DocNo} is posted but the sale was refused: {error?.Message ?? "no reason given"}"),
                    statusCode: status)
                : Incomplete(ret.DocNo, "the sale did not post");
        }

        // The receipt names its paired return; the receipt view reads the credit from it.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await StampAsync(db, companyId, userId, sale.DocId, new() { ["exchangeReturnDocNo"] = ret.DocNo }, ct);

        var net = sale.GrandTotal - ret.GrandTotal;
        var settlement = net > 0 ? "COLLECT" : net < 0 ? "REFUND" : "EVEN";
        return Results.Ok(new PosExchangeResult(ret, sale, net, settlement));
    }
}
