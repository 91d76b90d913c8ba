using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Talroria.Edge.Printing;

/// <summary>
/// The template expression engine — evaluates a computed-column formula against <see cref="TemplateData"/>.
///
/// Grammar (an optional leading '=' is ignored):
///   * {field}            attribute resolved through <see cref="TemplateData"/> (braced path)
///   * field              the same attribute, unbraced (letters, digits, '_', '.', '[', ']')
///   * 'text' "text"      string literals; true / false
///   * +  -  *  /  %
///   * == != < > <= >=
///   * || or  && and  ! (unary)
///   * Functions: if/iif, and, or, not, abs, round, ceil/ceiling, floor, power, sqrt, mod,
///                min, max, sum, count, avg/average, concat, upper, lower, trim, len, coalesce,
///                format, amountinwords, row/rowno/rownum/serial, page/pageno,
///                pages/totalpages/pagecount, pageof, now, today/printdate, time/printtime.
///
/// An unknown function throws <see cref="FormatException"/> while parsing; Eval turns every
/// error into an empty result, so a bad template never fails the whole request.
///
/// Division or remainder by zero yields 0 (money arithmetic must never throw).
///
/// Numbers are <see cref="decimal"/> and formatting uses CultureInfo.InvariantCulture throughout.
/// </summary>
public static class TemplateExpr
{
    // Bounded-time guard (a user template is a DoS vector): refuse absurd expressions and
    // cap recursion depth. A 2 KB formula is already far beyond any real layout cell.
    private const int MaxDepth = 40;
    private const int MaxLen = 2000;

