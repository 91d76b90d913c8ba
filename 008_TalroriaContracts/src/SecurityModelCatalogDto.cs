/*
 * Pairs a list of field catalog entries with a list of scope dimensions.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record SecurityModelCatalogDto(List<FieldCatalogEntryDto> Fields, List<ScopeDimensionDto> Dimensions);
