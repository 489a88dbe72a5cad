/*
 * Keeps the signed-in account's state on top of ApiClient and persists the refresh token through
 * SecureStore. Login, register and refresh all pass their result through Apply. Apply sets the
 * client's access token, caches the user, usage and verification flag, and stores any new refresh
 * token. TryRestoreAsync uses the stored token to sign in again; Logout clears the token, the
 * cached state and the store.
 */
namespace SttApp.Core;

/// <summary>Account session state + refresh-token persistence.</summary>
public sealed class AuthService
{
    private readonly ApiClient _api;
    private const string RefreshKey = "refresh.bin";

    public AuthService(ApiClient api) => _api = api;

    public UserDto? CurrentUser { get; private set; }
    public UsageDto? Usage { get; private set; }
    /// <summary>
    /// True whenever the client holds a token, even one the server would now reject.
    /// </summary>
    public bool IsAuthenticated => _api.AccessToken != null;
    /// <summary>
    /// Reads the store on every access.
    /// </summary>
    public bool HasStoredSession => !string.IsNullOrEmpty(SecureStore.Load(RefreshKey));
    public bool RequireVerification { get; private set; }

    public async Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        return Apply(await _api.LoginAsync(email, password, ct));
    }

    public async Task<AuthResult> RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        return Apply(await _api.RegisterAsync(email, password, ct));
    }

    /// <summary>Attempt to restore the session from the stored refresh token.</summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        var refresh = SecureStore.Load(RefreshKey);
        if (string.IsNullOrEmpty(refresh)) return false;
        try
        {
            Apply(await _api.RefreshAsync(refresh, ct));
            return true;
        }
        catch (ApiException)
        {
            // Only a server rejection deletes the stored token; network errors and timeouts
            // propagate and keep it for a later attempt.
            SecureStore.Delete(RefreshKey);
            return false;
        }
    }

    public async Task RefreshUserAsync(CancellationToken ct = default)
    {
        var me = await _api.GetMeAsync(ct);
        // Null parts of the response keep the cached values, but RequireVerification is always
        // overwritten.
        if (me.User != null) CurrentUser = me.User;
        if (me.Usage != null) Usage = me.Usage;
        RequireVerification = me.RequireVerification;
    }

    public Task<string> CreateCheckoutAsync(string plan, CancellationToken ct = default)
        => _api.CreateCheckoutAsync(plan, ct);

    public void Logout()
    {
        SecureStore.Delete(RefreshKey);
        // Purely local; no server call is made.
        _api.AccessToken = null;
        CurrentUser = null;
        Usage = null;
    }

    private AuthResult Apply(AuthResult result)
    {
        _api.AccessToken = result.AccessToken;
        CurrentUser = result.User;
        Usage = result.Usage;
        RequireVerification = result.RequireVerification;
        // An empty refresh token leaves the previously stored one in place.
        if (!string.IsNullOrEmpty(result.RefreshToken))
            SecureStore.Save(RefreshKey, result.RefreshToken);
        return result;
    }
}
