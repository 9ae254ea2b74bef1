/*
 * Supplies the real current UTC time through the ITimeProvider abstraction.
 */
using Common.Core.Interfaces;

namespace Fenestrae.Platform.Windows;

public sealed class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
