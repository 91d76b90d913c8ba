namespace Talroria.Contracts;

/// <summary>DOCFLOW typed-key metadata.</summary>
public sealed record DocFlowKeyInfo(string Scope, string Key, string Label, string Help, string Type, string[] Values, bool EngineGated);