    /// <summary>
    /// Evaluates to a string. Anything that goes wrong (parse failure, unknown function,
    /// overflow) returns "" — never throws, so a single bad cell cannot sink a whole set.
    /// </summary>
    public static string Eval(string expr, TemplateData data, ExprContext? ctx = null)
    {
        try
        {
            // The length limit is checked before any parsing, so an oversized formula costs
            // nothing beyond this check.
            if (string.IsNullOrWhiteSpace(expr) || expr.Length > MaxLen) return "";
            var s = expr.TrimStart();
            // Only one leading "=" is removed; "==x" leaves "=x", which fails to parse.
            if (s.StartsWith("=", StringComparison.Ordinal)) s = s[1..];
            var p = new Parser(s, data, ctx, null);
            var v = p.ParseExpr(0);
            p.ExpectEnd();
            return Display(v);
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Evaluates the formula treating it as a CONDITION: the result is coerced to bool using
    /// the expression language's own <c>IsTruthy</c> — the same coercion as
    /// <c>if()</c>/<c>and</c>/<c>or</c>/<c>not</c> (0 is false, "" is false, numbers ≠ 0 are
    /// true). <c>true</c>/<c>false</c> literals and comparison/logical expressions are valid
    /// conditions; a bare <c>{field}</c> is truthy when the field is non-zero/non-empty.
    /// Anything that goes wrong returns <c>false</c> (same never-throw contract as Eval).
    /// </summary>
    public static bool EvalTruthy(string expr, TemplateData data, ExprContext? ctx = null)
    {
        try
        {
            // Same guard as Eval, but a rejected or failing condition reads as false, which hides
            // a show-if element.
            if (string.IsNullOrWhiteSpace(expr) || expr.Length > MaxLen) return false;
            var s = expr.TrimStart();
            if (s.StartsWith("=", StringComparison.Ordinal)) s = s[1..];
            var p = new Parser(s, data, ctx, null);
            var v = p.ParseExpr(0);
            p.ExpectEnd();
            return Parser.IsTruthy(v);
        }
        catch (Exception) { return false; }
    }

    // --- Formula builder support -----------------------------------------------------------

    /// <summary>
    /// True when the text parses cleanly against the full grammar the evaluator accepts:
    /// references ({field}, field, group.field, field[key]), literals, operators, and every
    /// catalogue function with any arguments. Never throws.
    /// </summary>
    public static bool IsWellFormed(string expr)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(expr) || expr.Length > MaxLen) return false;
            var s = expr.TrimStart();
            if (s.StartsWith("=", StringComparison.Ordinal)) s = s[1..];
            // With no data every field resolves to null, but functions still execute while
            // parsing, so only syntax and unknown function names can fail the check.
            var p = new Parser(s, null, null);
            p.ParseExpr(0);
            p.ExpectEnd();
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The builder-facing checker: null when the formula parses cleanly, otherwise a one-line
    /// plain-English reason saying where/what the problem is (a formula builder never shows raw
    /// exception text). The optional <paramref name="refs"/> list collects every field path the
    /// formula references.
    /// </summary>
    public static string? Diagnose(string expr, List<string>? refs = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(expr)) return "The formula is empty.";
            if (expr.Length > MaxLen) return $"The formula is too long (over {MaxLen} characters).";
            var s = expr.TrimStart();
            if (s.StartsWith("=", StringComparison.Ordinal)) s = s[1..];
            var p = new Parser(s, null, null, refs);
            p.ParseExpr(0);
            p.ExpectEnd();
            return null;
        }
        catch (FormatException ex)
        {
            var msg = ex.Message;
            // These checks match the exact message text thrown inside Parser, so changing a thrown
            // message silently drops it to the generic "isn't valid" reply.
            if (msg.StartsWith("unknown function ", StringComparison.Ordinal))
                return "\"" + msg["unknown function ".Length..] + "\" isn't a known function.";
            if (msg == "unexpected end")
                return "The formula ends too soon — it looks unfinished.";
            if (msg.StartsWith("unexpected '", StringComparison.Ordinal))
                return "Unexpected " + msg["unexpected ".Length..] + " in the formula.";
            if (msg == "unterminated string")
                return "A quote is opened but never closed.";
            if (msg == "unterminated {ref}")
                return "A \"{\" is opened but never closed with \"}\".";
            if (msg.StartsWith("expected '", StringComparison.Ordinal))
                return "A " + msg["expected ".Length..] + " is missing.";
            if (msg == "too deep")
                return "The formula is nested too deeply.";
            return "The formula isn't valid.";
        }
        catch (Exception) { return "The formula isn't valid."; }
    }

    private static string Display(object? v) => v switch
    {
        null => "",
        bool b => b ? "true" : "false",
        decimal d when d == Math.Truncate(d) && Math.Abs(d) < 1_000_000_000_000_000 => ((long)d).ToString(CultureInfo.InvariantCulture),
        decimal d => d.ToString("0.############", CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// The per-render state the grammar exposes through functions rather than data
    /// attributes: page numbering, the clock used by now()/today()/time() (fixed so a
    /// re-render is identical), and the serial row number.
    /// </summary>
    public sealed record ExprContext(int Page = 1, int Pages = 1, DateTimeOffset? Now = null, int Row = 0);

    private sealed class Parser
    {
        private readonly string _s;
        private readonly TemplateData? _data;
        private readonly ExprContext? _ctx;
        private readonly List<string>? _refs;
        private int _i;
        private int _depth;

        public Parser(string s, TemplateData? data, ExprContext? ctx, List<string>? refs = null)
        {
            _s = s; _data = data; _ctx = ctx; _refs = refs;
        }

        public void ExpectEnd()
        {
            SkipWs();
            // Anything left after a complete expression is an error, such as an unmatched ")" or a
            // stray word.
            if (_i != _s.Length) throw new FormatException($"unexpected '{_s[_i]}'");
        }

        // Precedence climb: or < and < compare < add < mult < unary.
        public object? ParseExpr(int level)
        {
            // Depth rises once per precedence level, so one pair of parentheses costs 6 (levels 0
            // to 5). The top expression already uses 6, which leaves room for 5 nested parentheses
            // under the limit of 40; a sixth reaches 42 and throws. The counter is not restored on
            // a throw, but the parser is discarded then.
            if (++_depth > MaxDepth) throw new FormatException("too deep");
            // Level 5 and above is the bottom of the climb, where unary operators and primaries
            // are read.
            object? left = level >= 5 ? ParseUnary() : ParseExpr(level + 1);
            while (true)
            {
                var op = PeekOp(level);
                if (op == null) break;
                Advance(op.Length);
                object? right = level >= 5 ? ParseUnary() : ParseExpr(level + 1);
                left = Apply(op, left, right);
            }
            _depth--;
            return left;
        }

        private string? PeekOp(int level)
        {
            SkipWs();
            if (_i >= _s.Length) return null;
            return level switch
            {
                0 => Match("||") ?? MatchWord("or"),
                1 => Match("&&") ?? MatchWord("and"),
                2 => Match("==") ?? Match("!=") ?? Match("<=") ?? Match(">=") ?? Match("<") ?? Match(">"),
                3 => Match("+") ?? Match("-"),
                4 => Match("*") ?? Match("/") ?? Match("%"),
                _ => null,
            };
        }

        /// <summary>
        /// Order matters at level 2: "&lt;=" and "&gt;=" are tried before "&lt;" and "&gt;". A
        /// single "=" is never an operator, so "a = b" stops at "=" and ExpectEnd reports it.
        /// </summary>
        private string? Match(string op) =>
            _s.AsSpan(_i).StartsWith(op) ? op : null;

        private string? MatchWord(string w)
        {
            if (!_s.AsSpan(_i).StartsWith(w)) return null;
            var e = _i + w.Length;
            // Reject a word continuation like `origin` for `or`.
            if (e < _s.Length && (char.IsLetterOrDigit(_s[e]) || _s[e] == '_')) return null;
            return w;
        }

        private void Advance(int n) => _i += n;

        private object? ParseUnary()
        {
            SkipWs();
            // Unary minus recurses, so "--x" is x; non-numeric operands negate as 0.
            if (_i < _s.Length && _s[_i] == '-') { _i++; return Neg(ParseUnary()); }
            // "!" uses the same truthiness as if(), so "!{name}" is true for an empty name.
            if (_i < _s.Length && _s[_i] == '!') { _i++; return !Truthy(ParseUnary()); }
            return ParsePrimary();
        }

        private object? ParsePrimary()
        {
            SkipWs();
            if (_i >= _s.Length) throw new FormatException("unexpected end");
            var c = _s[_i];
            if (c == '(')
            {
                _i++;
                var v = ParseExpr(0);
                Expect(')');
                return v;
            }
            if (c == '\'' || c == '"') return ParseString();
            // A leading dot is allowed, so ".5" reads as 0.5.
            if (char.IsDigit(c) || (c == '.' && _i + 1 < _s.Length && char.IsDigit(_s[_i + 1]))) return ParseNumber();
            if (c == '{') return ParseBraceRef();
            if (char.IsLetter(c) || c == '_') return ParseIdentOrCall();
            throw new FormatException($"unexpected '{c}'");
        }

        private object ParseString()
        {
            char q = _s[_i++]; // opening quote
            var sb = new StringBuilder();
            while (_i < _s.Length && _s[_i] != q)
            {
                // A backslash takes the next character verbatim.
                if (_s[_i] == '\\' && _i + 1 < _s.Length)
                {
                    _i++;
                    sb.Append(_s[_i++]);
                }
                else sb.Append(_s[_i++]);
            }
            if (_i >= _s.Length) throw new FormatException("unterminated string");
            _i++; // closing quote
            return sb.ToString();
        }

        private object ParseNumber()
        {
            int start = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
            // The scan accepts repeated dots such as "1.2.3"; Parse then throws, which Eval turns
            // into "".
            return decimal.Parse(_s[start.._i], NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        private object? ParseBraceRef()
        {
            _i++; // opening brace
            int start = _i;
            while (_i < _s.Length && _s[_i] != '}') _i++;
            if (_i >= _s.Length) throw new FormatException("unterminated {ref}");
            var path = _s[start.._i];
            _i++; // closing brace
            return ResolveField(path.Trim());
        }

        private object? ParseIdentOrCall()
        {
            int start = _i;
            // Dots and brackets belong to the word, so group.field and field[key] reach
            // ResolveField as one path.
            while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_' || _s[_i] == '.' || _s[_i] == '[' || _s[_i] == ']'))
                _i++;
            var raw = _s[start.._i];
            SkipWs();
            // Whitespace may sit between a function name and "(".
            if (_i < _s.Length && _s[_i] == '(')
            {
                // Function call
                _i++;
                var args = new List<object?>();
                SkipWs();
                if (_i < _s.Length && _s[_i] != ')')
                {
                    args.Add(ParseExpr(0));
                    SkipWs();
                    while (_i < _s.Length && _s[_i] == ',')
                    {
                        _i++;
                        args.Add(ParseExpr(0));
                        SkipWs();
                    }
                }
                Expect(')');
                // An unknown function throws FormatException here, at parse time, so it
                // degrades to an empty result at the Eval() boundary.
                return CallFunction(raw, args);
            }
            // A bare word like "true" is a literal flag; anything else is an unbraced
            // attribute name — accepted so a hand-typed `=price * qty` is not dead.
            if (raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return ResolveField(raw);
        }

        private object? ResolveField(string path)
        {
            // Paths are recorded at every reference, including duplicates and references inside
            // function arguments.
            _refs?.Add(path);
            // Without data there is nothing to resolve, so references yield null and the formula
            // still parses.
            if (_data == null) return null;
            return Coerce(_data.Resolve(path));
        }

        private object? CallFunction(string nameRaw, List<object?> a)
        {
            // Function names are case-insensitive; the error message keeps the name as typed.
            var name = nameRaw.ToUpperInvariant();
            switch (name)
            {
                case "IF":
                case "IIF":
                    // Both branches were evaluated as arguments before the choice, so a failing
                    // expression in the unchosen branch still empties the result. With fewer than
                    // 3 arguments the result is null, which displays as "".
                    return a.Count >= 3 ? (Truthy(a[0]) ? a[1] : a[2]) : null;
                case "AND": return a.All(Truthy);
                case "OR": return a.Any(Truthy);
                case "NOT": return a.Count >= 1 && !Truthy(a[0]);
                case "ABS": return Math.Abs(Dec(a.ElementAtOrDefault(0)));
                case "ROUND":
                {
                    var v = Dec(a.ElementAtOrDefault(0));
                    // Without a second argument the money precision from the data is used, else 2.
                    // AwayFromZero sends 2.345 to 2.35 and -2.345 to -2.35.
                    int decimals = a.Count > 1 ? (int)Dec(a[1]) : (_data?.MoneyDecimals ?? 2);
                    return Math.Round(v, decimals, MidpointRounding.AwayFromZero);
                }
                case "CEIL":
                case "CEILING":
                    return Math.Ceiling(Dec(a.ElementAtOrDefault(0)));
                case "FLOOR":
                    return Math.Floor(Dec(a.ElementAtOrDefault(0)));
                case "POWER":
                    // This goes through double, so precision is limited. A NaN or out-of-range
                    // result throws on the cast to decimal (for example sqrt of a negative), and
                    // Eval returns "".
                    return (decimal)Math.Pow((double)Dec(a.ElementAtOrDefault(0)), (double)Dec(a.ElementAtOrDefault(1)));
                case "SQRT":
                    return (decimal)Math.Sqrt((double)Dec(a.ElementAtOrDefault(0)));
                case "MOD":
                {
                    var d = Dec(a.ElementAtOrDefault(1));
                    // MOD by zero gives 0, as "%" does.
                    return d == 0 ? 0 : Dec(a.ElementAtOrDefault(0)) % d;
                }
                case "MIN": return AggOrScalar(a, max: false);
                case "MAX": return AggOrScalar(a, max: true);
                // sum("field"): the total of a numeric attribute across all detail lines;
                // lines without the attribute or with a non-numeric value are skipped.
                case "SUM":
                    return SumField(a);
                case "COUNT":
                    // COUNT ignores its arguments and counts all detail lines.
                    return (decimal)(_data?.Lines.Count ?? 0);
                case "AVG":
                case "AVERAGE":
                    return Avg(a);
                case "CONCAT":
                    return string.Concat(a.Select(Str));
                case "UPPER":
                    return Str(a.ElementAtOrDefault(0)).ToUpperInvariant();
                case "LOWER":
                    return Str(a.ElementAtOrDefault(0)).ToLowerInvariant();
                case "TRIM":
                    return Str(a.ElementAtOrDefault(0)).Trim();
                case "LEN":
                    return (decimal)Str(a.ElementAtOrDefault(0)).Length;
                case "COALESCE":
                    // Zero and false count as present because they display as "0" and "false";
                    // only null and "" are passed over.
                    return a.FirstOrDefault(x => x != null && Str(x).Length > 0) ?? "";
                case "FORMAT":
                    return FormatValue(a);
                case "AMOUNTINWORDS":
                    return AmountInWordsFn(a);
                case "ROW":
                case "ROWNO":
                case "ROWNUM":
                case "SERIAL":
                    return (decimal)(_ctx?.Row ?? 0);
                case "PAGE":
                case "PAGENO":
                    return (decimal)(_ctx?.Page ?? 1);
                case "PAGES":
                case "TOTALPAGES":
                case "PAGECOUNT":
                    return (decimal)(_ctx?.Pages ?? 1);
                case "PAGEOF":
                    return PageOf();
                case "NOW":
                    return NowFn(a, defaultMask: "dd/MM/yyyy HH:mm");
                case "TODAY":
                case "PRINTDATE":
                    return NowFn(a, defaultMask: "dd/MM/yyyy");
                case "TIME":
                case "PRINTTIME":
                    return NowFn(a, defaultMask: "HH:mm");
                default:
                    throw new FormatException("unknown function " + nameRaw);
            }
        }

        // MIN/MAX with a single string argument aggregates that attribute over the detail
        // lines; otherwise it is the scalar min/max of the numeric arguments.
        private object AggOrScalar(List<object?> a, bool max)
        {
            // A single string argument is taken as a field name even when it looks numeric, so
            // min("5") aggregates the field "5" over the lines.
            if (a.Count == 1 && a[0] is string f) return MinMaxField(f, max);
            if (a.Count == 0) return 0m;
            return max ? a.Select(Dec).Max() : a.Select(Dec).Min();
        }

        private object MinMaxField(string field, bool max)
        {
            if (_data == null) return 0m;
            decimal? best = null;
            foreach (var row in _data.Lines)
            {
                // Lines are looked up by raw key, not through Resolve, so dotted or bracketed
                // paths only match a key spelled that way.
                if (!row.TryGetValue(field, out var v)) continue;
                var n = Coerce(v);
                if (!TryDec(n, out var d)) continue;
                best = best == null ? d : (max ? Math.Max(best.Value, d) : Math.Min(best.Value, d));
            }
            return best ?? 0m;
        }

        private object SumField(List<object?> a)
        {
            if (_data == null || a.Count == 0) return 0m;
            var field = Str(a[0]);
            decimal s = 0;
            foreach (var row in _data.Lines)
            {
                if (!row.TryGetValue(field, out var v)) continue;
                if (TryDec(Coerce(v), out var d)) s += d;
            }
            return s;
        }

        private object Avg(List<object?> a)
        {
            if (_data == null || a.Count == 0 || _data.Lines.Count == 0) return 0m;
            var sum = Dec(SumField(a));
            // The divisor is every line, including lines SumField skipped. A sum of 30 over 4
            // lines, one of them missing the field, gives 7.5.
            return sum / _data.Lines.Count;
        }

        private object FormatValue(List<object?> a)
        {
            var v = a.ElementAtOrDefault(0);
            var mask = a.Count > 1 ? Str(a[1]) : null;
            if (mask != null && TryDec(v, out var d))
            {
                // An invalid mask falls back to the plain display of the value.
                try { return d.ToString(mask, CultureInfo.InvariantCulture); }
                catch { return Str(v); }
            }
            return Str(v);
        }

        private object AmountInWordsFn(List<object?> a)
        {
            var lang = a.Count > 1 ? Str(a[1]) : "en";
            // Any language other than "ar" gives the English amount.
            return _data?.Resolve(lang == "ar" ? "totals.amountInWordsAr" : "totals.amountInWordsEn") ?? "";
        }

        private object PageOf()
            => $"Page {_ctx?.Page ?? 1} of {_ctx?.Pages ?? 1}";

        private object NowFn(List<object?> a, string defaultMask)
        {
            var mask = a.Count > 0 ? Str(a[0]) : defaultMask;
            // An empty mask falls back to the default, and so does a mask that throws while
            // formatting.
            if (string.IsNullOrEmpty(mask)) mask = defaultMask;
            // Without a fixed clock in the context the live local time is used, so two renders can
            // differ.
            var now = _ctx?.Now ?? DateTimeOffset.Now;
            try { return now.ToString(mask, CultureInfo.InvariantCulture); }
            catch { return now.ToString(defaultMask, CultureInfo.InvariantCulture); }
        }

        private void Expect(char c)
        {
            SkipWs();
            if (_i >= _s.Length || _s[_i] != c) throw new FormatException($"expected '{c}'");
            _i++;
        }

        private void SkipWs()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }

        /// <summary>
        /// Both operands are already evaluated before Apply runs, so "or"/"and" never
        /// short-circuit; an error on either side fails the whole formula.
        /// </summary>
        private static object? Apply(string op, object? l, object? r) => op switch
        {
            "||" or "or" => Truthy(l) || Truthy(r),
            "&&" or "and" => Truthy(l) && Truthy(r),
            "==" => Eq(l, r),
            "!=" => !Eq(l, r),
            "<" => Cmp(l, r) < 0,
            "<=" => Cmp(l, r) <= 0,
            ">" => Cmp(l, r) > 0,
            ">=" => Cmp(l, r) >= 0,
            "+" => Add(l, r),
            "-" => Dec(l) - Dec(r),
            "*" => Dec(l) * Dec(r),
            "/" => Dec(r) == 0m ? 0m : Dec(l) / Dec(r),
            "%" => Dec(r) == 0m ? 0m : Dec(l) % Dec(r),
            _ => throw new FormatException("bad op " + op),
        };

        // "+" concatenates unless both sides are numeric, so {title} + " (" + {qty} + ")"
        // works, and pure numbers sum.
        private static object? Add(object? l, object? r)
        {
            // Numeric strings count as numbers, so "2" + "3" gives 5. Only when a side cannot
            // parse as a number is the result text.
            if (!TryDec(l, out var x) || !TryDec(r, out var y))
                return Str(l) + Str(r);
            return x + y;
        }

        private static object? Neg(object? v)
        {
            if (v is decimal d) return -d;
            return -Dec(v);
        }

        private static bool Eq(object? l, object? r)
        {
            // Numbers compare by value, so "1.0" == "1" is true. Otherwise the comparison is
            // ordinal and case-sensitive on the displayed text.
            if (TryDec(l, out var a) && TryDec(r, out var b)) return a == b;
            if (l is bool lb && r is bool rb) return lb == rb;
            return string.Equals(Str(l), Str(r), StringComparison.Ordinal);
        }

        private static int Cmp(object? l, object? r)
        {
            // The fallback is an ordinal string order, so upper-case letters sort before
            // lower-case ones.
            if (!TryDec(l, out var a) || !TryDec(r, out var b))
                return string.Compare(Str(l), Str(r), StringComparison.Ordinal);
            return a.CompareTo(b);
        }

        /// <summary>The expression language's own truthiness coercion, exposed for EvalTruthy conditions.</summary>
        internal static bool IsTruthy(object? v) => Truthy(v);

        private static bool Truthy(object? v) => v switch
        {
            null => false,
            bool b => b,
            decimal d => d != 0,
            string s => s.Length > 0,
            _ => true,
        };

        /// <summary>
        /// Any non-numeric value becomes 0 in arithmetic, so "abc" * 2 gives 0.
        /// </summary>
        private static decimal Dec(object? v) => TryDec(v, out var d) ? d : 0;

        private static string Str(object? v) => Display(v);

        // JsonElement -> the type the rest of the evaluator expects.
        private static object? Coerce(object? raw) => raw switch
        {
            JsonElement { ValueKind: JsonValueKind.Number } e => e.GetDecimal(),
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            JsonElement => null,
            _ => raw,
        };

        private static bool TryDec(object? v, out decimal d)
        {
            switch (v)
            {
                case decimal m: d = m; return true;
                case double db: d = (decimal)db; return true;
                case int i: d = i; return true;
                case long l: d = l; return true;
                default: break;
            }
            // NumberStyles.Any also accepts thousands separators, a sign and a currency symbol, so
            // "1,000" reads as 1000. bool displays as "True"/"False" and never parses as a number.
            return decimal.TryParse(v as string ?? v?.ToString(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out d);
        }
    }
}
