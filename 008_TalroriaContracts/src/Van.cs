/*
 * Defines the JSON records for a VAN session: a batch of commands, each wrapping a document
 * submission, the per-command results returned with the session state, and the close request with
 * its settlement summary.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>VAN 명령 단위. DocSubmitRequest 를 래핑.</summary>
public record VanCommandDto(
    Guid CommandId, int Seq, string Type, string DocNo, DocSubmitRequest Doc,
    string? BusinessTimestamp = null);

/// <summary>
/// Commands are submitted as a batch under one SessionId.
/// </summary>
public record VanCommandsRequest(Guid SessionId, IReadOnlyList<VanCommandDto> Commands);

public record VanCommandResultDto(
    Guid CommandId, string Status, Guid? DocId, string? DocNo, string? ErrorCode, string? ErrorMessage);

public record VanCommandsResponse(IReadOnlyList<VanCommandResultDto> Results, VanSessionDto Session);

/// <summary>
/// CountedCash reappears in VanSettlementDto next to ExpectedCash and Variance.
/// </summary>
public record VanCloseRequest(decimal CountedCash, string? Notes = null);

/// <summary>정산 요약.</summary>
public record VanSettlementDto(
    Guid SessionId, decimal OpeningCash, decimal CashMovement, decimal ExpectedCash,
    decimal CountedCash, decimal Variance, decimal CreditSales,
    int SalesCount, int RejectedCount, string? VarianceDocNo, string SettledAt);
