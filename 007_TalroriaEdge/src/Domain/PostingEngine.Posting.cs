/*
 * Prices provisional stock issues once the real purchase arrives, and checks or prices issues that
 * run ahead of stock. After a receipt, SettleAfterReceiptAsync reads what earlier SETTLE rows
 * already charged to each receipt line and loads the open slices per item or per item and
 * warehouse. It passes them to BuildPlanWithSerialsAsync, which matches serial units by serial
 * number and leaves the rest to the FIFO plan. ExecuteSettlementPlanAsync then posts the chunks.
 * The balance and layer caches are passed in by the caller and reused across calls, so stock moves
 * within one transaction see earlier changes. EnsureIssueCoveredAsync and ApplyProvisionalOutAsync
 * are issue-side helpers that measure available stock the same way.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
	/// <summary>
	/// Splits candidate settlements across serial boundaries: a slice of a serial unit settles
	/// against the receipt line that carries that unit's serial number, so a slice is never
	/// chunked across two units; the serial-less slices keep the whole-item FIFO plan.
	/// </summary>
	private static async Task<List<SettleChunk>> BuildPlanWithSerialsAsync(NpgsqlConnection conn,
		NpgsqlTransaction tx, IReadOnlyList<OpenSlice> slices, IReadOnlyList<ReceiptLineState> lines,
		string basis, CancellationToken ct)
	{
		// Each slice takes exactly one route: slices with a serial unit are matched by serial
		// number, all others go to the FIFO plan.
		List<OpenSlice> serialSlices = slices.Where(static s => s.SerialUnitId.HasValue).ToList();
		List<OpenSlice> plain = slices.Where(static s => !s.SerialUnitId.HasValue).ToList();
		List<SettleChunk> chunks = new List<SettleChunk>();
		// A new list, so the caller's lines are never changed; entries are replaced with updated
		// copies as serial chunks draw from them.
		List<ReceiptLineState> state = lines.ToList();

		// Serial units: settle each slice from its own unit's pool first, oldest unit first
		// (the slices arrive oldest-slice-first, and GroupBy keeps that order per unit).
		if (serialSlices.Count > 0 && lines.Any(static l => l.SerialNos.Count > 0))
		{
			// A single query fetches every serial number needed, rather than one query per slice.
			Dictionary<Guid, string> serialNos = (await conn.QueryAsync<(Guid Id, string No)>(new CommandDefinition(
				"SELECT id AS Id, serial_no AS No FROM serial_unit WHERE id = ANY(@Ids)",
				new { Ids = serialSlices.Select(static s => s.SerialUnitId!.Value).ToArray() },
				tx, cancellationToken: ct))).ToDictionary(static x => x.Id, static x => x.No);
			foreach (OpenSlice slice in serialSlices)
			{
				// A unit without a known serial number, or one no receipt line carries,
				// stays open.
				if (!serialNos.TryGetValue(slice.SerialUnitId!.Value, out string? no))
				{
					continue;
				}
				// The first receipt line carrying the serial wins; FindIndex returns -1 when no
				// line carries it.
				int h = state.FindIndex(l => l.HasSerial(no));
				if (h < 0)
				{
					continue;
				}
				ReceiptLineState line = state[h];
				// The line's running settled quantity and value go in, so several draws on one
				// line are each priced from what is left of it.
				decimal value = CostingEngine.ChunkValue(line.Value, line.Qty, line.SettledQty, slice.OpenQty, line.SettledValue);
				// The whole open quantity of a serial slice settles in one chunk, so a unit is
				// never split across lines.
				chunks.Add(new SettleChunk(slice, line, slice.OpenQty, slice.OpenProv, value));
				// Recording the draw here means later serial slices and the FIFO plan at the end
				// start from what this line has left.
				state[h] = line with
				{
					SettledQty = line.SettledQty + slice.OpenQty,
					SettledValue = line.SettledValue + value,
				};
			}
		}

		// Plain slices are planned last, against the state the serial pass left behind.
		chunks.AddRange(BuildSettlementPlan(plain, state, basis));
		return chunks;
	}

	/// <summary>
	/// AUTO + MATCHED only: after a receipt posted, settles the open provisional slices of its
	/// items against the receipt's own lines (minus what earlier SETTLE rows already charged to
	/// each line) and posts the resulting true-ups.
	/// </summary>
	private async Task SettleAfterReceiptAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
		TrueUpCtx ctx, IReadOnlyList<ReceiptCandidate> candidates,
		Dictionary<Guid, CostingEngine.ItemBalance> balances,
		Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerBalances,
		Guid userId, DateTime ts, CancellationToken ct)
	{
		// With no candidates, or any setting other than AUTO settlement on the MATCHED basis,
		// nothing is read or written.
		if (candidates.Count == 0 || ctx.Settle != "AUTO" || ctx.Basis != "MATCHED")
		{
			return;
		}

		// Skip the ledger read while there is nothing to settle.
		if (!await TrueUpLedgerHasRowsAsync(conn, tx, ctx, doc.CompanyId, ct))
		{
			return;
		}

		// Chunks already written against this receipt's lines (a repost): charged per line.
		Dictionary<Guid, (decimal Qty, decimal Value)> settled = (await conn.QueryAsync<(Guid LineId, decimal Qty, decimal Value)>(new CommandDefinition(
			@"SELECT receipt_doc_line_id AS LineId, -SUM(qty_delta) AS Qty, SUM(COALESCE(actual_value, 0)) AS Value
FROM cost_trueup_ledger
WHERE receipt_doc_id = @DocId AND kind = 'SETTLE' AND NOT is_deleted
GROUP BY receipt_doc_line_id",
			new { DocId = doc.Id }, tx, cancellationToken: ct)))
			.ToDictionary(static x => x.LineId, static x => (x.Qty, x.Value));

		// One settlement scope per item, or per (item, warehouse) pool for a layer-costed
		// line — layer costs live per warehouse.
		List<SettleChunk> plan = new List<SettleChunk>();
		// Guid.Empty in the key marks an item-wide scope and is turned into a null warehouse when
		// the slices are loaded.
		foreach (IGrouping<(Guid, Guid), ReceiptCandidate> group in candidates.GroupBy(static c =>
			IsLayerCost(c.Method) ? (c.ItemId, c.WarehouseId) : (c.ItemId, Guid.Empty)))
		{
			List<OpenSlice> slices = await LoadOpenSlicesAsync(conn, tx, doc.CompanyId,
				group.Key.Item1, group.Key.Item2 == Guid.Empty ? null : group.Key.Item2, ct);
			// FIFO across warehouses: a unit whose sale came from ANOTHER warehouse is still
			// this item's oldest provisional unit when it is bought back here. Those slices
			// join the pool — otherwise FIFO would reach past them onto younger units of
			// this warehouse.
			if (group.Key.Item2 != Guid.Empty && group.Any(static c => c.Line.SerialNos is { Count: > 0 }))
			{
				// Only serial slices from other warehouses are added, so this warehouse's own
				// slices are not loaded twice.
				slices.AddRange((await LoadOpenSlicesAsync(conn, tx, doc.CompanyId, group.Key.Item1, null, ct))
					.Where(s => s.SerialUnitId.HasValue && s.WarehouseId != group.Key.Item2));
			}
			if (slices.Count == 0)
			{
				continue;
			}
			// Each line starts from its prior settled quantity and value, or 0 for a line with no
			// earlier SETTLE rows.
			List<ReceiptLineState> lines = group.Select(c => new ReceiptLineState(
					c.Line.LineId, doc.Id, doc.DocNo, doc.DocDate, c.ItemId, c.WarehouseId,
					c.Method, c.Move.QtyIn, c.Move.ValueDelta,
					settled.TryGetValue(c.Line.LineId, out (decimal Qty, decimal Value) s) ? s.Qty : 0,
					settled.TryGetValue(c.Line.LineId, out s) ? s.Value : 0,
					c.Line.SerialNos))
				.ToList();
			plan.AddRange(await BuildPlanWithSerialsAsync(conn, tx, slices, lines,
				"MATCHED", ct));
		}

		// All scopes are posted in one call, so the account map is loaded only once.
		await ExecuteSettlementPlanAsync(conn, tx, doc.CompanyId, doc.BaseCurrency, plan,
			balances, layerBalances, userId, ts, ct);
	}

	/// <summary>
	/// Posts one cost true-up (CTU) document per (receipt, sale) pair: its lines, the SETTLE
	/// ledger rows, the stock corrections, a balanced journal, and the refreshed sale line costs.
	/// </summary>
	private async Task ExecuteSettlementPlanAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
		string baseCurrency, IReadOnlyList<SettleChunk> plan,
		Dictionary<Guid, CostingEngine.ItemBalance> balances,
		Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerBalances,
		Guid userId, DateTime ts, CancellationToken ct)
	{
		if (plan.Count == 0)
		{
			return;
		}
		IReadOnlyDictionary<string, AccountRef> accounts = await _gl.LoadAccountsAsync(conn, tx, companyId, ct);

		// One CTU per receipt and sale pair: a receipt settling units of two sales produces two
		// CTU documents.
		foreach (IGrouping<(Guid receiptDocId, Guid saleDocId), SettleChunk> pair in plan
			.GroupBy(c => (c.Line.DocId, c.Slice.SaleDocId)))
		{
			List<SettleChunk> chunks = pair.ToList();
			SettleChunk first = chunks[0];
			// The pair's total delta becomes the CTU amount and the COGS delta of its journal.
			decimal delta = chunks.Sum(static c => c.Delta);
			// The CTU date is the receipt's date, while its branch, warehouse and sale date come
			// from the first chunk.
			DateTime pairDate = first.Line.DocDate;

			(Guid ctuId, string ctuNo, DocHeader ctu) = await CreateCtuDocAsync(conn, tx, companyId, baseCurrency,
				first.Slice.SaleBranchId, first.Slice.WarehouseId, first.Slice.SaleDocDate, pairDate, delta,
				first.Line.DocId,
				new
				{
					system = true,
					source = "COST_TRUEUP",
					saleDocId = first.Slice.SaleDocId,
					saleDocNo = first.Slice.SaleDocNo,
					receiptDocId = first.Line.DocId,
					receiptDocNo = first.Line.DocNo,
				},
				userId, ts, ct);

			int lineNo = 0;
			foreach (SettleChunk c in chunks)
			{
				// Both rate and cost_at_post carry the actual rate; ref_line_id ties the line to
				// the sale line, and extra keeps the provisional and actual figures.
				Guid ctuLineId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
					@"INSERT INTO doc_line (doc_id, line_no, item_id, qty, factor, rate, line_total, warehouse_id, ref_line_id,
                      cost_at_post, extra, updated_by)
VALUES (@DocId, @LineNo, @ItemId, @Qty, 1, @Rate, @Delta, @WarehouseId, @SaleLineId, @Rate, @Extra::jsonb, @UserId)
RETURNING id",
					new
					{
						DocId = ctuId,
						LineNo = ++lineNo,
						c.Slice.ItemId,
						c.Qty,
						Rate = c.ActualRate,
						Delta = c.Delta,
						c.Slice.WarehouseId,
						SaleLineId = c.Slice.SaleDocLineId,
						Extra = JsonSerializer.Serialize(
							new
							{
								receiptDocLineId = c.Line.LineId,
								provRate = c.Slice.ProvRate,
								provValue = c.ProvValue,
								actualValue = c.ActualValue,
								delta = c.Delta,
							}),
						UserId = userId,
					}, tx, cancellationToken: ct));

				// The negated quantity and provisional value are the figures the repost query in
				// SettleAfterReceiptAsync later sums back.
				await InsertTrueUpRowAsync(conn, tx, companyId, "SETTLE", c.Slice.ItemId, c.Slice.WarehouseId,
					c.Slice.SaleDocId, c.Slice.SaleDocLineId, c.Line.DocId, c.Line.LineId, ctuId, null,
					c.Slice.SerialUnitId, -c.Qty, c.Slice.ProvRate, c.ActualRate, -c.ProvValue, c.ActualValue,
					c.Delta, c.Slice.LineBaseQty, false, ts, userId, ct);

				// A zero-delta chunk still gets its CTU line and ledger row but no stock
				// correction.
				if (c.Delta != 0)
				{
					// The cached balance is updated in place, so later chunks and documents in
					// this transaction see the correction.
					CostingEngine.ItemBalance bal = await BalanceAsync(balances, conn, tx, companyId, c.Slice.ItemId, ct);
					StockMove move = _costing.ApplySettlement(bal, c.Delta, c.Qty, c.ActualRate, c.Line.DocId);
					await InsertStockRowAsync(conn, tx, ctu,
						ctuLineId, c.Slice.ItemId, c.Slice.WarehouseId, null, move, false, ts, userId, ct);
				}
			}

			// A stock write-off (ADJ) offsets against the expense account its line names, or
			// the generic Expense account; every other source uses the CTU journal mapping.
			List<GlRow> gl;
			if (first.Slice.SaleDocType == "ADJ")
			{
				gl = await BuildIssueTrueUpGlAsync(conn, tx, companyId, accounts,
					chunks.Select(static c => (c.Slice.SaleDocLineId, c.Delta)).ToList(), ct);
			}
			else
			{
				gl = _gl.Build("CTU", accounts, new GlContext(null, 0m, 0m, 0m, 0m, Array.Empty<PaymentLeg>(), delta, 0m, 0m));
			}
			// An unbalanced journal throws before any journal row of this CTU is written.
			if (gl.Sum(static r => r.Debit) != gl.Sum(static r => r.Credit))
			{
				throw new TalroriaPostingException("UNBALANCED", $"Σdebit != Σcredit posting CTU {ctuNo}.");
			}
			// Entry numbers restart at 1 for each CTU.
			int entryNo = 1;
			foreach (GlRow g in gl)
			{
				await InsertGlRowAsync(conn, tx, ctu,
					entryNo++, g.AccountId, g.Debit, g.Credit, null,
					$"Cost true-up {ctuNo}: {first.Slice.SaleDocNo} / {first.Line.DocNo}",
					null, false, ts, userId, ct);
			}

			// Each sale line is refreshed once, with the sum of its chunks' deltas.
			foreach (IGrouping<Guid, SettleChunk> sale in chunks.GroupBy(static c => c.Slice.SaleDocLineId))
			{
				await RefreshSaleLineCostAsync(conn, tx, sale.Key, sale.Sum(static c => c.Delta), ts, userId, ct);
			}
		}
	}

	/// <summary>
	/// The journal of a stock write-off's true-up: each line's delta hits the account its
	/// extra.accountCode names (the generic Expense account without one) against Inventory,
	/// aggregated per account.
	/// </summary>
	private async Task<List<GlRow>> BuildIssueTrueUpGlAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
		Guid companyId, IReadOnlyDictionary<string, AccountRef> accounts,
		IReadOnlyList<(Guid SaleLineId, decimal Delta)> deltas, CancellationToken ct)
	{
		AccountRef inventory = GlMapper.Resolve(accounts, "Inventory");
		// Accounts by code are loaded lazily, only when the first line naming a code is reached.
		IReadOnlyDictionary<string, AccountRef>? byCode = null;
		List<(AccountRef Account, decimal Delta)> perAccount = new List<(AccountRef Account, decimal Delta)>();
		foreach ((Guid saleLineId, decimal delta) in deltas)
		{
			// Zero deltas are skipped before any database read.
			if (delta == 0)
			{
				continue;
			}
			// The code is trimmed and upper-cased; a blank value becomes NULL, which falls back to
			// Expense.
			string? code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
				"SELECT upper(NULLIF(trim(extra->>'accountCode'), '')) FROM doc_line WHERE id = @Id",
				new { Id = saleLineId }, tx, cancellationToken: ct));
			AccountRef offset;
			if (string.IsNullOrWhiteSpace(code))
			{
				offset = GlMapper.Resolve(accounts, "Expense");
			}
			else
			{
				byCode ??= await _gl.LoadAccountsByCodeAsync(conn, tx, companyId, ct);
				if (!byCode.TryGetValue(code, out offset!))
				{
					throw new TalroriaPostingException("ACCOUNT_CODE",
						$"accountCode '{code}' of the stock write-off is no longer an active posting account.");
				}
			}
			// Deltas are netted per account id: +5 and -2 to one account become a single +3.
			int h = perAccount.FindIndex(x => x.Account.Id == offset.Id);
			if (h >= 0)
			{
				perAccount[h] = (offset, perAccount[h].Delta + delta);
			}
			else
			{
				perAccount.Add((offset, delta));
			}
		}

		List<GlRow> gl = new List<GlRow>();
		foreach ((AccountRef account, decimal delta) in perAccount)
		{
			// An account whose deltas net to zero produces no rows.
			if (delta == 0)
			{
				continue;
			}
			decimal abs = Math.Abs(delta);
			const string note = "Cost true-up of a stock write-off";
			// A positive delta debits the offset account and credits Inventory, and a negative one
			// reverses them. Both use the absolute value, so every pair balances; -4 gives
			// Inventory Dr 4 and the account Cr 4.
			if (delta > 0)
			{
				gl.Add(new GlRow(account.Id, account.Code, abs, 0m, null, note));
				gl.Add(new GlRow(inventory.Id, inventory.Code, 0m, abs, null, note));
			}
			else
			{
				gl.Add(new GlRow(inventory.Id, inventory.Code, abs, 0m, null, note));
				gl.Add(new GlRow(account.Id, account.Code, 0m, abs, null, note));
			}
		}

		return gl;
	}

	/// <summary>
	/// Refuses an issue that needs more than is in stock: the open layers of that warehouse
	/// for a layer-costed item, otherwise the item's non-negative balance.
	/// </summary>
	private async Task EnsureIssueCoveredAsync(Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerCache,
		NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, Guid warehouseId, string method,
		CostingEngine.ItemBalance bal, CalcLine line, string what, CancellationToken ct)
	{
		bool layer = IsLayerCost(method);
		decimal inStock;
		if (layer)
		{
			List<CostingEngine.CostLayer> layers = await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct, true);
			// Only layers with positive quantity count, so negative layers never reduce the stock
			// found.
			inStock = layers.Where(static x => x.Qty > 0).Sum(static x => x.Qty);
		}
		else
		{
			// A negative item balance counts as zero stock.
			inStock = Math.Max(0m, bal.Qty);
		}
		// Needing 5 with 3 in stock throws; needing exactly 3 passes.
		if (line.BaseQty > inStock)
		{
			throw new TalroriaPostingException("NEGSTK_NOT_COVERED",
				$"Line {line.LineNo}: {what} needs {line.BaseQty:0.####} but only {inStock:0.####} are in stock{(layer ? " in that warehouse" : "")}. Selling before buying covers sales and stock write-offs only - "
				+ "enter the purchase (or opening stock) first, then post this document.");
		}
	}

	/// <summary>
	/// Issues stock that may run ahead of what is on hand: the uncovered part is priced at the
	/// provisional rate, and the resulting provisional slice goes to <paramref name="sliceOut"/>.
	/// </summary>
	private async Task<StockMove> ApplyProvisionalOutAsync(Dictionary<(Guid, Guid), List<CostingEngine.CostLayer>> layerCache,
		NpgsqlConnection conn, NpgsqlTransaction tx, TrueUpCtx ctx, Guid companyId, Guid itemId, Guid warehouseId,
		string method, CostingEngine.ItemBalance bal, decimal qty, CancellationToken ct,
		Action<CostingEngine.ProvisionalSlice> sliceOut)
	{
		List<CostingEngine.CostLayer>? layers = IsLayerCost(method)
			? await LayerBalanceAsync(layerCache, conn, tx, companyId, itemId, warehouseId, method, ct, true)
			: null;
		// Available stock is measured the same way as in EnsureIssueCoveredAsync.
		decimal available = layers == null
			? Math.Max(0m, bal.Qty)
			: layers.Where(static x => x.Qty > 0).Sum(static x => x.Qty);
		// The provisional rate is looked up only when the issue exceeds available stock; otherwise
		// 0 is passed. Issuing 5 with 3 available triggers the lookup.
		decimal provRate = qty > available
			? await ProvisionalRateAsync(conn, tx, ctx, companyId, itemId, ct)
			: 0m;

		CostingEngine.ProvisionalSlice slice;
		StockMove move = layers == null
			? _costing.ApplyOutProvisional(bal, qty, provRate, out slice)
			: _costing.ApplyLayerOutProvisional(bal, layers, qty, method, provRate, out slice);
		// The callback is always invoked, with whatever slice the costing step produced.
		sliceOut(slice);
		return move;
	}
}
