/*
 * Form data for a trial signup. Every field starts as an empty string, and ConfirmPassword is sent
 * along so the server can compare it with Password.
 */
namespace NorroRex.ViewModels;

public class TrialSignupRequestDto
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}
