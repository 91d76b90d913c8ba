using System.Text.Json;

namespace Talroria.Edge.Printing;

/// <summary>The saleable text of a line-item trading document (SQ or SO), held in
/// its solution_extra: intro, scope, exclusions, payment, validity, terms and notes,
/// each in English with an Arabic version. Pure — no database, no template feed —
/// so it is unit-testable.</summary>
public static class ProposalText
{
    /// <summary>The longest paragraph printed on one row. A longer source paragraph is
    /// split for the printed form, at word boundaries where there are some to have.</summary>
    public const int ChunkChars = 900;

    public sealed record Content(
        IReadOnlyDictionary<string, string> Text,
        string Terms,
        Guid? SignatoryId,
        string SignatoryName,
        string SignatoryNameAr,
        string SignatoryDesignation,
        string SignatoryDesignationAr,
        bool ShowSignature,
        bool ShowStamp,
        bool CustomerAcceptance)
    {
        public string Get(string key) =>
            key.Length > 0 && Text.TryGetValue(key, out var v) ? v : "";
    }

    /// <summary>One printed paragraph of a section. The wizard may have written a run as
    /// one line, a "\n"-separated list, or a "-"-prefixed bullet; Paragraphs reads those
    /// into this so every caller prints them alike.</summary>
    public readonly record struct Para(bool IsBullet, string Text);

    /// <summary>Reads a result row's extra_json: its `proposal` block plus its notes.
    /// Malformed or absent JSON is not an error — the caller still prints an ordinary,
    /// narrative-free quotation.</summary>
    public static Content Parse(string? extraJson, string? notes)
    {
        // Every string under `proposal`, bar `remarks`.
        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        Guid? signatory = null;
        var name = ""; var nameAr = ""; var title = ""; var titleAr = "";
        var signature = true; var stamp = true; var acceptance = true;

        if (!string.IsNullOrWhiteSpace(extraJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(extraJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("proposal", out var proposal)
                    && proposal.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in proposal.EnumerateObject())
                    {
                        // `remarks` never reaches the text map, so no section, scalar or Get call
                        // can print it.
                        if (p.Name is "remarks") continue;
                        // Strings are the only values kept, so the boolean flags stay out of the
                        // text map while the signatory keys remain in it.
                        if (p.Value.ValueKind == JsonValueKind.String)
                            text[p.Name] = (p.Value.GetString() ?? "").Trim();
                    }
                    // A signatoryId that is present but does not parse as a Guid leaves the
                    // signatory null, and no error is raised.
                    if (text.TryGetValue("signatoryId", out var sid) && Guid.TryParse(sid, out var g))
                        signatory = g;
                    name = Take(text, "signatoryName");
                    nameAr = Take(text, "signatoryNameAr");
                    title = Take(text, "signatoryDesignation");
                    titleAr = Take(text, "signatoryDesignationAr");

                    // A flag the wizard never wrote defaults to showing.
                    signature = Flag(proposal, "showSignature");
                    stamp = Flag(proposal, "showStamp");
                    acceptance = Flag(proposal, "customerAcceptance");
                }
            }
            catch (JsonException)
            {
                // Malformed JSON is not an error: print an ordinary quotation.
            }
        }
        // This is reached on absent, malformed or non-object JSON alike, which yields empty text,
        // blank signatory, and all three flags true.
        return new Content(text, (notes ?? "").Trim(), signatory,
            name, nameAr, title, titleAr, signature, stamp, acceptance);

