/*
 * Declares four string properties on the nested LineRow class, two of which start as empty
 * strings.
 */
namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    private sealed partial class LineRow
    {
        /// <summary>
        /// Batch and Terminal have no initializer, so they stay null until assigned.
        /// </summary>
        public string Batch { get; set; }
        public string Terminal { get; set; }
        public string Kind { get; set; } = "";
        public string MatchStatus { get; set; } = "";
    }
}
