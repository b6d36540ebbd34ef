using System.Windows.Controls;

namespace NorroRex.Views
{
    // Outcome of verifying a captured payment against the server.
    public class PaymentVerifyOutcome
    {
        public bool Succeeded { get; set; }
        /// <summary>
        /// The checkout only sets this on failure. The text is shown to the customer.
        /// </summary>
        public string? ErrorMessage { get; set; }

        // When Succeeded: the page to navigate to.
        public Page? NextPage { get; set; }
    }
}
