/*
 * Exception that carries a string code beside its message, which callers read back through Code.
 */
namespace Talroria.Edge.Domain;

public sealed class TalroriaPostingException : Exception
{
    public string Code { get; }

    public TalroriaPostingException(string code, string message) : base(message)
    {
        Code = code;
    }
}
