/*
 * Activation outcome; LicenseManager still rejects a success whose StoreId or ProductId differs
 * from the expected values.
 */
namespace Common.Core.Models;

public sealed class LicenseActivationResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public string? InstanceId { get; init; }
    public int StoreId { get; init; }
    public int ProductId { get; init; }
}
