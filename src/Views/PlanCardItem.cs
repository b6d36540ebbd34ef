/*
 * A plain data holder for one plan card in a view, with each image, badge and placeholder shown or
 * hidden through paired Visibility properties rather than boolean flags.
 */
using System.Windows;

namespace NorroRex.Views;

public class PlanCardItem
{
    public string PackageId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Visibility ImageVisibility { get; set; } = Visibility.Collapsed;
    public string? ImageUrl { get; set; }
    /// <summary>
    /// No initializer, so this takes the enum default Visible, the opposite of ImageVisibility's
    /// Collapsed; a card with no image shows its placeholder until a caller sets both.
    /// </summary>
    public Visibility NoImageVisibility { get; set; }
    public string PriceText { get; set; } = string.Empty;
    public string DurationText { get; set; } = string.Empty;
    public string ButtonText { get; set; } = string.Empty;
    public string Badge { get; set; } = string.Empty;
    public Visibility BadgeVisibility { get; set; } = Visibility.Collapsed;
    public string? SelectedOption { get; set; }
}
