using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// VEHICLE rows against the existing garage data:
/// * a plate that won't parse rejects the row;
/// * garbage vin/year → NULL + a warning (NULL is a legitimate value);
/// * the plate key is (region, code, number);
/// * a VIN match links to the existing vehicle; a plate match links too, unless both sides
///   carry different VINs, which is NEEDS_DECISION;
/// * rows repeating a VIN or plate already planned for creation merge into the first row
///   (a plate with different VINs is NEEDS_DECISION);
/// * an old_owner_id that is not a known Customer adds a warning.
/// </summary>
public sealed class VehiclePlanner : IEntityPlanner
{
    public string Entity => "VEHICLE";

    private sealed record Seen(int RowNo, string? Region, string? Code, string? Number,
        string? Vin);

    public sealed record Plate(string? Region, string? Code, string? Number,
        string Display, string? Warning, string? Error);

    /// <summary>Strict parse with the default region; a plate lacking only its region is
    /// retried leniently, then the cell's letters and digits are parsed under the 'XX'
    /// placeholder region with a PLATE_AS_OTHER warning.</summary>
    public static Plate ParsePlate(string? text, string? defaultRegion)
    {
        var parsed = PlateParser.Parse(text, null, defaultRegion: defaultRegion);
        if (parsed.Ok)
            return new(parsed.Region, parsed.Code, parsed.Number, parsed.Display, null, null);

        // Only a missing region gets a lenient retry.
        if (parsed.ErrorCode == "PLATE_REGION_REQUIRED")
        {
            var lenient = PlateParser.ParseLenient(text, null);
            if (lenient.Ok)
                return new(lenient.Region, lenient.Code, lenient.Number, lenient.Display, null, null);
        }

        // Fall back to the cell's letter+digit run under the placeholder region.
        var key = new string(PlateParser.NormalizeDigits(text ?? "").ToUpperInvariant()
            .Where(c => c is >= 'A' and <= 'Z' || c is >= '0' and <= '9').ToArray());
        if (key.Length > 0)
        {
            var hit = PlateParser.ParseStructured("XX", null, key, null);
            if (hit.Ok)
                return new(hit.Region, hit.Code, hit.Number, hit.Display, "PLATE_AS_OTHER", null);
        }

        // Nothing usable: the row is flagged as unparseable.
        return new(null, null, null, null, null, "PLATE_UNPARSEABLE");
    }

    /// <summary>Clean VIN: the 17-char normalizer when it yields one, else NULL + flag.</summary>
    public static string? VinOf(string? raw, out bool dropped)
    {
        // A VIN the normalizer rejects becomes NULL, so the row can still match or be created by
        // plate.
        dropped = !VehicleRegister.TryNormalizeVin(raw, out var vin);
        return dropped ? null : vin;
    }

    /// <summary>Year when a plain integer in range, else NULL, with the flag set for any
    /// non-blank value that was dropped.</summary>
    public static int? YearOf(string? raw, int maxYear, out bool dropped)
    {
        dropped = false;
        if (ImportCells.ParseDecimal(raw) is not { } n)
        {
            // A blank cell is plain NULL with no warning. Only unreadable non-blank text sets the
            // flag.
            dropped = !string.IsNullOrWhiteSpace(raw);
            return null;
        }
        // Whole-valued decimals pass, e.g. "2004.0" → 2004. "2004.5", 1949 and anything above
        // maxYear are dropped with the flag set.
        if (n != decimal.Truncate(n) || n < 1950 || n > maxYear)
        {
            dropped = true;
            return null;
        }
        return (int)n;
    }

