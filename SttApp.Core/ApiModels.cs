/*
 * Shapes of the JSON bodies that the account API sends back: sign-in results, the signed-in user
 * with their usage, a speech-service token, a checkout URL, the reply to a usage report and the
 * error body. ApiException pairs a failed call's HTTP status with an error code.
 */
namespace SttApp.Core;

public sealed class AuthResult
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public UserDto? User { get; set; }
    public UsageDto? Usage { get; set; }
    public bool RequireVerification { get; set; }
}

public sealed class MeDto
{
    public UserDto? User { get; set; }
    public UsageDto? Usage { get; set; }
    public bool RequireVerification { get; set; }
}

public sealed class UserDto
{
    public string Email { get; set; } = "";
}

public sealed class UsageDto
{
    /// <summary>Seconds of dictated audio counted for the account.</summary>
    public int UsedSeconds { get; set; }
}

public sealed class DeepgramTokenDto
{
    public string Token { get; set; } = "";
}

public sealed class CheckoutDto
{
    public string Url { get; set; } = "";
}

public sealed class UsageReportDto
{
    public UsageDto Usage { get; set; } = new();
}

/// <summary>The error body of a failed call.</summary>
public sealed class ApiError
{
    public string? Code { get; set; }
    public string? Error { get; set; }
}

public sealed class ApiException : Exception
{
    /// <summary>
    /// The code is either the server's own, such as invalid_credentials, or one that the client
    /// makes, such as http_502 for a non-JSON error or empty_response for a null body.
    /// </summary>
    public ApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    public string Code { get; }
}
