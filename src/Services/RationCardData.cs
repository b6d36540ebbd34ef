using System.Collections.Generic;

namespace NorroRex.Services;

/// <summary>
/// Fields of a TG ration card as printed on the card. A field the PDF lacks is an empty string,
/// never null, because the composers draw every field with FormattedText. Members holds the member
/// names in the order of the PDF's member table.
/// </summary>
public sealed class RationCardData
{
    public string RationCardNo { get; init; } = string.Empty;
    public string HeadOfFamily { get; init; } = string.Empty;
    public string ShopNo { get; init; } = string.Empty;
    public string District { get; init; } = string.Empty;
    public string ConsumerNo { get; init; } = string.Empty;
    public string CardType { get; init; } = string.Empty;
    public string GasConnection { get; init; } = string.Empty;
    public string KeyRegSlNo { get; init; } = string.Empty;
    public string OfficeName { get; init; } = string.Empty;
    public string ApplicationStatus { get; init; } = string.Empty;
    public string FscRefNo { get; init; } = string.Empty;
    public IReadOnlyList<string> Members { get; init; } = new List<string>();
}