    /// <summary>'OWNER_IS_WALK_IN' for the 1/blank walk-in pseudo-owner,
    /// 'OWNER_NOT_CUSTOMER' for a known owner that is not a Customer,
    /// 'OWNER_NOT_IMPORTED' for an unknown owner, null for a Customer.</summary>
    internal static string? OwnerCode(RefResolver refs, string? oldOwnerId)
    {
        var owner = oldOwnerId?.Trim();
        // Blank and "1" count as walk-in before any lookup, so a party with id "1" is never
        // checked.
        if (string.IsNullOrEmpty(owner) || owner == "1") return "OWNER_IS_WALK_IN";
        var (known, customer) = refs.Party(owner);
        if (known) return customer ? null : "OWNER_NOT_CUSTOMER";
        return "OWNER_NOT_IMPORTED";
    }

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        var defaultRegion = input.Settings.DefaultPlateRegion;
        // VIN → snapshot vehicle, first occurrence wins.
        var existingVin = input.Vehicles.Where(v => v.Vin is not null)
            .GroupBy(v => v.Vin!).ToDictionary(g => g.Key, g => g.First());
        // Only active vehicles' plates are matched.
        var existingPlate = input.Vehicles.Where(v => v.IsActive && v.Number is not null)
            .GroupBy(v => PlateKey(v.Region, v.PlateCode, v.Number))
            .ToDictionary(g => g.Key, g => g.First());

        var odometerVehicles = JobOdometerVehicles(input);
        var refs = new RefResolver(input);

        var seenVin = new Dictionary<string, Seen>(StringComparer.Ordinal);
        var seenPlate = new Dictionary<string, Seen>(StringComparer.Ordinal);
        var rows = new List<PlannedRow>();
        var blockers = new List<ImportBlocker>();
        var usedKeys = new HashSet<string>(StringComparer.Ordinal);
        var defaulted = 0;

        // Rows are taken in RowNo order, so the row others merge into is always the
        // lowest-numbered one, whatever the input order.
        foreach (var row in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            // usedKeys is shared across all rows. A row with a key problem is recorded as returned
            // and gets no other checks.
            var keyProblem = ImportPlanner.KeyProblem(row, usedKeys);
            if (keyProblem is not null) { rows.Add(keyProblem); continue; }

            var plate = ParsePlate(ImportCells.Get(row.Cells, "plate_text"), defaultRegion);
            if (plate.Error is not null)
            {
                if (plate.Error == "PLATE_DEFAULT_REGION_REQUIRED") defaulted++;
                rows.Add(ImportPlanner.Row(row, "REJECT", plate.Error));
                continue;
            }

            var warnings = new List<string>();
            if (plate.Warning is not null) warnings.Add(plate.Warning);
            var vin = VinOf(ImportCells.Get(row.Cells, "vin"), out var vinDropped);
            if (vinDropped) warnings.Add("VIN_INVALID_DROPPED");
            YearOf(ImportCells.Get(row.Cells, "year"), input.Settings.MaxYear, out var yearDropped);
            if (yearDropped) warnings.Add("YEAR_INVALID_DROPPED");
            // The break keeps it to one TEXT_TRUNCATED per row, however many fields run over.
            foreach (var (field, max) in new[] { ("make", 60), ("model", 60), ("colour", 40), ("engine_no", 40) })
                if (ImportCells.Clean(ImportCells.Get(row.Cells, field), max, out var over) is not null && over)
                {
                    warnings.Add("TEXT_TRUNCATED");
                    break;
                }
            if (OwnerCode(refs, ImportCells.Get(row.Cells, "old_owner_id")) is { } ownerCode)
                warnings.Add(ownerCode);

            var odo = ImportCells.Get(row.Cells, "last_odometer_text");
            // Odometer text is not checked when a JOB row gives a reading for this vehicle's
            // source key.
            if (odo is not null && !odometerVehicles.Contains(row.SourceKey)
                && ImportCells.ParseOdometer(odo) is null)
                warnings.Add("ODO_UNREADABLE");

            // A row already mapped with the same content hash keeps its earlier outcome and skips
            // matching. Only this run's warnings replace the old ones.
            if (ImportPlanner.MapHit(input, row, Entity, "garage_vehicle",
                    row.ContentHash) is { } prior)
            { rows.Add(prior with { Warnings = warnings }); continue; }

            var key = PlateKey(plate.Region, plate.Code, plate.Number);

            PlannedRow outcome;
            // The VIN is tried before the plate, so a VIN match wins even when the plate points at
            // another vehicle. The plate mismatch is then only a PLATE_DIFFERS_ON_LINK warning.
            if (vin is not null && existingVin.TryGetValue(vin, out var byVin))
            {
                if (PlateKey(byVin.Region, byVin.PlateCode, byVin.Number) != key)
                    warnings.Add("PLATE_DIFFERS_ON_LINK");
                outcome = ImportPlanner.Row(row, "LINK", "MATCH_VIN", warnings,
                    matchTable: "garage_vehicle", matchId: byVin.Id,
                    basis: "VIN");
            }
            else if (existingPlate.TryGetValue(key, out var byPlate))
            {
                // The row goes to a person only when both sides carry a VIN and they differ. A VIN
                // missing on either side still links by plate.
                outcome = vin is not null && byPlate.Vin is not null && byPlate.Vin != vin
                    ? ImportPlanner.Row(row, "NEEDS_DECISION", "PLATE_MATCH_VIN_DIFFERS", warnings,
                        matchTable: "garage_vehicle", matchId: byPlate.Id,
                        basis: "PLATE")
                    : ImportPlanner.Row(row, "LINK", "MATCH_PLATE", warnings,
                        matchTable: "garage_vehicle", matchId: byPlate.Id,
                        basis: "PLATE");
            }
            else if (vin is not null && seenVin.TryGetValue(vin, out var first))
            {
                outcome = ImportPlanner.Row(row, "MERGE", "VIN_SAME_VEHICLE", warnings,
                    mergeRowNo: first.RowNo, basis: "VIN");
            }
            else if (seenPlate.TryGetValue(key, out var firstPlate))
            {
                // Same rule as for existing vehicles. A blank VIN on either row merges by plate.
                outcome = vin is not null && firstPlate.Vin is not null && firstPlate.Vin != vin
                    ? ImportPlanner.Row(row, "NEEDS_DECISION", "PLATE_MATCH_VIN_DIFFERS", warnings,
                        mergeRowNo: firstPlate.RowNo, basis: "PLATE")
                    : ImportPlanner.Row(row, "MERGE", "PLATE_SAME_VEHICLE", warnings,
                        mergeRowNo: firstPlate.RowNo, basis: "PLATE");
            }
            else
            {
                outcome = ImportPlanner.Row(row, "CREATE", "NEW_RECORD", warnings);
            }
            rows.Add(outcome);
            // Only rows that end as CREATE seed the seen maps, so later duplicates merge into the
            // row that creates the vehicle and never into a LINK, MERGE or rejected row. TryAdd
            // keeps the first such row.
            if (outcome.Effective == "CREATE")
            {
                var seen = new Seen(row.RowNo, plate.Region, plate.Code, plate.Number, vin);
                if (vin is not null) seenVin.TryAdd(vin, seen);
                seenPlate.TryAdd(key, seen);
            }
        }

