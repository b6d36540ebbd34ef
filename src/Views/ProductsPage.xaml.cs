/*
 * Lists all products as cards with their own quantity controls, adds cards to the shared cart, and
 * keeps a cart summary and checkout button up to date. On load, products are fetched, expanded
 * into display rows and turned into ProductCardItem objects; the buttons find their card through
 * the Tag property. Clicking a card's image opens ProductDetailWindow for the same product and
 * option. The summary is rebuilt from CartManager after every add, after the detail dialog closes,
 * and whenever the cart collection changes while the page is loaded.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

/// <summary>
/// One card per display row. Only Quantity raises PropertyChanged, so the other properties are set
/// once in BuildCardItem and changing them later would not update the bound view.
/// </summary>
public class ProductCardItem : INotifyPropertyChanged
{
    public ProductDto Source { get; set; } = null!;
    public string ProductId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? SelectedOptionName { get; set; }
    public string? ImageUrl { get; set; }
    public Visibility ImageVisibility { get; set; } = Visibility.Collapsed;
    public Visibility NoImageVisibility { get; set; }
    public string PriceText { get; set; } = string.Empty;
    public decimal EffectivePrice { get; set; }
    public string RegularPriceText { get; set; } = string.Empty;
    public decimal RegularPrice { get; set; }
    public Visibility PromoVisibility { get; set; } = Visibility.Collapsed;
    public string StockText { get; set; } = string.Empty;
    public decimal DeliveryCharge { get; set; }
    public string DeliveryChargeText { get; set; } = string.Empty;
    public Visibility DeliveryChargeVisibility { get; set; } = Visibility.Collapsed;
    public int MinOrderQuantity { get; set; } = 1;
    public int? MaxOrderQuantity { get; set; }
    public int StockQuantity { get; set; }

    private int _quantity = 1;
    public int Quantity
    {
        get => _quantity;
        set { _quantity = value; OnPropertyChanged(nameof(Quantity)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public partial class ProductsPage : Page
{
    public ProductsPage()
    {
        InitializeComponent();
        // Runs on every Loaded, so each time the page is shown again the product list is fetched
        // again.
        Loaded += async (_, _) => await LoadAsync();
        // The summary refreshes on every change to the shared cart collection while the page is
        // shown. The handler is removed on Unloaded, so the shared collection does not keep every
        // page alive; Loaded adds it back and catches up with changes made on other screens.
        Loaded += (_, _) =>
        {
            CartManager.Items.CollectionChanged += CartItems_CollectionChanged;
            RefreshCartSummary();
        };
        Unloaded += (_, _) => CartManager.Items.CollectionChanged -= CartItems_CollectionChanged;
    }

    private void CartItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshCartSummary();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var result = await ProductsApiClient.GetProductsAsync();
        // The loading label is hidden first and reused to show the error message if the request
        // fails.
        LoadingText.Visibility = Visibility.Collapsed;

        if (!result.Succeeded || result.Data is null)
        {
            LoadingText.Text = result.ErrorMessage ?? "Unable to load products right now.";
            LoadingText.Visibility = Visibility.Visible;
            return;
        }

        if (result.Data.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        // SelectMany merges the display rows of all products into one flat list of cards, in
        // product order.
        ProductsList.ItemsSource = result.Data
            .SelectMany(p => p.AsDisplayRows())
            .Select(BuildCardItem)
            .ToList();

        ProductsScroll.Visibility = Visibility.Visible;
        RefreshCartSummary();
    }

    private static ProductCardItem BuildCardItem(ProductDisplayRow row)
    {
        var p = row.Product;
        var effectivePrice = row.EffectivePrice;
        var imageUrl = p.ImageUrls.Count > 0 ? p.ImageUrls[0] : null;
        // Prices, delivery charge, option name and display name come from the row, while the
        // image, stock and order limits come from the underlying product.
        var regularPrice = row.RegularPrice;

        return new ProductCardItem
        {
            Source = p,
            ProductId = p.Id,
            SelectedOptionName = row.OptionName,
            Name = row.DisplayName,
            Category = p.Category,
            ImageUrl = imageUrl,
            ImageVisibility = imageUrl is null ? Visibility.Collapsed : Visibility.Visible,
            NoImageVisibility = imageUrl is null ? Visibility.Visible : Visibility.Collapsed,
            PriceText = $"₹{effectivePrice:N0}",
            RegularPriceText = $"₹{regularPrice:N0}",
            PromoVisibility = effectivePrice < regularPrice ? Visibility.Visible : Visibility.Collapsed,
            StockText = p.StockQuantity > 0 ? $"{p.StockQuantity} in stock" : "Out of stock",
            EffectivePrice = effectivePrice,
            RegularPrice = regularPrice,
            DeliveryCharge = row.DeliveryCharge,
            DeliveryChargeText = row.DeliveryCharge > 0 ? $"+ ₹{row.DeliveryCharge:N0} delivery" : string.Empty,
            DeliveryChargeVisibility = row.DeliveryCharge > 0 ? Visibility.Visible : Visibility.Collapsed,
            MinOrderQuantity = p.MinOrderQuantity,
            MaxOrderQuantity = p.MaxOrderQuantity,
            StockQuantity = p.StockQuantity,
            Quantity = p.MinOrderQuantity
        };
    }

    private void DecreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        // Each quantity and add button carries its card in Tag. Any other sender is ignored.
        if (sender is not Button { Tag: ProductCardItem card })
        {
            return;
        }

        if (card.Quantity > card.MinOrderQuantity)
        {
            // Changing Quantity raises PropertyChanged, which updates the bound quantity display
            // on this card only.
            card.Quantity--;
        }
    }

    private void IncreaseQuantity_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProductCardItem card })
        {
            return;
        }

        // Same limits as the detail window: MaxOrderQuantity if it is set, otherwise the stock
        // count.
        var max = card.MaxOrderQuantity ?? card.StockQuantity;
        if (card.Quantity < max)
        {
            card.Quantity++;
        }
    }

    private void AddToCart_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProductCardItem card })
        {
            return;
        }

        // Nothing is added for zero or negative stock, even if the button can still be clicked.
        if (card.StockQuantity <= 0)
        {
            return;
        }

        CartManager.AddOrUpdate(new CartLineItem
        {
            ProductId = card.ProductId,
            ProductName = card.Source.Name,
            ImageUrl = card.ImageUrl,
            UnitPrice = card.EffectivePrice,
            RegularPrice = card.RegularPrice,
            DeliveryCharge = card.DeliveryCharge,
            SelectedOption = card.SelectedOptionName,
            Quantity = card.Quantity,
            MinOrderQuantity = card.MinOrderQuantity,
            MaxOrderQuantity = card.MaxOrderQuantity,
            StockQuantity = card.StockQuantity
        });

        RefreshCartSummary();
    }

    /// <summary>
    /// Two overloads let OpenDetail be wired both to mouse events and to routed click events.
    /// </summary>
    private void ProductImage_Click(object sender, MouseButtonEventArgs e) => OpenDetail(sender);

    private void ProductImage_Click(object sender, RoutedEventArgs e) => OpenDetail(sender);

    private void OpenDetail(object sender)
    {
        if (sender is FrameworkElement { Tag: ProductCardItem card })
        {
            // Passing the card's option name makes the detail window preselect the same option as
            // the card.
            var window = new ProductDetailWindow(card.Source, card.SelectedOptionName)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            // Runs whether the dialog was confirmed or cancelled, so any item added in the dialog
            // shows up in the summary.
            RefreshCartSummary();
        }
    }

    private void RefreshCartSummary()
    {
        // A TotalQuantity of 0 disables checkout. Otherwise the label is pluralised, so 1 gives "1
        // item in cart" and 3 gives "3 items in cart".
        var itemCount = CartManager.TotalQuantity;
        if (itemCount == 0)
        {
            CartSummaryText.Text = "Your cart is empty";
            CartSubtotalText.Text = "";
            CheckoutButton.IsEnabled = false;
            return;
        }

        CartSummaryText.Text = $"{itemCount} item{(itemCount == 1 ? "" : "s")} in cart";
        CartSubtotalText.Text = $"Subtotal: ₹{CartManager.Subtotal:N0}";
        CheckoutButton.IsEnabled = true;
    }

    private void Checkout_Click(object sender, RoutedEventArgs e)
    {
        // NavigationService is null when the page is not hosted in a navigation container, and the
        // click then does nothing.
        NavigationService?.Navigate(new OrderCheckoutPage());
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }
}
