/*
 * Request and result records for label codes: decoding yields an optional cost plus a success
 * flag.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record LabelDecodeRequest(string Code);
public record LabelDecodeResult(decimal? Cost, bool Decoded);
public record LabelEncodeResult(string Code);

public record LabelEncodeItemsRequest(List<string>? ItemCodes = null);
