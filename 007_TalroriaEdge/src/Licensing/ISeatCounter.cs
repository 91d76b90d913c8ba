/*
 * Declares a counter that reports how many seats are in use for a given limit.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

public interface ISeatCounter
{
    int InUse(Limit l);
}
