/*
 * Builds, checks, normalises, stores and applies a garage's print profile, which is kept as one
 * JSON row in app_setting and feeds the company, bank and print blocks of a document template.
 * Data loaded by ReadAsync goes through Parse and then Repair, so every reader gets a full
 * profile: all string fields non-null and trimmed, each listed family present, and at most three
 * banks. SaveAsync runs Repair again before writing, so the stored JSON is always in that repaired
 * shape. Validate is a separate check that reports the first broken rule to the operator. Apply
 * and BankLines rely on the repaired shape, because they read Banks, ShowOn, Texts and the company
 * strings without null checks.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// The printed-document profile of a garage: company details, bank accounts, terms and remarks per document
/// family, a footer line and the letterhead image options. The settings are one JSON block in
/// <c>app_setting</c>; the letterhead pictures are raw bytes in <c>company</c>.
/// </summary>
public static class GaragePrintProfile
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reads; Parse and SaveAsync share
    /// this one instance, so what SaveAsync writes is read back with the same naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The default terms on each document family, English then Arabic. The operator edits or clears
    /// any of it.</summary>
    private static readonly Dictionary<string, GaragePrintTextsDto> DefaultTexts =
        new(StringComparer.Ordinal)
        {
            ["estimate"] = new GaragePrintTextsDto(
                "1. This estimate is valid until the date shown above. 2. Prices exclude VAT unless stated. 3. Parts availability and the final price may change after inspection; any extra work needs the customer's approval first. 4. Work starts only after the customer approves this estimate. 5. The vehicle is delivered after the work is completed and the invoice is settled.",
                "1. هذا العرض ساري حتى التاريخ المذكور أعلاه. 2. الأسعار لا تشمل ضريبة القيمة المضافة ما لم يُذكر خلاف ذلك. 3. قد يتغير توفر القطع والسعر النهائي بعد الفحص، وأي أعمال إضافية تحتاج إلى موافقة العميل أولاً. 4. لا يبدأ العمل إلا بعد موافقة العميل على هذا العرض. 5. تُسلَّم المركبة بعد إتمام العمل وسداد الفاتورة.",
                "", ""),
            ["invoice"] = new GaragePrintTextsDto(
                "1. Payment is due on delivery unless a credit term has been agreed. 2. Warranty on parts and labour is as agreed with the workshop. 3. Goods sold cannot be returned without the workshop's approval. 4. Vehicles not collected after the notice period are left at the owner's risk.",
                "1. الدفع مستحق عند التسليم ما لم يُتفق على مدة ائتمان. 2. الضمان على القطع والعمالة وفق ما اتُّفق عليه مع الورشة. 3. لا يجوز إرجاع البضاعة المباعة دون موافقة الورشة. 4. المركبات التي لا تُستلم بعد مدة الإشعار تبقى على مسؤولية مالكها.",
                "", ""),
            ["proforma"] = new GaragePrintTextsDto(
                "1. This proforma invoice is not a tax invoice and is not a demand for payment. 2. Prices exclude VAT unless stated and are valid until the date shown. 3. A tax invoice is issued when the work is done.",
                "1. هذه فاتورة مبدئية وليست فاتورة ضريبية ولا مطالبة بالدفع. 2. الأسعار لا تشمل ضريبة القيمة المضافة ما لم يُذكر خلاف ذلك وهي سارية حتى التاريخ المذكور. 3. تصدر الفاتورة الضريبية عند إتمام العمل.",
                "", ""),
            ["jobCard"] = new GaragePrintTextsDto(
                "I authorise the work listed above. The workshop is not responsible for personal items left in the vehicle.",
                "أُفوّض بتنفيذ الأعمال المذكورة أعلاه. الورشة غير مسؤولة عن الأغراض الشخصية المتروكة في المركبة.",
                "", ""),
            ["receipt"] = new GaragePrintTextsDto(
                "Received with thanks. Cheques are accepted subject to realisation.",
                "استُلم مع الشكر. الشيكات مقبولة بشرط تحصيلها.",
                "", ""),
        };

    /// <summary>
    /// The length range 0 to 40 means an empty IBAN matches, so a bank account without an IBAN
    /// still passes Validate.
    /// </summary>
    private static readonly Regex IbanChars = new("^[A-Za-z0-9 ]{0,40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// An empty phone matches here too; anything longer than 40 characters, or holding letters,
    /// fails.
    /// </summary>
    private static readonly Regex PhoneChars = new("^[0-9 +\\-()/.,]{0,40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Copying DefaultTexts with ToDictionary means a caller that changes the returned map never
    /// touches the shared static dictionary. Empty company fields, no banks and the image choices
    /// "replace", "first" and footer on form the baseline that Repair falls back to.
    /// </summary>
    public static GaragePrintProfileDto Defaults() => new(
        new GaragePrintCompanyDto("", "", "", "", "", "", "", ""), [],
        DefaultTexts.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
        "Thank you for your business", "شكراً لتعاملكم معنا",
        new GaragePrintImagesDto("replace", "first", true));

    /// <summary>Which document family a doc type prints under.</summary>
    public static string FamilyOfDocType(string docType) => (docType ?? "").ToUpperInvariant() switch
    {
        "JCE" or "SQ" => "estimate",
        "PFI" => "proforma",
        "AWV" or "JC" => "jobCard",
        "ADR" or "ADP" or "EXP" or "ADJ" or "JV" or "RV" or "PV" or "CONTRA" => "receipt",
        _ => "invoice",
    };

    /// <summary>
    /// Operator text for words we then print. Every control character except a line feed is dropped, carriage
    /// returns too; the rest is trimmed and cut to <paramref name="max"/> characters.
    /// </summary>
    private static string Clean(string? text, int max)
    {
        // Line feeds survive so multi-line terms keep their breaks; tabs, carriage returns and
        // other control characters go. For example "  A\r\nB\t " becomes "A\nB".
        char[] kept = (text ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray();
        var s = new string(kept).Replace("\r", "").Trim();
        // The cut happens after trimming, so max counts the trimmed text, matching Len in
        // Validate.
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// The first rule a profile breaks, as a code and a message for the operator, or null when it can be saved.
    /// </summary>
    public static (string Code, string Message)? Validate(GaragePrintProfileDto p)
    {
        // The checks run in a fixed order and the first failure returns at once, so the operator
        // sees only one message at a time.
        if (p is null) return ("PROFILE_MISSING", "The print profile is empty.");
        // Only the count is checked here; Repair also keeps just the first three, so a profile
        // that bypasses Validate still never stores more.
        if ((p.Banks?.Length ?? 0) > 3)
            return ("PROFILE_BANKS_TOO_MANY", "At most 3 bank accounts can be printed.");
        foreach (GaragePrintBankDto b in p.Banks ?? [])
        {
            // A null IBAN is read as empty and passes.
            if (!IbanChars.IsMatch(b.Iban ?? ""))
                return ("PROFILE_IBAN_INVALID", "An IBAN has letters, digits and spaces only.");
            // Every ShowOn entry must be a known key compared ordinally, so "Invoice" is refused
            // where "invoice" passes.
            foreach (string on in b.ShowOn ?? [])
            {
                if (!GaragePrintProfileKeys.ShowOn.Contains(on, StringComparer.Ordinal))
                    return ("PROFILE_SHOWON_INVALID", $"'{on}' is not a document a bank account can print on.");
            }
            // This general 200-character limit runs first, so a SWIFT or currency value over 200
            // gets the general message, not the stricter one below.
            foreach (string? field in new[] { b.Bank, b.AccountName, b.AccountNo, b.Branch, b.Swift, b.Currency })
            {
                if ((field?.Trim().Length ?? 0) > 200)
                    return ("PROFILE_TEXT_TOO_LONG", "A bank detail keeps to 200 characters.");
            }
            if (Len(b.Swift) > 40 || Len(b.Currency) > 10)
                return ("PROFILE_TEXT_TOO_LONG", "A SWIFT code keeps to 40 characters and a currency to 10.");
        }
        // Unknown family keys are refused here, while Repair drops them without a message.
        foreach (var (family, texts) in p.Texts ?? new Dictionary<string, GaragePrintTextsDto>())
        {
            if (!GaragePrintProfileKeys.Families.Contains(family, StringComparer.Ordinal))
                return ("PROFILE_FAMILY_INVALID", $"'{family}' is not a document family.");
            // These limits are the same ones Clean applies in Repair (1200 for terms, 300 for
            // remarks), so a profile that passes keeps all its text when repaired.
            if (Len(texts.TermsEn) > 1200 || Len(texts.TermsAr) > 1200)
                return ("PROFILE_TERMS_TOO_LONG", "The terms keep to 1200 characters.");
            if (Len(texts.RemarksEn) > 300 || Len(texts.RemarksAr) > 300)
                return ("PROFILE_REMARKS_TOO_LONG", "The default remarks keep to 300 characters.");
        }
        // A null Company skips all company checks; Repair then uses the default empty company.
        if (p.Company is { } c)
        {
            foreach (string? field in new[] { c.NameEn, c.NameAr, c.AddressEn, c.AddressAr, c.Email, c.Website })
            {
                if (Len(field) > 200)
                    return ("PROFILE_TEXT_TOO_LONG", "A company detail keeps to 200 characters.");
            }
            if (!PhoneChars.IsMatch(c.Phone ?? ""))
                return ("PROFILE_PHONE_INVALID", "A phone number has digits, spaces and + - ( ) only.");
            // A blank TRN is allowed; any other value must be 15 digits once trimmed, so "
            // 123456789012345 " passes and a 14-digit or dashed value fails.
            if (!string.IsNullOrWhiteSpace(c.Trn) && (c.Trn.Trim().Length != 15 ||
                                                      !c.Trn.Trim().All(char.IsDigit)))
                return ("PROFILE_TRN_INVALID", "The TRN has exactly 15 digits.");
            // Only the presence of '@' is tested, so "a@" passes.
            if (!string.IsNullOrWhiteSpace(c.Email) && !c.Email.Contains('@'))
                return ("PROFILE_EMAIL_INVALID", "The e-mail must contain @.");
        }
        if (Len(p.FooterLineEn) > 200 || Len(p.FooterLineAr) > 200)
            return ("PROFILE_TEXT_TOO_LONG", "The footer line keeps to 200 characters.");
        // A null Images block skips these checks. A null HeaderMode is compared as the empty
        // string, which fails unless the key lists hold an empty entry.
        if (p.Images is { } im)
        {
            if (!GaragePrintProfileKeys.HeaderModes.Contains(im.HeaderMode ?? "", StringComparer.Ordinal))
                return ("PROFILE_HEADER_MODE_INVALID", "The header image is Off, Replace the text header or Show above it.");
            if (!GaragePrintProfileKeys.HeaderPages.Contains(im.HeaderPages ?? "", StringComparer.Ordinal))
                return ("PROFILE_HEADER_PAGES_INVALID", "The header image prints on every page or on the first page only.");
        }
        // Null means no rule is broken; SaveAsync does not call Validate itself.
        return null;
    }

    /// <summary>
    /// Counts the trimmed length, so surrounding spaces never push a field over its limit, and null
    /// counts as 0.
    /// </summary>
    private static int Len(string? s) => s?.Trim().Length ?? 0;

    /// <summary>Normalise a stored profile: fill missing families, trim every string, drop unknown keys.</summary>
    public static GaragePrintProfileDto Repair(GaragePrintProfileDto? stored)
    {
        GaragePrintProfileDto defaults = Defaults();
        // A missing or unreadable stored profile becomes exactly the defaults.
        if (stored is null) return defaults;

        // The caps match Validate's limits. The TRN is cut to 15 characters, and the phone to 40
        // characters without its character set being checked.
        GaragePrintCompanyDto company = stored.Company is { } c
            ? new GaragePrintCompanyDto(Clean(c.NameEn, 200), Clean(c.NameAr, 200), Clean(c.AddressEn, 200),
                Clean(c.AddressAr, 200), Clean(c.Phone, 40), Clean(c.Email, 200), Clean(c.Website, 200), Clean(c.Trn, 15))
            : defaults.Company;

        // The cut to three comes before cleaning and filtering, so if the first three accounts are
        // all blank and a fourth is filled, the result is empty.
        GaragePrintBankDto[] banks = (stored.Banks ?? [])
            .Take(3)
            .Select(b => new GaragePrintBankDto(
                Clean(b.Bank, 200), Clean(b.AccountName, 200),
                Clean(b.AccountNo, 200), Clean(b.Iban, 40),
                Clean(b.Branch, 200), Clean(b.Swift, 40), Clean(b.Currency, 10),
                (b.ShowOn ?? []).Where(s => GaragePrintProfileKeys.ShowOn.Contains(s, StringComparer.Ordinal))
                    .Distinct().ToArray()))
            .Where(b => b.Bank.Length > 0 || b.AccountNo.Length > 0 || b.Iban.Length > 0 || b.AccountName.Length > 0)
            .ToArray();

        // Only the known families are walked, so unknown stored keys vanish and any missing family
        // gets its default terms.
        var texts = new Dictionary<string, GaragePrintTextsDto>(StringComparer.Ordinal);
        foreach (string family in GaragePrintProfileKeys.Families)
        {
            // A stored family with empty strings is kept empty and does not revert to the
            // defaults, so an operator can clear terms on purpose.
            texts[family] = stored.Texts is not null && stored.Texts.TryGetValue(family, out GaragePrintTextsDto? t)
                ? new GaragePrintTextsDto(
                    Clean(t.TermsEn, 1200), Clean(t.TermsAr, 1200),
                    Clean(t.RemarksEn, 300), Clean(t.RemarksAr, 300))
                : defaults.Texts[family];
        }

        // An unknown header mode or pages value falls back to the default one by one, while
        // FooterOn is kept as stored.
        GaragePrintImagesDto images = stored.Images is { } im
            ? new GaragePrintImagesDto(
                GaragePrintProfileKeys.HeaderModes.Contains(im.HeaderMode ?? "", StringComparer.Ordinal)
                    ? im.HeaderMode! : defaults.Images.HeaderMode,
                GaragePrintProfileKeys.HeaderPages.Contains(im.HeaderPages ?? "", StringComparer.Ordinal)
                    ? im.HeaderPages! : defaults.Images.HeaderPages,
                im.FooterOn)
            : defaults.Images;

        // A null footer line means "never set" and takes the default; an empty string is kept, so
        // clearing the footer sticks.
        return new GaragePrintProfileDto(
            company, banks, texts,
            stored.FooterLineEn is null ? defaults.FooterLineEn : Clean(stored.FooterLineEn, 200),
            stored.FooterLineAr is null ? defaults.FooterLineAr : Clean(stored.FooterLineAr, 200),
            images);
    }

    /// <summary>Parse the stored JSON blob, folding anything unreadable into the defaults.</summary>
    public static GaragePrintProfileDto Parse(string? json)
    {
        GaragePrintProfileDto? stored = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON is swallowed and gives the defaults instead of an error when a
            // document is printed.
            try { stored = JsonSerializer.Deserialize<GaragePrintProfileDto>(json, Json); }
            catch (JsonException) { stored = null; }
        }
        return Repair(stored);
    }

    public static async Task<GaragePrintProfileDto> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct)
    {
        // A soft-deleted row counts as absent, and no row at all gives null; both end in Parse
        // returning the defaults. The optional transaction lets this read see rows written earlier
        // in the same transaction.
        string? json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted""",
            new { CompanyId = companyId, Key = "garage.printProfile" }, transaction: tx, cancellationToken: ct));
        return Parse(json);
    }

    public static async Task SaveAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        GaragePrintProfileDto profile, CancellationToken ct)
    {
        // An upsert on (company_id, key) that also brings back a soft-deleted row. The value is
        // the repaired profile, so unknown keys and over-long text are never stored.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = "garage.printProfile", UserId = userId,
                Value = JsonSerializer.Serialize(Repair(profile), Json) }, cancellationToken: ct));
    }

    public static async Task<(int W, int H)> ImageSizeAsync(NpgsqlConnection conn, Guid companyId, bool header,
        CancellationToken ct)
    {
        // The header flag picks the column, header_image or footer_image; the two SQL texts differ
        // only in that column.
        string sql = header
            ? "SELECT header_image FROM company WHERE id = @CompanyId AND NOT is_deleted"
            : "SELECT footer_image FROM company WHERE id = @CompanyId AND NOT is_deleted";
        // No company row, or a NULL image, gives null bytes, which Dimensions turns into 0 by 0.
        byte[]? bytes = await conn.ExecuteScalarAsync<byte[]?>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        return Dimensions(bytes);
    }

    /// <summary>The pixel size of a stored picture, 0 by 0 when it cannot be read.</summary>
    public static (int W, int H) Dimensions(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return (0, 0);
        // Any picture ImageEmbed cannot decode counts as unreadable, not as an error.
        EmbeddableImage? img = ImageEmbed.Decode(bytes);
        return img is null ? (0, 0) : (img.Width, img.Height);
    }

    /// <summary>Why an upload is refused, or null.</summary>
    public static string? ValidateImage(byte[]? bytes, bool header)
    {
        // The checks go from cheap to costly: presence, size, then the leading bytes, and only
        // then a full decode.
        if (bytes is null || bytes.Length == 0) return "Choose a picture to upload.";
        // 2_097_152 is 2 × 1024 × 1024 bytes.
        if (bytes.Length > 2_097_152) return "The picture is bigger than 2 MB. Save it smaller and try again.";
        // The isPng and isJpeg tests look only at the leading bytes; a file that passes them can
        // still fail to decode at the next step.
        bool isPng = bytes.Length > 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
        bool isJpeg = bytes.Length > 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!isPng && !isJpeg) return "Only PNG or JPEG pictures can be used.";
        (int w, int h) = Dimensions(bytes);
        // A zero width or height is how Dimensions reports a picture it could not decode.
        if (w == 0 || h == 0) return "That picture could not be read. Save it again as a normal PNG or JPEG.";
        // 800 pixels is the minimum width, so a 1200×300 banner passes and a 600×200 one is
        // refused.
        if (w < 800) return $"The picture is only {w} pixels wide. A letterhead needs at least 800 pixels to print sharp.";
        // Only a picture taller than it is wide is refused; a square picture passes.
        if (h > w) return $"A {(header ? "header" : "footer")} picture is a wide banner, not a tall one.";
        return null;
    }

    /// <summary>The bank-account lines for the settlement block; the company's own bank details stand in when
    /// no account is set up, so a profile with nothing does not print an empty settlement block.</summary>
    public static IReadOnlyList<string> BankLines(GaragePrintProfileDto profile, string docType, string companyBankLine,
        bool arabicDigits = false)
    {
        // The document type is mapped to its family, so an account is matched on family, not on
        // the exact document type.
        string family = FamilyOfDocType(docType);
        var lines = new List<string>();
        foreach (GaragePrintBankDto b in profile.Banks)
        {
            // An account prints only on the families listed in its ShowOn; an empty ShowOn hides
            // it from every document.
            if (!b.ShowOn.Contains(family, StringComparer.Ordinal)) continue;
            var parts = new List<string>();
            if (b.Bank.Length > 0) parts.Add(b.Bank);
            if (b.AccountName.Length > 0) parts.Add(b.AccountName);
            if (b.AccountNo.Length > 0) parts.Add("A/C " + b.AccountNo);
            if (b.Iban.Length > 0) parts.Add("IBAN " + b.Iban);
            if (b.Swift.Length > 0) parts.Add("SWIFT " + b.Swift);
            if (b.Branch.Length > 0) parts.Add(b.Branch);
            if (b.Currency.Length > 0) parts.Add(b.Currency);
            // The parts are joined in a fixed order, so bank "Bank A" with account number "123"
            // and currency "AED" gives "Bank A · A/C 123 · AED".
            if (parts.Count > 0) lines.Add(string.Join(" · ", parts));
        }
        // Only when the operator set up no accounts at all, and never on a receipt, the company's own bank
        // line stands in.
        if (lines.Count == 0 && profile.Banks.Length == 0 && family != "receipt" && !string.IsNullOrWhiteSpace(companyBankLine))
            lines.Add(companyBankLine.Trim());
        return lines;
    }

    /// <summary>
    /// The <c>${company.*}</c>, <c>${bank.*}</c> and <c>${print.*}</c> blocks for one document, built from the
    /// print profile (a profile field beats the spine and an empty profile field leaves it alone).
    /// </summary>
    public static TemplateData Apply(TemplateData data, GaragePrintProfileDto profile, string docType)
    {
        // Reads a value from the document's own data, with a missing path giving the empty string.
        string S(string path) => data.Resolve(path)?.ToString() ?? "";

        // Only non-empty profile company fields are added, so an empty field leaves that key out
        // of the block.
        var company = new Dictionary<string, object>(StringComparer.Ordinal);
        GaragePrintCompanyDto c = profile.Company;
        if (c.NameEn.Length > 0) company["name"] = c.NameEn;
        if (c.NameAr.Length > 0) company["nameAr"] = c.NameAr;
        if (c.AddressEn.Length > 0) company["address"] = c.AddressEn;
        if (c.AddressAr.Length > 0) company["addressAr"] = c.AddressAr;
        if (c.Phone.Length > 0) company["phone"] = c.Phone;
        if (c.Email.Length > 0) company["email"] = c.Email;
        if (c.Website.Length > 0) company["website"] = c.Website;
        if (c.Trn.Length > 0) company["trn"] = c.Trn;
        // company.addressAr reads the print profile first and falls back to the document's own value when the
        // profile's Arabic address is empty.
        if (!company.ContainsKey("addressAr")) company["addressAr"] = S("company.addressAr");

        // All three keys start empty so the template always finds l1, l2 and l3, even when there
        // are fewer lines.
        var bank = new Dictionary<string, object>(StringComparer.Ordinal) { ["l1"] = "", ["l2"] = "", ["l3"] = "" };
        IReadOnlyList<string> lines = BankLines(profile, docType, S("company.bankDetails"));
        // The block has exactly three lines.
        for (int i = 0; i < Math.Min(3, lines.Count); i++)
            bank[$"l{i + 1}"] = lines[i];

        // With four matching accounts, l1 to l3 take the first three lines and the fourth is
        // dropped.
        string family = FamilyOfDocType(docType);
        // If the family is missing from Texts, empty texts are used, so the block's remark keys
        // are still present.
        GaragePrintTextsDto texts = profile.Texts.TryGetValue(family, out GaragePrintTextsDto? t)
            ? t : new GaragePrintTextsDto("", "", "", "");
        // The terms are not put in this block; only the footer lines and the default remarks are.
        var print = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["footerLine"] = profile.FooterLineEn,
            ["footerLineAr"] = profile.FooterLineAr,
            // when the document already carries a remark of its own, the profile's default stays out of it
            ["remarksEn"] = S("doc.notes").Length > 0 ? "" : texts.RemarksEn,
            ["remarksAr"] = S("doc.notes").Length > 0 ? "" : texts.RemarksAr,
        };

        // The three blocks are handed over together in one WithBlocks call, each keyed by the name
        // the template uses.
        return data.WithBlocks(new Dictionary<string, IReadOnlyDictionary<string, object>>(StringComparer.Ordinal)
        {
            ["company"] = company, ["bank"] = bank, ["print"] = print,
        });
    }
}
