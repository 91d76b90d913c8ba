namespace Talroria.Contracts;

/// <summary>Mirrors v10's backend/app/core/errors.py envelope (§11).</summary>
public sealed record ApiError(string Code, string Message, string? Hint, string? Docs);
