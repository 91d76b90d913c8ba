/*
 * Reads one page of a letterhead PDF into a PdfForm: the page's content (decoded), its resources and
 * every object they reach, with references renumbered to a local 0-based index that Renumber later
 * shifts to the object numbers of the PDF being written. Handles plain objects, object streams and
 * FlateDecode content; an encrypted file, or content in another filter, is refused with a reason.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Printing;

/// <summary>
/// Load drives the whole read: a Reader indexes every object in the file, Pages walks the page
/// tree, and then the chosen page's content streams are decoded and joined while the objects its
/// resources reach are collected under local numbers. Renumber and Zlib are for the writer that
/// later embeds the resulting PdfForm.
/// </summary>
public static class PdfLetterhead
{
    /// <summary>
    /// Matches an object header such as "12 0 obj"; group 1 is the object number, and the
    /// generation is never used.
    /// </summary>
    static readonly Regex ObjHead = new(@"(\d+)\s+(\d+)\s+obj\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches an indirect reference such as "7 0 R"; the word boundaries stop "17 0 R" from also
    /// matching as "7 0 R".
    /// </summary>
    static readonly Regex RefRe = new(@"\b(\d+)\s+(\d+)\s+R\b", RegexOptions.Compiled);

    /// <summary>The bytes of a PDF given as a data URI (data:application/pdf;base64,...) or bare
    /// base64; null when it is not base64 or not a PDF.</summary>
    public static byte[]? FromDataUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return null;
        var s = uri.Trim();
        // For a data URI, only the text after the first comma is decoded, and only when the header
        // before that comma declares ";base64"; text without a "data:" prefix is decoded as bare
        // base64.
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = s.IndexOf(',');
            if (comma < 0 || !s[..comma].Contains(";base64", StringComparison.OrdinalIgnoreCase)) return null;
            s = s[(comma + 1)..];
        }
        try
        {
            var bytes = Convert.FromBase64String(s);
            // The decoded bytes must be longer than four and begin with the "%PDF" header;
            // anything else gives null, just as invalid base64 does below.
            return bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F' ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>zlib-compresses a content stream for /FlateDecode.</summary>
    public static byte[] Zlib(byte[] data)
    {
        using var ms = new MemoryStream();
        // Disposing the zlib stream flushes its final block, and leaveOpen keeps the memory stream
        // readable afterwards, so ToArray must run after this inner using ends.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>Shifts the form's local references ("k 0 R", k counting from 0) to <paramref name="firstObj"/> + k.</summary>
    public static string Renumber(string body, int firstObj) =>
        RefRe.Replace(body, m => $"{firstObj + int.Parse(m.Groups[1].Value)} 0 R");

    /// <summary>Page <paramref name="page"/> (1-based) of <paramref name="pdf"/> as a form; null with the reason in <paramref name="error"/>.</summary>
    public static PdfForm? Load(byte[]? pdf, int page, out string? error)
    {
        error = null;
        // Input under eight bytes is refused before any parsing.
        if (pdf is null || pdf.Length < 8) { error = "The file is not a PDF."; return null; }
        try
        {
            var r = new Reader(pdf);
            // Stream bytes are used as stored, so an encrypted file is refused here rather than
            // producing unreadable content.
            if (r.Encrypted) { error = "The PDF is password-protected or encrypted; save an unprotected copy."; return null; }
            var pages = r.Pages();
            if (pages.Count == 0) { error = "No pages were found in the PDF."; return null; }
            // Page is 1-based: asking for page 3 of a two-page file gives "The PDF has 2 page(s);
            // page 3 does not exist."
            if (page < 1 || page > pages.Count) { error = $"The PDF has {pages.Count} page(s); page {page} does not exist."; return null; }
            var (pageDict, inherited) = pages[page - 1];

            // The page's own MediaBox wins over the nearest parent's; a reference is resolved to
            // its object body before Numbers reads the coordinates.
            var box = Numbers(r.Resolve(Get(pageDict, "MediaBox") ?? inherited.GetValueOrDefault("MediaBox")));
            // Any box that does not parse to exactly four numbers falls back to this fixed box.
            if (box.Length != 4) box = new[] { 0.0, 0, 595.28, 841.89 };
            var content = new MemoryStream();
            var contents = Get(pageDict, "Contents");
            // Contents is either one reference or an array of references; the array form is split
            // into its "n g R" references, which are then decoded in order.
            var parts = contents is null ? new List<string>()
                : contents.TrimStart().StartsWith("[") ? RefRe.Matches(contents).Select(m => m.Value).ToList()
                : new List<string> { contents };
            foreach (var part in parts)
            {
                var num = RefNum(part);
                // A piece that does not resolve to an object with a stream is skipped without an
                // error.
                if (num is null || !r.Objects.TryGetValue(num.Value, out var o) || o.Stream is null) continue;
                var decoded = Decode(o.Body, o.Stream);
                if (decoded is null) { error = "The page content uses a compression this reader does not support."; return null; }
                // A newline after each piece keeps the last operator of one stream from merging
                // with the first of the next.
                content.Write(decoded);
                content.WriteByte((byte)'\n');
            }

            // Resources come from the page, else an ancestor, else an empty dictionary; when the
            // value is a reference, the referenced object's body is used instead.
            var resources = Get(pageDict, "Resources") ?? inherited.GetValueOrDefault("Resources") ?? "<< >>";
            if (RefNum(resources) is { } resNum && r.Objects.TryGetValue(resNum, out var resObj)) resources = resObj.Body;

            // Every object the resources reach gets a local index in discovery order.
            var local = new Dictionary<int, int>();
            var order = new List<int>();
            var queue = new Queue<string>();
            // Breadth-first walk: each object number gets the next local index the first time it
            // is met, and its body is queued for further references. For example "<< /Font << /F1
            // 9 0 R >> /XObject << /Im1 4 0 R >> >>" gives 9 → 0 and 4 → 1.
            queue.Enqueue(resources);
            while (queue.Count > 0)
                foreach (Match m in RefRe.Matches(queue.Dequeue()))
                {
                    int n = int.Parse(m.Groups[1].Value);
                    // The local check also ends cycles; numbers missing from Objects get no index.
                    if (local.ContainsKey(n) || !r.Objects.TryGetValue(n, out var target)) continue;
                    local[n] = order.Count;
                    order.Add(n);
                    queue.Enqueue(target.Body);
                }
            // References with no local index become the PDF keyword null, so no object number of
            // the source file reaches the output.
            string Local(string body) => RefRe.Replace(body, m =>
                local.TryGetValue(int.Parse(m.Groups[1].Value), out var k) ? $"{k} 0 R" : "null");

            // Entry k of this list is the object with local index k, because order and local grow
            // together; Renumber later turns "k 0 R" into firstObj + k.
            var objects = new List<(string, byte[]?)>();
            foreach (var n in order)
            {
                var o = r.Objects[n];
                if (o.Stream is null) { objects.Add((Local(o.Body), null)); continue; }
                // The stream keeps its own filter; its /Length is dropped because the writer adds the real one.
                var dict = Regex.Replace(o.Body, @"/Length\s+(\d+\s+\d+\s+R|\d+)", "");
                objects.Add((Local(dict), o.Stream));
            }

            string bbox = string.Join(' ', box.Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
            // Width and height are absolute differences, so a box given with its corners swapped
            // still yields a positive size.
            return new PdfForm
            {
                WidthPt = Math.Abs(box[2] - box[0]),
                HeightPt = Math.Abs(box[3] - box[1]),
                PageCount = pages.Count,
                DictBody = $"/Type /XObject /Subtype /Form /BBox [{bbox}] /Resources {Local(resources)}",
                Content = content.ToArray(),
                Objects = objects,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory becomes a readable error carrying the
            // exception message.
            error = "The PDF could not be read: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The reference must start the trimmed text: "12 0 R" gives 12, but "[12 0 R]" gives null
    /// because its match begins at index 1.
    /// </summary>
    static int? RefNum(string? v) => v is not null && RefRe.Match(v.Trim()) is { Success: true } m && m.Index == 0 ? int.Parse(m.Groups[1].Value) : null;

    /// <summary>
    /// Reads every number in order and ignores brackets: "[0 0 612 792]" gives 0, 0, 612, 792.
    /// </summary>
    static double[] Numbers(string? arr) => arr is null ? Array.Empty<double>()
        : Regex.Matches(arr, @"-?\d*\.?\d+").Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// <summary>Decoded stream bytes: unfiltered or FlateDecode; null for any other filter.</summary>
    static byte[]? Decode(string dict, byte[] raw)
    {
        var filter = Get(dict, "Filter");
        // A missing /Filter or an empty filter array means the bytes are stored unencoded.
        if (filter is null || filter.Trim() is "[]") return raw;
        // Only a lone /FlateDecode, bare or in a one-element array, is accepted; a chain of
        // several filters gives null.
        if (!Regex.IsMatch(filter, @"^\[?\s*/FlateDecode\s*\]?$")) return null;
        using var z = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        z.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The raw value text of a top-level key of a dictionary ("<< ... >>"), or null.</summary>
    internal static string? Get(string? dict, string key)
    {
        if (dict is null) return null;
        // Scanning starts after the first "<<", so only that dictionary's own keys are compared;
        // nested dictionaries are stepped over whole by SkipValue.
        int i = dict.IndexOf("<<", StringComparison.Ordinal);
        if (i < 0) return null;
        i += 2;
        while (true)
        {
            i = SkipWs(dict, i);
            // Anything other than a name where a key should be, including the closing ">>", ends
            // the search with null.
            if (i >= dict.Length || dict[i] != '/') return null;
            int nameEnd = i + 1;
            while (nameEnd < dict.Length && !IsDelim(dict[nameEnd]) && !char.IsWhiteSpace(dict[nameEnd])) nameEnd++;
            var name = dict[(i + 1)..nameEnd];
            int vStart = SkipWs(dict, nameEnd);
            int vEnd = SkipValue(dict, vStart);
            // An indirect reference is three tokens: number, generation, R.
            var refMatch = RefRe.Match(dict, vStart);
            if (refMatch.Success && refMatch.Index == vStart) vEnd = refMatch.Index + refMatch.Length;
            // Keys are compared exactly and case-sensitively; the text returned is the raw value
            // with leading whitespace already skipped.
            if (name == key) return dict[vStart..vEnd];
            i = vEnd;
        }
    }

    static bool IsDelim(char c) => c is '/' or '<' or '>' or '[' or ']' or '(' or ')' or '{' or '}' or '%';

    static int SkipWs(string s, int i)
    {
        while (i < s.Length)
        {
            // NUL bytes count as whitespace, and a % comment is skipped up to the end of its line.
            if (char.IsWhiteSpace(s[i]) || s[i] == '\0') i++;
            else if (s[i] == '%') { while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++; }
            else break;
        }
        return i;
    }

    /// <summary>End index of the PDF value starting at <paramref name="i"/> (dictionary, array, string, name, number or keyword).</summary>
    internal static int SkipValue(string s, int i)
    {
        if (i >= s.Length) return i;
        // "<<" is tested before the single-character cases so that a dictionary is not mistaken
        // for a hex string.
        if (s.AsSpan(i).StartsWith("<<"))
        {
            i += 2;
            while (true)
            {
                i = SkipWs(s, i);
                // An unterminated dictionary or array ends at the end of the text instead of
                // throwing.
                if (i >= s.Length) return i;
                if (s.AsSpan(i).StartsWith(">>")) return i + 2;
                i = SkipValue(s, i);
            }
        }
        switch (s[i])
        {
            case '[':
                i++;
                while (true)
                {
                    i = SkipWs(s, i);
                    if (i >= s.Length) return i;
                    if (s[i] == ']') return i + 1;
                    i = SkipValue(s, i);
                }
            case '(':
                // Nested parentheses are counted, and a backslash skips the next character, so
                // "(a\)b)" ends after its last ')'.
                int depth = 0;
                for (; i < s.Length; i++)
                {
                    if (s[i] == '\\') { i++; continue; }
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')' && --depth == 0) return i + 1;
                }
                return i;
            case '<':
                // A hex string runs to the first '>' after it, or to the end of the text when
                // there is none.
                int close = s.IndexOf('>', i);
                return close < 0 ? s.Length : close + 1;
            case '/':
                i++;
                while (i < s.Length && !IsDelim(s[i]) && !char.IsWhiteSpace(s[i])) i++;
                return i;
            default:
                int start = i;
                while (i < s.Length && !IsDelim(s[i]) && !char.IsWhiteSpace(s[i])) i++;
                // Numbers and keywords such as true, null or R end at a delimiter or whitespace; a
                // stray delimiter such as ')' is consumed as one character so that the loops
                // calling this always advance.
                return i == start ? i + 1 : i;
        }
    }

    /// <summary>
    /// Body is the object's value text; Stream is the raw bytes exactly as stored, still encoded,
    /// or null when the object has no stream.
    /// </summary>
    sealed record PdfObj(string Body, byte[]? Stream);

    sealed class Reader
    {
        readonly byte[] _pdf;
        readonly string _text;
        public readonly Dictionary<int, PdfObj> Objects = new();
        public bool Encrypted { get; }
        string? _trailerRoot;

        public Reader(byte[] pdf)
        {
            _pdf = pdf;
            // Latin-1 maps each byte to exactly one character, so positions found in _text are
            // also byte offsets into _pdf, which is how stream data is cut out.
            _text = Encoding.Latin1.GetString(pdf);
            ScanObjects();
            // Objects packed in object streams (/Type /ObjStm) are unpacked next; a plain object with
            // the same number (a later update) keeps precedence.
            foreach (var (num, o) in Objects.ToList())
                if (o.Stream is not null && Regex.IsMatch(o.Body, @"/Type\s*/ObjStm\b")) Unpack(o);
            // Any /Encrypt entry anywhere in the text, direct or by reference, marks the file as
            // encrypted.
            Encrypted = Regex.IsMatch(_text, @"/Encrypt\s+(\d+\s+\d+\s+R|<<)");
            // The last /Root is used because the trailer of a later incremental update appears
            // later in the file.
            var root = Regex.Matches(_text, @"/Root\s+(\d+)\s+\d+\s+R").LastOrDefault();
            _trailerRoot = root?.Groups[1].Value;
        }

        void ScanObjects()
        {
            int pos = 0;
            while (true)
            {
                // Headers are found in file order; a later object with the same number overwrites
                // the earlier one.
                var m = ObjHead.Match(_text, pos);
                if (!m.Success) return;
                int num = int.Parse(m.Groups[1].Value);
                int bodyStart = SkipWs(_text, m.Index + m.Length);
                int bodyEnd = SkipValue(_text, bodyStart);
                var body = _text[bodyStart..bodyEnd];
                int after = SkipWs(_text, bodyEnd);
                byte[]? stream = null;
                // The next search resumes after this body, or after the stream data, so bytes
                // inside a stream are never read as object headers.
                pos = bodyEnd;
                if (_text.AsSpan(after).StartsWith("stream"))
                {
                    int dataStart = after + 6;
                    // The data begins after "stream" and an optional CR followed by an optional
                    // LF.
                    if (dataStart < _text.Length && _text[dataStart] == '\r') dataStart++;
                    if (dataStart < _text.Length && _text[dataStart] == '\n') dataStart++;
                    int len = -1;
                    var lenVal = Get(body, "Length");
                    if (lenVal is not null && int.TryParse(lenVal.Trim(), out var direct)) len = direct;
                    else if (lenVal is not null && RefNum(lenVal) is { } lenRef)
                    {
                        // An indirect /Length is looked up as an "n g obj value" pattern in the
                        // raw text, because that object may not have been scanned yet.
                        var lm = Regex.Match(_text, $@"\b{lenRef}\s+\d+\s+obj\s+(\d+)");
                        if (lm.Success) len = int.Parse(lm.Groups[1].Value);
                    }
                    // The declared length is trusted only when "endstream" follows within 32
                    // characters; otherwise the data runs up to the first "endstream", minus its
                    // trailing line breaks.
                    if (len < 0 || dataStart + len > _pdf.Length || _text.IndexOf("endstream", dataStart + len, Math.Min(32, _text.Length - dataStart - len), StringComparison.Ordinal) < 0)
                    {
                        int end = _text.IndexOf("endstream", dataStart, StringComparison.Ordinal);
                        // With no "endstream" at all, scanning stops, and the objects already
                        // found are kept.
                        if (end < 0) return;
                        len = end - dataStart;
                        while (len > 0 && (_text[dataStart + len - 1] is '\n' or '\r')) len--;
                    }
                    stream = _pdf.AsSpan(dataStart, len).ToArray();
                    pos = dataStart + len;
                }
                Objects[num] = new PdfObj(body, stream);
            }
        }

        void Unpack(PdfObj objStm)
        {
            var data = Decode(objStm.Body, objStm.Stream!);
            if (data is null) return;
            var text = Encoding.Latin1.GetString(data);
            // The header holds pairs of object number and offset, with offsets relative to First:
            // "10 0 11 25" with First 9 places object 10 at 9 and object 11 at 34.
            if (!int.TryParse(Get(objStm.Body, "N")?.Trim(), out var n) || !int.TryParse(Get(objStm.Body, "First")?.Trim(), out var first)) return;
            var head = Regex.Matches(text[..Math.Min(first, text.Length)], @"\d+").Select(m => int.Parse(m.Value)).ToArray();
            for (int k = 0; k + 1 < head.Length && k / 2 < n; k += 2)
            {
                int num = head[k], start = SkipWs(text, first + head[k + 1]);
                // Offsets that fall past the decoded data are skipped.
                if (Objects.ContainsKey(num) || start >= text.Length) continue;
                Objects[num] = new PdfObj(text[start..SkipValue(text, start)], null);
            }
        }

        /// <summary>
        /// A value that starts with a known reference becomes that object's body; any other value,
        /// including an unresolved reference, is returned as it is.
        /// </summary>
        public string? Resolve(string? v) => RefNum(v) is { } n && Objects.TryGetValue(n, out var o) ? o.Body : v;

        /// <summary>Pages in document order, each with the MediaBox and Resources inherited from its parents.</summary>
        public List<(string Dict, Dictionary<string, string> Inherited)> Pages()
        {
            var result = new List<(string, Dictionary<string, string>)>();
            // The catalog is taken from the trailer's /Root; failing that, the first object typed
            // /Catalog is used.
            string? catalog = _trailerRoot is not null && Objects.TryGetValue(int.Parse(_trailerRoot), out var rootObj) ? rootObj.Body
                : Objects.Values.Select(o => o.Body).FirstOrDefault(b => Regex.IsMatch(b, @"/Type\s*/Catalog\b"));
            var pagesRoot = Resolve(Get(catalog, "Pages"));
            if (pagesRoot is null) return result;
            var seen = new HashSet<string>();
            void Walk(string node, Dictionary<string, string> inherited, int depth)
            {
                // The depth cap and the set of visited node bodies stop cycles and runaway trees;
                // two nodes with identical text count as one.
                if (depth > 64 || !seen.Add(node)) return;
                // Each level works on its own copy, so keys inherited in one branch do not leak
                // into its siblings.
                var here = new Dictionary<string, string>(inherited);
                foreach (var key in new[] { "MediaBox", "Resources" })
                    if (Get(node, key) is { } v) here[key] = v;
                // The lookahead accepts "/Type /Page" but rejects "/Type /Pages"; leaves are
                // recorded in Kids order, which is document order.
                if (Regex.IsMatch(node, @"/Type\s*/Page\b(?!s)")) { result.Add((node, here)); return; }
                var kids = Resolve(Get(node, "Kids"));
                if (kids is null) return;
                foreach (Match m in RefRe.Matches(kids))
                    if (Objects.TryGetValue(int.Parse(m.Groups[1].Value), out var kid)) Walk(kid.Body, here, depth + 1);
            }
            Walk(pagesRoot, new Dictionary<string, string>(), 0);
            return result;
        }
    }
}
