using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// Turns Arabic text into presentation-form glyphs so it renders correctly on
/// printers, which draw each character independently and have no text shaping
/// of their own. Output is visual, left-to-right order, ready to print as-is.
/// </summary>
/// <remarks>
/// The connecting forms live in the Arabic Presentation Forms-B block
/// (U+FE70..FEFF). Tajweed Qur'anic characters (Uthmani Extended-A, etc.) are
/// not mapped and pass through unshaped; that degrades their rendering but
/// never corrupts the surrounding text.
/// </remarks>
public static class ArabicShaper
{
    /// <summary>
    /// True when the text contains any Arabic or Arabic Presentation Forms
    /// code point.
    /// </summary>
    public static bool IsArabic(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        foreach (var c in text)
            if (IsArabicChar(c)) return true;

        return false;
    }

    /// <summary>
    /// Presentation Forms-B is checked only up to U+FEFC, the last lam-alef ligature.
    /// </summary>
    public static bool IsArabicChar(char c) =>
        (c >= 0x0600 && c <= 0x06FF)     // Arabic
        || (c >= 0x0750 && c <= 0x077F)  // Arabic Supplement
        || (c >= 0x08A0 && c <= 0x08FF)  // Arabic Extended-A
        || (c >= 0xFB50 && c <= 0xFDFF)  // Presentation Forms-A
        || (c >= 0xFE70 && c <= 0xFEFC); // Presentation Forms-B

    /// <summary>
    /// Harakat, superscript alef and Qur'anic marks are treated as transparent to joining.
    /// </summary>
    private static bool IsTransparent(char c) =>
        (c >= 0x064B && c <= 0x065F) || c == 0x0670 || (c >= 0x06D6 && c <= 0x06ED);

    /// <summary>
    /// Right means the letter connects only to the letter before it; Dual means it connects on both
    /// sides.
    /// </summary>
    private enum Join { None, Right, Dual, Transparent }

    private readonly record struct Forms(char Isolated, char Final, char Initial, char Medial, Join Join)
    {
        public char Isolated { get; init; } = Isolated;
        public char Final { get; init; } = Final;
        public char Initial { get; init; } = Initial;
        public char Medial { get; init; } = Medial;
        public Join Join { get; init; } = Join;
    }

