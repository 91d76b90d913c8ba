using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class VanApi
{
    /// <summary>
    /// Replays one offline command of a field session: the document is saved as a draft through the
    /// ordinary document screen (DocsApi.CreateDraftAsync) with the session's van warehouse, takes the
    /// reserved number the device printed on it (DocNumbering.ConsumeReservedAsync), and is submitted
    /// (DocsApi.SubmitDraftAsync). A command already seen answers DUPLICATE with its first outcome; a
    /// refused one stays a draft marked rejected and is listed for the back office (RejectedAsync).
    /// Every outcome is written to van_command_log once.
    /// </summary>
    private static async Task<VanCommandResultDto> ProcessCommandAsync(NpgsqlConnection conn, SessionRow s, VanCommandDto cmd,
        Guid companyId, Guid userId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        IPostingEngine posting, CancellationToken ct)
    {
        var hash = HashOf(cmd);
        var seen = await conn.QuerySingleOrDefaultAsync<(string Status, Guid? DocId, string? DocNo, string? Code, string? Message, string? Hash)?>(
            new CommandDefinition(
                """
                SELECT status, doc_id, doc_no, error_code, error_message, payload_hash
                FROM van_command_log WHERE command_id = @Id AND company_id = @CompanyId
                """, new { Id = cmd.CommandId, CompanyId = companyId }, cancellationToken: ct));
        if (seen is { } prior)
        {
            // The same id with other content is not a retry of that command.
            if (!string.Equals(prior.Hash, hash, StringComparison.Ordinal))
                return new VanCommandResultDto(cmd.CommandId, "REJECTED", null, null, "COMMAND_ID_REUSED",
                    "This command id was already used for a different document.");
            return new VanCommandResultDto(cmd.CommandId, "DUPLICATE", prior.DocId, prior.DocNo, prior.Code, prior.Message);
        }

        var type = (cmd.Type ?? "").Trim().ToUpperInvariant();
        async Task<VanCommandResultDto> RejectAsync(Guid? docId, string code, string message)
        {
            if (docId is { } d) await MarkDraftRejectedAsync(conn, d, code, message, ct);
            await LogAsync(conn, companyId, s.Id, cmd, type, "REJECTED", docId, cmd.DocNo, code, message, hash, userId, ct);
            return new VanCommandResultDto(cmd.CommandId, "REJECTED", docId, cmd.DocNo, code, message);
        }

        if (!CommandTypes.Contains(type))
            return await RejectAsync(null, "UNKNOWN_TYPE", $"A field session sends {string.Join(", ", CommandTypes)} documents, not '{cmd.Type}'.");
        if (s.Status != "OPEN")
            return await RejectAsync(null, "SESSION_" + s.Status, $"The session is {s.Status}.");
        if (string.IsNullOrWhiteSpace(cmd.DocNo) || cmd.Doc is null)
            return await RejectAsync(null, "INVALID_COMMAND", "The command carries no document or no document number.");

        // The van's own warehouse and branch, and the sale's business date when the device sent one.
        var doc = cmd.Doc with
        {
            WarehouseCode = s.WarehouseCode,
            BranchCode = string.IsNullOrWhiteSpace(cmd.Doc.BranchCode) ? s.BranchCode : cmd.Doc.BranchCode,
            Date = (cmd.BusinessTimestamp is { } ts ? BusinessDate(ts) : null) ?? cmd.Doc.Date,
            IdempotencyKey = null,
            ClientRef = null,
        };
        var draft = await DocsApi.CreateDraftAsync(type, doc, ent, db, scope, users, ct);
        if (ValueOf(draft) is not DocDraftResult created)
            return await RejectAsync(null, ErrorCodeOf(draft), ErrorMessageOf(draft));

        // The printed number must be one this session reserved and has not used; it replaces the
        // draft's temporary number, so posting keeps it.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            try
            {
                await Numbering.ConsumeReservedAsync(conn, tx, companyId, type, cmd.DocNo.Trim(), userId, ct);
            }
            catch (TalroriaPostingException ex)
            {
                await tx.RollbackAsync(ct);
                return await RejectAsync(created.Id, ex.Code, ex.Message);
            }
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET doc_no = @DocNo, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND status = 'DRAFT'",
                new { DocNo = cmd.DocNo.Trim(), UserId = userId, Id = created.Id, CompanyId = companyId }, tx, cancellationToken: ct));
            // Tagged with its session, which the day's close reads the cash movement by.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) || jsonb_strip_nulls(jsonb_build_object('source', 'VAN',
                    'vanSessionId', @SessionId, 'vanCommandId', @CommandId, 'reservedDocNo', @DocNo, 'businessTimestamp', @Ts))
                WHERE id = @Id AND company_id = @CompanyId
                """, new { SessionId = s.Id.ToString(), CommandId = cmd.CommandId.ToString(), DocNo = cmd.DocNo.Trim(),
                    Ts = cmd.BusinessTimestamp, Id = created.Id, CompanyId = companyId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        IResult submitted;
        try
        {
            submitted = await DocsApi.SubmitDraftAsync(created.Id, true, ent, db, scope, users, posting, ct);
        }
        catch (TalroriaPostingException ex)
        {
            return await RejectAsync(created.Id, ex.Code, ex.Message);
        }
        if (ValueOf(submitted) is not DocSubmitResult posted)
            return await RejectAsync(created.Id, ErrorCodeOf(submitted), ErrorMessageOf(submitted));

        await LogAsync(conn, companyId, s.Id, cmd, type, "POSTED", posted.DocId, posted.DocNo, null, null, hash, userId, ct);
        return new VanCommandResultDto(cmd.CommandId, "POSTED", posted.DocId, posted.DocNo, null, null);
    }
}
