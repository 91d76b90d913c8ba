/*
 * Enum of the kinds of security object, from modules through to admin.
 */
namespace Talroria.Edge.Security.Objects;

public enum ObjectKind
{
    Module,
    Group,
    Form,
    Master,
    Report,
    Dashboard,
    Setting,
    Designer,
    Tool,
    Pos,
    Admin,
}
