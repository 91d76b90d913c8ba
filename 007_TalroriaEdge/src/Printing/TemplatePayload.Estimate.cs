// BuildEstimateRevisionAsync, moved out of TemplatePayload.cs (now partial): it goes through GarageEstimatePrint.
using Npgsql;

namespace Talroria.Edge.Printing;

public static partial class TemplatePayload
{
    /// <summary>An estimate/quote revision's stored lines through the shared print payload.</summary>
    public static Task<TemplateData> BuildEstimateRevisionAsync(
        NpgsqlConnection conn, Guid companyId, Guid revisionId,
        CancellationToken ct, bool includeImages = true) =>
        GarageEstimatePrint.BuildPayloadAsync(conn, companyId, revisionId, ct, includeImages);
}
