/*
 * Defines one immutable record that bundles a car file's header, totals and read-only lists of
 * visits, invoices, parts, costs, claims and other entries for transfer.
 */
using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts
{
	#region CarFile dtos

	/// <summary>
	/// NextService is the only nullable member; AsAt is carried as a string rather than a date
	/// type.
	/// </summary>
	public sealed record CarFileDto(
		CarFileHeaderDto Header,
		CarFileTotalsDto Totals,
		IReadOnlyList<CarFileVisitDto> Visits,
		IReadOnlyList<CarFileInvoiceDto> Invoices,
		IReadOnlyList<CarFileReceiptDto> Receipts,
		IReadOnlyList<CarFilePartDto> Parts,
		IReadOnlyList<CarFileServiceDto> Services,
		IReadOnlyList<CarFileLabourDto> Labour,
		IReadOnlyList<CarFileCostDto> Costs,
		IReadOnlyList<CarFileCostDocDto> CostDocs,
		IReadOnlyList<CarFileClaimDto> Claims,
		IReadOnlyList<CarFileComebackDto> Comebacks,
		CarFileNextServiceDto? NextService,
		IReadOnlyList<CarFileOdoDto> Odometer,
		string Currency,
		bool AmountsHidden,
		bool CostHidden,
		string AsAt,
		IReadOnlyList<string> Notes);
	#endregion
}
