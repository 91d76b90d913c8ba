using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;
using Talroria.Edge.Printing.Thermal;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The printer fleet and the raw print lane: test prints, label batches and receipts
/// are rendered on the edge and sent to the printer as raw commands, so a till printer
/// never needs a browser.
/// </summary>
internal static class PrintersApi
{
	/// <summary>The most labels (rows times copies) one job may hold.</summary>
	const int MaxLabels = 5000;

	/// <summary>
	/// How many labels a preview draws. It is a picture, not a print job, so a large
	/// import is not rasterised just to draw a pop-up.
	/// </summary>
	const int PreviewLabels = 3;

	public static void Map(RouteGroupBuilder api)
	{
		api.MapGet("/printers", GetAsync);
		api.MapPut("/printers", SaveAsync);
		api.MapGet("/printers/windows", WindowsPrinters);
		api.MapPost("/printers/test", TestAsync);
		api.MapPost("/print/labels", PrintLabelsAsync);
		api.MapPost("/docs/{id:guid}/print-raw", PrintDocAsync);
	}

	// -- Fleet -----------------------------------------------------------------------

	/// <summary>The saved printer fleet and default mapping.</summary>
	public static async Task<IResult> GetAsync(
		NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
	{
		var companyId = await scope.CompanyIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		var settings = await ThermalPrintService.LoadAsync(conn, companyId, ct);
		return Results.Ok(settings);
	}

	/// <summary>Validates and saves the whole fleet; returns the saved (sanitised) fleet.</summary>
	public static async Task<IResult> SaveAsync(
		PrinterSettings req, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
	{
		// A null body is refused before validation so Validate is never called on null.
		if (req is null) return ApiErrors.Validation("body is required.");

		var issues = req.Validate();
		if (issues.Count > 0) return ApiErrors.Validation(string.Join(" ", issues));

		var companyId = await scope.CompanyIdAsync(ct);
		var userId = await scope.UserIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);
		await ThermalPrintService.SaveAsync(conn, companyId, userId, req, ct);

		// The fleet is read back after saving so the response shows what was stored, not what was
		// sent.
		var saved = await ThermalPrintService.LoadAsync(conn, companyId, ct);
		return Results.Ok(saved);
	}

	/// <summary>
	/// The printers installed in Windows, for the manager's dropdown; <c>supported</c>
	/// is false when the edge does not run on Windows.
	/// </summary>
	public static IResult WindowsPrinters()
		=> Results.Ok(new { supported = OperatingSystem.IsWindows(), printers = WindowsSpooler.InstalledPrinters() });

	// -- Test and raw print -----------------------------------------------------------

	/// <summary>
	/// Renders a test receipt (ESC/POS) or test label for a printer profile and previews
	/// it; with <c>send</c> the same bytes also go to the printer. The body can carry an
	/// unsaved profile, so a person can test what they are still typing.
	/// </summary>
	public static async Task<IResult> TestAsync(
		TestRequest req, IRawPrintTransport transport, CancellationToken ct)
	{
		var profile = req?.Profile;
		if (profile is null) return ApiErrors.Validation("profile is required.");

		var issues = profile.Validate();
		if (issues.Count > 0) return ApiErrors.Validation(string.Join(" ", issues));

		// Only raw profiles have a command stream to encode; PDF and Windows-driver types are
		// turned away with a message naming how they print.
		if (!profile.IsRaw)
			return ApiErrors.Validation(profile.Type == "PDF"
				? "A PDF printer has no command stream to test."
				: "A Windows-driver printer prints through the browser; use the browser's print dialog to test it.");

		EncodeResult encoded;
		try
		{
			// Any type other than ESC/POS that passed the raw check is encoded as a one-copy test
			// label.
			encoded = profile.Type == "ESCPOS"
				? EscPosEncoder.Encode(ThermalPrintService.TestReceiptPlan(profile), profile, null)
				: ThermalPrintService.EncodeLabels(profile,
					[new LabelJob(ThermalPrintService.TestLabelPlan(profile), 1)]);
		}
		catch (ThermalEncodeException ex) { return ApiErrors.Validation(ex.Message); }

		// Always preview first; "send" only decides whether the same bytes also travel.
		var preview = ThermalPrintService.Preview(profile, encoded);
		// req cannot be null here because a null req leaves profile null and returns above.
		if (!req!.Send)
			return Results.Ok(new
			{
				sent = false,
				message = "Preview only - nothing was sent to the printer.",
				preview,
			});

		// The bytes sent are exactly the bytes that were previewed.
		var sent = await transport.SendAsync(profile, encoded.Bytes, "Talroria test print", ct);

		// A failed send is reported as a conflict carrying the transport's own detail, with no
		// audit entry.
		if (!sent.Succeeded)
			return ApiErrors.Conflict("PRINTER_UNREACHABLE", sent.Detail);

		return Results.Ok(new
		{
			sent = true,
			message = sent.Detail,
			preview,
		});
	}

	/// <summary>
	/// Render several row-bound records and ship them as one job. The page sends the
	/// records it has selected, each as its own payload, and one job comes back - so a
	/// roll printer prints them all continuously instead of once each.
	/// </summary>
	public static async Task<IResult> PrintLabelsAsync(
		PrintLabelsRequest req, Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
		IRawPrintTransport transport, IAuditWriter audit, CancellationToken ct)
	{
		var payloads = req?.Payloads;
		if (payloads is null || payloads.Count == 0)
			return ApiErrors.Validation("payloads must list at least one label.");

		// The feature gate runs after the cheap body check but before any database work.
		if (ApiErrors.FeatureGate(ent, Feature.PrintDesigner) is { } gate) return gate;

		// Zero or negative copies means one; anything above 999 is cut to 999 before the size
		// limit is checked.
		var copies = Math.Clamp(req!.Copies <= 0 ? 1 : req.Copies, 1, 999);
		// The product is computed in long so the check cannot overflow; with copies capped at 999,
		// e.g. 6 payloads x 999 copies = 5,994 labels is refused while 5 x 999 = 4,995 passes.
		if ((long)payloads.Count * copies > MaxLabels)
			return ApiErrors.Validation($"That is more than {MaxLabels:N0} labels in one job. Print them in smaller batches.");

		var companyId = await scope.CompanyIdAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);

		var settings = await ThermalPrintService.LoadAsync(conn, companyId, ct);
		var profile = settings.Find(req.PrinterId, label: true);
		if (profile is null)
			return ApiErrors.Conflict("NO_LABEL_PRINTER",
				"No label printer is set up. Add one in Settings > Printers and choose it as the default label printer.");

		// Find with label: true may still return a printer of another type, so the type is checked
		// separately.
		if (profile.Type is not ("TSPL" or "ZPL"))
			return ApiErrors.Conflict("NOT_A_LABEL_PRINTER",
				$"'{profile.Name}' is not a TSPL or ZPL label printer; labels print from the browser on it.");

		// The requested label template, else the company's or the built-in default.
		var layoutJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
			SELECT layout::text FROM print_template
			WHERE kind = 'LABEL' AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)
			  AND ((@TemplateId IS NOT NULL AND id = @TemplateId) OR @TemplateId IS NULL)
			ORDER BY is_default DESC, company_id NULLS LAST, name
			LIMIT 1
			""", new { CompanyId = companyId, req.TemplateId }, cancellationToken: ct));

		if (string.IsNullOrWhiteSpace(layoutJson))
			return ApiErrors.Validation("No label template is available - save one in Designers > Labels.");

		var jobs = new List<LabelJob>();
		var warnings = new List<string>();

		// A preview is a picture and nothing more, so it draws only the first
		// PreviewLabels rows.
		var toRender = req.Preview ? payloads.Take(PreviewLabels) : payloads;

		try
		{
			foreach (var jsonDoc in toRender)
			{
				var data = Talroria.Edge.Printing.TemplateData.FromJson(jsonDoc);
				var plan = await ThermalPrintService.PlanAsync(layoutJson, data, ct);

				// Every row is laid out against the same template, so its size is
				// checked once.
				if (jobs.Count == 0) SizeWarning(profile, plan, warnings);

				jobs.Add(new LabelJob(plan, copies));
			}

			var encoded = ThermalPrintService.EncodeLabels(profile, jobs);
			warnings.AddRange(encoded.Warnings);
			// The preview carries the merged, de-duplicated warnings (size plus encoder) while the
			// sent bytes stay those of the encoded job.
			var preview = ThermalPrintService.Preview(profile, encoded with
			{
				Warnings = warnings.Distinct().ToList(),
			});

			if (req.Preview)
				return Results.Ok(new
				{
					queued = false,
					labels = payloads.Count * copies,
					printer = profile.Name,
					preview,
				});

			var sent = await transport.SendAsync(profile, encoded.Bytes,
				$"Talroria labels ({payloads.Count * copies})", ct);

			if (!sent.Succeeded)
				return ApiErrors.Conflict("PRINTER_UNREACHABLE", sent.Detail);

			// Only a successful label send is audited; previews and failed sends leave no trace.
			await audit.WriteAsync("print.raw.labels", "print_template", null,
				new { printer = profile.Id, labels = payloads.Count * copies }, ct);

			return Results.Ok(new
			{
				queued = true,
				labels = payloads.Count * copies,
				printer = profile.Name,
				message = sent.Detail,
				warnings = warnings.Distinct(),
			});
		}
		catch (ThermalEncodeException ex)
		{
			return ApiErrors.Validation(ex.Message);
		}
		catch (System.Text.Json.JsonException)
		{
			return ApiErrors.Validation("The label template could not be read. Open it in Designers > Labels and save it again.");
		}
	}

	/// <summary>
	/// Warns when the label's own page size does not match the printer profile's, in the
	/// profile's own (possibly rotated) terms. A mismatch is not refused - the person sees
	/// the warning and the job still goes.
	/// </summary>
	static void SizeWarning(PrinterProfile p, Talroria.Edge.Printing.Thermal.PrintPlan plan, List<string> warnings)
	{
		// For a 90 or 270 degree rotation the profile's width and height swap before comparing,
		// e.g. a 50 x 30 mm profile rotated 90 is compared as 30 x 50.
		var profileW = p.Rotation is 90 or 270 ? p.LabelHeightMm : p.LabelWidthMm;
		var profileH = p.Rotation is 90 or 270 ? p.LabelWidthMm : p.LabelHeightMm;

		// Up to 1 mm difference on either side is tolerated without a warning.
		if (Math.Abs(plan.WidthMm - profileW) > 1 || Math.Abs(plan.HeightMm - profileH) > 1)
			warnings.Add(
				$"The label template is {plan.WidthMm:0.#} x {plan.HeightMm:0.#} mm but '{p.Name}' is set to " +
				$"{p.LabelWidthMm:0.#} x {p.LabelHeightMm:0.#} mm. " +
				"It prints from the top-left corner and anything outside the label is cut off.");
	}

	/// <summary>
	/// Re-renders a doc and hands it to the till printer as raw ESC/POS, without a browser.
	/// </summary>
	public static async Task<IResult> PrintDocAsync(
		Guid id, PrintDocRequest req, Talroria.Contracts.IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IRawPrintTransport transport,
		IAuditWriter audit, CancellationToken ct)
	{
		// A missing body behaves as no printer, no template, no drawer choice and no preview.
		req ??= new PrintDocRequest(null, null, null);
		var companyId = await scope.CompanyIdAsync(ct);
		var actor = await scope.UserAsync(ct);
		await using var conn = await db.OpenConnectionAsync(ct);

		// The doc is looked up only inside the caller's company and only if not deleted, so
		// another company's id reads as not found.
		var head = await conn.QuerySingleOrDefaultAsync<(string DocNo, string DocType, Guid? BranchId, string? Source, string? Reason)?>(new CommandDefinition("""
			SELECT d.doc_no, d.doc_type, d.branch_id, d.extra->>'source', d.extra->>'reason'
			FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
			""", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
		if (head is null) return ApiErrors.NotFound($"Document {id} not found.");

		// Access is checked against the doc's type and branch before the feature gate and before
		// any printer or template work.
		if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } denied) return denied;

		// Gate on the doc's own module.
		if (ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(head.Value.DocType)) is { } gated) return gated;

		var settings = await ThermalPrintService.LoadAsync(conn, companyId, ct);
		var profile = settings.Find(req.PrinterId, label: false);
		if (profile is null)
			return ApiErrors.Conflict("NO_RECEIPT_PRINTER",
				"No receipt printer is set up. Add one in Settings > Printers and choose it as the default receipt printer.");

		// Receipts are raw only on ESC/POS; every other type is refused here.
		if (profile.Type != "ESCPOS")
			return ApiErrors.Conflict("NOT_A_RECEIPT_PRINTER",
				$"'{profile.Name}' is not an ESC/POS receipt printer; receipts print from the browser on it.");

		// The request's template wins; otherwise the doc's print key resolves one, sized
		// for the printer's roll (58 mm, else 80 mm).
		var templateType = DocProfiles.PrintKeyFor(head.Value.DocType, head.Value.Source, head.Value.Reason);
		// An explicit template id from the request is used as given and skips resolution; any
		// width other than 58 mm falls back to the 80 mm roll.
		var templateId = req.TemplateId
			?? await TemplatesApi.ResolveTemplateIdAsync(conn, companyId, templateType, null,
					arabic: false, ct, profile.PaperWidthMm == 58 ? "roll58" : "roll80");

		// A company's own saved copy supersedes the built-in one, so a shop's edited
		// receipt template still applies at the till.
		var template = await conn.QuerySingleOrDefaultAsync<(string Layout, bool BuiltIn)?>(new CommandDefinition("""
			SELECT layout::text, (company_id IS NULL) FROM print_template
			WHERE kind = 'DOCUMENT' AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)
			  AND ((@TemplateId IS NOT NULL AND id = @TemplateId) OR (@TemplateId IS NULL AND doc_type = @DocType))
			ORDER BY is_default DESC, company_id NULLS LAST
			LIMIT 1
			""", new { CompanyId = companyId, TemplateId = templateId, DocType = templateType }, cancellationToken: ct));

		if (template is null)
			return ApiErrors.Validation($"No print template is available for {templateType} - create one in Designers > Documents.");

		// The company's brand is applied to the layout at print time.
		var layoutJson = await BrandTheme.ApplyAsync(conn, companyId, template.Value.Layout, template.Value.BuiltIn, ct);

		// The payload can still be missing after the head lookup succeeded, so not found is
		// returned here too.
		var data = await TemplatePayload.BuildAsync(conn, companyId, id, ct, includeImages: true, printedBy: actor?.Username);
		if (data is null) return ApiErrors.NotFound($"Document {id} not found.");

		try
		{
			var plan = await ThermalPrintService.PlanAsync(layoutJson, data, ct);

			// OpenDrawer is passed through as given, including null.
			var encoded = ThermalPrintService.EncodeReceipt(profile, plan, req.OpenDrawer);
			var preview = ThermalPrintService.Preview(profile, encoded);

			if (req.Preview)
				return Results.Ok(new
				{
					queued = false,
					printer = profile.Name,
					preview,
				});

			var sent = await transport.SendAsync(profile, encoded.Bytes, $"Talroria {head.Value.DocNo}", ct);

			if (!sent.Succeeded)
				return ApiErrors.Conflict("PRINTER_UNREACHABLE", sent.Detail);

			// The audit row is written only after the printer accepted the job.
			await audit.WriteAsync("print.raw.doc", "doc", id, new { printer = profile.Id, docNo = head.Value.DocNo }, ct);

			return Results.Ok(new { queued = true, printer = profile.Name, message = sent.Detail, warnings = encoded.Warnings });
		}
		catch (ThermalEncodeException ex)
		{
			return ApiErrors.Validation(ex.Message);
		}
		catch (System.Text.Json.JsonException)
		{
			return ApiErrors.Validation("The receipt template could not be read. Check it in Designers > Documents.");
		}
	}

	public sealed record TestRequest(PrinterProfile Profile, string? Kind, bool Send = false);

	/// <summary>
	/// The labels to print: one JSON payload per label, each printed <c>Copies</c> times.
	/// </summary>
	// `Preview` only renders - nothing is sent.
	public sealed record PrintLabelsRequest(string? PrinterId, Guid? TemplateId, int Copies,
		List<JsonElement> Payloads, bool Preview = false);

	// `Preview` renders the receipt as a picture without sending it to the printer.
	public sealed record PrintDocRequest(string? PrinterId, Guid? TemplateId, bool? OpenDrawer, bool Preview = false);
}
