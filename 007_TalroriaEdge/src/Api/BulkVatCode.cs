/*
 * Immutable records that report a bulk VAT code change: match and update counts, a preview flag,
 * and sample rows.
 */
#nullable enable
using System.Collections.Generic;

namespace Talroria.Edge.Api;

public sealed record BulkVatCodeSampleDto(string Code, string Name, string FromVatCode);
public sealed record BulkVatCodeResultDto(
  int Matched, int Updated, string VatCode, bool Preview,
  List<BulkVatCodeSampleDto> Sample);
