using System;

namespace Talroria.Contracts;

/// <summary>
/// Per-field display settings for the document entry form.
/// <see cref="FieldKey"/> identifies the field the settings apply to.
/// </summary>
public record DocumentEntryFieldSettingsDto(
    string FieldKey     = "",
    string Label        = "",
    bool   Visible      = true,
    bool   ReadOnly     = false,
    int    Width        = 0,
    int    Height       = 0,
    bool   Required     = false,
    string DefaultValue = "")
{
    /// <summary>
    /// Null strings become empty and the rest are trimmed. A negative Width or Height is raised to
    /// 0 (-12 becomes 0), and no upper bound is applied.
    /// </summary>
    public DocumentEntryFieldSettingsDto Normalized() => this with
    {
        FieldKey     = FieldKey?.Trim() ?? "",
        Label        = Label?.Trim()    ?? "",
        Width        = Math.Max(0, Width),
        Height       = Math.Max(0, Height),
        DefaultValue = DefaultValue?.Trim() ?? "",
    };
}
