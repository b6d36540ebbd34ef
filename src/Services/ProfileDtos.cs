/*
 * Shapes of the user's profile, as read and as sent back for an update, sharing one address type.
 * The same ProfileAddressDto serves as the billing and shipping address in InitiateOrderAsync. The
 * update request mirrors the read shape but carries no Username, and every address part is
 * nullable.
 */
namespace NorroRex.Services;

public class ProfileAddressDto
{
    public string? HouseNo { get; set; }
    public string? Street { get; set; }
    public string? Landmark { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public string? ZipCode { get; set; }
}

/// <summary>
/// Username is null while the account has no redeemed licence; MyProfilePage shows a placeholder then.
/// </summary>
public class UserProfileDto
{
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? Company { get; set; }
    public string? Designation { get; set; }
    /// <summary>
    /// A null address is allowed, separately from the address's own null parts.
    /// </summary>
    public ProfileAddressDto? Address { get; set; }
}

public class UpdateProfileRequestDto
{
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Designation { get; set; }
    public ProfileAddressDto? Address { get; set; }
}
