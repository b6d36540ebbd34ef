namespace NorroRex.Services;

/// <summary>
/// Optional new address block for a ration card.
/// </summary>
public sealed record RationCardNewAddressInfo(
    string? HouseNo,
    string? Street,
    string? Village,
    string? Mandal,
    string? Pincode);
