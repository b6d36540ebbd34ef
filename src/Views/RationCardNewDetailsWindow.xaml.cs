/*
 * Modal dialog that collects the residential address missing from one file's card, showing the
 * file name and the district. On OK it validates the input and exposes the address in Result; on
 * Cancel, Result stays null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class RationCardNewDetailsWindow : Window
    {
        /// <summary>
        /// Set only by a successful OK; it stays null after Cancel or closing the window.
        /// </summary>
        public RationCardNewAddressInfo? Result { get; private set; }

        public RationCardNewDetailsWindow(string fileName, string district)
        {
            InitializeComponent();
            MessageText.Text = $"'{fileName}' doesn't include the Residential Address fields - please fill them in for this card.";
            DistrictDisplay.Text = district;
            Loaded += (_, _) => HouseNoInput.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var houseNo = HouseNoInput.Text.Trim();
            var street = StreetInput.Text.Trim();
            var village = VillageInput.Text.Trim();
            var mandal = MandalInput.Text.Trim();
            var pincode = PincodeInput.Text.Trim();

            // House number and street are optional; whitespace-only input counts as empty because
            // of the Trim above.
            if (village.Length == 0 || mandal.Length == 0 || pincode.Length == 0)
            {
                ErrorText.Text = "Please fill in Village, Mandal and Pincode.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Example: "50001" fails on length, and "5000a1" fails the digit check.
            if (pincode.Length != 6 || !pincode.All(char.IsDigit))
            {
                ErrorText.Text = "Pincode must be exactly 6 digits.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Blank optional fields become null rather than empty strings.
            Result = new RationCardNewAddressInfo(
                houseNo.Length == 0 ? null : houseNo,
                street.Length == 0 ? null : street,
                village,
                mandal,
                pincode);
            // Makes ShowDialog return true, which tells the caller that Result is filled.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return false, so the caller can tell that no address was given.
            DialogResult = false;
            Close();
        }
    }
}
