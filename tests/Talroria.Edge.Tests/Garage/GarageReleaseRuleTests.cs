/*
 * Unit checks of GarageRelease.Evaluate and JobAdvancePicker on in-memory values; no database is
 * used.
 */
using Talroria.Edge.Domain.Garage;
using Xunit;

namespace Talroria.Edge.Tests.Garage;

/// <summary>The release verdict's pay-before-gate rule (garage.release paymentRequired) and the advance knock-off.</summary>
public sealed class GarageReleaseRuleTests
{
    [Fact]
    public void Pay_before_gate_blocks_a_balance_the_credit_terms_would_cover()
    {
        var credit = new GarageRelease.CreditStanding(true, 1000m, 30, 200m, 0);
        // A 200 balance under the same credit standing: without paymentRequired it goes on
        // account, with it the outstanding blocker appears.
        var onAccount = GarageRelease.Evaluate((200m, 0m), false, 0, credit);
        var mustPay = GarageRelease.Evaluate((200m, 0m), false, 0, credit, paymentRequired: true);

        Assert.True(onAccount.OnAccount);
        Assert.DoesNotContain(GarageRelease.BlockerOutstanding, onAccount.Blockers);
        Assert.False(mustPay.OnAccount);
        Assert.Contains(GarageRelease.BlockerOutstanding, mustPay.Blockers);
    }

    [Fact]
    public void Knock_off_of_a_pick_is_what_the_picker_took_from_the_invoice()
    {
        // Gross 120 with VAT 20; 50 of its net already applied elsewhere, invoice room 36.
        var advance = new JobAdvanceCandidate(Guid.NewGuid(), "AR-1", "2026-01-01", "AED", 1m, 120m, 100m, 50m);
        // Pick limits the advance to the invoice room of 36.
        var (picked, _) = JobAdvancePicker.Pick([advance], "AED", "AED", 36m);

        var pick = Assert.Single(picked);
        // The knock-off for the picked amount equals that same 36.
        Assert.Equal(36m, JobAdvancePicker.KnockOff(advance, pick.Amount));
    }
}
