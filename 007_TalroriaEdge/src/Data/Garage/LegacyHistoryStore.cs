/*
 * Writes imported legacy garage jobs into the history tables and soft-deletes them again,
 * filtering every statement by company. InsertAsync inserts the parent row, takes the id it
 * returns and then bulk-inserts the job's lines against that id. RollBackAsync marks the lines and
 * then the parent as deleted. Each method passes its optional transaction straight to Dapper, so a
 * caller that needs parent and lines to commit or fail together must supply one. PlateOfAsync
 * looks up the display text of a vehicle.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// The legacy-history import: one <c>garage_history_legacy</c> row per
/// imported job plus its lines.  Inserts RETURN the new id.
/// Parameterised throughout.
/// </summary>
internal static class LegacyHistoryStore
{
    // =================================================================
    // Parent row.
    // =================================================================

    internal static async Task<Guid> InsertAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        Guid batchId, string scope, string sourceKey, Guid vehicleId,
        string plateDisplay, Guid? partyId, Guid? insurerPartyId,
        string currency, LegacyJobWrite w, Guid userId, CancellationToken ct)
    {
        // The visit date is cast to a date inside the SQL, and the nullable timestamps are sent as
        // UTC DateTime values or null.
        const string sql = """
            INSERT INTO garage_history_legacy (company_id, garage_import_batch_id, source_scope, source_key, legacy_no, visit_date,
                vehicle_in_at, delivered_at, garage_vehicle_id, plate_display, party_id, party_name, insurer_party_id, insurer_name,
                claim_no, lpo_no, police_report, advisor_name, odometer, fuel_text, complaints, recommendations, work_summary,
                old_status, state_group, is_repeat_work, on_hold, vehicle_in_garage, invoice_nos, currency, amount_net, amount_vat,
                amount_total, estimated_amount, approved_amount, payment_status, updated_by)
            VALUES (@C, @B, @Scope, @Key, @LegacyNo, @VisitDate::date, @VehicleInAt, @DeliveredAt, @Vehicle, @Plate, @Party, @PartyName,
                @Insurer, @InsurerName, @ClaimNo, @LpoNo, @PoliceReport, @AdvisorName, @Odometer, @FuelText, @Complaints, @Recommendations,
                @WorkSummary, @OldStatus, @StateGroup, @Repeat, @OnHold, @InGarage, @InvoiceNos, @Currency, @Net, @Vat, @Total, @Estimated,
                @Approved, @Payment, @U)
            RETURNING id
            """;

        // ExecuteScalarAsync reads the single value from RETURNING id, which becomes the parent
        // key for the lines and the method's result.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(sql,
            new
            {
                C = companyId, B = batchId, Scope = scope, Key = sourceKey,
                LegacyNo = w.LegacyNo, VisitDate = ImportCells.Iso(w.VisitDate),
                VehicleInAt = w.VehicleInAt?.UtcDateTime, DeliveredAt = w.DeliveredAt?.UtcDateTime,
                Vehicle = vehicleId, Plate = plateDisplay,
                Party = partyId, PartyName = w.PartyName,
                Insurer = insurerPartyId, InsurerName = w.InsurerName,
                ClaimNo = w.ClaimNo, LpoNo = w.LpoNo, PoliceReport = w.PoliceReport,
                AdvisorName = w.AdvisorName, Odometer = w.Odometer, FuelText = w.FuelText,
                Complaints = w.Complaints, Recommendations = w.Recommendations,
                WorkSummary = w.WorkSummary, OldStatus = w.OldStatus,
                StateGroup = w.StateGroup, Repeat = w.IsRepeatWork,
                OnHold = w.OnHold, InGarage = w.VehicleInGarage,
                InvoiceNos = w.InvoiceNos, Currency = currency,
                Net = w.AmountNet, Vat = w.AmountVat, Total = w.AmountTotal,
                Estimated = w.EstimatedAmount, Approved = w.ApprovedAmount,
                Payment = w.PaymentStatus,
                U = userId
            }, tx, cancellationToken: ct));

        // A job with no lines skips the second statement, so it costs only one round trip.
        if (w.Lines.Count > 0)
        {
            // unnest walks the seven arrays side by side, so element i of each array forms line i;
            // for example, two lines numbered 1 and 2 yield two rows with n = 1 and n = 2, both
            // tied to the parent id @H.
            const string lineSql = """
                INSERT INTO garage_history_legacy_line (company_id, garage_history_legacy_id, line_no, line_source, item_type, description,
                                                        qty, rate, amount, updated_by)
                SELECT @C, @H, l.n, l.s, l.t, l.d, l.q, l.r, l.a, @U
                FROM unnest(@Nos::int[], @Sources::text[], @Types::text[], @Descs::text[], @Qtys::numeric[], @Rates::numeric[],
                            @Amounts::numeric[]) AS l(n, s, t, d, q, r, a)
                """;
            // Every array is projected from w.Lines in the same order, which keeps each quantity,
            // rate and amount in the same position as its own line number.
            await conn.ExecuteAsync(new CommandDefinition(lineSql, new
            {
                C = companyId, H = id, U = userId,
                Nos = w.Lines.Select(l => l.LineNo).ToArray(),
                Sources = w.Lines.Select(l => l.LineSource).ToArray(),
                Types = w.Lines.Select(l => l.ItemType).ToArray(),
                Descs = w.Lines.Select(l => l.Description).ToArray(),
                Qtys = w.Lines.Select(l => l.Qty).ToArray(),
                Rates = w.Lines.Select(l => l.Rate).ToArray(),
                Amounts = w.Lines.Select(l => l.Amount).ToArray()
            }, tx, cancellationToken: ct));
        }
        return id;
    }

    internal static async Task<bool> RollBackAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid id,
        Guid userId, CancellationToken ct)
    {
        // Lines are marked first and the parent second; the NOT is_deleted filter leaves rows that
        // are already deleted unchanged.
        const string lines = """
            UPDATE garage_history_legacy_line SET is_deleted = true, updated_by = @U
            WHERE garage_history_legacy_id = @Id AND company_id = @C AND NOT is_deleted
            """;
        await conn.ExecuteAsync(new CommandDefinition(lines,
            new { Id = id, C = companyId, U = userId }, tx, cancellationToken: ct));

        // The parent also records when the rollback happened and who did it, separately from
        // updated_by.
        const string parent = """
            UPDATE garage_history_legacy SET is_deleted = true, rolled_back_at = now(), rolled_back_by = @U, updated_by = @U
            WHERE id = @Id AND company_id = @C AND NOT is_deleted
            """;
        var rows = await conn.ExecuteAsync(new CommandDefinition(parent,
            new { Id = id, C = companyId, U = userId }, tx, cancellationToken: ct));
        // Only the parent update is counted, so the result is true when a live parent row of this
        // company was marked, and false when the id is unknown or was already rolled back.
        return rows > 0;
    }

    /// <summary>
    /// Falls back from plate_display to primary_ref to code, taking the first that is not null; the
    /// result is null when no vehicle of this company has that id.
    /// </summary>
    internal static Task<string?> PlateOfAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid vehicleId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT COALESCE(plate_display, primary_ref, code) FROM garage_vehicle WHERE id = @Id AND company_id = @C",
            new { Id = vehicleId, C = companyId }, tx, cancellationToken: ct));
}
