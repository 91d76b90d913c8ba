using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

public static partial class TemplatesApi
{
    /// <summary>A thermal roll template, told by its name alone ("… Thermal 80 mm" / "… Thermal 58 mm").</summary>
    static bool IsRollTemplate(string? name) => PrintFormatPolicy.PaperOf(name ?? "") is "roll80" or "roll58";
}
