/*
 * Keeps a trial or activated license in a JSON file, optionally encrypted, and turns it into a
 * LicenseStatus using the injected clock. GetOrCreateLicenseInfoAsync loads the record and creates
 * a trial on first run. GetStatus classifies a record, and ActivateLicenseAsync and
 * ValidateLicenseAsync call the license API and write the updated record back. A sentinel file
 * written with the first trial means that a later missing license file reads back as a trial
 * starting at DateTime.MinValue, which GetStatus reports as expired. Unreadable data becomes a
 * record whose key is a marker string.
 */
using System.Text;
using System.Text.Json;

using Common.Core.Interfaces;
using Common.Core.Models;

namespace Common.Core.Services;

public class LicenseManager
{
    private const string LicenseFile = "license.dat";
    private const string SentinelFile = "license.seen";
    private const int TrialDays = 7;
    /// <summary>
    /// Placed in LicenseKey by CorruptInfo; GetStatus and ActivateLicenseAsync check for it before
    /// treating the key as real.
    /// </summary>
    private const string CorruptSentinel = "__invalid__";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IStorageProvider _storage;
    private readonly ITimeProvider _time;
    private readonly IDataProtector? _protector;
    private readonly ILicenseApiClient? _licenseApi;
    /// <summary>
    /// Both default to 0, so with the defaults only API results that report 0 for both ids are
    /// accepted.
    /// </summary>
    private readonly int _expectedStoreId;
    private readonly int _expectedProductId;
    private readonly string _productName;

    public LicenseManager(
        IStorageProvider storage,
        ITimeProvider time,
        string productName,
        IDataProtector? protector = null,
        ILicenseApiClient? licenseApi = null,
        int expectedStoreId = 0,
        int expectedProductId = 0)
    {
        _storage = storage;
        _time = time;
        _productName = productName;
        _protector = protector;
        _licenseApi = licenseApi;
        _expectedStoreId = expectedStoreId;
        _expectedProductId = expectedProductId;
    }

    /// <summary>
    /// Without license.dat this returns either an expired-trial record (if the sentinel exists) or
    /// a newly persisted trial. Otherwise it unprotects and deserializes the file, and any
    /// exception or a null result yields CorruptInfo.
    /// </summary>
    public async Task<LicenseInfo> GetOrCreateLicenseInfoAsync()
    {
        var raw = await _storage.ReadAsync(LicenseFile);
        if (raw == null)
        {
            var sentinel = await _storage.ReadAsync(SentinelFile);
            // TrialStartDate MinValue is far more than seven days ago, so GetStatus reports
            // TrialExpired. Nothing is written, so this path repeats on every load.
            if (sentinel != null)
                return new LicenseInfo { TrialStartDate = DateTime.MinValue };

            return await WriteNewTrialAsync();
        }

        try
        {
            var json = Unprotect(raw);
            var info = JsonSerializer.Deserialize<LicenseInfo>(json, JsonOptions);
            if (info == null)
                return CorruptInfo();
            // ReferenceEquals holds only when Unprotect took its FormatException fallback and
            // returned raw itself. LastValidated MinValue then puts the record over 30 days old,
            // so GetStatus gives TrialExpired until a validation succeeds.
            if (_protector != null && ReferenceEquals(json, raw) && info.LicenseKey != null)
            {
                // Stored without protection: the key must be confirmed online before it counts as licensed
                info.LastValidated = DateTime.MinValue;
            }
            return info;
        }
        catch
        {
            return CorruptInfo();
        }
    }

    /// <summary>
    /// The checks run in order: corruption marker, then revocation, then age since validation, then
    /// trial age. For example, validated 2 days ago gives LicensedOffline and 31 days gives
    /// TrialExpired, while a null LastValidated counts as Licensed.
    /// </summary>
    public LicenseStatus GetStatus(LicenseInfo info)
    {
        if (info.LicenseKey == CorruptSentinel)
            return LicenseStatus.Invalid;

        if (info.LicenseKey != null)
        {
            if (info.IsRevoked)
                return LicenseStatus.Revoked;

            if (info.LastValidated == null)
                return LicenseStatus.Licensed;

            var sinceValidation = _time.UtcNow - info.LastValidated.Value;
            if (sinceValidation.TotalDays > 30)
                return LicenseStatus.TrialExpired;
            if (sinceValidation.TotalHours > 24)
                return LicenseStatus.LicensedOffline;

            return LicenseStatus.Licensed;
        }

        // A trial start later than the current time counts as expired, not as a longer trial.
        if (info.TrialStartDate > _time.UtcNow)
            return LicenseStatus.TrialExpired;

        var elapsed = _time.UtcNow - info.TrialStartDate;
        // TotalDays is fractional, so 7.5 days elapsed is already over the limit and gives
        // TrialExpired.
        if (elapsed.TotalDays > TrialDays)
            return LicenseStatus.TrialExpired;
        return LicenseStatus.Trial;
    }

