/*
 * Value-type line record with field-wise equality and a matching hash, so that lines with equal
 * fields are treated as one key in hashed collections.
 */
using System;

namespace EpicLootProgressionFix
{
internal struct ProtectionBoundaryLine : IEquatable<ProtectionBoundaryLine>
{
internal int HorizontalStep;
internal int VerticalStep;
internal long Intercept;

public bool Equals(ProtectionBoundaryLine other)
{
return HorizontalStep == other.HorizontalStep && VerticalStep == other.VerticalStep && Intercept == other.Intercept;
}

public override bool Equals(object other)
{
if (other is ProtectionBoundaryLine boundaryLine)
{
return Equals(boundaryLine);
}
return false;
}

public override int GetHashCode()
{
// Folds the three fields together with multiply-by-397 and XOR, so equal lines always hash alike.
return (((HorizontalStep * 397) ^ VerticalStep) * 397) ^ Intercept.GetHashCode();
}
}
}