    private static readonly Dictionary<char, Forms> Table = new()
    {
        ['ء'] = new('ﺀ', 'ﺀ', 'ﺀ', 'ﺀ', Join.None),
        ['آ'] = new('ﺁ', 'ﺂ', 'ﺁ', 'ﺂ', Join.Right),
        ['أ'] = new('ﺃ', 'ﺄ', 'ﺃ', 'ﺄ', Join.Right),
        ['ؤ'] = new('ﺅ', 'ﺆ', 'ﺅ', 'ﺆ', Join.Right),
        ['إ'] = new('ﺇ', 'ﺈ', 'ﺇ', 'ﺈ', Join.Right),
        ['ئ'] = new('ﺉ', 'ﺊ', 'ﺋ', 'ﺌ', Join.Dual),
        ['ا'] = new('ﺍ', 'ﺎ', 'ﺍ', 'ﺎ', Join.Right),
        ['ب'] = new('ﺏ', 'ﺐ', 'ﺑ', 'ﺒ', Join.Dual),
        ['ة'] = new('ﺓ', 'ﺔ', 'ﺓ', 'ﺔ', Join.Right),
        ['ت'] = new('ﺕ', 'ﺖ', 'ﺗ', 'ﺘ', Join.Dual),
        ['ث'] = new('ﺙ', 'ﺚ', 'ﺛ', 'ﺜ', Join.Dual),
        ['ج'] = new('ﺝ', 'ﺞ', 'ﺟ', 'ﺠ', Join.Dual),
        ['ح'] = new('ﺡ', 'ﺢ', 'ﺣ', 'ﺤ', Join.Dual),
        ['خ'] = new('ﺥ', 'ﺦ', 'ﺧ', 'ﺨ', Join.Dual),
        ['د'] = new('ﺩ', 'ﺪ', 'ﺩ', 'ﺪ', Join.Right),
        ['ذ'] = new('ﺫ', 'ﺬ', 'ﺫ', 'ﺬ', Join.Right),
        ['ر'] = new('ﺭ', 'ﺮ', 'ﺭ', 'ﺮ', Join.Right),
        ['ز'] = new('ﺯ', 'ﺰ', 'ﺯ', 'ﺰ', Join.Right),
        ['س'] = new('ﺱ', 'ﺲ', 'ﺳ', 'ﺴ', Join.Dual),
        ['ش'] = new('ﺵ', 'ﺶ', 'ﺷ', 'ﺸ', Join.Dual),
        ['ص'] = new('ﺹ', 'ﺺ', 'ﺻ', 'ﺼ', Join.Dual),
        ['ض'] = new('ﺽ', 'ﺾ', 'ﺿ', 'ﻀ', Join.Dual),
        ['ط'] = new('ﻁ', 'ﻂ', 'ﻃ', 'ﻄ', Join.Dual),
        ['ظ'] = new('ﻅ', 'ﻆ', 'ﻇ', 'ﻈ', Join.Dual),
        ['ع'] = new('ﻉ', 'ﻊ', 'ﻋ', 'ﻌ', Join.Dual),
        ['غ'] = new('ﻍ', 'ﻎ', 'ﻏ', 'ﻐ', Join.Dual),
        ['ـ'] = new('ـ', 'ـ', 'ـ', 'ـ', Join.Dual),
        ['ف'] = new('ﻑ', 'ﻒ', 'ﻓ', 'ﻔ', Join.Dual),
        ['ق'] = new('ﻕ', 'ﻖ', 'ﻗ', 'ﻘ', Join.Dual),
        ['ك'] = new('ﻙ', 'ﻚ', 'ﻛ', 'ﻜ', Join.Dual),
        ['ل'] = new('ﻝ', 'ﻞ', 'ﻟ', 'ﻠ', Join.Dual),
        ['م'] = new('ﻡ', 'ﻢ', 'ﻣ', 'ﻤ', Join.Dual),
        ['ن'] = new('ﻥ', 'ﻦ', 'ﻧ', 'ﻨ', Join.Dual),
        ['ه'] = new('ﻩ', 'ﻪ', 'ﻫ', 'ﻬ', Join.Dual),
        ['و'] = new('ﻭ', 'ﻮ', 'ﻭ', 'ﻮ', Join.Right),
        ['ى'] = new('ﻯ', 'ﻰ', 'ﻯ', 'ﻰ', Join.Right),
        ['ي'] = new('ﻱ', 'ﻲ', 'ﻳ', 'ﻴ', Join.Dual),
        // Persian and other extended letters.
        ['پ'] = new('ﭖ', 'ﭗ', 'ﭘ', 'ﭙ', Join.Dual),
        ['چ'] = new('ﭺ', 'ﭻ', 'ﭼ', 'ﭽ', Join.Dual),
        ['ڤ'] = new('ﭪ', 'ﭫ', 'ﭬ', 'ﭭ', Join.Dual),
        ['گ'] = new('ﮒ', 'ﮓ', 'ﮔ', 'ﮕ', Join.Dual),
        ['ی'] = new('ﯼ', 'ﯽ', 'ﯾ', 'ﯿ', Join.Dual),
    };

    // Lam-Alef forms stand for the pairs lam+alef-hamza-above, alef-hamza-below,
    // madda and alef. They replace the pair outright, and must be formed before
    // the contextual transform runs.
    private static readonly Dictionary<char, (char Isolated, char Joined)> LamAlef = new()
    {
        ['آ'] = ('ﻵ', 'ﻶ'),
        ['أ'] = ('ﻷ', 'ﻸ'),
        ['إ'] = ('ﻹ', 'ﻺ'),
        ['ا'] = ('ﻻ', 'ﻼ'),
    };

    /// <summary>
    /// The visual-order runs of <paramref name="text"/> (from <see cref="BidiText.VisualRuns"/>, already
    /// shaped and reversed where Arabic), each flagged when it is to be drawn with the Arabic face.
    /// </summary>
    public static List<(string Text, bool Arabic)> VisualRuns(string text, bool rtl, bool autoDirection = true) =>
        BidiText.VisualRuns(text, rtl, autoDirection)
            .Select(r => (r.Text, r.Kind != BidiText.Kind.Latin))
            .ToList();

