/*
 * Current UTC clock that LicenseManager measures trial and validation ages against.
 */
namespace Common.Core.Interfaces;

public interface ITimeProvider
{
    DateTime UtcNow { get; }
}
