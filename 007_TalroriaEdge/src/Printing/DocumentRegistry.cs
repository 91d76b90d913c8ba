/*
 * Enums for print caption, layout and fill styles; members number from zero in the order shown.
 */
namespace Talroria.Edge.Printing;

public enum PrintCaption
{
    Strip,
    Filled,
    Underline,
    Plain,
    SideBar,
    Card,
}

public enum PrintLayout
{
    Standard,
    Centered,
    Banner,
    Strip,
    Stacked,
    Selmetix,
    // Appended (the job sheet and gate pass name them): the offset letterhead and the site banner.
    Offset,
    Site,
}

public enum PrintFill
{
    Solid,
    Tint,
    Open,
    Rules,
}
