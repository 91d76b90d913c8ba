/*
 * Exception whose read-only Code is fixed at construction beside its message.
 */
using System;

namespace Talroria.Edge.Domain;

public sealed class TalroriaPostingException : Exception
{
    public string Code { get; }
    public TalroriaPostingException(string code, string message) : base(message) => Code = code;
}
