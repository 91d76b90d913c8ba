/*
 * Holds a form's settings as an immutable record and builds a cleaned copy with a trimmed
 * upper-cased key, a trimmed title, and fields without blank or duplicate keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts
{
    public record DocumentEntryFormSettingsDto(
        string FormKey = "",
        string Title = "",
        bool ShowInMenu = true,
        List<DocumentEntryFieldSettingsDto>? Fields = null)
    {
        /// <summary>
        /// Field keys match case-insensitively and the last duplicate wins, so fields "a" then "A"
        /// keep only "A", placed where "a" first appeared.
        /// </summary>
        public DocumentEntryFormSettingsDto Normalized() => this with
        {
            FormKey = (FormKey ?? "").Trim().ToUpperInvariant(),
            Title   = (Title   ?? "").Trim(),
            Fields  = (Fields ?? [])
                .Select(f => f.Normalized())
                .Where(f => f.FieldKey.Length > 0)
                .GroupBy(f => f.FieldKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList(),
        };
    }
}
