/*
 * Drives ConnectionPlanner through its offline and pairing paths. The LAN address is a loopback
 * port with nothing listening, the platform is the in-process host from the class fixture, and an
 * in-memory store records what the planner saves or clears. Each test reads the resulting plan or
 * outcome, plus the store's state, to see whether a pairing was kept, dropped or never written.
 */
using Talroria.ClientCore;
using Xunit;

namespace Talroria.ClientCore.Tests;

public sealed class ConnectionPlannerTests(PlatformHost platform) : IClassFixture<PlatformHost>
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test starts with an empty store while
    /// the platform host is shared across the class.
    /// </summary>
    private readonly MemoryStore _store = new();

    /// <summary>
    /// By default the platform API is bound to the in-process host's client; passing another API
    /// lets a test reach real network addresses instead.
    /// </summary>
    private ConnectionPlanner Planner(IDesktopPlatformApi? api = null) =>
        new(new HttpLanProbe(), _store, api ?? platform.Api(), PlatformHost.Url);

    [Fact]
    public async Task Offline_page_with_code_box_when_nothing_answers_and_not_paired()
    {
        var plan = await Planner().PlanAsync(Net.ClosedPort(), "/", allowRemote: true, default);

        Assert.Equal(ConnectionMode.Offline, plan.Mode);
        Assert.True(plan.CanPair);
        Assert.Contains("id=\"pair\"", ConnectionPages.Offline(plan));
    }

    [Fact]
    public async Task Pair_only_from_the_manage_window_is_refused_for_a_code_the_platform_does_not_know()
    {
        // The platform hands out pairing codes only to a shop with an activated licence, so none is known here.
        var outcome = await Planner().PairOnlyAsync("CCCCC-DDDDD", "PC-2", "1.0.0", default);

        Assert.False(outcome.Paired);
        Assert.StartsWith("That code is not valid", outcome.Message);
        Assert.Null(_store.State);
    }

    [Fact]
    public async Task Wrong_pairing_code_is_refused_and_nothing_is_saved()
    {
        var plan = await Planner().PairAsync("AAAAA-BBBBB", "PC-1", "1.0.0", "/", default);

        Assert.Equal(ConnectionMode.Offline, plan.Mode);
        Assert.StartsWith("That code is not valid", plan.Message);
        Assert.Null(_store.State);
    }

    [Fact]
    public async Task Credential_the_platform_does_not_know_drops_the_pairing()
    {
        // A pairing against the reachable platform, carrying a credential the platform never
        // issued.
        _store.State = new DesktopRemoteState(PlatformHost.Url, "pc-x", "made-up", "Shop", "PC-1", DateTimeOffset.UtcNow);

        var plan = await Planner().PlanAsync(Net.ClosedPort(), "/", allowRemote: true, default);

        Assert.Equal(ConnectionMode.Offline, plan.Mode);
        Assert.True(plan.CanPair);
        Assert.Null(_store.State);
    }

    [Fact]
    public async Task Unreachable_platform_keeps_the_pairing_without_a_code_box()
    {
        // The saved pairing points at a closed port and the API has no in-process client, so the
        // platform call fails on the network rather than being answered with a refusal.
        _store.State = new DesktopRemoteState(Net.ClosedPort(), "pc-x", "cred", "Shop", "PC-1", DateTimeOffset.UtcNow);

        var plan = await Planner(new HttpDesktopPlatformApi()).PlanAsync(Net.ClosedPort(), "/", allowRemote: true, default);

        Assert.Equal(ConnectionMode.Offline, plan.Mode);
        Assert.True(plan.Paired);
        Assert.False(plan.CanPair);
        Assert.NotNull(_store.State);
    }

    [Fact]
    public async Task Probe_refuses_a_healthz_that_does_not_say_ok_true()
    {
        // Here "true" is a JSON string, not the boolean the probe requires.
        await using var other = await Net.HealthzAsync("{\"ok\":\"true\"}");

        Assert.False(await new HttpLanProbe().IsReachableAsync(other.Urls.First(), default));
    }
}
