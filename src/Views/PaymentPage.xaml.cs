/*
 * Hosts the payment gateway's checkout in a WebView2 control and turns its result into a page
 * state. On Loaded, InitializeAsync creates a WebView2 environment with a per-user data folder,
 * subscribes to web messages and loads HTML from BuildCheckoutHtml. That page opens the checkout
 * script and posts JSON messages back. OnWebMessageReceived acts on the first "success", "failed"
 * or "dismissed" message only. Success goes through VerifyAsync to the caller's verify callback,
 * which decides the next page. End states that don't navigate away go through ShowResult, which
 * hides the browser and status text and shows a title and message.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using NorroRex.Services;

namespace NorroRex.Views
{
    /// <summary>
    /// Online payment screen, rendered inside a WebView2 browser control.
    ///
    /// Flow: open Razorpay's checkout for the given session. On success, hand the
    /// three signed IDs to the verify callback, then navigate to the page it returns
    /// or show why the payment could not be verified.
    /// </summary>
    public partial class PaymentPage : Page
    {
        private const string WebView2DownloadUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/consumer/";

        private readonly CheckoutSessionDto _session;
        /// <summary>
        /// Receives order ID, payment ID and signature in that order; this page does no checking of
        /// the signature itself.
        /// </summary>
        private readonly Func<string, string, string, Task<PaymentVerifyOutcome>> _verify;
        /// <summary>
        /// Set before any await, so a message that arrives while verification runs is ignored. It
        /// is never reset, so each page instance handles one outcome.
        /// </summary>
        private bool _resolved;

        public PaymentPage(CheckoutSessionDto session,
            Func<string, string, string, Task<PaymentVerifyOutcome>> verify)
        {
            InitializeComponent();
            _session = session;
            _verify = verify;
            Loaded += async (_, _) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Browser profile data goes to a folder under the user's roaming application data.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EvreZo", "WebView2");
                // A null browser folder means the installed WebView2 runtime is used. A missing or
                // unusable runtime throws here and is shown with a download button.
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, userDataFolder);
                await WebView.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                ShowResult(
                    "Secure payment needs an update",
                    "Online payment uses the Microsoft Edge WebView2 Runtime, which is missing or out of date on this PC. Click below to install it (it's free, from Microsoft), then restart EVREZO and try again." + Environment.NewLine
                    + Environment.NewLine
                    + "Technical detail: " + ex.Message,
                    showWebView2DownloadLink: true);
                return;
            }

            // The handler is attached before navigation so no message from the checkout script can
            // be missed.
            WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            WebView.NavigateToString(BuildCheckoutHtml(_session));
            StatusText.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Visible;
        }

        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (_resolved)
            {
                return;
            }

            string json;
            try
            {
                // This throws InvalidOperationException when the message isn't a string; the
                // script posts JSON.stringify output, so its messages are strings.
                json = e.TryGetWebMessageAsString();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            JsonElement root;
            try
            {
                root = JsonDocument.Parse(json).RootElement;
            }
            catch (JsonException)
            {
                return;
            }

            // A missing or unknown type leaves _resolved false, so the page keeps waiting for a
            // later message.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "success":
                    _resolved = true;
                    // The IDs are passed on unchanged, in the order the callback expects.
                    await VerifyAsync(
                        root.GetProperty("razorpayOrderId").GetString()!,
                        root.GetProperty("razorpayPaymentId").GetString()!,
                        root.GetProperty("razorpaySignature").GetString()!);
                    break;
                case "failed":
                {
                    _resolved = true;
                    var message = root.TryGetProperty("message", out var m) ? m.GetString() : null;
                    ShowResult("Payment failed", message ?? "Your payment could not be completed. Please try again.");
                    break;
                }
                case "dismissed":
                    _resolved = true;
                    ShowResult(
                        "Payment cancelled",
                        "You closed the payment window before completing the payment. No charge was made.");
                    break;
            }
        }

        /// <summary>
        /// Back is disabled while the callback runs, so the user can't leave mid-verification. It
        /// is re-enabled before either result is shown.
        /// </summary>
        private async Task VerifyAsync(string razorpayOrderId, string razorpayPaymentId, string razorpaySignature)
        {
            WebView.Visibility = Visibility.Collapsed;
            StatusText.Text = "Verifying payment...";
            StatusText.Visibility = Visibility.Visible;
            BackButton.IsEnabled = false;

            var outcome = await _verify(razorpayOrderId, razorpayPaymentId, razorpaySignature);
            BackButton.IsEnabled = true;

            // A success without a page to show is treated like a failure.
            if (outcome.Succeeded && outcome.NextPage is not null)
            {
                NavigationService?.Navigate(outcome.NextPage);
                return;
            }

            ShowResult("Payment could not be verified", outcome.ErrorMessage ?? "If you were charged, contact support and we'll sort it out.");
        }

        private void ShowResult(string title, string message, bool showWebView2DownloadLink = false)
        {
            StatusText.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Collapsed;
            ResultTitleText.Text = title;
            ResultMessageText.Text = message;
            // The download button only appears for the runtime failure case.
            OpenWebView2DownloadButton.Visibility = showWebView2DownloadLink ? Visibility.Visible : Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Visible;
        }

        private void OpenWebView2Download_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; any failure
                // to launch is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebView2DownloadUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The $$ raw string keeps single braces in the CSS and JavaScript literal, and only
        /// {{...}} are holes. Text values go through Js and become quoted JSON strings.
        /// AmountInPaise is inserted as a bare number, e.g. ₹1,230.00 is 123000. The handler,
        /// ondismiss and payment.failed callbacks each post one message type that
        /// OnWebMessageReceived understands.
        /// </summary>
        private static string BuildCheckoutHtml(CheckoutSessionDto session) => $$"""
            <!doctype html>
            <html>
            <head><meta charset="utf-8" /></head>
            <body style="margin:0;background:#F3F5F9;display:flex;align-items:center;justify-content:center;height:100vh;font-family:'Segoe UI',sans-serif;">
            <div style="color:#6B7280;font-size:14px;">Opening secure payment window...</div>
            <script src="https://checkout.razorpay.com/v1/checkout.js"></script>
            <script>
              function post(obj) { window.chrome.webview.postMessage(JSON.stringify(obj)); }
              var options = {
                key: {{Js(session.RazorpayKeyId)}},
                amount: {{session.AmountInPaise}},
                currency: {{Js(session.Currency)}},
                name: "IDGEN PRODUCTS",
                description: {{Js(session.Description)}},
                order_id: {{Js(session.RazorpayOrderId)}},
                prefill: { name: {{Js(session.BuyerName)}}, email: {{Js(session.BuyerEmail)}}, contact: {{Js(session.BuyerContact)}} },
                theme: { color: "#0A4293" },
                modal: { ondismiss: function () { post({ type: "dismissed" }); } },
                handler: function (response) {
                  post({
                    type: "success",
                    razorpayOrderId: response.razorpay_order_id,
                    razorpayPaymentId: response.razorpay_payment_id,
                    razorpaySignature: response.razorpay_signature
                  });
                }
              };
              var rzp = new Razorpay(options);
              rzp.on('payment.failed', function (response) {
                post({ type: "failed", message: (response.error && response.error.description) || "Payment failed. Please try again." });
              });
              rzp.open();
            </script>
            </body>
            </html>
            """;

        /// <summary>
        /// Returns to the checkout page, e.g. after a failed or cancelled payment.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();

        /// <summary>
        /// Null becomes "" so the script always gets a string literal. JsonSerializer adds quotes
        /// and escapes, and by default also escapes HTML-sensitive characters such as &lt; and
        /// &gt;, so a value can't end the script element.
        /// </summary>
        internal static string Js(string? value) => JsonSerializer.Serialize(value ?? string.Empty);
    }
}
