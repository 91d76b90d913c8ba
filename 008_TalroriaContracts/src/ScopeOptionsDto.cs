/*
 * Bundles selectable scope options into six lists, one per kind of scope, with each option
 * carrying its id, code, name and type.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record ScopeOptionDto(Guid Id, string Code, string Name, string Type);

public record ScopeOptionsDto(
    List<ScopeOptionDto> Branches,
    List<ScopeOptionDto> Warehouses,
    List<ScopeOptionDto> CostCenters,
    List<ScopeOptionDto> JobCenters,
    List<ScopeOptionDto> ProjectCenters,
    List<ScopeOptionDto> PartyGroups);
