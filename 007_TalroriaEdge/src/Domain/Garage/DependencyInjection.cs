using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

public sealed class NullJobHubWorkshop : IJobHubWorkshop
{
    /// <summary>
    /// This returns an empty map for any set of job ids, so no job gets workshop facts from it.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, JobHubWorkshopFacts>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<Guid, JobHubWorkshopFacts>>(
            new Dictionary<Guid, JobHubWorkshopFacts>());

    public Task<IReadOnlyDictionary<Guid, string>> AssigneesAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid companyId, Guid jobId, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<Guid, string>>(
            new Dictionary<Guid, string>());
}

public sealed class NullJobHubChecklists : IJobHubChecklists
{
    /// <summary>
    /// This is always false; the steps lookup below likewise returns nothing for every job.
    /// </summary>
    public bool Available => false;

    public Task<IReadOnlyDictionary<Guid, JobHubChecklistsDto>> StepsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<Guid, JobHubChecklistsDto>>(
            new Dictionary<Guid, JobHubChecklistsDto>());
}

/// <summary>The degraded default — no claims loaded, no claim-bearing jobs found.</summary>
public sealed class NullJobHubInsurance : IJobHubInsurance
{
    public bool Available => false;

    public Task<IReadOnlyDictionary<Guid, JobHubInsuranceDto>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid companyId, IReadOnlyCollection<Guid> jobIds, bool canSeePrices, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<Guid, JobHubInsuranceDto>>(
            new Dictionary<Guid, JobHubInsuranceDto>());

    /// <summary>
    /// This always returns null, not an empty collection, whatever the query or claim filter.
    /// </summary>
    public Task<IReadOnlyCollection<Guid>?> JobIdsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid companyId, string? query, bool? hasClaim, CancellationToken ct)
        => Task.FromResult<IReadOnlyCollection<Guid>?>(null);
}

/// <summary>Claim masking, extracted so it is testable on its own: the claim number
/// and the insurer name are the pair that gets hidden; the rest of the claim stays visible.</summary>
public static class JobHubInsuranceMask
{
    /// <summary>Drop the claim number and the insurer name when the operator may not see them.
    /// A null claim (a job with no insurance flow) passes through; so does a principal that may see them.</summary>
    public static JobHubInsuranceDto? Apply(JobHubInsuranceDto? claim, bool canSeeInsurance)
        => claim is null || canSeeInsurance
            ? claim
            : claim with { ClaimNo = null, InsurerName = null };
}

/// <summary>The per-job numbers the job overview reads. Every hours figure is in hours.</summary>
public sealed record JobHubWorkshopFacts(
    int AssignedLineCount,
    int DoneLineCount,
    decimal ClockedHours,
    decimal SoldHours,
    int RunningClockCount,
    int PartsTakenLineCount = 0,
    // Billable work lines; defaults to 0.
    int BillableLineCount = 0,
    // The technician ids assigned to the job.
    IReadOnlyList<Guid>? TechnicianIds = null);

/// <summary>The excess split's pieces: Net + Vat + Rounding = Gross, and LineTotal = Net + Vat.</summary>
public sealed record ExcessSplit(decimal Net, decimal Vat, decimal Rounding, decimal Gross,
    decimal LineTotal);

/// <summary>How the insurance excess becomes the work line amount on the invoice.
/// EXCLUSIVE: the excess is the net and the tax is added on top. INCLUSIVE: the excess
/// includes the tax — the net and the tax are split out of it at the tenant's tax rate %.</summary>
public static class InsuranceExcessMath
{
    public const string Exclusive = "EXCLUSIVE";
    public const string Inclusive = "INCLUSIVE";

    /// <summary>Accepted case-sensitively — callers normalize first.</summary>
    public static bool IsMode(string? mode) =>
        mode == Exclusive || mode == Inclusive;

    /// <summary>Split an excess <paramref name="amount"/> (entered already rounded to the
    /// tenant's decimals, no negatives) by <paramref name="mode"/> at the tenant's tax
    /// rate %. Net + Vat + Rounding = Gross, with net and vat rounded via MoneyMath.
    /// LineTotal is the work line amount: the net plus the rounded vat. The rounding
    /// may not exceed <see cref="MaxRounding"/>.</summary>
    public static ExcessSplit Split(decimal amount, string mode, decimal taxRatePct, int dp)
    {
        if (!IsMode(mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode, "mode must be EXCLUSIVE or INCLUSIVE.");
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount), amount, "amount cannot be negative.");
        if (taxRatePct < 0) throw new ArgumentOutOfRangeException(nameof(taxRatePct), taxRatePct, "taxRatePct cannot be negative.");
        // The decimal count is normalized before the amount check, so the check and every rounding
        // below use the same value.
        dp = MoneyMath.NormalizeDecimals(dp);
        // The amount must already sit on the normalized decimal count. Otherwise Gross would carry
        // digits that Net and Vat cannot show.
        if (MoneyMath.Round(amount, dp) != amount)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, $"amount has more than {dp} decimals.");

        decimal net, vat, rounding, gross;
        if (mode == Exclusive)
        {
            net = MoneyMath.Round(amount, dp);
            // The vat is computed from the rounded net, not from the raw amount, so Net + Vat is
            // exactly the gross.
            vat = MoneyMath.Round(net * taxRatePct / 100m, dp);
            rounding = 0m;
            gross = net + vat;
        }
        else
        {
            // The excess already contains the tax, so the net is backed out of it. For example,
            // amount 100 at 21% and 2 decimals gives net 10000/121 = 82.644…, rounded to 82.64.
            // The vat is then 17.35 and the rounding is 0.01.
            net = MoneyMath.Round(amount * 100m / (100m + taxRatePct), dp);
            vat = MoneyMath.Round(net * taxRatePct / 100m, dp);
            // This is the leftover from rounding net and vat separately, and it may be positive or
            // negative. It keeps Net + Vat + Rounding equal to the entered amount.
            rounding = amount - (net + vat);
            gross = amount;
        }

        // Only the INCLUSIVE branch can reach this check with a nonzero rounding, since EXCLUSIVE
        // always sets it to 0. A split whose leftover falls outside ±MaxRounding is rejected
        // rather than returned.
        if (Math.Abs(rounding) > MaxRounding)
            throw new ArgumentOutOfRangeException(nameof(taxRatePct), taxRatePct,
                $"the excess cannot be split at {taxRatePct}%: the rounding {rounding} is beyond ±{MaxRounding}.");
        // LineTotal leaves out the rounding, so in INCLUSIVE mode it can differ from Gross by up
        // to MaxRounding.
        return new ExcessSplit(net, vat, rounding, gross, net + vat);
    }

    public const decimal MaxRounding = 0.05m;
}
