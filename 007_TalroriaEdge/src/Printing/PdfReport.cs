using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Talroria.Edge.Printing;

/// <summary>Phrase text style: bold/italic/underline/strike + optional font family.</summary>
public readonly record struct TextStyle(bool Bold = false, bool Italic = false, bool Underline = false, bool Strike = false, string? Family = null);

/// <summary>
/// Device-independent element placement trace (phrase/cell/rect painting) - so it can be asserted in unit tests instead of just the per-page text-op sequence.
/// Coordinates are those of the GENUINE MergeForm path: X/W in pt, Y = page-local from the TOP in pt (PDF y = PageH − (Y·PtPerPx + H) = the tl baseline of draw.ts);
/// Aux = the word-wrap width for RectStr/FillStr (= the phrase width, text0.ts/printReport.ts), for ConIm the width, for Phrase alignment.
/// </summary>
public sealed record DrawTrace(int Page, string Kind, double X, double Y, double W, double H, string Text = "", double Size = 0, bool Bold = false, string Aux = "");

/// <summary>The merged pdftk-content AcroForm form, re-serialized in our writer (so it can be embedded in our scene as an xobject).</summary>
public sealed class PdfForm
{
    /// <summary>The body of the /AcroForm dictionary (without the /Fields, which points to the concatenated terminal widget leaves).</summary>
    internal string DictBody { get; init; } = "";

    /// <summary>
    /// Raw page content of the merged form; empty by default, which means an empty form.
    /// </summary>
    internal byte[] Content { get; init; } = [];

    /// <summary>(Object body, its stream data) - one entry per object.</summary>
    internal List<(string Body, byte[] StreamData)> Objects { get; init; } = [];

    /// <summary>
    /// Page size in points, used to place and scale the form when it is embedded as an xobject.
    /// </summary>
    public double WidthPt { get; init; }

    public double HeightPt { get; init; }

    /// <summary>
    /// Number of pages that pdftk merged into this form.
    /// </summary>
    public int PageCount { get; init; }
}
