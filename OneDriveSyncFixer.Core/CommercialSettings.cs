namespace OneDriveSyncFixer.Core;

/// <summary>
/// The seller's settings for buying and activating Pro. The checkout link and the ids ship unset;
/// the seller fills them in from the store that sells the licence keys.
/// </summary>
public static class CommercialSettings
{
    /// <summary>The hosted checkout page that Buy Pro opens; empty until the seller sets it.</summary>
    public const string CheckoutUrl = "";
    /// <summary>An activated key must belong to this store, product and variant; 0 means not set.</summary>
    public const long StoreId = 0;
    public const long ProductId = 0;
    public const long VariantId = 0;
    /// <summary>The licence provider's API, which activates, validates and deactivates keys.</summary>
    public const string LicenseApiBaseUrl = "https://api.lemonsqueezy.com/v1/licenses/";

    public static bool HasCheckoutLink => Uri.TryCreate(CheckoutUrl, UriKind.Absolute, out _);
}
