/*
 * Pairs a current branch string with a branch list; nothing enforces that Current matches an
 * entry.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record MyBranchesDto(string Current, List<MyBranchDto> Branches);
