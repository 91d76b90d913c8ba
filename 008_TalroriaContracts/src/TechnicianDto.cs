/*
 * Defines a technician record with its own Id, an EmployeeId, an optional AppUserId and a long
 * RowVersion.
 */
using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts
{
	#region Technician aggregate

	public record TechnicianDto(
		Guid Id,
		Guid EmployeeId,
		string? EmployeeCode,
		string Name,
		string? NameAr,
		string? Designation,
		string? Skill,
		decimal? CostRate,
		bool IsActive,
		Guid? AppUserId,
		long RowVersion);
	#endregion
}
