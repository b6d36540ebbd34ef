/*
 * Shows the cart and its totals for review, fills in buyer and billing fields from the signed-in
 * user's profile, and starts an order once the address fields and the terms checkbox pass
 * validation. On load, LoadAsync leaves the page if the cart is empty. Otherwise it renders lines
 * and totals from CartManager and fetches the profile. A filled billing state then triggers
 * UpdateGstEstimateAsync, which also runs again each time the state box loses focus. Confirm_Click
 * builds the billing and shipping addresses, calls InitiateOrderAsync, and on success navigates to
 * PaymentPage. It hands that page a callback that verifies the payment, clears the cart and
 * returns the confirmation page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class OrderCheckoutPage : Page
    {
        public OrderCheckoutPage()
        {
            InitializeComponent();
            // Loading waits for the Loaded event rather than running in the constructor. If Loaded
            // is raised again when the page is shown anew, LoadAsync runs again and rewrites the
            // fields from the profile.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // With nothing to check out, the page leaves before any display or network work. If
            // there is no navigation host, GoBack is skipped and the page stays blank.
            if (CartManager.Items.Count == 0)
            {
                NavigationService?.GoBack();
                return;
            }

            // Each cart line becomes display strings. The option is added in parentheses only when
            // set, e.g. "Shirt (XL)". "N0" rounds prices to whole rupees in this view.
            CartList.ItemsSource = CartManager.Items.Select(i => new CartLineDisplayItem
            {
                NameText = i.ProductName + (i.SelectedOption == null ? "" : " (" + i.SelectedOption + ")"),
                QuantityText = "Qty " + i.Quantity + " × ₹" + i.UnitPrice.ToString("N0"),
                LineTotalText = "₹" + i.LineTotal.ToString("N0")
            }).ToList();

            SubtotalText.Text = "₹" + CartManager.Subtotal.ToString("N0");

            // The delivery row is only switched on when the charge is positive; a zero charge
            // leaves the row as it was.
            if (CartManager.DeliveryChargeTotal > 0)
            {
                DeliveryChargeAmountText.Text = "₹" + CartManager.DeliveryChargeTotal.ToString("N0");
                DeliveryChargeRow.Visibility = Visibility.Visible;
            }

            // Provisional total without tax, e.g. subtotal 1000 plus delivery 50 shows ₹1,050.
            // UpdateGstEstimateAsync replaces it once a billing state is known.
            TotalText.Text = "₹" + (CartManager.Subtotal + CartManager.DeliveryChargeTotal).ToString("N0");

            var user = SessionManager.CurrentUser;
            // Without a token the profile can't be requested, so the fields stay empty for manual
            // entry.
            if (string.IsNullOrEmpty(user?.Token)) return;

            var profileResult = await ProfileApiClient.GetMyProfileAsync(user.Token);
            // A failed profile call shows nothing; the user can still type the details by hand.
            if (profileResult.Succeeded && profileResult.Data != null)
            {
                var profile = profileResult.Data;
                BuyerText.Text = $"{profile.FullName}\n{profile.Email}\n{profile.PhoneNumber}";
                ShippingNameBox.Text = profile.FullName;
                ShippingPhoneBox.Text = profile.PhoneNumber;

                if (profile.Address != null)
                {
                    BillingHouseNoBox.Text = profile.Address.HouseNo;
                    BillingStreetBox.Text = profile.Address.Street;
                    BillingLandmarkBox.Text = profile.Address.Landmark;
                    BillingCityBox.Text = profile.Address.City;
                    BillingStateBox.Text = profile.Address.State;
                    // The country is only overwritten when the profile has one, so whatever the
                    // box already holds survives a blank profile value.
                    if (!string.IsNullOrWhiteSpace(profile.Address.Country)) BillingCountryBox.Text = profile.Address.Country;
                    BillingZipBox.Text = profile.Address.ZipCode;
                }
            }

            // Fill in the tax line for the profile's default billing state straight away.
            if (!string.IsNullOrWhiteSpace(BillingStateBox.Text)) await UpdateGstEstimateAsync();
        }

        /// <summary>
        /// Runs on every focus loss, even if the state text did not change, so each blur can send
        /// another estimate request.
        /// </summary>
        private async void BillingStateBox_LostFocus(object sender, RoutedEventArgs e) => await UpdateGstEstimateAsync();

        /// <summary>
        /// Asks PricingApiClient.EstimateAsync what GST will apply given the current billing state,
        /// and shows the breakdown instead of a bare "Total".
        /// </summary>
        private async Task UpdateGstEstimateAsync()
        {
            // A blank state hides the tax row, shows the hint and resets the total to the same
            // untaxed N0 figure LoadAsync shows.
            var state = BillingStateBox.Text?.Trim();
            if (string.IsNullOrEmpty(state))
            {
                GstRow.Visibility = Visibility.Collapsed;
                GstHintText.Visibility = Visibility.Visible;
                TotalText.Text = "₹" + (CartManager.Subtotal + CartManager.DeliveryChargeTotal).ToString("N0");
                return;
            }

            // Tax is estimated on the subtotal only; the delivery charge is added afterwards,
            // outside the estimate.
            var result = await PricingApiClient.EstimateAsync(CartManager.Subtotal, state);
            // A failed estimate leaves whatever the tax row and total showed before.
            if (!result.Succeeded || result.Data == null) return;

            var estimate = result.Data;
            // "0.##" drops trailing zeros, so a rate of 18 reads "CGST + SGST (18%)" and 12.5
            // reads "(12.5%)".
            GstLabelText.Text = (estimate.IsInterState ? "IGST" : "CGST + SGST") + " (" + estimate.GstRate.ToString("0.##") + "%)";
            // The three components are summed, so one line covers both the intra-state and the
            // inter-state split; this figure uses two decimals, unlike the N0 cart figures.
            GstAmountText.Text = "₹" + (estimate.CgstAmount + estimate.SgstAmount + estimate.IgstAmount).ToString("N2");
            GstRow.Visibility = Visibility.Visible;
            GstHintText.Visibility = Visibility.Collapsed;
            // E.g. TotalAmount 1180 plus delivery 50 shows ₹1,230.00.
            TotalText.Text = "₹" + (estimate.TotalAmount + CartManager.DeliveryChargeTotal).ToString("N2");
        }

        private void ShipElsewhere_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so the indeterminate state counts as unchecked.
            ShippingAddressPanel.Visibility = ShipElsewhereCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run in order: session, required fields, terms, then the shipping fields. Each
        /// failure shows a message and returns before the button is disabled.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                ShowError("Please sign in again to continue.");
                return;
            }

            // Landmark and country are optional. The shipping name and phone are always required
            // because they are sent as the recipient even when shipping reuses the billing
            // address.
            if (string.IsNullOrWhiteSpace(BillingHouseNoBox.Text) || string.IsNullOrWhiteSpace(BillingStreetBox.Text) ||
                string.IsNullOrWhiteSpace(BillingCityBox.Text) || string.IsNullOrWhiteSpace(BillingStateBox.Text) ||
                string.IsNullOrWhiteSpace(BillingZipBox.Text) || string.IsNullOrWhiteSpace(ShippingNameBox.Text) || string.IsNullOrWhiteSpace(ShippingPhoneBox.Text))
            {
                ShowError("Please fill in all required address fields.");
                return;
            }

            if (AgreeTermsCheck.IsChecked != true)
            {
                ShowError("Please agree to the Privacy Policy and Terms & Conditions to continue.");
                return;
            }

            // A blank landmark becomes null and a blank country defaults to "India"; the same
            // rules apply to the shipping address below.
            var billing = new ProfileAddressDto
            {
                HouseNo = BillingHouseNoBox.Text.Trim(),
                Street = BillingStreetBox.Text.Trim(),
                Landmark = string.IsNullOrWhiteSpace(BillingLandmarkBox.Text) ? null : BillingLandmarkBox.Text.Trim(),
                City = BillingCityBox.Text.Trim(),
                State = BillingStateBox.Text.Trim(),
                Country = string.IsNullOrWhiteSpace(BillingCountryBox.Text) ? "India" : BillingCountryBox.Text.Trim(),
                ZipCode = BillingZipBox.Text.Trim()
            };

            ProfileAddressDto shipping;
            if (ShipElsewhereCheck.IsChecked == true)
            {
                // The separate shipping fields are only validated when the box is ticked.
                if (string.IsNullOrWhiteSpace(ShippingHouseNoBox.Text) || string.IsNullOrWhiteSpace(ShippingStreetBox.Text) ||
                    string.IsNullOrWhiteSpace(ShippingCityBox.Text) || string.IsNullOrWhiteSpace(ShippingStateBox.Text) ||
                    string.IsNullOrWhiteSpace(ShippingZipBox.Text))
                {
                    ShowError("Please fill in all required shipping address fields.");
                    return;
                }

                shipping = new ProfileAddressDto
                {
                    HouseNo = ShippingHouseNoBox.Text.Trim(),
                    Street = ShippingStreetBox.Text.Trim(),
                    Landmark = string.IsNullOrWhiteSpace(ShippingLandmarkBox.Text) ? null : ShippingLandmarkBox.Text.Trim(),
                    City = ShippingCityBox.Text.Trim(),
                    State = ShippingStateBox.Text.Trim(),
                    Country = string.IsNullOrWhiteSpace(ShippingCountryBox.Text) ? "India" : ShippingCountryBox.Text.Trim(),
                    ZipCode = ShippingZipBox.Text.Trim()
                };
            }
            else
            {
                // Both arguments then refer to the same address object.
                shipping = billing;
            }

            // Clears any earlier validation message before the request starts.
            ErrorText.Visibility = Visibility.Collapsed;
            // The button is disabled so repeated clicks cannot start a second order. Its content
            // is saved so it can be restored once the server answers, since PaymentPage's
            // "Try again" and Back return to this same page.
            ConfirmButton.IsEnabled = false;
            var originalContent = ConfirmButton.Content;
            ConfirmButton.Content = "Starting payment...";

            // Only product ID, quantity and option are sent; no price from CartManager goes into
            // this request.
            var orderItems = CartManager.Items.Select(i => new OrderItemRequestDto
            {
                ProductId = i.ProductId,
                Quantity = i.Quantity,
                SelectedOption = i.SelectedOption
            }).ToList();

            var initiateResult = await ProductsApiClient.InitiateOrderAsync(
                user.Token,
                orderItems,
                ShippingNameBox.Text.Trim(),
                ShippingPhoneBox.Text.Trim(),
                billing,
                shipping,
                null,
                null);
            // The button is restored as soon as the call returns, whether or not it succeeded.
            ConfirmButton.IsEnabled = true;
            ConfirmButton.Content = originalContent;

            // Three checks: the call succeeded, a payload came back, and the payload reports
            // success. The message shown prefers the payload's text, then the call's, then a
            // generic one.
            if (!initiateResult.Succeeded || initiateResult.Data == null || !initiateResult.Data.Succeeded)
            {
                ShowError(initiateResult.Data?.ErrorMessage ?? initiateResult.ErrorMessage ?? "Unable to start payment. Please try again.");
                return;
            }

            // The reference is copied into a local so the callback below verifies against this
            // initiate call, even if it runs later.
            var orderId = initiateResult.Data.ReferenceId;
            // PaymentPage calls this callback with the three gateway IDs after the checkout
            // reports success, and navigates to the page it returns.
            NavigationService?.Navigate(new PaymentPage(initiateResult.Data, async (razorpayOrderId, razorpayPaymentId, razorpaySignature) =>
            {
                var verifyResult = await ProductsApiClient.VerifyOrderAsync(orderId, razorpayOrderId, razorpayPaymentId, razorpaySignature);
                if (!verifyResult.Succeeded || verifyResult.Data == null || !verifyResult.Data.Succeeded)
                {
                    // If the server answered with Succeeded false, the call's error text is
                    // skipped and the generic text is used. Otherwise the call's error text is
                    // used if there is one. The payload's own message is not passed on.
                    return new PaymentVerifyOutcome
                    {
                        Succeeded = false,
                        ErrorMessage = (verifyResult.Data?.Succeeded == false ? null : verifyResult.ErrorMessage) ?? "If you were charged, contact support and we'll sort it out."
                    };
                }

                // The cart is only cleared after a verified payment, so a failed or cancelled
                // payment keeps it for another attempt.
                CartManager.Clear();
                return new PaymentVerifyOutcome
                {
                    Succeeded = true,
                    NextPage = new OrderConfirmationPage(verifyResult.Data)
                };
            }));
        }

        /// <summary>
        /// The message stays visible until a later Confirm passes validation and hides it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();

        /// <summary>
        /// The path is appended directly to WebBaseUrl, so the configured base needs to end with a
        /// separator.
        /// </summary>
        private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e) =>
            ExternalBrowser.Open(ApiConfig.WebBaseUrl + "Privacy");

        private void TermsLink_Click(object sender, RoutedEventArgs e) =>
            ExternalBrowser.Open(ApiConfig.WebBaseUrl + "Terms");
    }
}
