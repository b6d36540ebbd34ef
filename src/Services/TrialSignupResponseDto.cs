/*
 * Answer to a trial signup: a success flag, the issued licence key and the username.
 */
namespace NorroRex.Services;

public class TrialSignupResponseDto
{
    public bool Succeeded { get; set; }
    public string? LicenseKey { get; set; }
    public string? Username { get; set; }
}
