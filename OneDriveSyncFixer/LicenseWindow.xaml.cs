/*
 * A license dialog that shows whether a Pro activation is stored and verified, and drives
 * purchase, activation, verification and release through the LicenseService it is given.
 * RefreshState recomputes every label, colour and button enable flag from the service's state plus
 * the local _busy flag. Each async handler follows the same sequence: it returns early if busy,
 * calls SetBusy(true) with a progress message, awaits the service, calls SetBusy(false), and only
 * then writes the result message. That order matters because RefreshState overwrites
 * ActivationStatus.Text, so the message has to be written after it runs.
 */
using System.Windows;
using System.Windows.Media;
using OneDriveSyncFixer.Core;

namespace OneDriveSyncFixer;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _license;
    /// <summary>
    /// True while a license call is awaited. Every button's IsEnabled is ANDed with its negation,
    /// and the async handlers return early while it is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// PurchaseEmail is filled in before RefreshState runs, so the email is still shown even when
    /// RefreshState then disables the box for a stored activation.
    /// </summary>
    internal LicenseWindow(LicenseService license)
    {
        _license = license;
        InitializeComponent();
        PurchaseEmail.Text = _license.Email;
        RefreshState();
    }

    private void RefreshState()
    {
        bool hasCheckout = CommercialSettings.HasCheckoutLink;
        bool hasActivation = _license.HasStoredActivation;
        // A stored activation is required for the active state, so IsActivated on its own never
        // shows the green Pro styling.
        bool isActive = hasActivation && _license.IsActivated;
        // Example: a stored activation with IsActivated false gives isActive false and needsVerify
        // true, which selects the amber verify branch. No stored activation makes both false and
        // falls to the free branch.
        bool needsVerify = hasActivation && !isActive;
        // The two panels are switched only on whether an activation is stored. The branches below
        // restyle the activated panel, which is why the free branch never touches the Activated*
        // elements: that panel is collapsed then.
        UnactivatedPanel.Visibility = hasActivation ? Visibility.Collapsed : Visibility.Visible;
        ActivatedPanel.Visibility = hasActivation ? Visibility.Visible : Visibility.Collapsed;
        if (isActive)
        {
            CurrentPlan.Text = "✓ PRO ACTIVATED";
            CurrentPlan.Foreground = ColorBrush(23, 112, 67);
            CurrentPlanBadge.Background = ColorBrush(217, 245, 229);
            SetupNotice.Text = "LICENSE ACTIVE · Your Pro license is verified on this computer.";
            SetupNotice.Foreground = ColorBrush(24, 113, 69);
            SetupNoticeBorder.Background = ColorBrush(225, 247, 235);
            LicenseCardBorder.Background = ColorBrush(237, 250, 242);
            LicenseCardBorder.BorderBrush = ColorBrush(131, 213, 171);
            ActivatedIconBorder.Background = ColorBrush(23, 135, 77);
            ActivatedCheck.Text = "✓";
            ActivatedHeading.Text = "PRO ACTIVATED";
            ActivatedHeading.Foreground = ColorBrush(23, 106, 62);
            ActivatedDescription.Text = "License verified on this computer";
            ActivatedLicenseDetails.Text = "Perpetual license · Periodic online verification";
        }
        else if (needsVerify)
        {
            CurrentPlan.Text = "VERIFY REQUIRED";
            CurrentPlan.Foreground = ColorBrush(141, 82, 16);
            CurrentPlanBadge.Background = ColorBrush(255, 242, 215);
            SetupNotice.Text = "VERIFICATION REQUIRED · Connect to the internet and select Verify License.";
            SetupNotice.Foreground = ColorBrush(141, 82, 16);
            SetupNoticeBorder.Background = ColorBrush(255, 242, 215);
            LicenseCardBorder.Background = ColorBrush(255, 250, 238);
            LicenseCardBorder.BorderBrush = ColorBrush(236, 203, 135);
            ActivatedIconBorder.Background = ColorBrush(182, 119, 25);
            ActivatedCheck.Text = "!";
            ActivatedHeading.Text = "VERIFY REQUIRED";
            ActivatedHeading.Foreground = ColorBrush(141, 82, 16);
            ActivatedDescription.Text = "License verification is required to continue";
            ActivatedLicenseDetails.Text = "Your saved activation needs online verification.";
        }
        else
        {
            // The notice checks run in a fixed order: a missing checkout link comes first, then an
            // unconfigured service, then a debug build, and otherwise the normal free-plan text.
            CurrentPlan.Text = _license.IsDebugBuild ? "DEBUG · PRO TEST" : "FREE";
            CurrentPlan.Foreground = ColorBrush(23, 99, 58);
            CurrentPlanBadge.Background = ColorBrush(231, 247, 238);
            SetupNotice.Text = !hasCheckout
                ? "CHECKOUT NOT CONFIGURED · Enter the hosted checkout link in CommercialSettings.cs."
                : !_license.IsConfigured
                    ? "CHECKOUT READY · Activation awaits verified Store, Product and Variant IDs."
                    : _license.IsDebugBuild
                        ? "DEVELOPMENT BUILD · Pro tools are unlocked for local testing. Activate a test license below."
                        : "FREE PLAN · Purchase and activate Pro to unlock the additional tools.";
            SetupNotice.Foreground = ColorBrush(36, 85, 129);
            SetupNoticeBorder.Background = ColorBrush(232, 242, 255);
            LicenseCardBorder.Background = Brushes.White;
            LicenseCardBorder.BorderBrush = ColorBrush(223, 231, 241);
        }
        // The email is cleared when nothing is stored, so a released activation leaves no stale
        // address behind.
        ActivatedEmail.Text = hasActivation ? _license.Email : "";

        BuyButton.Content = hasActivation ? "Pro License Registered" : "Buy Pro  ·  $19.99";
        // Buying is offered only while nothing is stored and a checkout link exists. Activation
        // also needs a configured service, and refresh and release need both a configured service
        // and a stored activation.
        BuyButton.IsEnabled = !_busy && !hasActivation && hasCheckout;
        ActivateButton.IsEnabled = !_busy && _license.IsConfigured && !hasActivation;
        RefreshButton.IsEnabled = !_busy && _license.IsConfigured && hasActivation;
        DeactivateButton.IsEnabled = !_busy && _license.IsConfigured && hasActivation;
        LicenseKeyBox.IsEnabled = !_busy && !hasActivation;
        PurchaseEmail.IsEnabled = !_busy && !hasActivation;
        ActivationStatus.Text = hasActivation
            ? isActive
                ? "Your Pro license is activated on this PC."
                : "Your license is saved, but needs online verification."
            : _license.IsDebugBuild
                ? "Debug test access · No purchased license stored."
                : "Free plan · Activate Pro to unlock paid tools.";
        ActivationStatus.Foreground = isActive
            ? ColorBrush(23, 112, 67)
            : needsVerify
                ? ColorBrush(141, 82, 16)
                : ColorBrush(66, 90, 121);
    }

    /// <summary>
    /// Creates a new brush on every call, so each refresh assigns fresh brush objects.
    /// </summary>
    private static Brush ColorBrush(byte r, byte g, byte b) =>
        new SolidColorBrush(Color.FromRgb(r, g, b));

    private void SetBusy(bool busy, string? text = null)
    {
        _busy = busy;
        RefreshState();
        // Applied after RefreshState because the refresh rewrites ActivationStatus.Text. If it
        // were set first, the progress message would be replaced.
        if (text != null) ActivationStatus.Text = text;
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CommercialSettings.HasCheckoutLink) return;
        try
        {
            // UseShellExecute lets the shell hand the URL to the default handler rather than
            // trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                CommercialSettings.CheckoutUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ActivationStatus.Text = "Cannot open checkout: " + ex.Message;
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "Contacting the license provider…");
        try
        {
            LicenseActionResult result = await _license.ActivateAsync(LicenseKeyBox.Password, PurchaseEmail.Text);
            // The key box is cleared once the call returns, whatever the result. On an exception
            // the entered key stays in the box.
            LicenseKeyBox.Clear();
            SetBusy(false);
            // Written after SetBusy(false), which resets the status text through RefreshState.
            ActivationStatus.Text = result.Message;
        }
        catch (Exception ex)
        {
            SetBusy(false);
            ActivationStatus.Text = "Activation failed: " + ex.Message;
        }
    }

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "Verifying the active license…");
        LicenseActionResult result = await _license.RefreshAsync();
        SetBusy(false);
        ActivationStatus.Text = result.Message;
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Any answer other than Yes leaves before the busy state is entered, so a cancelled prompt
        // changes nothing.
        if (AppDialog.Show(this,
                "Release this computer's Pro activation? Pro features will be locked here until a license is activated again.",
                "Release license", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        SetBusy(true, "Releasing activation on this computer…");
        LicenseActionResult result = await _license.DeactivateAsync();
        SetBusy(false);
        ActivationStatus.Text = result.Message;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
