/*
 * Handles a card accrual request for one merchant. It validates the body and scope, accepts either
 * of two entitlements, and derives a seven-day window and an effective date. Under a per-merchant
 * lock it then builds a settlement batch of person rows and place rows from the settled counts.
 * The batch goes through the posting engine: on Accepted or Updated the ledger captures the cost,
 * otherwise funds are held. In both cases the bridge inbox is upserted in the same transaction,
 * and the card_accrual_jobs row is then updated. Idempotency keys are built only from the window
 * bounds, partner, merchant and student (plus the integration code for place rows), so
 * resubmitting the same inputs yields the same keys.
 */
using Dapper;
using Npgsql;
using System.Security.Cryptography;
using Talroria.Contracts;
using Talroria.Edge.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api
{
    public static partial class CardSettlementsApi
    {
        /// <summary>
        /// Validates input, resolves the window, takes the merchant lock, enqueues pool state,
        /// builds and posts the batch, then records the outcome in the ledger, the inbox and the
        /// job row. Posting failure still returns HTTP 200, with ok=false.
        /// </summary>
        public static async Task<IResult> AccrueAsync(
            Talroria.Contracts.IEntitlements ent,
            AccrualRequest? req,
            Microsoft.Extensions.Configuration.IConfiguration cfg,
            RequestScope? scope,
            CancellationToken ct,
            NpgsqlDataSource db,
            IPostingEngine posting,
            IAuditWriter audit)
        {
            // A null body or scope is rejected with 400 and a JSON error code before any
            // entitlement or database work.
            if (req is null) return Results.BadRequest(new { error = "missing_body" });
            if (scope is null) return Results.BadRequest(new { error = "missing_scope" });
            // Results.Problem with no status gives a 500 problem response, not a 400.
            if (scope.PartnerId is null || scope.MerchantId is null) return Results.Problem("scope_incomplete");

            var partnerId = scope.PartnerId.Value;
            var merchantId = scope.MerchantId.Value;

            // Allow either key to authorize. Prefer Accrue, fall back to Bridge.
            if (!ent.Allow(scope.Code, EntitlementKeys.CardAccrue) &&
                !ent.Allow(scope.Code, EntitlementKeys.CardBridge))
            {
                // The 403 is returned only when both keys are denied for scope.Code.
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }


            // If neither concrete nor from is provided => that's "one week ago", Monday..Sunday.
            // If from is provided and concrete is not => from..from+6.
            // If concrete is provided and from is not => concrete-6..concrete.
            DateOnly msgWeekConcrete = req.MsgWeekConcrete ?? ResolveMsgWeek(req.MsgWeekFrom);

            // The window is inclusive and seven days long: if the concrete day is a Sunday,
            // toPerson is the Monday six days earlier.
            DateOnly toPerson = msgWeekConcrete.AddDays(-6);
            DateOnly toPlace = msgWeekConcrete;

            // With no EffectiveDate, noon UTC on the last window day is used. A supplied string is
            // parsed with the current culture; a value without an offset is treated as local time
            // before conversion, and an unparseable one throws a FormatException that is not
            // caught here.
            var effective = string.IsNullOrWhiteSpace(req.EffectiveDate)
                ? toPlace.ToDateTime(new TimeOnly(12, 0, 0), DateTimeKind.Utc)
                : DateTime.Parse(req.EffectiveDate!).ToUniversalTime();

            var fees = await GetMerchantFeeSettingsAsync(db, merchantId, ct);
            var profile = MerchantFeeProfileParser.Parse(fees.fees_json);

            // gross is the rounded request total. It feeds the fallback ext_ref and
            // total_cost_stars in the response, independently of the cost the posting engine
            // returns.
            var gross = BigMath.RoundCents(BigMath.RoundCents(req.TotalCardAmountStars, 2));

            // Критично: некорректный SettledCounts должен падать (не проглатываться).
            // Это защищает от будущих поломок DTO/контракта и делает поведение явным.
            if (string.IsNullOrWhiteSpace(req.SettledCounts))
                return Results.BadRequest(new { error = "settledcounts_required" });

            // Only the "transitions" and "recipients" properties are read; a missing property
            // counts as 0, while a present non-integer value makes GetInt32 throw.
            var settledCountsEl = ParseJsonElementOrThrow(
                req.SettledCounts,
                onInvalidJson: _ => Results.BadRequest(new { error = "bad_settledcounts_json" }));

            var breakdown = new
            {
                transitions_count = settledCountsEl.TryGetProperty("transitions", out var t) ? t.GetInt32() : 0,
                recipients_count = settledCountsEl.TryGetProperty("recipients", out var r) ? r.GetInt32() : 0,
                total_card_amount = gross,
                calc_profile = profile,
                source = req.Source ?? "card_settlements_aggregated",
                ext_ref = req.ExternalRef ?? $"wk:{toPerson:yyyy-MM-dd}:{toPlace:yyyy-MM-dd}:{gross}",
                persons_list = Array.Empty<object>(),
                places_list = Array.Empty<object>(),
            };

            // advisory lock “на мерчанта”
            await using var lockConn = await db.OpenConnectionAsync(ct);
            // The key depends only on the merchant, so concurrent accruals for one merchant
            // serialize, while different merchants proceed in parallel.
            var rk = EdgeActionKey.Of($"accrue|{merchantId}");
            // The lock lives on its own connection, and both are disposed only when the method
            // returns, so the lock covers enqueueing, posting and the job updates. Waiting more
            // than ten seconds returns "busy" as a 500 problem.
            using var _lk = await ActionLock.TryAcquireAsync(lockConn, rk, TimeSpan.FromSeconds(10), ct);
            if (_lk is null)
            {
                return Results.Problem("busy");
            }

            // All batch, ledger and job work uses this second connection, leaving lockConn
            // dedicated to the lock.
            await using var conn = await db.OpenConnectionAsync(ct);

            // ТЗ поля/пул/сортировка
            var settledCounts = InitSettledCountsFromRequest(req);
            // Both calls run under the merchant lock, and the second returns the external ref used
            // below to key the batch and to match the job row.
            var (lastRecipientId, lastRecipientContact) = await FetchLastRecipientAsync(conn, ct);

            var (batchId, batchExternalRef) = await EnqueuePoolStateAsync(
                conn,
                fees,
                profile,
                toPerson,
                toPlace,
                settledCounts,
                lastRecipientId,
                lastRecipientContact,
                ct);


            var totalReward = 0m;
            var postings = new List<object>();

            // The later job UPDATEs match on both batch.ExternalRef and batchExternalRef, so the
            // batch must be created with the ref returned by EnqueuePoolStateAsync.
            var batch = new SubmitBatch(batchExternalRef);

            // 3) persons/places — строки строим “как есть”
            // 4) для каждого person: rewards=0, toRecipient=true
            foreach (var e in settledCounts)
            {
                // This string is reused as the counter key, the recipient ref, the row ext_ref and
                // the last segment of the idempotency key.
                var key = e.delivered_student_id.ToString();

                UsageExtensions.IncrementCounter(key, 0, profile.MultiUserMessageCostPercents);

                var perBreakdown = BigMath.EnsureJsonElement(new
                {
                    kind = "message",
                    recipient_external_ref = key,
                    measure = "base",
                    volume = 0,
                    base_cost = 0,
                    sequence_number = 0,
                    round_cost = 0,
                    tax_value = 0,
                    cost = 0
                });

                var breakdownEl = BigMath.EnsureJsonElement(new
                {
                    key_recipient_id = key,
                    rewards_processed = 0,
                    to_recipient = true
                });

                postings.Add(new
                {
                    person_id = e.delivered_student_id,
                    contact = e.email,
                    rewards = 0,
                    amount = 0,
                    negative = false,
                    description = "Toolchain for People. One week",
                    counter_key = key,
                    modifier = profile.MultiUserMessageCostPercents,
                    complex_breakdown_json = breakdownEl,
                    prepared_job_id = req.PreparedJobId,
                });

                // Person rows carry amount 0 and toRecipient=true. Their idempotency key has the
                // form std:wk:<start>:<end>:<partner>:<merchant>:<student>, so the same student in
                // the same window always produces the same key.
                batch.Add(
                    kind: "person",
                    ext_ref: key,
                    amount: 0m,
                    currency: "STARS",
                    effective_date: effective,
                    attribution: null,
                    breakdown: perBreakdown,
                    idempotency_key: $"std:wk:{toPerson:yyyy-MM-dd}:{toPlace:yyyy-MM-dd}:{partnerId}:{merchantId}:{key}",
                    order_ref: null,
                    handling: "normal",
                    dispatchNow: false,
                    description: "Toolchain for People. One week",
                    complexBreakdown: new
                    {
                        message_seq_cost = 0,
                        message_cost_wo_nds = 0,
                        message_cost_nds_amount = 0,
                        message_cost_total = 0
                    },
                    preparedJobId: req.PreparedJobId,
                    contact: e.email,
                    toRecipient: true
                );
            }

            // Walking the list backwards appends place rows in reverse order of the settled
            // counts, and all of them come after every person row.
            for (int i = settledCounts.Count - 1; i >= 0; i--)
            {
                var breakdown_places = new
                {
                    // ключ берётся из settledCounts (delivered_student_id)
                    key_recipient_id = settledCounts[i].delivered_student_id.ToString(),
                    rewards_processed = totalReward
                };

                // The place idempotency key extends the person key with integration_code. One
                // student with two integration codes gets two distinct keys, while a repeated
                // student and code pair repeats its key. For a fractional PlaceReserveSharePercent
                // such as 0.25, the rule key embeds 1 minus it, giving owner_pct0.75, formatted by
                // the current culture.
                batch.Add(
                    kind: "place",
                    ext_ref: settledCounts[i].integration_code,
                    amount: BigMath.RoundCents(totalReward),
                    currency: "STARS",
                    effective_date: effective,
                    attribution: null,
                    breakdown: breakdown_places,
                    idempotency_key: $"std:wk:{toPerson:yyyy-MM-dd}:{toPlace:yyyy-MM-dd}:{partnerId}:{merchantId}:{settledCounts[i].delivered_student_id}:{settledCounts[i].integration_code}",
                    order_ref: null,
                    handling: "normal",
                    dispatchNow: false,
                    description: $"Accrual for event {settledCounts[i].integration_code} ({settledCounts[i].company_name})",
                    complexBreakdown: new
                    {
                        message_seq_cost = BigMath.RoundCents(settledCounts[i].recipients_sum),
                        message_cost_wo_nds = BigMath.RoundCents(settledCounts[i].recipients_amount),
                        message_cost_nds_amount = 0,
                        message_cost_total = 0
                    },
                    ruleKey: $"revshare:owner_pct{1 - profile.PlaceReserveSharePercent}",
                    target: "owner",
                    businessOwnerId: scope.BusinessOwnerId,
                    performerOwnerId: null
                );
            }

            // 1) создаём settlement batch через существующий PostingEngine (идемпотентен на уровне ext_ref)
            var batchRes = await posting.ProcessBatchAsync(
                conn,
                partnerId,
                merchantId,
                batch,
                resolver: new NullScopeResolver(),
                ct: ct);

            // допускаем Updated тоже (ретраи/восстановления)
            if (batchRes.State is not ("Accepted" or "Updated"))
            {
                await using (var tx = await conn.BeginTransactionAsync(ct))
                {
                    try
                    {
                        // The hold and the inbox upsert share one transaction, so either both
                        // persist or neither does.
                        await BridgeLedger.HoldAsync(conn, tx, batchRes.BatchId, partnerId, merchantId, ct);
                        await BridgeInBox.UpsertAsync(conn, tx, batchRes, ct);
                        await tx.CommitAsync(ct);
                    }
                    catch
                    {
                        // The rollback undoes the hold and the upsert together, and the exception
                        // is rethrown, so the job row below is not touched.
                        await tx.RollbackAsync(ct);
                        throw;
                    }
                }

                // Важно: не затирать batch_id (иначе retry_settlement потеряет batch_id).
                await conn.ExecuteAsync(@"
                    UPDATE card_accrual_jobs
                    SET
                        state='HELD_FUNDS',
                        last_error=@Err,
                        updated_at=now(),
                        batch_id=COALESCE(batch_id, @Bid)
                    WHERE batch_ext_ref=@Ref
                      AND merchant_id=@Mid
                      AND external_ref=@Ext;",
                    new
                    {
                        Ref = batch.ExternalRef,
                        Mid = merchantId,
                        Ext = batchExternalRef,
                        Bid = batchRes.BatchId,
                        Err = $"post_failed:{batchRes.State}:{batchRes.Code}"
                    });

                // Before this, the job row is set to HELD_FUNDS with last_error
                // "post_failed:<State>:<Code>". That update runs after the commit and outside the
                // transaction, and COALESCE keeps any existing batch_id. Callers must check ok,
                // because the status is still 200; reason prefers the engine's Code and falls back
                // to State.
                return Results.Ok(new
                {
                    ok = false,
                    code = "POST_FAILED",
                    reason = batchRes.Code ?? batchRes.State
                });
            }

            // Only Accepted or Updated reach this point. The ledger captures batchRes.Cost and the
            // inbox is upserted atomically, after which the job row moves to APPLIED with
            // last_error cleared.
            await using (var tx = await conn.BeginTransactionAsync(ct))
            {
                try
                {
                    await BridgeLedger.CaptureAsync(conn, tx, batchRes.BatchId, batchRes.Cost, ct);
                    await BridgeInBox.UpsertAsync(conn, tx, batchRes, ct);
                    await tx.CommitAsync(ct);
                }
                catch
                {
                    await tx.RollbackAsync(ct);
                    throw;
                }
            }

            // Важно: не затирать batch_id (иначе retry_settlement потеряет batch_id).
            await conn.ExecuteAsync(@"
                UPDATE card_accrual_jobs
                SET
                    state='APPLIED',
                    last_error=NULL,
                    updated_at=now(),
                    batch_id=COALESCE(batch_id, @Bid)
                WHERE batch_ext_ref=@Ref
                  AND merchant_id=@Mid
                  AND external_ref=@Ext;",
                new
                {
                    Ref = batch.ExternalRef,
                    Mid = merchantId,
                    Ext = batchExternalRef,
                    Bid = batchRes.BatchId
                });

            // The transition, person and place counts all equal settledCounts.Count.
            // total_cost_stars reports gross from the request, not batchRes.Cost.
            return Results.Ok(new
            {
                ok = true,
                batch,
                batch_external_ref = batch.ExternalRef,
                total_cost_stars = gross,
                total_reward_stars = BigMath.RoundCents(totalReward),
                transitions_count = settledCounts.Count,
                persons_count = settledCounts.Count,
                places_count = settledCounts.Count,
                transitions_ext_refs = Array.Empty<object>(),
                recipients_ext_refs = Array.Empty<object>()
            });
        }

        /// <summary>
        /// Parameter names mirror snake_case columns such as external_ref so Dapper can map rows by
        /// name.
        /// </summary>
        private record BridgeInboxRow(long Id, string External_Ref, string Kind, string Payload_Json, DateTimeOffset Effective_Date, string? Contact, bool To_Recipient);
        /// <summary>
        /// The field names match the members read in the accrual loops, including
        /// delivered_student_id, integration_code and the two recipients amounts.
        /// </summary>
        private record SettledCountEntry(
      string delivered_student_id,
      string integration_code,
      decimal recipients_amount,
      decimal recipients_sum,
      string professions,
      string company_name,
      string email);

        /// <summary>
        /// As a readonly record struct it has value equality over all five fields.
        /// </summary>
        private readonly record struct PersonAgg(
            Guid StudentId,
            int Accepted,
            int Rejected,
            string Contact,
            decimal BaseGross
        );
        /// <summary>
        /// A readonly record struct pairing a student id with a contact string, compared by value.
        /// </summary>
        private readonly record struct PoolRow(Guid StudentId, string Contact);

    }
}
