using System;
using System.Collections.Generic;
using System.Text;

namespace Talroria.Edge.Printing;

/// <summary>
/// WinAnsiEncoding: ASCII passes, 0x80-0x9F are the extra punctuation, 0xA0-0xFF Latin-1.
/// </summary>
public static class WinAnsi
{
    private static readonly Dictionary<char, byte> Extras = new()
    {
        ['€'] = 0x80, ['‚'] = 0x82, ['ƒ'] = 0x83, ['„'] = 0x84, ['…'] = 0x85, ['†'] = 0x86,
        ['‡'] = 0x87, ['ˆ'] = 0x88, ['‰'] = 0x89, ['Š'] = 0x8A, ['‹'] = 0x8B, ['Œ'] = 0x8C,
        ['Ž'] = 0x8E, ['‘'] = 0x91, ['’'] = 0x92, ['“'] = 0x93, ['”'] = 0x94, ['•'] = 0x95,
        ['–'] = 0x96, ['—'] = 0x97, ['˜'] = 0x98, ['™'] = 0x99, ['š'] = 0x9A, ['›'] = 0x9B,
        ['œ'] = 0x9C, ['ž'] = 0x9E, ['Ÿ'] = 0x9F,
        // Minus and no-break space go out as hyphen and space.
        ['−'] = 45, ['\u00A0'] = 32,
    };

    /// <summary>
    /// The WinAnsi byte for a character, or <c>null</c> where it has none.
    /// </summary>
    public static byte? Code(char c)
    {
        // Bytes below 0x80 are taken as is, control characters included; Escape turns those into
        // spaces.
        if (c < 0x80) return (byte)c;
        // Extras is checked before the Latin-1 range so U+00A0 maps to 32 rather than 0xA0.
        if (Extras.TryGetValue(c, out byte code)) return code;
        if (c is >= '\u00A0' and <= '\u00FF') return (byte)c;
        return null;
    }

    /// <summary>
    /// Escapes a string for a PDF literal string; characters without a WinAnsi byte become
    /// <c>?</c> and bidi controls are dropped.
    /// </summary>
    public static string Escape(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '(': sb.Append("\\("); break;
                case ')': sb.Append("\\)"); break;
                case '\n':
                // Line breaks would end the PDF text line, so they print as spaces.
                case '\r': sb.Append(' '); break;
                default:
                    if (BidiText.IsBidiControl(c)) break;

                    byte? code = Code(c);
                    if (code is null) sb.Append('?');
                    else if (code.Value < 32) sb.Append(' ');
                    else if (code.Value < 127) sb.Append((char)code.Value);
                    else sb.Append('\\').Append(Convert.ToString(code.Value, 8).PadLeft(3, '0'));
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// How many 1000ths of an em the character advances, for control characters and the
    /// punctuation listed here. A bidi control is 0; anything else is <c>null</c> and left to
    /// <see cref="Advance"/>.
    /// </summary>
    public static int? Width(char c)
    {
        // Control characters measure like a space, matching Escape, which prints them as spaces.
        if (c < ' ') return 278;

        switch (c)
        {
            case '—': case '…': case '‰': case '™': return 1000;
            case '–': case '†': case '‡': case '€': return 556;
            case '•': return 350;
            case '’': case '‘': case '‚': return 222;
            case '“': case '”': case '„': return 333;
            case '·': return 278;
            case '−': return 333;
            case '\u00A0': return 278;
        }

        // Bidi controls measure 0 because Escape drops them.
        return BidiText.IsBidiControl(c) ? 0 : null;
    }

    /// <summary>
    /// <see cref="Width"/>, falling back to a table for ASCII and 556 for everything else.
    /// </summary>
    public static int Advance(char c)
    {
        if (Width(c) is { } width) return width;

        switch (c)
        {
            case ' ': case 'I': return 278;
            case 'M': case 'm': return 833;
            case 'W': return 944;
            case 'w': return 722;
            case '!': case '\'': case ',': case '.': case ':': case ';': case 'i': case 'j': case 'l': case '|':
                return 250;
            case '(': case ')': case '-': case '/': case '[': case ']': case 'f': case 'r': case 't':
                return 333;
            case '+': case '<': case '=': case '>': return 584;
            case '@': return 1015;
            case '%': return 889;
            case '&': return 667;
            case '"': return 355;
        }

        // Unlisted capitals are 700 and everything else, Arabic included, 556 per 1000 em.
        return c is >= 'A' and <= 'Z' ? 700 : 556;
    }

    /// <summary>
    /// The width of a string at the given size, four percent wider when bold.
    /// </summary>
    public static double TextWidth(string s, double size, bool bold = false)
    {
        double w = 0;
        foreach (char c in s) w += Advance(c);
        // Widths are in 1000ths of an em; for example "Hi" at 10 points is (700 + 250) / 1000 × 10
        // = 9.5, or 9.88 bold.
        return w / 1000.0 * size * (bold ? 1.04 : 1.0);
    }
}
