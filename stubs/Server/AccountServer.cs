// Stand-in for the account server (accounts, sign-in, billing checkout, speech-service tokens, usage),
// which can't be had here. Accounts live in memory. It sends no mail, so no account is ever verified,
// and its billing answers unpaid: nothing in it marks an account paid.
using System.Collections.Concurrent;

AccountServer.Build(args).Run();

public static class AccountServer
{
    private sealed class Account
    {
        public string Email = "";
        public string Password = "";
        public int UsedSeconds;
    }

    private sealed record Credentials(string? Email, string? Password);
    private sealed record RefreshRequest(string? RefreshToken);
    private sealed record PasswordChange(string? CurrentPassword, string? NewPassword);
    private sealed record CheckoutRequest(string? Plan);
    private sealed record UsageReport(string? SessionId, int Seconds);

    /// <summary>The app, from the command line's arguments (such as --urls), ready to run.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var accessTokens = new ConcurrentDictionary<string, Account>();
        var refreshTokens = new ConcurrentDictionary<string, Account>();

        object Session(Account a)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = a;
            refreshTokens[refresh] = a;
            return new { accessToken = access, refreshToken = refresh, user = new { email = a.Email },
                usage = new { usedSeconds = a.UsedSeconds }, requireVerification = true };
        }

        app.MapPost("/api/auth/register", (Credentials c) =>
        {
            if (string.IsNullOrEmpty(c.Email) || string.IsNullOrEmpty(c.Password))
                return Error(400, "invalid_request", "Email and password are required.");
            var account = new Account { Email = c.Email, Password = c.Password };
            return accounts.TryAdd(c.Email, account)
                ? Results.Json(Session(account))
                : Error(409, "email_taken", "This email is already registered.");
        });

        app.MapPost("/api/auth/login", (Credentials c) =>
            accounts.TryGetValue(c.Email ?? "", out var a) && a.Password == c.Password
                ? Results.Json(Session(a))
                : Error(401, "invalid_credentials", "Wrong email or password."));

        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
            refreshTokens.TryRemove(r.RefreshToken ?? "", out var a)
                ? Results.Json(Session(a))
                : Error(401, "invalid_refresh_token", "The session has expired."));

        var authorized = app.MapGroup("/api").AddEndpointFilter((context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header["Bearer ".Length..], out var a))
                return ValueTask.FromResult<object?>(Error(401, "unauthorized", "Sign in first."));
            context.HttpContext.Items[nameof(Account)] = a;
            return next(context);
        });
        static Account Caller(HttpContext context) => (Account)context.Items[nameof(Account)]!;

        authorized.MapGet("/me", (HttpContext context) =>
        {
            var a = Caller(context);
            return Results.Json(new { user = new { email = a.Email }, usage = new { usedSeconds = a.UsedSeconds }, requireVerification = true });
        });

        authorized.MapPost("/auth/resend", () => Results.Json(new { }));

        authorized.MapPost("/auth/password", (HttpContext context, PasswordChange p) =>
        {
            var a = Caller(context);
            if (a.Password != p.CurrentPassword) return Error(400, "invalid_password", "The current password is wrong.");
            a.Password = p.NewPassword ?? "";
            return Results.Json(new { });
        });

        authorized.MapPost("/billing/checkout", (HttpRequest request, CheckoutRequest c) => Results.Json(new
        {
            url = $"{request.Scheme}://{request.Host}/checkout?plan={Uri.EscapeDataString(c.Plan ?? "")}",
        }));

        authorized.MapPost("/deepgram/token", () => Results.Json(new { token = Guid.NewGuid().ToString("N") }));

        authorized.MapPost("/usage", (HttpContext context, UsageReport u) =>
        {
            var a = Caller(context);
            return Results.Json(new { usage = new { usedSeconds = Interlocked.Add(ref a.UsedSeconds, u.Seconds) } });
        });

        return app;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, error = message }, statusCode: status);
}
