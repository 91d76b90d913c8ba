using System;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Printing;

/// <param name="Overflow">
///   Whether a tall wrapped paragraph may exceed its slot height
///   (<c>"grow"</c>) or is clipped to fit (<c>"clip"</c>). Default
///   <c>"grow"</c>.
/// </param>
/// <param name="Single">
///   When true the block must fit its free slot or fail placement. Default false.
/// </param>
/// <param name="Collapse">
///   When true the gap left below the block is closed. Default false.
/// </param>
/// <param name="MaxH">
///   Optional explicit slot height in mm.
/// </param>
/// <param name="CollapseH">
///   Like <paramref name="MaxH"/> but only used when collapsing.
/// </param>
/// <param name="Valign">
///   Vertical anchor within the slot: <c>"top"</c>, <c>"center"</c>, or <c>"bottom"</c>.
/// </param>
/// <param name="FollowGap">
///   Optional gap before the next row. Default <c>null</c>.
/// </param>
public readonly record struct Flow(
    string?  Overflow   = "grow",
    bool     Single     = false,
    bool     Collapse   = false,
    double?  MaxH       = null,
    double?  CollapseH  = null,
    string?  Valign     = null,
    double?  FollowGap  = null
);
