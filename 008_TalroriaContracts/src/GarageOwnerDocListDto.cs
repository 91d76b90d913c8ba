/*
 * Wraps a read-only list of document rows with a Today string.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record GarageOwnerDocListDto(
        string Today,
        IReadOnlyList<GarageOwnerDocDto> Rows
    );
}
