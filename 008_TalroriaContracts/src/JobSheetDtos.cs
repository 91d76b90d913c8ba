using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Choice DTO that flows from the UI.
    /// </summary>
    public record JobSheetChoiceDto(
        string Paper,                       // "A4" | "Letter"
        string Variant,                     // "default" | "full" | "withPricesCondensed" | "condensedNoPrices"
        Dictionary<string,bool> Show,       // keys: prices,summary,twoLineRows,photos,terms,jobNotes
        string TermsEn,
        string TermsAr,
        string Lang = "en",                 // "en" | "ar" | "both"
        string DatePattern = "dd/MM/yyyy",
        bool TwentyFourHour = true,
        string? Design = null                // print look; null = the standard look
    );

    /// <summary>
    /// Minimal photo DTO for the PDF footer strip.
    /// </summary>
    public record JobSheetPhotoDto(
        Guid AttachmentId,
        string Filename,                    // e.g., "LINE_001.jpg"
        int? LineNo
    );
}
