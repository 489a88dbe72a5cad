/*
 * Wraps one HttpClient around the server's JSON endpoints for sign-in, token issue, profile,
 * billing and usage reporting. Each authenticated method builds a request, lets Authorize attach
 * the bearer header from AccessToken, sends it, and hands the response to ReadAsync. ReadAsync
 * either deserializes the body into the expected DTO or throws ApiException with the status, an
 * error code and a message. AccessToken is mutable state that the caller sets, and AuthService
 * sets it after each sign-in. The register, login and refresh posts never carry the header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SttApp.Core;

/// <summary>Thin client for the Selnotra server API (/api/auth, /api/deepgram/token).</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Kept for the client's whole life, so every method can use relative paths against
    /// BaseAddress, and the 15-second timeout covers every call.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read by Authorize on each request; null or empty sends the request without credentials
    /// rather than failing locally.
    /// </summary>
    public string? AccessToken { get; set; }

    public ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// HttpClient rejects BaseAddress changes once it has sent any request, so this works only
    /// before the first call.
    /// </summary>
    public void SetBaseUrl(string baseUrl) => _http.BaseAddress = new Uri(baseUrl);

    public Task<AuthResult> RegisterAsync(string email, string password, CancellationToken ct = default) =>
        PostAuthAsync("/api/auth/register", new { email, password }, ct);

    public Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct = default) =>
        PostAuthAsync("/api/auth/login", new { email, password }, ct);

    public async Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        // No Authorization header is added, so refresh works when AccessToken is null or expired.
        using var resp = await _http.PostAsJsonAsync("/api/auth/refresh", new { refreshToken }, ct);
        return await ReadAsync<AuthResult>(resp, ct);
    }

    public async Task<DeepgramTokenDto> GetDeepgramTokenAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/deepgram/token");
        Authorize(req);
        // Sends the body "{}" rather than no body.
        req.Content = JsonContent.Create(new { });
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<DeepgramTokenDto>(resp, ct);
    }

    public async Task<MeDto> GetMeAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me");
        Authorize(req);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<MeDto>(resp, ct);
    }

    public async Task ResendVerificationAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/resend");
        Authorize(req);
        req.Content = JsonContent.Create(new { });
        using var resp = await _http.SendAsync(req, ct);
        // Read as JsonElement only so a failure status still throws; the success body is
        // discarded.
        await ReadAsync<JsonElement>(resp, ct);
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/password");
        Authorize(req);
        req.Content = JsonContent.Create(new { currentPassword, newPassword });
        using var resp = await _http.SendAsync(req, ct);
        await ReadAsync<JsonElement>(resp, ct);
    }

    public async Task<string> CreateCheckoutAsync(string plan, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/billing/checkout");
        Authorize(req);
        req.Content = JsonContent.Create(new { plan });
        using var resp = await _http.SendAsync(req, ct);
        // Only the Url field of the checkout response is returned.
        return (await ReadAsync<CheckoutDto>(resp, ct)).Url;
    }

    /// <summary>Report whole seconds of dictated session audio; returns the updated Usage.</summary>
    public async Task<UsageDto> ReportUsageAsync(string sessionId, int seconds, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/usage");
        Authorize(req);
        req.Content = JsonContent.Create(new { sessionId, seconds });
        using var resp = await _http.SendAsync(req, ct);
        // The response wraps the usage in a report object; only its Usage member is returned.
        return (await ReadAsync<UsageReportDto>(resp, ct)).Usage;
    }

    private async Task<AuthResult> PostAuthAsync(string path, object body, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(path, body, ct);
        return await ReadAsync<AuthResult>(resp, ct);
    }

    private void Authorize(HttpRequestMessage req)
    {
        if (!string.IsNullOrEmpty(AccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
    }

    /// <summary>
    /// Shared by every read; case-insensitive matching lets camelCase JSON fill PascalCase DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read as text first so it can be parsed either as an error or as T.
        var content = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            ApiError? err = null;
            // A parse failure leaves err null, so the fallbacks below apply.
            try { err = JsonSerializer.Deserialize<ApiError>(content, Json); }
            catch { /* non-JSON error body */ }
            // For example, a 502 with an HTML body gives code "http_502" and message "Request
            // failed (502)".
            throw new ApiException((int)resp.StatusCode,
                err?.Code ?? "http_" + (int)resp.StatusCode,
                err?.Error ?? $"Request failed ({(int)resp.StatusCode})");
        }
        // A literal "null" body becomes an "empty_response" ApiException, while an empty body
        // makes Deserialize throw JsonException instead.
        return JsonSerializer.Deserialize<T>(content, Json)
            ?? throw new ApiException((int)resp.StatusCode, "empty_response", "Empty response body");
    }
}
