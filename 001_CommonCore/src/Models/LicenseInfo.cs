namespace Common.Core.Models;

public sealed class LicenseInfo
{
    /// <summary>
    /// DateTime.MinValue here means an expired trial: license.dat was lost or unreadable.
    /// </summary>
    public required DateTime TrialStartDate { get; init; }
    public string? LicenseKey { get; set; }
    public string? InstanceId { get; set; }
    public DateTime? ActivatedDate { get; set; }

    /// <summary>Last successful activation or online validation. Null if never validated.</summary>
    public DateTime? LastValidated { get; set; }

    /// <summary>Set when the store reports the key as revoked. Cleared only on successful activation/validation.</summary>
    public bool IsRevoked { get; set; }
}
