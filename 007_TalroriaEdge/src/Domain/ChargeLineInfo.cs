/*
 * Holds the settings of one charge line.
 */
namespace Talroria.Edge.Domain;

public sealed record ChargeLineInfo(
    string Key,
    Guid? TypeId,
    Guid? AccountId,
    bool Capitalise,
    string Basis,
    decimal RecoverablePct);
