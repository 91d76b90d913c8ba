/*
 * Immutable record holding job counts for each workflow stage, labelled by From.
 */
namespace Talroria.Contracts;

public record JobFunnelDto(
    string From,
    int CheckIns,
    int Drafts,
    int Estimates,
    int Awaiting,
    int Approved,
    int Declined,
    int Jobs,
    int Invoiced,
    int Cancelled
);
