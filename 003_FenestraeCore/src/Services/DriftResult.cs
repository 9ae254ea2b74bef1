/*
 * Counts the baseline windows that moved or vanished; a nonzero count in either field means drift.
 */
namespace Fenestrae.Core.Services;

public sealed record DriftResult(
    int MovedCount,
    int MissingCount)
{
    public bool HasSignificantDrift => MovedCount > 0 || MissingCount > 0;
};