    /// <summary>
    /// Reorders logical-order text into visual order with contextual forms
    /// applied. Latin and digits are not shaped.
    /// </summary>
    public static string Shape(string text)
    {
        // Null comes back as an empty string; an empty string is returned as it is.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Text with no Arabic code point is returned unchanged, not reversed.
        if (!IsArabic(text)) return text;

        var formed = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // Lam followed directly by one of the four alef variants merges into one ligature; a
            // diacritic between them prevents the merge.
            if (text[i] == 'ل' && i + 1 < text.Length && LamAlef.TryGetValue(text[i + 1], out var special))
            {
                // Joined when the preceding letter connects to it.
                formed.Append(PrecedingJoins(text, i) ? special.Joined : special.Isolated);
                // The pair becomes one glyph, so the alef is skipped here and never reaches the
                // contextual pass as a letter of its own.
                i++; // the alef is consumed by the pair
                continue;
            }
            formed.Append(text[i]);
        }

        var s = formed.ToString();
        var shaped = new StringBuilder(s.Length);

        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Characters outside the table, such as Latin, digits, spaces, diacritics and
            // ligatures, are copied unchanged but still take part in the final reversal.
            if (!Table.TryGetValue(c, out var forms))
            {
                shaped.Append(c);
                continue;
            }

            // Looks back through the lam-alef-merged string, so a letter after a ligature sees it
            // as right-joining and takes its isolated or initial form.
            var joinsBefore = PrecedingJoins(s, i);
            var joinsAfter = FollowingJoinable(s, i, forms);

            shaped.Append(joinsBefore switch
            {
                // Centred between two: a fully connected glyph.
                true when joinsAfter => forms.Medial,
                true => forms.Final,
                false when joinsAfter => forms.Initial,
                _ => forms.Isolated,
            });
        }

        // Visual order: the logical string reversed, which is exact for
        // Arabic's strictly right-to-left runs.
        var glyphs = shaped.ToString().ToCharArray();
        // The whole string is reversed, then any Latin or digit runs mixed in are turned back so
        // they read left to right.
        Array.Reverse(glyphs);
        for (var i = 0; i < glyphs.Length;)
        {
            if (!IsLtr(glyphs[i])) { i++; continue; }
            var end = i;
            for (var j = i; j < glyphs.Length && (IsLtr(glyphs[j]) || glyphs[j] is '.' or ',' or ':' or '/' or '-' or ' '); j++)
                if (IsLtr(glyphs[j])) end = j;
            Array.Reverse(glyphs, i, end - i + 1);
            i = end + 1;
        }
        return new string(glyphs);
    }

    private static bool IsLtr(char c) => char.IsDigit(c) || (char.IsLetter(c) && !IsArabicChar(c));

    /// <summary>
    /// The letter before, skipping diacritics, joins to this one.
    /// </summary>
    private static bool PrecedingJoins(string s, int i)
    {
        for (var j = i - 1; j >= 0; j--)
        {
            var join = JoinOf(s[j]);
            // Diacritics sit on a letter without breaking the join, so the scan steps over them to
            // the next real character.
            if (join == Join.Transparent) continue;
            // Only a dual-joining letter reaches forward; a right-joining one, a ligature or a
            // non-Arabic character breaks the connection.
            return join == Join.Dual;
        }
        return false;
    }

    /// <summary>
    /// The letter after joins only if this form can hold a connection on its
    /// left, which is exactly the dual-joining set: right-joining letters
    /// never touch what follows them, connected or not.
    /// </summary>
    private static bool FollowingJoinable(string s, int i, Forms self)
    {
        // Right-joining and non-joining letters never take the initial or medial form, so their
        // following neighbour is not examined.
        if (self.Join != Join.Dual) return false;

        for (var j = i + 1; j < s.Length; j++)
        {
            var join = JoinOf(s[j]);
            if (join == Join.Transparent) continue;
            // Any joining letter after this one, dual or right, can take a connection from it;
            // ligatures count here as right-joining.
            return join is Join.Dual or Join.Right;
        }
        return false;
    }

    /// <summary>
    /// Lam-alef ligatures (U+FEF5..FEFC) are not keys in the table, so they are classed here as
    /// right-joining: a letter before them may connect, but nothing after them does.
    /// </summary>
    private static Join JoinOf(char c) =>
        IsTransparent(c) ? Join.Transparent
        : (c >= 0xFEF5 && c <= 0xFEFC) ? Join.Right
        : (Table.TryGetValue(c, out var forms) ? forms.Join : Join.None);
}
