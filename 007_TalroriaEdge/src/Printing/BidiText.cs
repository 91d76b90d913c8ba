/*
 * Turns a logical string into display-order runs and then into font pieces for the printer, using
 * a reduced form of the Unicode bidi algorithm. VisualRuns first cleans the text with Clean and
 * classifies each character. It then resolves numbers and the signs, separators and terminators
 * around them, settles bracket pairs and other neutrals, and groups the characters into runs with
 * levels. Finally it reorders the runs by level and merges neighbouring Latin runs. The characters
 * inside a run stay in logical order until Pieces, which reverses or shapes Arabic runs and splits
 * each run by whether the Arabic font has a glyph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Talroria.Edge.Printing;

public static class BidiText
{
    /// <summary>
    /// Applied only to characters that end up in right-to-left group 0, so a bracket still faces
    /// the right way once the run is laid out reversed.
    /// </summary>
    private static readonly Dictionary<char, char> Mirror = new()
    {
        ['('] = ')', [')'] = '(', ['['] = ']', [']'] = '[', ['{'] = '}', ['}'] = '{',
        ['«'] = '»', ['»'] = '«', ['<'] = '>', ['>'] = '<', ['‹'] = '›', ['›'] = '‹',
    };

    /// <summary>
    /// Maps each opener BracketPairs accepts to its closer; '&lt;' and '‹' are mirrored but never
    /// paired.
    /// </summary>
    private static readonly Dictionary<char, char> Closers = new()
    {
        ['('] = ')', ['['] = ']', ['{'] = '}', ['«'] = '»',
    };

    private static bool IsArabicDigit(char c) => c is >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9';

    private static bool IsNumberSeparator(char c) => c is '+' or ',' or '-' or '.' or '/' or ':'
        or '\u066B' or '\u066C' or '\u2212';

    private static bool IsTerminator(char c) => c is '%' or '\u00B0' or '\u066A' or '\u2030';

    private static bool IsSign(char c) => c is '+' or '-' or '\u2212';

    /// <summary>BN characters and directional formatting codes, dropped.</summary>
    internal static bool IsBidiControl(char c) => c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'
        or '\u200E' or '\u200F';

    /// <summary>
    /// L and R are strong left and right, EN European digits, AN Arabic-Indic digits, N everything
    /// else.
    /// </summary>
    private enum Cls { L, R, EN, AN, N }

    /// <summary>
    /// Arabic digits and Arabic punctuation are tested before ArabicShaper.IsArabicChar, so
    /// whatever that call says about them, they stay AN or N.
    /// </summary>
    private static Cls Classify(char c)
    {
        if (IsArabicDigit(c)) return Cls.AN;

        // Arabic punctuation and number marks are neutral, not R.
        if (c is '\u060C' or '\u061B' or '\u061F' or '\u066A' or '\u066B' or '\u066C') return Cls.N;

        if (ArabicShaper.IsArabicChar(c)) return Cls.R;
        if (c is >= '0' and <= '9') return Cls.EN;
        if (char.IsLetter(c)) return Cls.L;

        return Cls.N;
    }

    /// <summary>
    /// The first strong character decides, and rtlElement forces RTL; with no strong character, as
    /// in "123 !", the result is LTR.
    /// </summary>
    public static bool IsRtlParagraph(string text, bool rtlElement)
    {
        if (rtlElement) return true;

        foreach (var ch in text)
        {
            switch (Classify(ch))
            {
                case Cls.R:
                    return true;
                case Cls.L:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// With <paramref name="autoDirection"/> off the paragraph direction comes from <paramref name="rtlElement"/> alone.
    /// </summary>
    public static List<Run> VisualRuns(string text, bool rtlElement, bool autoDirection = true)
    {
        var runs = new List<Run>();
        if (string.IsNullOrEmpty(text)) return runs;

        var cleaned = Clean(text);
        if (cleaned.Length == 0) return runs;

        bool rtl = autoDirection ? IsRtlParagraph(cleaned, rtlElement) : rtlElement;

        // In an LTR paragraph this gives levels 0 for Latin, 1 for Arabic and 2 for digits; in an
        // RTL paragraph Latin also rises to 2.
        int LevelOf(int group) => group switch { 0 => 1, 1 or 2 => 2, _ => rtl ? 2 : 0 };

        var types = cleaned.Select(Classify).ToArray();
        int count = types.Length;
        bool IsNum(Cls t) => t is Cls.EN or Cls.AN;

        // A separator between two numbers of the same type takes that type, so the comma in "1,5"
        // becomes EN, while the one in "1,٥" stays N.
        for (int i = 1; i < count - 1; i++)
        {
            if (types[i] != Cls.N || !IsNumberSeparator(cleaned[i])) continue;
            if (IsNum(types[i - 1]) && types[i + 1] == types[i - 1]) types[i] = types[i - 1];
        }

        // Repeats until nothing changes, so a chain spreads: in "%%5" the second '%' becomes EN on
        // the first pass and the first '%' on the second.
        bool again = true;
        while (again)
        {
            again = false;
            for (int i = 0; i < count; i++)
            {
                if (types[i] != Cls.N || !IsTerminator(cleaned[i])) continue;
                if (i > 0 && IsNum(types[i - 1])) { types[i] = types[i - 1]; again = true; }
                else if (i + 1 < count && IsNum(types[i + 1])) { types[i] = types[i + 1]; again = true; }
            }
        }

        // "-5" at the start joins the number, but in "a-5" the sign stays neutral because it
        // follows an L.
        for (int i = 0; i < count - 1; i++)
        {
            if (types[i] != Cls.N || !IsSign(cleaned[i])) continue;
            if (!IsNum(types[i + 1])) continue;

            // Only a sign that starts the text or follows a neutral joins the number.
            if (i == 0 || types[i - 1] == Cls.N) types[i] = types[i + 1];
        }

        // Digits after the last strong L, or at the start of an LTR paragraph, become L; after an
        // R they stay EN. In "abc 12" the digits become L.
        bool strong = !rtl;
        for (int i = 0; i < count; i++)
        {
            switch (types[i])
            {
                case Cls.L: strong = true; break;
                case Cls.R: strong = false; break;
                case Cls.EN when strong: types[i] = Cls.L; break;
            }
        }

        // N0, bracket pairs. Each pair is resolved on its own, before N1-N2 may read
        // across brackets.
        var kind = new bool?[count];
        // The kind array holds the resolved direction: true is right-to-left (R, EN, AN), false is
        // L, and null is still neutral.
        for (int i = 0; i < count; i++)
            kind[i] = types[i] == Cls.L ? false : types[i] is Cls.R or Cls.EN or Cls.AN ? true : null;

        // In an RTL paragraph, "(abc)" after an Arabic word keeps its brackets RTL, but after a
        // Latin word they become L.
        foreach (var (open, close) in BracketPairs(cleaned, types))
        {
            // The paragraph direction inside wins. Otherwise, with only the opposite
            // direction inside, the preceding strong direction decides.
            bool sawOwn = false, sawOther = false;
            for (int j = open + 1; j < close; j++)
            {
                if (kind[j] is not { } k) continue;
                if (k == rtl) sawOwn = true; else sawOther = true;
            }

            if (sawOwn) { kind[open] = kind[close] = rtl; continue; }
            if (!sawOther) continue;

            bool enclosing = rtl;
            // Earlier resolved brackets count as strong here; with nothing strong before, the
            // paragraph direction is used.
            for (int j = open - 1; j >= 0; j--) { if (kind[j] is { } k) { enclosing = k; break; } }

            kind[open] = kind[close] = enclosing != rtl ? !rtl : rtl;
        }

        // N1, N2.
        for (int i = 0; i < count; i++)
        {
            // Both neighbours of a neutral run agreeing wins, else the paragraph direction; the
            // text edges count as paragraph direction. In an LTR paragraph the space in "ا ب"
            // becomes RTL.
            if (kind[i] is not null) continue;

            int j = i;
            while (j < count && kind[j] is null) j++;

            bool? prev = i > 0 ? kind[i - 1] : null;
            bool? next = j < count ? kind[j] : null;
            bool before = prev ?? rtl;
            bool after = next ?? rtl;
            bool side = before == after ? before : rtl;

            for (int k = i; k < j; k++) kind[k] = side;
            // Skips to the end of the run just filled, since the loop's i++ then lands on j.
            i = j - 1;
        }

        var pieces = new List<(Run Run, int Group)>();
        var buffer = new StringBuilder();
        int? group = null;

        for (int i = 0; i < count; i++)
        {
            // EN already turned into L falls into group 3, and neutrals split by their resolved
            // side into 0 or 3.
            int g = types[i] switch { Cls.AN => 1, Cls.EN => 2, Cls.L => 3, _ => kind[i] == true ? 0 : 3 };
            if (group is { } prev && g != prev)
            {
                pieces.Add((new Run(buffer.ToString(), KindOf(prev)), LevelOf(prev)));
                buffer.Clear();
            }

            group = g;
            buffer.Append(g == 0 && Mirror.TryGetValue(cleaned[i], out var m) ? m : cleaned[i]);
        }

        if (buffer.Length > 0 && group is { } last) pieces.Add((new Run(buffer.ToString(), KindOf(last)), LevelOf(last)));

        // L2, runs above the lowest odd level.
        int highest = pieces.Count == 0 ? 0 : pieces.Max(p => p.Group);
        for (int level = highest; level >= 1; level--)
        {
            for (int i = 0; i < pieces.Count;)
            {
                if (pieces[i].Group < level) { i++; continue; }

                int j = i;
                while (j < pieces.Count && pieces[j].Group >= level) j++;
                pieces.Reverse(i, j - i);
                i = j;
            }
        }

        // Two neighbouring Latin runs are one.
        var result = new List<Run>();
        // Groups 2 and 3 both map to Kind.Latin, so digits and Latin text that end up side by side
        // merge.
        foreach (var (run, _) in pieces)
        {
            if (result.Count > 0 && run.Kind == Kind.Latin && result[^1].Kind == Kind.Latin)
            {
                result[^1] = new Run(result[^1].Text + run.Text, Kind.Latin);
                continue;
            }

            result.Add(run);
        }

        return result;
    }

    /// <summary>
    /// Normalizes to NFC, drops bidi controls and invisible marks, keeps joiners only between
    /// Arabic letters, and turns surrogates into <c>?</c> and odd spaces and controls into spaces.
    /// </summary>
    internal static string Clean(string text)
    {
        string normalized;
        try
        {
            // Normalize throws ArgumentException on ill-formed UTF-16 such as a lone surrogate;
            // the raw text is then kept and the surrogate branches below replace it.
            normalized = text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            normalized = text;
        }

        var sb = new StringBuilder(normalized.Length);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (IsBidiControl(c) || c is '\u00AD' or '\u061C' or '\u200B' or '\u2060' or '\uFEFF') continue;

            if (c is '\u200C' or '\u200D')
            {
                // A joiner is kept only when the last kept character and the next input character
                // are both Arabic letters.
                if (sb.Length > 0 && ArabicShaper.IsArabicChar(sb[^1])
                    && i + 1 < normalized.Length && ArabicShaper.IsArabicChar(normalized[i + 1]))
                    sb.Append(c);
            }
            else if (char.IsHighSurrogate(c) && i + 1 < normalized.Length && char.IsLowSurrogate(normalized[i + 1]))
            {
                // A full surrogate pair becomes one '?', and i++ skips its low half.
                sb.Append('?');
                i++;
            }
            else if (char.IsSurrogate(c))
            {
                sb.Append('?');
            }
            else if (c is '\u00A0' or >= '\u2000' and <= '\u200A' or '\u202F' or '\u205F' or '\u3000'
                     || c < ' ' || c == '\u007F')
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pairs are non-crossing. A closer with no opener on the stack is not a pair; one that
    /// matches a deeper opener drops the openers above it.
    /// </summary>
    private static List<(int Open, int Close)> BracketPairs(string text, Cls[] cls)
    {
        var result = new List<(int Open, int Close)>();
        var stack = new List<(int Position, char Close)>();

        for (int i = 0; i < text.Length; i++)
        {
            // Only neutral characters are scanned, so a character already given a number type
            // never pairs.
            if (cls[i] != Cls.N) continue;

            char c = text[i];
            if (Closers.TryGetValue(c, out var close))
            {
                // After 63 open brackets, scanning stops for the rest of the text; pairs found so
                // far are kept.
                if (stack.Count == 63) break; // BD16
                stack.Add((i, close));
                continue;
            }

            // In "( [ )" the ')' matches the '(' at depth 0 and drops the unmatched '[' above it.
            for (int s = stack.Count - 1; s >= 0; s--)
            {
                if (stack[s].Close != c) continue;

                result.Add((stack[s].Position, i));
                stack.RemoveRange(s, stack.Count - s);
                break;
            }
        }

        // Sorted by opener so that VisualRuns settles outer pairs before the pairs nested in them.
        result.Sort((a, b) => a.Open.CompareTo(b.Open));
        return result;
    }

    private static Kind KindOf(int group) => group switch
    {
        0 => Kind.Arabic,
        1 => Kind.ArabicDigits,
        _ => Kind.Latin,
    };

    /// <summary>
    /// Splits one run into maximal pieces by font. <paramref name="arabicFontHas"/> tells
    /// whether the Arabic font has a glyph.
    /// </summary>
    public static List<Piece> Pieces(Run run, Func<char, bool>? arabicFontHas)
    {
        var result = new List<Piece>();
        if (run.Text.Length == 0) return result;

        // Latin and Arabic digits go in logically and the renderer lays LTR.
        string glyphs = run.Kind == Kind.Arabic ? VisualArabic(run.Text) : run.Text;
        // With no font predicate, an Arabic run comes back as one piece marked as not using the
        // Arabic font.
        if (run.Kind == Kind.Latin || arabicFontHas is null)
        {
            result.Add(new Piece(glyphs, false));
            return result;
        }

        var buffer = new StringBuilder();
        bool? arabic = null;
        foreach (char c in glyphs)
        {
            // If the shaped text has a middle glyph the Arabic font lacks, the run splits into
            // three pieces.
            bool a = arabicFontHas(c);
            if (arabic is { } prev && a != prev)
            {
                result.Add(new Piece(buffer.ToString(), prev));
                buffer.Clear();
            }

            arabic = a;
            buffer.Append(c);
        }

        // arabic is set whenever the buffer is non-empty, since the loop ran at least once.
        if (buffer.Length > 0) result.Add(new Piece(buffer.ToString(), arabic!.Value));

        return result;
    }

    /// <summary>
    /// Arabic text goes through the shaper; any other text is only reversed.
    /// </summary>
    private static string VisualArabic(string logical)
    {
        // Text without Arabic, such as RTL punctuation, is only reversed, having been mirrored in
        // VisualRuns.
        if (ArabicShaper.IsArabic(logical)) return ArabicShaper.Shape(logical);

        var chars = logical.ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }

    public readonly record struct Run(string Text, Kind Kind);

    public enum Kind { Latin, Arabic, ArabicDigits }

    public readonly record struct Piece(string Text, bool ArabicFont);
}
