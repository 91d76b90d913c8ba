using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// One label job: the template page as an absolute-positioned plan (mm, origin at the
/// top left of the page) plus the copy count.
/// </summary>
/// <param name="Plan">The label design.</param>
/// <param name="Copies">How many identical labels to print from this job.</param>
public sealed record LabelJob(PrintPlan Plan, int Copies = 1);

/// <summary>Encoder output: the byte stream plus any human-readable warnings.</summary>
/// <param name="Bytes">The printer-ready byte stream.</param>
/// <param name="Warnings">Lossy conversions or clipping that happened while encoding.</param>
public sealed record EncodeResult(byte[] Bytes, IReadOnlyList<string> Warnings);
