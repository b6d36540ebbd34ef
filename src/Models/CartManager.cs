/*
 * Keeps a single app-wide shopping cart in a static observable collection that views can bind to,
 * with totals computed on demand by summing the lines. Each line is keyed by product id together
 * with the selected option.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace NorroRex.Models
{
    public class CartLineItem
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? ImageUrl { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal? RegularPrice { get; set; }
        public decimal DeliveryCharge { get; set; }
        public string? SelectedOption { get; set; }
        public int Quantity { get; set; }
        public int MinOrderQuantity { get; set; } = 1;
        public int? MaxOrderQuantity { get; set; }
        public int StockQuantity { get; set; }

        // Computed
        public decimal LineTotal => UnitPrice * Quantity;
        /// <summary>
        /// The delivery charge applies per unit, for example 2.50 × 3 = 7.50.
        /// </summary>
        public decimal DeliveryChargeTotal => DeliveryCharge * Quantity;
    }

    public static class CartManager
    {
        public static ObservableCollection<CartLineItem> Items { get; } = new();

        public static void AddOrUpdate(CartLineItem item)
        {
            // The same product with a different option, including null versus a value, becomes a
            // separate line.
            var existing = Items.FirstOrDefault(i => i.ProductId == item.ProductId && i.SelectedOption == item.SelectedOption);
            if (existing != null)
                existing.Quantity = item.Quantity;
            else
                Items.Add(item);
        }

        public static void Remove(CartLineItem item)
        {
            Items.Remove(item);
        }

        public static void Clear()
        {
            Items.Clear();
        }

        public static int TotalQuantity => Items.Sum(i => i.Quantity);
        public static decimal Subtotal => Items.Sum(i => i.LineTotal);
        public static decimal DeliveryChargeTotal => Items.Sum(i => i.DeliveryChargeTotal);
    }
}