        // The blocker is raised once for the sheet, with the count of affected rows in its text.
        if (defaulted > 0)
            blockers.Add(new("PLATE_DEFAULT_REGION_REQUIRED",
                $"{ImportReasons.Text("PLATE_DEFAULT_REGION_REQUIRED")} ({defaulted} car(s))",
                File: "vehicles"));

        return new(rows, blockers);
    }

    /// <summary>
    /// Null parts become empty, e.g. ("AB", "12", "3456") → "AB|12|3456" and (null, null, "7") →
    /// "||7". The same key is built for sheet rows and for existing vehicles, so both must use it.
    /// </summary>
    internal static string PlateKey(string? region, string? code, string? number)
        => $"{region}|{code}|{number}";

    /// <summary>Keys of VEHICLE rows a job's odometer already answers for: the VEHICLE's
    /// own `last odometer` text is then noise in the import, not a warning.</summary>
    public static HashSet<string> JobOdometerVehicles(ImportPlanInput input)
        => JobOdometerVehicles(input.RowsOf("JOB").Select(r => r.Cells));

    public static HashSet<string> JobOdometerVehicles(
        IEnumerable<IReadOnlyDictionary<string, string>> jobs)
        => jobs.Where(c => ImportCells.Get(c, "odometer_reading_text") is not null
                || ImportCells.Get(c, "odometer_reading") is not null)
            .Select(c => ImportCells.Get(c, "old_vehicle_id")?.Trim())
            .Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToHashSet(StringComparer.Ordinal);
}
