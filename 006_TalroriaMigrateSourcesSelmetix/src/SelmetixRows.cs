namespace Talroria.Migrate.Sources.Selmetix;

// The unique types of Models.cs, whose SiHeader and SiLine repeat Mapping.cs's (every caller uses
// Mapping.cs's shape); Models.cs is out of the build.
public sealed record GlRow(long LedgerId, DateTime Date, decimal Debit, decimal Credit);
public sealed record LedgerInfo(long Id, string Name, long GroupId, string Code, string Tin);

public sealed record SiSource(SiHeader Header, IReadOnlyList<SiLine> Lines, IReadOnlyList<GlRow> Gl);
