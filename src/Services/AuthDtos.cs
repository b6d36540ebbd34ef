/*
 * Request and response shapes for login, license redemption and claiming, and password change and
 * reset, plus the generic ApiResult wrapper that the service clients return.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace NorroRex.Services;

public class LoginRequestDto
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Requests default to "Windows". Required string fields start as empty strings, so they are
    /// sent as "" rather than null when unset.
    /// </summary>
    public string DeviceType { get; set; } = "Windows";
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// PhoneNumber and AppVersion stay null unless the caller sets them.
    /// </summary>
    public string PhoneNumber { get; set; }
    public string AppVersion { get; set; }
}

public class AuthResponseDto
{
    public bool Succeeded { get; set; }
    public string Token { get; set; }
    /// <summary>
    /// Nullable, so a failed login can leave expiry and user id absent.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public int? UserId { get; set; }
    public string Username { get; set; }
    public string FullName { get; set; }
}

public class RedeemLicenseKeyRequestDto
{
    public string Key { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public class LicenseRedemptionResponseDto
{
    public bool Succeeded { get; set; }
    public string PackageName { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
}

public class ClaimLicenseKeyRequestDto
{
    public string PhoneNumber { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// This single request carries both the license key and the account credentials.
    /// </summary>
    public string AppVersion { get; set; }
}

public class LicenseClaimResponseDto
{
    public bool Succeeded { get; set; }
    public string Token { get; set; }
    public DateTime? TokenExpiresAtUtc { get; set; }
    public string Username { get; set; }
    public string FullName { get; set; }
    public string PackageName { get; set; }
    public DateTime? LicenseExpiresAtUtc { get; set; }
    /// <summary>
    /// Token expiry and license expiry are kept in separate fields.
    /// </summary>
    public DateTime? ActivatedAtUtc { get; set; }
}

public class ChangePasswordRequestDto
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class ChangePasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string ErrorMessage { get; set; }
}

public class ForgotPasswordRequestDto
{
    public string Email { get; set; } = string.Empty;
}

public class ForgotPasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string ErrorMessage { get; set; }
}

public class VerifyResetCodeRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}

public class VerifyResetCodeResponseDto
{
    public bool Succeeded { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// The ResetToken returned here matches the field of the same name in ResetPasswordRequestDto,
    /// which also needs the Email.
    /// </summary>
    public string ResetToken { get; set; }
}

public class ResetPasswordRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string ResetToken { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class ResetPasswordResponseDto
{
    public bool Succeeded { get; set; }
    public string ErrorMessage { get; set; }
}

/// <summary>
/// The class constraint lets Data be null when Succeeded is false. With init-only properties, a
/// result cannot change after construction.
/// </summary>
public class ApiResult<T> where T : class
{
    public bool Succeeded { get; init; }
    public string ErrorMessage { get; init; }
    /// <summary>
    /// AnnouncementApiClient sets Data only on success and ErrorMessage only on failure.
    /// </summary>
    public T Data { get; init; }
}
