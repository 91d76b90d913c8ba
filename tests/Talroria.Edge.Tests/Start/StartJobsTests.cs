/*
 * Covers the Edge's start and sign-in routes end to end through the real Program: health, update
 * check, local CA, first-run setup, login, lockout, seat limit, session refresh and logout,
 * password change and two-factor sign-in. The tests share one fixture and so one account. Each
 * test that changes the account's password or second factor puts it back before it ends, so the
 * others can still sign in with EdgeFixture.AdminPassword. Tests that need a session go through
 * fixture.SignInAsync; those that only need the account to exist call EnsureSetupAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Talroria.Contracts;
using Xunit;

namespace Talroria.Edge.Tests.Start;

/// <summary>
/// The jobs of the Edge's start, through the real Program on a fresh database: health,
/// first-run setup, sign-in, the session endpoints. One fixture (one database) for the class, so
/// the order of setup matters: every test that needs the account calls EnsureSetupAsync first.
/// </summary>
public sealed class StartJobsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Builds a request carrying the access token as a Bearer header, with an optional JSON body;
    /// used where the client has no default authorization.
    /// </summary>
    private static HttpRequestMessage Authed(HttpMethod method, string url, string token, object? body = null)
    {
        var m = new HttpRequestMessage(method, url);
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) m.Content = JsonContent.Create(body);
        return m;
    }

    [Fact]
    public async Task Healthz_answers_ok()
    {
        using var http = fixture.CreateClient();
        var json = await http.GetFromJsonAsync<JsonElement>("/healthz");
        Assert.True(json.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Client_update_check_without_a_catalogue_gives_no_decision()
    {
        using var http = fixture.CreateClient();
        var status = await http.GetFromJsonAsync<ClientUpdateStatusDto>("/updatez/client?currentVersion=1.2.3");
        Assert.Equal("1.2.3", status!.CurrentVersion);
        // Null rather than false: with no catalogue the server makes no decision either way.
        Assert.Null(status.UpdateAvailable);
        Assert.Equal("update check not configured", status.Detail);
    }

    [Fact]
    public async Task Local_ca_serves_a_ca_certificate()
    {
        using var http = fixture.CreateClient();
        var der = await http.GetByteArrayAsync("/local-ca");
        // The endpoint returns raw DER bytes, which load directly into a certificate.
        using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(der);
        // A basic-constraints extension with the CA flag set is what marks it as a CA certificate.
        Assert.Contains(cert.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension>(),
            e => e.CertificateAuthority);
    }

    [Fact]
    public async Task Setup_claims_the_placeholder_once()
    {
        using var http = fixture.CreateClient();
        // The class shares one database: another test may already have claimed the account.
        var before = await http.GetFromJsonAsync<AuthStatusDto>("/api/v1/auth/needs-setup");
        if (before!.NeedsSetup)
        {
            var first = await http.PostAsJsonAsync("/api/v1/auth/setup",
                new AuthSetupRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword));
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        }

        var after = await http.GetFromJsonAsync<AuthStatusDto>("/api/v1/auth/needs-setup");
        Assert.False(after!.NeedsSetup);
        // Whichever test claimed the account, a second setup must be refused with 409 and the
        // ALREADY_CONFIGURED code.
        var again = await http.PostAsJsonAsync("/api/v1/auth/setup",
            new AuthSetupRequest(EdgeFixture.AdminUser, "Another-pass-2"));
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("ALREADY_CONFIGURED", (await again.Content.ReadFromJsonAsync<ApiError>())!.Code);
    }

    [Fact]
    public async Task Setup_refuses_a_password_the_policy_rejects()
    {
        using var http = fixture.CreateClient();
        // Expects 422 whatever the test order, including after another test has already claimed
        // the account.
        var r = await http.PostAsJsonAsync("/api/v1/auth/setup", new AuthSetupRequest("someone", "x"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, r.StatusCode);
    }

    [Fact]
    public async Task Login_with_the_right_password_gives_a_session_and_me_answers()
    {
        var session = await fixture.SignInAsync();
        Assert.False(string.IsNullOrEmpty(session.RefreshToken));
        // The first-run account holds the Admin role.
        Assert.Contains("Admin", session.User.Roles);

        using var http = fixture.CreateClient();
        var me = await http.SendAsync(Authed(HttpMethod.Get, "/api/v1/auth/me", session.AccessToken));
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.Equal(EdgeFixture.AdminUser, (await me.Content.ReadFromJsonAsync<AuthUserDto>())!.Username);
    }

    [Fact]
    public async Task Login_with_a_wrong_password_is_refused()
    {
        // Makes sure the account exists, so the 401 comes from the wrong password and not from a
        // missing user.
        await fixture.EnsureSetupAsync();
        using var http = fixture.CreateClient();
        var r = await http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, "Wrong-pass-9", "DESKTOP"));
        Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
        Assert.Equal("BAD_CREDENTIALS", (await r.Content.ReadFromJsonAsync<ApiError>())!.Code);
    }

    [Fact]
    public async Task Repeated_failures_pause_sign_in_for_that_name()
    {
        using var http = fixture.CreateClient();
        // An unknown name is used so the pause never blocks the admin account the other tests sign
        // in with.
        var attempt = new AuthLoginRequest("nobody-here", "Wrong-pass-9", "DESKTOP");
        // The default policy pauses after five failures in the window; unknown names count too.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/v1/auth/login", attempt)).StatusCode);

        // The sixth try is refused with 429 and carries a Retry-After header.
        var paused = await http.PostAsJsonAsync("/api/v1/auth/login", attempt);
        Assert.Equal(HttpStatusCode.TooManyRequests, paused.StatusCode);
        Assert.True(paused.Headers.RetryAfter is not null);
    }

    [Fact]
    public async Task The_trial_has_no_web_seat_so_a_web_login_meets_the_licence_wall()
    {
        await fixture.EnsureSetupAsync();
        using var http = fixture.CreateClient();
        var r = await http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "WEB"));
        // Correct credentials, but the WEB client kind needs a seat the trial lacks: 402 with
        // SEAT_LIMIT.
        Assert.Equal(HttpStatusCode.PaymentRequired, r.StatusCode);
        Assert.Equal("SEAT_LIMIT", (await r.Content.ReadFromJsonAsync<ApiError>())!.Code);
    }

    [Fact]
    public async Task Login_from_an_unknown_client_kind_is_refused()
    {
        using var http = fixture.CreateClient();
        var r = await http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "KIOSK"));
        // The password is right; only the client kind "KIOSK" is rejected, with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, r.StatusCode);
    }

    [Fact]
    public async Task Me_without_a_token_is_401()
    {
        using var http = fixture.CreateClient();
        var r = await http.GetAsync("/api/v1/auth/me");
        Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
    }

    [Fact]
    public async Task Refresh_rotates_the_token_and_the_old_one_is_spent()
    {
        var session = await fixture.SignInAsync();
        using var http = fixture.CreateClient();

        var r = await http.PostAsJsonAsync("/api/v1/auth/refresh", new AuthRefreshRequest(session.RefreshToken));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var next = (await r.Content.ReadFromJsonAsync<AuthSessionDto>())!;
        // Rotation: the refresh token issued must differ from the one sent.
        Assert.NotEqual(session.RefreshToken, next.RefreshToken);

        // Sending the spent token a second time is refused.
        var reuse = await http.PostAsJsonAsync("/api/v1/auth/refresh", new AuthRefreshRequest(session.RefreshToken));
        Assert.Equal(HttpStatusCode.Unauthorized, reuse.StatusCode);
    }

    [Fact]
    public async Task Logout_ends_the_session_so_its_refresh_token_no_longer_works()
    {
        var session = await fixture.SignInAsync();
        using var http = fixture.CreateClient();

        var r = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/logout", session.AccessToken));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);

        // Logout is enough to stop the refresh token, with no explicit revoke of it.
        var refresh = await http.PostAsJsonAsync("/api/v1/auth/refresh", new AuthRefreshRequest(session.RefreshToken));
        Assert.Equal(HttpStatusCode.Unauthorized, refresh.StatusCode);
    }

    [Fact]
    public async Task Change_password_needs_the_current_one_and_the_new_one_signs_in()
    {
        var session = await fixture.SignInAsync();
        using var http = fixture.CreateClient();

        var wrong = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/change-password", session.AccessToken,
            new AuthChangePasswordRequest("Not-the-pass-1", "Changed-pass-3")));
        // A wrong current password must not be accepted; the test does not pin the exact status
        // code.
        Assert.NotEqual(HttpStatusCode.OK, wrong.StatusCode);

        var ok = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/change-password", session.AccessToken,
            new AuthChangePasswordRequest(EdgeFixture.AdminPassword, "Changed-pass-3")));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var login = await http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, "Changed-pass-3", "DESKTOP"));
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);

        // Put the fixture's password back for the other tests (a fresh session: the change ended the old ones).
        var fresh = (await login.Content.ReadFromJsonAsync<AuthSessionDto>())!;
        var back = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/change-password", fresh.AccessToken,
            new AuthChangePasswordRequest("Changed-pass-3", EdgeFixture.AdminPassword)));
        Assert.Equal(HttpStatusCode.OK, back.StatusCode);
    }

    [Fact]
    public async Task After_two_factor_enrolment_sign_in_asks_for_the_second_factor()
    {
        var session = await fixture.SignInAsync();
        using var http = fixture.CreateClient();
        var start = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/2fa/enrol/start", session.AccessToken));
        // Decodes the base32 secret from enrolment so the test can compute the same code an
        // authenticator app would.
        var seed = Talroria.Edge.Auth.Totp.FromBase32((await start.Content.ReadFromJsonAsync<TwoFactorEnrolStartDto>())!.Secret)!;
        // The code for the current time step confirms the enrolment.
        var code = Talroria.Edge.Auth.Totp.Code(seed, Talroria.Edge.Auth.Totp.StepOf(DateTimeOffset.UtcNow));
        var confirm = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/2fa/enrol/confirm", session.AccessToken,
            new TwoFactorCodeRequest(code)));
        var recovery = (await confirm.Content.ReadFromJsonAsync<TwoFactorRecoveryCodesDto>())!.RecoveryCodes;
        try
        {
            var bare = await http.PostAsJsonAsync("/api/v1/auth/login",
                new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "DESKTOP"));
            // With two factors on, the right password alone gives 401 with TWO_FACTOR_REQUIRED.
            Assert.Equal(HttpStatusCode.Unauthorized, bare.StatusCode);
            Assert.Equal("TWO_FACTOR_REQUIRED", (await bare.Content.ReadFromJsonAsync<ApiError>())!.Code);

            var withCode = await http.PostAsJsonAsync("/api/v1/auth/login",
                new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "DESKTOP", RecoveryCode: recovery[0]));
            Assert.Equal(HttpStatusCode.OK, withCode.StatusCode);
        }
        finally
        {
            // The fixture's account signs in without a second factor for the other tests.
            var off = await http.SendAsync(Authed(HttpMethod.Post, "/api/v1/auth/2fa/disable", session.AccessToken,
                new TwoFactorProofRequest(EdgeFixture.AdminPassword, recovery[1])));
            Assert.Equal(HttpStatusCode.OK, off.StatusCode);
        }
    }
}
