/*
 * Immutable record holding one job sheet finding's text, action, result and quoted-as value, all
 * as strings.
 */
namespace Talroria.Contracts;

public record JobSheetFindingDto(
    string Text,
    string Action,
    string Result,
    string QuotedAs);
