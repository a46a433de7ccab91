/*
 * Displays the current licence status and lets the user activate a pasted key, remove the stored
 * one, or open the purchase and lost-key pages. Each action that changes the licence goes through
 * the injected LicenseManager. It is then followed by ShowStatus, which rereads the status and
 * redraws the labels and buttons.
 */
using Courier.Licensing;
using Courier.ViewModels;
using System.IO;
using System.Windows;

namespace Courier.Views;

/// <summary>Shows the licence status and lets the user activate or remove a key.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseManager _license;

    public LicenseWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        ShowStatus();
        // Focus is set only once the window has loaded, so the caret lands in the key box ready
        // for pasting.
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void ShowStatus()
    {
        var status = _license.Status;
        StatusTitle.Text = status.State == LicenseState.Licensed ? "Licensed" : status.Summary;
        // The title colour follows CanSend rather than State, so only a status that blocks sending
        // is drawn with the error brush. The remove button appears whenever stored licence info
        // exists.
        StatusTitle.Foreground = status.CanSend
            ? (System.Windows.Media.Brush)FindResource("TextBrush")
            : (System.Windows.Media.Brush)FindResource("ErrorBrush");
        StatusDetail.Text = status.Detail;
        RemoveButton.Visibility = status.Info != null ? Visibility.Visible : Visibility.Collapsed;
        // once licensed there is nothing left to buy
        BuyButton.Visibility = status.State == LicenseState.Licensed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowError("Paste your licence key first.");
            return;
        }
        try
        {
            var info = _license.Activate(KeyBox.Text);
            // The box is cleared and the status redrawn before the message box opens, so the
            // window already shows the licensed state behind the dialog.
            KeyBox.Clear();
            ShowStatus();
            MessageBox.Show(this, $"Thank you! SytaZo is now licensed to {info.LicensedTo}.",
                "Licence activated", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (LicenseException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError($"The key is valid but couldn't be saved: {ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm("Remove the licence key from this PC? You can enter it again later.",
                "SytaZo"))
        {
            return;
        }
        _license.Deactivate();
        ShowStatus();
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
        => MainViewModel.OpenUrl(ProductInfo.PurchaseUrl);

    private void LostKey_Click(object sender, RoutedEventArgs e)
        => MainViewModel.OpenUrl(ProductInfo.LostKeyUrl);
}