    /// <summary>
    /// Returns null on success or a user-facing message. The store and product check runs before
    /// anything is read or written, so a key for another product leaves the file untouched.
    /// </summary>
    public async Task<string?> ActivateLicenseAsync(string key, string instanceName)
    {
        if (_licenseApi == null)
            return "License API is not configured.";

        LicenseActivationResult result;
        try
        {
            result = await _licenseApi.ActivateAsync(key, instanceName);
        }
        catch
        {
            return "Could not reach the license server. Please check your internet connection.";
        }

        if (!result.Success)
            return result.Error ?? "The license key could not be activated.";

        if (result.StoreId != _expectedStoreId || result.ProductId != _expectedProductId)
            return $"This key is not valid for {_productName}.";

        // This may first persist a new trial. A sentinel-only state returns MinValue trial info,
        // which the key fields below then override.
        var info = await GetOrCreateLicenseInfoAsync();
        if (info.LicenseKey == CorruptSentinel)
            return "License data is corrupted. Please reinstall.";

        info.LicenseKey = key;
        info.InstanceId = result.InstanceId;
        info.ActivatedDate = _time.UtcNow;
        info.LastValidated = _time.UtcNow;
        info.IsRevoked = false;
        await WriteLicenseAsync(info);

        return null;
    }

    /// <summary>
    /// With no key, instance id or API, or when the call throws, the result comes from the stored
    /// data, so offline use follows the 24-hour and 30-day windows. Any server answer is written
    /// back.
    /// </summary>
    public async Task<LicenseStatus> ValidateLicenseAsync()
    {
        var info = await GetOrCreateLicenseInfoAsync();
        if (info.LicenseKey == null || info.InstanceId == null)
            return GetStatus(info);

        if (_licenseApi == null)
            return GetStatus(info);

        LicenseValidationResult result;
        try
        {
            result = await _licenseApi.ValidateAsync(info.LicenseKey, info.InstanceId);
        }
        catch
        {
            return GetStatus(info);
        }

        // This check comes before Valid, so a valid key for another store or product is still
        // marked revoked.
        if (result.StoreId != _expectedStoreId || result.ProductId != _expectedProductId)
        {
            info.IsRevoked = true;
            await WriteLicenseAsync(info);
            return LicenseStatus.Revoked;
        }

        if (result.Valid)
        {
            info.LastValidated = _time.UtcNow;
            info.IsRevoked = false;
            await WriteLicenseAsync(info);
            return LicenseStatus.Licensed;
        }

        info.IsRevoked = true;
        await WriteLicenseAsync(info);
        return LicenseStatus.Revoked;
    }

    /// <summary>
    /// Elapsed days are truncated: after 2.9 days, (int)2.9 is 2 and 5 days remain. At exactly 7.0
    /// days the status is still Trial but 0 is returned.
    /// </summary>
    public int GetTrialDaysRemaining(LicenseInfo info)
    {
        if (GetStatus(info) != LicenseStatus.Trial)
            return 0;
        var elapsed = _time.UtcNow - info.TrialStartDate;
        var remaining = TrialDays - (int)elapsed.TotalDays;
        return Math.Max(0, Math.Min(TrialDays, remaining));
    }

    public static bool IsFeatureAvailable(LicenseStatus status) =>
        status is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.LicensedOffline;

    /// <summary>
    /// Only the presence of the sentinel is checked later; its content is never read.
    /// </summary>
    private async Task<LicenseInfo> WriteNewTrialAsync()
    {
        var info = new LicenseInfo { TrialStartDate = _time.UtcNow };
        await WriteLicenseAsync(info);
        await _storage.WriteAsync(SentinelFile, "1");
        return info;
    }

    private async Task WriteLicenseAsync(LicenseInfo info)
    {
        var json = JsonSerializer.Serialize(info, JsonOptions);
        // With a protector the stored text is Base64 of the encrypted UTF-8 JSON; without one it
        // is the JSON itself.
        var stored = Protect(json);
        await _storage.WriteAsync(LicenseFile, stored);
    }

    private string Protect(string json)
    {
        if (_protector == null)
            return json;
        var bytes = Encoding.UTF8.GetBytes(json);
        return Convert.ToBase64String(_protector.Protect(bytes));
    }

    /// <summary>
    /// Text that is not valid Base64 comes back as the same reference, which
    /// GetOrCreateLicenseInfoAsync relies on. Other protector exceptions propagate and end there as
    /// CorruptInfo.
    /// </summary>
    private string Unprotect(string raw)
    {
        if (_protector == null)
            return raw;
        try
        {
            var protectedBytes = Convert.FromBase64String(raw);
            var bytes = _protector.Unprotect(protectedBytes);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            // Written without protection — return raw JSON
            return raw;
        }
    }

    /// <summary>
    /// The marker key makes GetStatus return Invalid and ValidateLicenseAsync skip the API because
    /// InstanceId is null.
    /// </summary>
    private static LicenseInfo CorruptInfo() =>
        new() { TrialStartDate = DateTime.MinValue, LicenseKey = CorruptSentinel };
}
