/*
 * Defines a positional record with twelve required values and an optional Verify flag that
 * defaults to false.
 */
namespace Talroria.Contracts;

public record ProjectReadinessUpdateRequest(
    string Lane,
    string Module,
    string Section,
    string Label,
    string Route,
    string Layer,
    string Status,
    int Priority,
    string Acceptance,
    string NextAction,
    string Owner,
    string Notes,
    bool Verify = false
);
