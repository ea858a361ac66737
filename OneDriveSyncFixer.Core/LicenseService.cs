using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace OneDriveSyncFixer.Core;

public sealed record LicenseActionResult(bool Success, string Message);

/// <summary>
/// The Pro licence on this computer: the activation saved in a state file and whether the licence
/// provider confirmed it in this run.
/// </summary>
public sealed class LicenseService
{
    private static readonly JsonSerializerOptions ProviderJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _stateFile;
    private readonly HttpClient _http;
    private LicenseState? _state;

    public LicenseService(string? statePath = null, string? apiBaseUrl = null)
    {
        _stateFile = statePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviZo", "OneDriveSyncFixer", "license.json");
        _http = new HttpClient { BaseAddress = new Uri(apiBaseUrl ?? CommercialSettings.LicenseApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
        // A state file that cannot be read counts as no activation, so the user can activate again.
        try { _state = File.Exists(_stateFile) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_stateFile)) : null; }
        catch (JsonException) { _state = null; }
    }

    public string Email => _state?.Email ?? "";
    public bool HasStoredActivation => _state is not null;
    /// <summary>True once the provider confirmed the stored activation in this run; false at start.</summary>
    public bool IsActivated { get; private set; }
    public bool IsConfigured => CommercialSettings.StoreId != 0 && CommercialSettings.ProductId != 0 && CommercialSettings.VariantId != 0;
#if DEBUG
    public bool IsDebugBuild => true;
#else
    public bool IsDebugBuild => false;
#endif
    /// <summary>Release builds need a stored and confirmed activation; debug builds are Pro for testing.</summary>
    public bool IsPro => (HasStoredActivation && IsActivated) || IsDebugBuild;

    public async Task<LicenseActionResult> ActivateAsync(string licenseKey, string email)
    {
        licenseKey = licenseKey.Trim();
        email = email.Trim();
        if (licenseKey.Length == 0 || email.Length == 0) return new(false, "Enter the purchase email and the license key.");
        var (answer, failure) = await PostAsync("activate", licenseKey, "instance_name", Environment.MachineName);
        if (answer is null) return new(false, failure);
        if (!answer.Activated || string.IsNullOrEmpty(answer.Instance?.Id)) return new(false, answer.Error ?? "The license provider did not activate this key.");
        // A key of another product, or bought with another email, is released again at once so it
        // does not use up one of its activations.
        if (!BelongsHere(answer.Meta, email))
        {
            await PostAsync("deactivate", licenseKey, "instance_id", answer.Instance.Id);
            return new(false, "This license key does not belong to this product or to the purchase email entered.");
        }
        _state = new LicenseState { LicenseKey = licenseKey, InstanceId = answer.Instance.Id, Email = email };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(_state));
        IsActivated = true;
        return new(true, "Pro is activated on this computer.");
    }

    public async Task<LicenseActionResult> RefreshAsync()
    {
        if (_state is null) return new(false, "No license is saved on this computer.");
        var (answer, failure) = await PostAsync("validate", _state.LicenseKey, "instance_id", _state.InstanceId);
        if (answer is null) return new(false, failure);
        IsActivated = answer.Valid && BelongsHere(answer.Meta, _state.Email);
        return IsActivated ? new(true, "Your Pro license is verified.") : new(false, answer.Error ?? "The license provider did not confirm this activation.");
    }

    public async Task<LicenseActionResult> DeactivateAsync()
    {
        if (_state is null) return new(false, "No license is saved on this computer.");
        var (answer, failure) = await PostAsync("deactivate", _state.LicenseKey, "instance_id", _state.InstanceId);
        if (answer is null) return new(false, failure);
        // Once the provider has answered, the activation is removed even if it refused, so a key
        // can be entered again.
        _state = null;
        IsActivated = false;
        File.Delete(_stateFile);
        return answer.Deactivated
            ? new(true, "The license was released from this computer.")
            : new(false, "The license provider did not release the activation (" + (answer.Error ?? "no reason given") + "); it was removed from this computer.");
    }

    private static bool BelongsHere(LicenseMeta? meta, string email) =>
        meta is not null && meta.StoreId == CommercialSettings.StoreId && meta.ProductId == CommercialSettings.ProductId &&
        meta.VariantId == CommercialSettings.VariantId && string.Equals(meta.CustomerEmail, email, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Posts one form to the provider. The body is read whatever the status, since a refusal comes
    /// as an HTTP error carrying the provider's JSON; a null answer means it could not be reached or read.
    /// </summary>
    private async Task<(LicenseAnswer? Answer, string Failure)> PostAsync(string action, string licenseKey, string field, string value)
    {
        try
        {
            using var response = await _http.PostAsync(action, new FormUrlEncodedContent([new("license_key", licenseKey), new(field, value)]));
            string body = await response.Content.ReadAsStringAsync();
            try
            {
                var answer = JsonSerializer.Deserialize<LicenseAnswer>(body, ProviderJson);
                if (answer is not null) return (answer, "");
            }
            catch (JsonException) { }
            return (null, $"The license provider answered HTTP {(int)response.StatusCode} without a readable result. Try again later.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, "The license provider could not be reached. Check the internet connection and try again. " + ex.Message);
        }
    }

    private sealed class LicenseState
    {
        public string LicenseKey { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string Email { get; set; } = "";
    }

    private sealed class LicenseAnswer
    {
        public bool Activated { get; set; }
        public bool Valid { get; set; }
        public bool Deactivated { get; set; }
        public string? Error { get; set; }
        public LicenseInstance? Instance { get; set; }
        public LicenseMeta? Meta { get; set; }
    }

    private sealed class LicenseInstance
    {
        public string Id { get; set; } = "";
    }

    private sealed class LicenseMeta
    {
        public long StoreId { get; set; }
        public long ProductId { get; set; }
        public long VariantId { get; set; }
        public string CustomerEmail { get; set; } = "";
    }
}
