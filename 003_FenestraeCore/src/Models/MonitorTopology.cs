/*
 * Wraps a monitor list and derives a short fingerprint that ignores list order, because monitors
 * are sorted by DeviceId before hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fenestrae.Core.Models;

public sealed class MonitorTopology
{
    private string? _hash;

    public required List<MonitorInfo> Monitors { get; init; }
    /// <summary>
    /// Computed on first read and then cached in _hash.
    /// </summary>
    public string Hash => _hash ??= ComputeHash();

    private string ComputeHash()
    {
        var sb = new StringBuilder();
        foreach (var m in Monitors.OrderBy(m => m.DeviceId))
        {
            sb.Append(m.DeviceId);
            sb.Append($"|{m.Width}x{m.Height}");
            sb.Append($"|{m.X},{m.Y}");
            sb.Append(';');
        }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Keeps the first 16 hex characters, which is 64 bits of the SHA-256 digest, in lowercase.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }
}
