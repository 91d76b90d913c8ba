/*
 * Record of one rejected command with its error code and message, and ReceivedAt kept as a string.
 */
using System;

namespace Talroria.Contracts;

public record VanRejectedDto(
    Guid CommandId,
    Guid SessionId,
    string SalesmanName,
    int Seq,
    string Type,
    string DocNo,
    string ErrorCode,
    string ErrorMessage,
    string ReceivedAt
);
