/*
 * Holds three preformatted text values for one cart line. Each starts as an empty string, so a new
 * instance has no null text.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Components;
using NorroRex.Models;
using NorroRex.Services;
using Microsoft.Win32;

namespace NorroRex.Views
{
    public class CartLineDisplayItem
    {
        public string NameText { get; set; } = string.Empty;
        public string QuantityText { get; set; } = string.Empty;
        public string LineTotalText { get; set; } = string.Empty;
    }
}
