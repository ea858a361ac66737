using OneDriveSyncFixer.Stubs;

namespace OneDriveSyncFixer.Core.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task Activation_refused_by_the_provider_stores_nothing_and_stays_free()
    {
        using var tree = new TempFolder();
        using var provider = new LicenseServerStandIn();
        string state = Path.Combine(tree.Root, "license.json");
        var license = new LicenseService(state, provider.BaseAddress);

        // A key that is blank after Trim is rejected before any request is sent.
        LicenseActionResult empty = await license.ActivateAsync(" ", "buyer@example.com");
        Assert.Equal((false, "Enter the purchase email and the license key."), (empty.Success, empty.Message));

        // The 404 still carries JSON, which PostAsync reads, so the provider's error text becomes
        // the message.
        LicenseActionResult refused = await license.ActivateAsync("ABCD-1234", "buyer@example.com");
        Assert.Equal((false, "license_key not found."), (refused.Success, refused.Message));
        // A refusal returns before the state file is written.
        Assert.False(File.Exists(state));
        Assert.Equal((false, false, false), (license.HasStoredActivation, license.IsActivated, license.IsPro));
    }

    [Fact]
    public async Task Stored_activation_that_fails_validation_stays_locked_and_is_released_only_when_the_provider_answers()
    {
        using var tree = new TempFolder();
        using var provider = new LicenseServerStandIn();
        // The constructor loads this saved activation, but IsActivated stays false until a
        // validation succeeds.
        string state = tree.File("license.json", """{"LicenseKey":"ABCD-1234","InstanceId":"f3c1","Email":"buyer@example.com"}""");
        var license = new LicenseService(state, provider.BaseAddress);
        Assert.Equal((true, false, "buyer@example.com"), (license.HasStoredActivation, license.IsPro, license.Email));

        LicenseActionResult verified = await license.RefreshAsync();
        Assert.Equal((false, "license_key not found."), (verified.Success, verified.Message));
        Assert.Equal((true, false, false), (license.HasStoredActivation, license.IsActivated, license.IsPro));

        // Nothing is expected to listen on port 9, so PostAsync gives no answer and the saved
        // activation and its file are kept.
        var offline = new LicenseService(state, "http://127.0.0.1:9/v1/licenses/");
        Assert.False((await offline.DeactivateAsync()).Success);
        Assert.True(offline.HasStoredActivation && File.Exists(state));

        // Once the provider answers, even with a refusal, the activation and its file are removed.
        Assert.False((await license.DeactivateAsync()).Success);
        Assert.False(license.HasStoredActivation);
        Assert.False(File.Exists(state));
    }
}
