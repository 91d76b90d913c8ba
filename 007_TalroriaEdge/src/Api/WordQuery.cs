using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;

namespace Talroria.Edge.Api;

/// <summary>
/// The one search contract for every customer surface (dumb terminal + smart
/// phone): the query is a WORD BAG, not a substring. The merchant's phrase is
/// split into words; a row matches when EVERY word appears (in any order, on any
/// of that surface's searchable fields); exact phrase matches outrank a prefix
/// of its first word. Empty query = match everything.
/// </summary>
public sealed class WordQuery
{
    /// <summary>Bound on the word bag — keeps the per-query work bounded.</summary>
    public const int MaxWords = 8;

    private readonly string _p;
    private WordQuery(IReadOnlyList<string> words, string prefix)
    {
        Words = words;
        _p = prefix;
        Phrase = string.Join(' ', words);
        First = words.Count > 0 ? words[0] : string.Empty;
    }

    public IReadOnlyList<string> Words { get; }
    /// <summary>The words rejoined: the exact-match key.</summary>
    public string Phrase { get; }
    /// <summary>The first word: the prefix-match key.</summary>
    public string First { get; }
    public bool IsEmpty => Words.Count == 0;

    /// <summary>
    /// Give each query in one statement its own prefix, or their parameter names collide in the
    /// shared DynamicParameters.
    /// </summary>
    public static WordQuery Parse(string q, string prefix = "W")
        => new(Tokenize(q), prefix);

    /// <summary>Lower-cased, de-duplicated, order-preserving word split.</summary>
    public static IReadOnlyList<string> Tokenize(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return System.Array.Empty<string>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var words = new List<string>();
        // A null separator array splits on any Unicode whitespace, so tabs and runs of spaces
        // yield no empty words.
        foreach (var w in q.ToLowerInvariant().Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Duplicates are skipped before counting, so "red red shoe" binds two words, not
            // three, and keeps its first-seen order.
            if (!seen.Add(w)) continue;
            words.Add(w);
            // Words past the eighth distinct one are dropped silently, so the SQL never carries
            // more than eight strpos terms or parameters.
            if (words.Count == MaxWords) break;
        }
        return words;
    }

    /// <summary>
    /// In-memory twin (native terminal mode / merchant dynamic search):
    /// EVERY word ordinally present in the lower-cased concatenation of the
    /// given fields. The semantics the SQL must match.
    /// </summary>
    public static bool Matches(string q, params string[] fields)
    {
        var words = Tokenize(q);
        if (words.Count == 0) return true;
        // Null or empty fields are dropped before joining, so they add no stray separators; the
        // single space between fields mirrors concat_ws in Haystack.
        var hay = string.Join(' ', fields.Where(f => !string.IsNullOrEmpty(f))).ToLowerInvariant();
        return words.All(w => hay.Contains(w, System.StringComparison.Ordinal));
    }

    /// <summary>In-memory relevance twin of the SQL <see cref="RankSql"/>: 0 exact phrase, 1 prefix, 2 otherwise.</summary>
    public static int Rank(string q, IEnumerable<string> exact, IEnumerable<string> prefix)
    {
        var words = Tokenize(q);
        if (words.Count == 0) return 2;
        var phrase = string.Join(' ', words);
        // The exact check ignores case because Phrase is already lower-cased, matching the lower()
        // applied in RankSql.
        if (exact.Any(e => string.Equals(e ?? string.Empty, phrase, System.StringComparison.OrdinalIgnoreCase))) return 0;
        foreach (var e in prefix)
        {
            var v = (e ?? string.Empty).ToLowerInvariant();
            // Any phrase prefix also starts with the first word, so the second test alone decides;
            // both are kept to mirror RankSql.
            if (v.StartsWith(phrase, System.StringComparison.Ordinal) || v.StartsWith(words[0], System.StringComparison.Ordinal)) return 1;
        }
        return 2;
    }

    /// <summary>Binds the bag as prefix0..N-1 plus Phrase/First text parameters.</summary>
    public WordQuery Bind(DynamicParameters args)
    {
        // Parameter names must match those Predicate and RankSql emit; with the default prefix the
        // names are W0..W7, WPhrase and WFirst.
        for (var i = 0; i < Words.Count; i++) args.Add(_p + i, Words[i]);
        args.Add(_p + "Phrase", Phrase);
        args.Add(_p + "First", First);
        return this;
    }

    /// <summary>
    /// One lower-cased haystack over already-prefixed columns/expressions — a
    /// single column is one strpos per word; separators guarantee a multi-word
    /// phrase never bridges two fields (no false positives).
    /// </summary>
    public static string Haystack(params string[] columnExprs)
        => "lower(concat_ws(' ', " + string.Join(", ", columnExprs) + "))";

    /// <summary>Every-word predicate over a haystack.</summary>
    public string Predicate(string haystackSql)
    {
        if (Words.Count == 0) return "true";
        var sb = new StringBuilder("(");
        for (var i = 0; i < Words.Count; i++)
        {
            if (i > 0) sb.Append(" AND ");
            // Each word is bound as a parameter such as @W0, @W1, never inlined, so the typed text
            // stays out of the SQL string.
            sb.Append("strpos(").Append(haystackSql).Append(", @").Append(_p).Append(i).Append(") > 0");
        }
        return sb.Append(')').ToString();
    }

    /// <summary>
    /// 0 = an exact phrase field; 1 = some field starts with the phrase or its
    /// first word; 2 = word-bag-only. Each expression is one lower()able column;
    /// ORDER BY rank over this keeps LIMIT paging intact.
    /// </summary>
    public string RankSql(string[] exactExprs, string[] prefixExprs)
    {
        // An empty bag ranks every row 2, so ordering falls to whatever follows in the ORDER BY.
        if (Words.Count == 0) return "2";
        // Joined terms stay unparenthesized inside WHEN; that is sound only while every term is a
        // plain OR alternative.
        var exact = string.Join(" OR ", exactExprs.Select(e => $"lower(coalesce({e}, '')) = @{_p}Phrase"));
        var prefix = string.Join(" OR ", prefixExprs.Select(e =>
            $"starts_with(lower(coalesce({e}, '')), @{_p}Phrase) OR starts_with(lower(coalesce({e}, '')), @{_p}First)"));
        return $"CASE WHEN {exact} THEN 0 WHEN {prefix} THEN 1 ELSE 2 END";
    }

    /// <summary>The word bag as a single text[] parameter value; null when empty (match everything).</summary>
    public static string[]? WordsParam(string q)
    {
        var words = Tokenize(q);
        // Null rather than an empty array makes ArrayPredicate's IS NULL branch match every row.
        return words.Count != 0 ? words.ToArray() : null;
    }

    /// <summary>Every-word predicate over a haystack driven by one text[] parameter; a null array matches everything.</summary>
    public static string ArrayPredicate(string param, string haystackSql)
        => $"(@{param}::text[] IS NULL OR NOT EXISTS (SELECT 1 FROM unnest(@{param}::text[]) AS ws(w) WHERE strpos({haystackSql}, ws.w) = 0))";

    /// <summary>One escaped LIKE pattern (%word%) per word.</summary>
    public string[] LikePatterns()
        => Words.Select(w => "%" + w.Replace("\\", "\\\\", System.StringComparison.Ordinal)
                                    .Replace("%", "\\%", System.StringComparison.Ordinal)
                                    .Replace("_", "\\_", System.StringComparison.Ordinal) + "%").ToArray();
}
