/*
 * Enum of data scope classes, from neutral to company-wide, numbered from zero.
 */
namespace Talroria.Edge.Security.Model;

public enum ScopeClass
{
    Neutral,
    Reference,
    BranchScoped,
    FullyScoped,
    CompanyWide,
}
