/*
 * Online validation outcome; a StoreId or ProductId mismatch counts as revoked even when Valid is
 * true.
 */
namespace Common.Core.Models;

public sealed class LicenseValidationResult
{
    public required bool Valid { get; init; }
    public string? Error { get; init; }
    public required string Status { get; init; }
    public int StoreId { get; init; }
    public int ProductId { get; init; }
}
