namespace NorroRex.Services;

public static class Pricing
{
    /// <summary>
    /// The promotional price when one is set and lower than the regular price, else the regular
    /// price.
    /// </summary>
    public static decimal Effective(decimal regular, decimal? promotional) =>
        promotional.HasValue && promotional.Value < regular ? promotional.Value : regular;

    /// <summary>
    /// An option's own delivery charge wins; a null one means the product's.
    /// </summary>
    public static decimal EffectiveDeliveryCharge(decimal productCharge, decimal? optionCharge) =>
        optionCharge ?? productCharge;
}
