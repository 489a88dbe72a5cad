/*
 * ApiClient and AuthService are driven against the in-memory account server, which is started for
 * each test on a free loopback port. Each test points XDG_CONFIG_HOME at a fresh temp folder, so
 * the refresh token that SecureStore keeps beside settings.json starts empty for each test and is
 * shared by the clients within it. Registered creates the test account and returns the client pair
 * that holds its session.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SttApp.Core;

namespace SttApp.Core.Tests;

/// <summary>ApiClient and AuthService against the account server stand-in on 127.0.0.1.</summary>
[Collection("env")]
public sealed class AccountTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        // Port 0 lets the operating system pick a free port, and Urls reports the bound address
        // once StartAsync has run.
        _server = AccountServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _url = _server.Urls.Single();
    }

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    private async Task<(ApiClient Api, AuthService Auth)> Registered(string password = "secret")
    {
        var api = new ApiClient(_url);
        var auth = new AuthService(api);
        await auth.RegisterAsync("ann@example.org", password);
        return (api, auth);
    }

    [Fact]
    public async Task RegisterStartsAStoredSession()
    {
        var (_, auth) = await Registered();

        Assert.True(auth.IsAuthenticated);
        Assert.True(auth.HasStoredSession);
        Assert.Equal("ann@example.org", auth.CurrentUser?.Email);
        Assert.True(auth.RequireVerification);
    }

    [Fact]
    public async Task LogIn()
    {
        await Registered();
        var auth = new AuthService(new ApiClient(_url));

        await auth.LoginAsync("ann@example.org", "secret");

        Assert.True(auth.IsAuthenticated);
        // A new account starts with no counted seconds.
        Assert.Equal(0, auth.Usage?.UsedSeconds);
    }

    [Fact]
    public async Task RestoresTheSessionFromTheStoredRefreshToken()
    {
        await Registered();
        var restored = new AuthService(new ApiClient(_url));

        // A fresh AuthService can restore the session only from the refresh token that Registered
        // left in SecureStore.
        Assert.True(await restored.TryRestoreAsync());
        Assert.True(restored.IsAuthenticated);
        Assert.Equal("ann@example.org", restored.CurrentUser?.Email);
    }

    [Fact]
    public async Task RefreshUserReadsTheCurrentUsage()
    {
        var (api, auth) = await Registered();
        // The server adds the reported seconds to the account, and RefreshUserAsync must pick up
        // the new total of 5.
        await api.ReportUsageAsync("s1", 5);

        await auth.RefreshUserAsync();

        Assert.Equal(5, auth.Usage?.UsedSeconds);
        Assert.Equal("ann@example.org", auth.CurrentUser?.Email);
    }

    [Fact]
    public async Task LogoutClearsTheSession()
    {
        var (_, auth) = await Registered();

        auth.Logout();

        Assert.False(auth.IsAuthenticated);
        // After logout, no refresh token is left to restore from.
        Assert.False(auth.HasStoredSession);
        Assert.Null(auth.CurrentUser);
    }

    [Fact]
    public async Task ResendVerification()
    {
        var (api, _) = await Registered();

        // The test passes as long as no ApiException is thrown.
        await api.ResendVerificationAsync();
    }

    [Fact]
    public async Task ChangedPasswordReplacesTheOldOne()
    {
        var (api, _) = await Registered("old");

        await api.ChangePasswordAsync("old", "new");

        await new ApiClient(_url).LoginAsync("ann@example.org", "new");
        // The old password must now be refused.
        await Assert.ThrowsAsync<ApiException>(() => new ApiClient(_url).LoginAsync("ann@example.org", "old"));
    }

    [Fact]
    public async Task CheckoutNamesThePlan()
    {
        var (_, auth) = await Registered();

        Assert.EndsWith("plan=pro", await auth.CreateCheckoutAsync("pro"));
    }

    [Fact]
    public async Task DeepgramTokenIsNewEachCall()
    {
        var (api, _) = await Registered();

        var first = (await api.GetDeepgramTokenAsync()).Token;

        Assert.NotEmpty(first);
        Assert.NotEqual(first, (await api.GetDeepgramTokenAsync()).Token);
    }

    [Fact]
    public async Task ReportedUsageAddsUp()
    {
        var (api, _) = await Registered();

        await api.ReportUsageAsync("s1", 3);

        // The server keeps a running total across session ids, so 3 + 4 gives 7.
        Assert.Equal(7, (await api.ReportUsageAsync("s2", 4)).UsedSeconds);
    }

    [Fact]
    public async Task FailedCallsThrowTheServersStatusAndCode()
    {
        await Registered();

        var wrong = await Assert.ThrowsAsync<ApiException>(() => new AuthService(new ApiClient(_url)).LoginAsync("ann@example.org", "wrong"));
        var anonymous = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(_url).GetDeepgramTokenAsync());

        // A wrong password and a call without a bearer token both come back as 401, with different
        // codes.
        Assert.Equal((401, "invalid_credentials"), (wrong.StatusCode, wrong.Code));
        Assert.Equal((401, "unauthorized"), (anonymous.StatusCode, anonymous.Code));
    }

    [Fact]
    public async Task RefreshTokenThatNoLongerWorksIsDeleted()
    {
        await Registered();
        var used = SecureStore.Load("refresh.bin")!;
        // The server removes a refresh token once it has been used, so this restore consumes the
        // saved token. Writing it back then makes the next restore fail.
        Assert.True(await new AuthService(new ApiClient(_url)).TryRestoreAsync());
        SecureStore.Save("refresh.bin", used);
        var auth = new AuthService(new ApiClient(_url));

        Assert.False(await auth.TryRestoreAsync());
        // The failed restore must also leave no stored session behind.
        Assert.False(auth.HasStoredSession);
    }

    [Fact]
    public async Task NonJsonErrorAndNullBodyGiveTheirOwnCodes()
    {
        await using var odd = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // A separate server returns an HTML 502 for the token call and a JSON null for /me, two
        // replies that have no error body to read.
        odd.MapPost("/api/deepgram/token", () => Results.Text("<html>Bad Gateway</html>", "text/html", statusCode: 502));
        odd.MapGet("/api/me", () => Results.Text("null", "application/json"));
        await odd.StartAsync();
        var api = new ApiClient(odd.Urls.Single());

        Assert.Equal("http_502", (await Assert.ThrowsAsync<ApiException>(() => api.GetDeepgramTokenAsync())).Code);
        Assert.Equal("empty_response", (await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync())).Code);
    }
}
