/*
 * Immutable value records for a guide line segment and a spacing indicator.
 */
namespace Fenestrae.Core.Engine;

public readonly record struct GuideLine(int X1, int Y1, int X2, int Y2, GuideLineType Type);

public readonly record struct SpacingIndicator(int X, int Y, int Distance, bool IsEqual, SpacingDirection Direction);
