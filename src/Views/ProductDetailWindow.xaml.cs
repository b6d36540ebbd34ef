/*
 * Shows one product in a modal window, lets the user choose an option and quantity, and adds the
 * result to the cart. The constructor fills every section from the ProductDto and shows optional
 * panels only when they have data. UpdatePrice and AddToCart_Click work out prices the same way,
 * from the selected option if there is one and otherwise from the product, so the cart line
 * matches what was shown. _quantity is set once from MinOrderQuantity and then changed only by the
 * two quantity buttons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

/// <summary>
/// View model for one review row, so the list binds to ready-made strings instead of the raw review
/// data.
/// </summary>
public class ReviewDisplayItem
{
    public string ReviewerName { get; set; } = string.Empty;
    public string RatingText { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
}

public partial class ProductDetailWindow : Window
{
    /// <summary>
    /// Kept after construction because pricing, the quantity limits and the cart line all read from
    /// it.
    /// </summary>
    private readonly ProductDto _product;
    /// <summary>
    /// Current order quantity. It never drops below MinOrderQuantity and never rises above
    /// MaxOrderQuantity, or above StockQuantity when there is no maximum.
    /// </summary>
    private int _quantity;

    public ProductDetailWindow(ProductDto product, string? initialSelectedOption = null)
    {
        InitializeComponent();

        _product = product;
        Title = product.Name;

        NameText.Text = product.Name;
        CategoryText.Text = product.Category;
        DescriptionText.Text = string.IsNullOrWhiteSpace(product.Description)
            ? "No description available."
            : product.Description;

        if (product.ReviewCount > 0)
        {
            // Pluralises the label: a count of 1 gives "1 review", and 3 gives "3 reviews".
            RatingText.Text = $"{product.AverageRating:0.0} ★ ({product.ReviewCount} review{(product.ReviewCount == 1 ? "" : "s")})";
        }

        if (product.ImageUrls.Count > 0)
        {
            SetMainImage(product.ImageUrls[0]);
            // Thumbnails appear only when there is more than one image, since a single thumbnail
            // would just repeat the main image.
            if (product.ImageUrls.Count > 1)
            {
                ThumbsList.ItemsSource = product.ImageUrls;
            }
        }

        if (product.Specifications.Count > 0)
        {
            SpecsList.ItemsSource = product.Specifications;
            SpecsPanel.Visibility = Visibility.Visible;
        }

        if (product.Reviews.Count > 0)
        {
            // Math.Clamp keeps the star count between 0 and 5. A rating of 7 shows five stars, and
            // -1 shows an empty string.
            ReviewsList.ItemsSource = product.Reviews.Select(r => new ReviewDisplayItem
            {
                ReviewerName = r.ReviewerName,
                RatingText = new string('★', Math.Clamp(r.Rating, 0, 5)),
                Comment = r.Comment
            }).ToList();
            ReviewsPanel.Visibility = Visibility.Visible;
        }

        if (product.Options.Count > 0)
        {
            OptionCombo.ItemsSource = product.Options;
            OptionCombo.DisplayMemberPath = "Name";
            OptionPanel.Visibility = Visibility.Visible;

            // FindIndex returns -1 for a name that is not found, and Math.Max turns that into 0.
            // An unknown or missing option name therefore falls back to the first option.
            var index = initialSelectedOption is null
                ? 0
                : Math.Max(0, product.Options.FindIndex(o => o.Name == initialSelectedOption));
            OptionCombo.SelectedIndex = index;
        }
        else
        {
            // Without options the selection never changes, so UpdatePrice is called directly to
            // fill the price from the product itself.
            UpdatePrice();
        }

        _quantity = product.MinOrderQuantity;
        QuantityText.Text = _quantity.ToString();
        // Out of stock means zero or a negative StockQuantity. In that case the button is disabled
        // and relabelled, whatever quantity is shown.
        AddToCartButton.IsEnabled = product.StockQuantity > 0;
        if (product.StockQuantity <= 0)
        {
            AddToCartButton.Content = "Out of Stock";
        }
    }

    /// <summary>
    /// Accepts only absolute URIs. A relative or malformed URL throws UriFormatException, and the
    /// placeholder icon is shown instead of the image.
    /// </summary>
    private void SetMainImage(string url)
    {
        try
        {
            MainImage.Source = new BitmapImage(new Uri(url, UriKind.Absolute));
            MainImage.Visibility = Visibility.Visible;
            NoImageIcon.Visibility = Visibility.Collapsed;
        }
        catch (UriFormatException)
        {
            MainImage.Visibility = Visibility.Collapsed;
            NoImageIcon.Visibility = Visibility.Visible;
        }
    }

    private void Thumb_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each thumbnail carries its URL in Tag. A sender with no string Tag is ignored.
        if (sender is FrameworkElement fe && fe.Tag is string url)
        {
            SetMainImage(url);
        }
    }

    private void OptionCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdatePrice();
    }

    private void UpdatePrice()
    {
        ProductOptionDto? selectedOption = OptionCombo.SelectedItem as ProductOptionDto;

        decimal regularPrice;
        decimal effectivePrice;
        decimal deliveryCharge;

        if (selectedOption is not null)
        {
            regularPrice = selectedOption.Price;
            effectivePrice = Pricing.Effective(selectedOption.Price, selectedOption.PromotionalPrice);
            deliveryCharge = Pricing.EffectiveDeliveryCharge(_product.DeliveryCharge, selectedOption.DeliveryCharge);
        }
        else
        {
            regularPrice = _product.Price;
            effectivePrice = Pricing.Effective(_product.Price, _product.PromotionalPrice);
            deliveryCharge = Pricing.EffectiveDeliveryCharge(_product.DeliveryCharge, null);
        }

        PriceText.Text = $"₹{effectivePrice:N0}";

        // The regular price is shown only when it is above the effective price. If both are equal,
        // only one price appears.
        if (effectivePrice < regularPrice)
        {
            RegularPriceText.Text = $"₹{regularPrice:N0}";
            RegularPriceText.Visibility = Visibility.Visible;
        }
        else
        {
            RegularPriceText.Visibility = Visibility.Collapsed;
        }

        if (deliveryCharge > 0)
        {
            DeliveryChargeText.Text = $"+ ₹{deliveryCharge:N0} delivery charge";
            DeliveryChargeText.Visibility = Visibility.Visible;
        }
        else
        {
            DeliveryChargeText.Visibility = Visibility.Collapsed;
        }

        StockText.Text = _product.StockQuantity > 0 ? $"{_product.StockQuantity} in stock" : "Out of stock";
    }

    private void DecreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        if (_quantity > _product.MinOrderQuantity)
        {
            _quantity--;
            QuantityText.Text = _quantity.ToString();
        }
    }

    private void IncreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        // When MaxOrderQuantity is null, stock is the ceiling. For example, no maximum with 5 in
        // stock allows quantities up to 5.
        var max = _product.MaxOrderQuantity ?? _product.StockQuantity;
        if (_quantity < max)
        {
            _quantity++;
            QuantityText.Text = _quantity.ToString();
        }
    }

    private void AddToCart_Click(object sender, RoutedEventArgs e)
    {
        var selectedOption = (OptionCombo.SelectedItem as ProductOptionDto)?.Name;
        // Uses the same option-or-product choice as UpdatePrice, so the unit price, regular price
        // and delivery charge saved to the cart match the figures shown.
        var selectedEffectivePrice = (OptionCombo.SelectedItem as ProductOptionDto) is { } opt
            ? Pricing.Effective(opt.Price, opt.PromotionalPrice)
            : Pricing.Effective(_product.Price, _product.PromotionalPrice);
        var selectedRegularPrice = (OptionCombo.SelectedItem as ProductOptionDto)?.Price ?? _product.Price;
        var deliveryCharge = (OptionCombo.SelectedItem as ProductOptionDto) is { } optRow
            ? Pricing.EffectiveDeliveryCharge(_product.DeliveryCharge, optRow.DeliveryCharge)
            : Pricing.EffectiveDeliveryCharge(_product.DeliveryCharge, null);

        CartManager.AddOrUpdate(new CartLineItem
        {
            ProductId = _product.Id,
            ProductName = _product.Name,
            ImageUrl = _product.ImageUrls.Count > 0 ? _product.ImageUrls[0] : null,
            UnitPrice = selectedEffectivePrice,
            RegularPrice = selectedRegularPrice,
            DeliveryCharge = deliveryCharge,
            SelectedOption = selectedOption,
            Quantity = _quantity,
            MinOrderQuantity = _product.MinOrderQuantity,
            MaxOrderQuantity = _product.MaxOrderQuantity,
            StockQuantity = _product.StockQuantity
        });

        // DialogResult can only be set on a window opened with ShowDialog. Setting it to true
        // tells the caller that an item was added.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