        static string Take(Dictionary<string, string> t, string l) => t.TryGetValue(l, out var s) ? s : "";
        // Only a literal false hides a part. A missing key, true, null, or "false" written as a
        // string all show it.
        static bool Flag(JsonElement p, string n) => !p.TryGetProperty(n, out var e) || e.ValueKind != JsonValueKind.False;
    }

    private static (string En, string Ar) Of(Content c, (string, string, string, string, string) s)
    {
        // The terms section has an empty English key, since its English text comes from the row's
        // notes and not from `proposal`. Get treats an empty key as absent.
        var en = s.Item1 == "terms" ? c.Terms : c.Get(s.Item4);
        var ar = c.Get(s.Item5);
        return (en, ar);
    }

    /// <summary>A value's printed paragraphs: blank lines drop, bullet markers read off,
    /// and a paragraph longer than one cell row holds is split at word boundaries.</summary>
    public static List<Para> Paragraphs(string text)
    {
        var @out = new List<Para>();
        if (string.IsNullOrWhiteSpace(text)) return @out;
        // "\r\n" is replaced before lone "\r", so Windows line endings yield one break and not a
        // blank line between.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var bullet = false;
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || line.StartsWith("•", StringComparison.Ordinal))
            {
                bullet = true;
                // Only the first character is dropped: "- " and "* " lose the marker and the
                // space, and "•" may stand flush against its text.
                line = line[1..].TrimStart();
                // A line holding only a marker prints nothing, and no empty bullet row is left
                // behind.
                if (line.Length == 0) continue;
            }
            var first = true;
            foreach (var chunk in Chunks(line))
            {
                // A split bullet marks only its first chunk, so the continuation rows print as
                // plain text under it.
                @out.Add(new Para(bullet && first, chunk));
                first = false;
            }
        }
        return @out;
    }

    private static IEnumerable<string> Chunks(string s)
    {
        // Each pass cuts at least 450 characters off the front, so the loop always ends; a chunk
        // never exceeds 900 characters once its trailing spaces are trimmed.
        while (s.Length > ChunkChars)
        {
            var cut = s.LastIndexOf(' ', ChunkChars);
            // No space in the second half: cut hard at the limit.
            if (cut < ChunkChars - 450) cut = ChunkChars;
            yield return s[..cut].TrimEnd();
            // The remainder starts after the cut, and a leading space is trimmed so the next chunk
            // does not open with one.
            s = s[cut..].TrimStart();
        }
        if (s.Length > 0) yield return s;
    }

    public const string Bullet = "•";

    /// <summary>A value collapsed to a plain string, for the scalar fields and any
    /// caller reading one: the same splitting and bullet marks as the table, joined
    /// with line breaks.</summary>
    public static string Display(string? text) =>
        string.Join("\n", Paragraphs(text ?? "").Select(
            p => p.IsBullet ? Bullet + " " + p.Text : p.Text));

    /// <summary>The sections, in print order: their ids, their English and Arabic
    /// headings, and the keys of their English and Arabic text.</summary>
    public static readonly IReadOnlyList<(string Id, string Heading, string HeadingAr, string FieldEn, string FieldAr)> Sections =
    [
        ("intro",      "Introduction",        "مقدمة",              "intro",            "introAr"),
        ("scope",      "Scope of work",       "نطاق العمل",         "scope",            "scopeAr"),
        ("exclusions", "Exclusions",          "الاستثناءات",        "exclusions",       "exclusionsAr"),
        ("payment",    "Payment terms",       "شروط الدفع",         "paymentText",      "paymentTextAr"),
        ("validity",   "Validity",            "الصلاحية",           "validityText",     "validityTextAr"),
        ("terms",      "Terms & conditions",  "الشروط والأحكام",    "",                 "termsAr"),
        ("notes",      "Notes",               "ملاحظات",            "notes",            "notesAr"),
    ];

    /// <summary>The body rows: one per paragraph, carrying its section key, the heading
    /// on the section's first row, and that row's bullet; a blank row closes each
    /// section. The Arabic body takes the Arabic text where there is one.</summary>
    public static List<IReadOnlyDictionary<string, object>> Rows(Content c, bool arabic)
    {
        var @out = new List<IReadOnlyDictionary<string, object>>();
        foreach (var s in Sections)
        {
            var (en, ar) = Of(c, s);
            // An empty Arabic value falls back to the English one for each section on its own, so
            // an Arabic body can mix languages.
            var text = arabic && ar.Length > 0 ? ar : en;
            var paras = Paragraphs(text);
            // A section with no printable paragraphs adds neither a heading nor its closing blank
            // row.
            if (paras.Count == 0) continue;
            for (var i = 0; i < paras.Count; i++)
                @out.Add(R(s.Id, i == 0 ? arabic ? s.HeadingAr : s.Heading : "",
                    paras[i].IsBullet ? Bullet : "", paras[i].Text));
            @out.Add(R(s.Id, "", "", ""));
        }
        return @out;
    }

    private static Dictionary<string, object> R(string section, string heading, string bullet, string text) =>
        new(StringComparer.Ordinal)
        {
            ["section"] = section, ["heading"] = heading, ["bullet"] = bullet, ["text"] = text,
        };

    /// <summary>The same body beside itself, a language per cell: each row carries the
    /// paragraph in each language (text the English, textAr the Arabic), and a blank
    /// row closes each section.</summary>
    public static List<IReadOnlyDictionary<string, object>> BilingualRows(Content c)
    {
        var @out = new List<IReadOnlyDictionary<string, object>>();
        foreach (var s in Sections)
        {
            var (en, ar) = Of(c, s);
            var pe = Paragraphs(en);
            var pa = Paragraphs(ar);
            // The two columns are paired by index, and the shorter language pads with blanks.
            // Splitting can shift the pairing, so row i on the left need not be the translation of
            // row i on the right.
            var n = Math.Max(pe.Count, pa.Count);
            if (n == 0) continue;
            for (var i = 0; i < n; i++)
                @out.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["section"] = s.Id, ["heading"] = i == 0 ? s.Heading : "",
                    ["headingAr"] = i == 0 ? s.HeadingAr : "",
                    ["bullet"] = i < pe.Count && pe[i].IsBullet ? Bullet : "",
                    ["text"] = i < pe.Count ? pe[i].Text : "",
                    ["bulletAr"] = i < pa.Count && pa[i].IsBullet ? Bullet : "",
                    ["textAr"] = i < pa.Count ? pa[i].Text : "",
                });
            @out.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["section"] = s.Id, ["heading"] = "", ["headingAr"] = "",
                ["bullet"] = "", ["text"] = "", ["bulletAr"] = "", ["textAr"] = "",
            });
        }
        return @out;
    }

    /// <summary>The scalar fields every template carries for this: the narrative
    /// collapsed to strings, the signatory block, and the images.</summary>
    public static void ApplyScalars(Dictionary<string, object> doc, Content c, string signatureUri, string stampUri, string preparedBy)
    {
        doc["proposalSubject"] = c.Get("subject");
        foreach (var s in Sections)
        {
            var (en, ar) = Of(c, s);
            // Section ids map to field names by upper-casing the first letter, so "intro" gives
            // proposalIntro and proposalIntroAr. ScalarNames must build the same names.
            var key = "proposal" + char.ToUpperInvariant(s.Id[0]) + s.Id[1..];
            doc[key] = Display(en);
            // The Arabic scalar falls back to English just as Rows does. BilingualRows does not,
            // and leaves the Arabic column blank.
            doc[key + "Ar"] = Display(ar.Length > 0 ? ar : en);
        }
        // With no stored signatory name, the preparer's name is used. The other signatory fields
        // have no fallback.
        doc["signatoryName"] = c.SignatoryName.Length > 0 ? c.SignatoryName : preparedBy;
        doc["signatoryNameAr"] = c.SignatoryNameAr;
        doc["signatoryDesignation"] = c.SignatoryDesignation;
        doc["signatoryDesignationAr"] = c.SignatoryDesignationAr;
        doc["signatorySignature"] = c.ShowSignature ? signatureUri : "";
        doc["stampImage"] = c.ShowStamp ? stampUri : "";
        // Templates test this field for being non-empty, and any non-empty marker would do as well
        // as "yes".
        doc["acceptanceBlock"] = c.CustomerAcceptance ? "yes" : "";
    }

    /// <summary>Every scalar placeholder, for blanking them on a document that carries
    /// none.</summary>
    public static IEnumerable<string> ScalarNames()
    {
        yield return "proposalSubject";
        // This has to list every key ApplyScalars writes, or ApplyBlank will leave a placeholder
        // unfilled on documents without a proposal.
        foreach (var s in Sections)
        {
            var key = "proposal" + char.ToUpperInvariant(s.Id[0]) + s.Id[1..];
            yield return key;
            yield return key + "Ar";
        }
        yield return "signatoryName";
        yield return "signatoryNameAr";
        yield return "signatoryDesignation";
        yield return "signatoryDesignationAr";
        yield return "signatorySignature";
        yield return "stampImage";
        yield return "acceptanceBlock";
    }

    public static void ApplyBlank(Dictionary<string, object> doc)
    {
        foreach (var name in ScalarNames()) doc[name] = "";
    }

    /// <summary>Fills the English, Arabic and bilingual bodies; a document without a
    /// narrative gets empty lists.</summary>
    public static void ApplyTables(IDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object>>> tables, Content? c) {
        // A null Content gives all three tables empty lists, never a missing key.
        tables["proposal[]"] = c == null ? [] : Rows(c, arabic: false);
        tables["proposalAr[]"] = c == null ? [] : Rows(c, arabic: true);
        tables["proposalBi[]"] = c == null ? [] : BilingualRows(c);
    }

    /// <summary>The two document kinds, quotation and order, that carry a proposal.</summary>
    public static bool Carries(string docType) => docType is "SQ" or "SO";

    internal static string DataUri(byte[]? data, string? mime) =>
        data == null || data.Length == 0 ? ""
        : $"data:{(string.IsNullOrWhiteSpace(mime) ? "image/jpeg" : mime)};base64,{Convert.ToBase64String(data)}";

    internal static string Dump(IEnumerable<IReadOnlyDictionary<string, object>> rows)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var r in rows)
            sb.Append(r["section"]).Append('|').Append(r["heading"]).Append('|')
              .Append(r["bullet"]).Append('|').Append(r["text"]).Append('\n');
        return sb.ToString();
    }
}
