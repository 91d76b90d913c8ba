using System;

namespace Talroria.Contracts { public sealed record CarFileVisitDto(Guid VisitId, string Kind, string DocNo, string Date, string Status, string StateCode, string StateName, string Complaints, string Advisor, decimal? OdometerIn, decimal? OdometerOut, bool IsComeback, decimal? Billed, decimal? Outstanding, decimal? Cost, decimal? Profit); public sealed record CarFileInvoiceDto(Guid DocId, string DocType, string DocNo, string Date, Guid VisitId, string VisitNo, string PartyName, string Currency, decimal? Total, decimal? Received, decimal? Outstanding, string PaymentStatus); }
