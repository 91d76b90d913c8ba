/*
 * Checks ClientUpdatePolicy against update offers built by one helper that changes only the URL,
 * hash or latest version of an otherwise acceptable offer, so each refusal test isolates one rule;
 * the last test pins the version comparison itself.
 */
using Talroria.Contracts;
using Xunit;

namespace Talroria.ClientCore.Tests;

public sealed class ClientUpdatePolicyTests
{
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// The installed version is 2.0.9 and the size is 1,048,576 bytes (1 MiB); ?? replaces only
    /// null, so sha: "" reaches Validate as given instead of the default hash.
    /// </summary>
    private static ClientUpdateStatusDto Offer(string? url = "https://updates.local/client-2.1.0.exe", string? sha = null, string latest = "2.1.0") =>
        new("2.0.9", latest, true, url, sha ?? Hash, 1_048_576, "stable", null);

    [Fact]
    public void Https_installer_with_hash_and_size_is_allowed() =>
        Assert.True(ClientUpdatePolicy.Validate(Offer()).Allowed);

    [Fact]
    public void Missing_hash_is_refused()
    {
        var verdict = ClientUpdatePolicy.Validate(Offer(sha: ""));

        Assert.False(verdict.Allowed);
        Assert.Contains("SHA-256", verdict.Detail);
    }

    [Fact]
    public void Plain_http_installer_is_refused()
    {
        var verdict = ClientUpdatePolicy.Validate(Offer(url: "http://updates.local/client-2.1.0.exe"));

        Assert.False(verdict.Allowed);
        Assert.Contains("HTTPS", verdict.Detail);
    }

    /// <summary>
    /// Suffixes are ignored, so 2.0.9-hotfix compares equal to the installed 2.0.9 and counts as
    /// not newer.
    /// </summary>
    [Fact]
    public void Offer_not_newer_than_the_installed_version_is_refused() =>
        Assert.False(ClientUpdatePolicy.Validate(Offer(latest: "2.0.9-hotfix")).Allowed);

    [Fact]
    public void Versions_compare_numerically_and_ignore_suffixes()
    {
        // Parts compare as numbers, 10 > 9, though as text "2.10" sorts before "2.9"; the second
        // check expects the suffix to be dropped and the missing third part to equal zero.
        Assert.True(ClientUpdatePolicy.CompareVersions("2.10", "2.9") > 0);
        Assert.Equal(0, ClientUpdatePolicy.CompareVersions("2.1.0-beta", "2.1"));
    }
}
