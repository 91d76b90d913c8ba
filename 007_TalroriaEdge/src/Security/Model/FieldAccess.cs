/*
 * Enum of access levels a field can have, from full access down to hidden.
 */
namespace Talroria.Edge.Security.Model;

public enum FieldAccess
{
    Full,
    ReadOnly,
    Masked,
    Hidden,
}
