/*
 * Option and result types for the beam table. BeamTableOptions supplies dimension limits, and it
 * resolves wet-joint limits for each span end by checking a per-span override first and falling
 * back to the global Min or Max. Correction inputs and results carry optional start and end
 * adjustments for one span and side. A table row records one station's beam count, widths,
 * cantilevers and validity note.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad;

public sealed class BeamTableOptions
{
    public double EdgeBeamOuterHalfWidth { get; set; } = 1.625;
    public double LeftEdgeBeamOuterWidth { get; set; } = 1.625;
    public double RightEdgeBeamOuterWidth { get; set; } = 1.625;
    public double EdgeBeamInnerHalfWidth { get; set; } = 1.20;
    public double MiddleBeamHalfWidth { get; set; } = 1.20;
    public double WetJointMin { get; set; } = 0.40;
    public double WetJointMax { get; set; } = 0.80;
    public double StandardBeamMinCantilever { get; set; } = 0.80;
    public double SpecialBeamMinCantilever { get; set; } = 0.50;
    public double CantileverMin { get; set; } = 0.80;
    public double CantileverMax { get; set; } = 1.80;
    public bool EnableSpecialBeamLayout { get; set; }
    public bool EnableCantileverOptimization { get; set; }
    public bool NegativeCantileverWhenOutside { get; set; } = true;
    public double CantileverControl { get; set; } = 1.2;
    public WetJointPreference WetJointPreference { get; set; }
    /// <summary>
    /// Keyed by span index and a start-side flag, and an override may set only Min or only Max,
    /// leaving the other to the global value.
    /// </summary>
    public IReadOnlyDictionary<(int SpanIndex, bool IsStartSide), WetJointLimitOverride> WetJointOverrides { get; set; }
        = new Dictionary<(int SpanIndex, bool IsStartSide), WetJointLimitOverride>();

    /// <summary>
    /// Example: an override for (2, true) with Min 0.5 and no Max gives 0.5 here. The Max lookup
    /// for the same key still returns WetJointMax, because that override has no Max.
    /// </summary>
    public double GetWetJointMin(int spanIndex, bool isStartSide)
        => WetJointOverrides.TryGetValue((spanIndex, isStartSide), out var limit) && limit.Min.HasValue
            ? limit.Min.Value
            : WetJointMin;

    public double GetWetJointMax(int spanIndex, bool isStartSide)
        => WetJointOverrides.TryGetValue((spanIndex, isStartSide), out var limit) && limit.Max.HasValue
            ? limit.Max.Value
            : WetJointMax;

    /// <summary>
    /// A side width of zero or less (at most 1e-9) counts as unset and falls back to
    /// EdgeBeamOuterHalfWidth, so 0 becomes 1.625 with the defaults.
    /// </summary>
    public double LeftOuterWidth => LeftEdgeBeamOuterWidth > 1e-9 ? LeftEdgeBeamOuterWidth : EdgeBeamOuterHalfWidth;
    public double RightOuterWidth => RightEdgeBeamOuterWidth > 1e-9 ? RightEdgeBeamOuterWidth : EdgeBeamOuterHalfWidth;
}

public sealed class WetJointLimitOverride
{
    public int SpanIndex { get; set; }
    public bool IsStartSide { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
}

public sealed class CantileverCorrectionInput
{
    public int SpanIndex { get; set; }
    public bool IsLeftSide { get; set; }
    public double? StartAdjustment { get; set; }
    public double? EndAdjustment { get; set; }
    public double? MinCantilever { get; set; }

    /// <summary>
    /// True when at least one of the three optional values is given, even if that value is zero.
    /// </summary>
    public bool HasAnyInput => StartAdjustment.HasValue || EndAdjustment.HasValue || MinCantilever.HasValue;
}

public sealed class CantileverCorrectionResult
{
    public int SpanIndex { get; set; }
    public bool IsLeftSide { get; set; }
    public double? StartAdjustment { get; set; }
    public double? EndAdjustment { get; set; }
    public double LeftCantilever { get; set; }
    public double RightCantilever { get; set; }
    public double BeamSpacing { get; set; }
    public double WetJoint { get; set; }
    public bool IsOutOfLimit { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class BeamTableRow
{
    public int Index { get; set; }
    public double Station { get; set; }
    public double TotalWidth { get; set; }
    public int BeamCount { get; set; }
    public double WetJointWidth { get; set; }
    public double BeamBodyWidth { get; set; }
    public double StartWetJointWidth { get; set; }
    public double EndWetJointWidth { get; set; }
    public double LeftEdgeOuterWidth { get; set; }
    public double RightEdgeOuterWidth { get; set; }
    /// <summary>
    /// Cantilever lists default to empty arrays so a row can be read before it is filled.
    /// </summary>
    public IReadOnlyList<double> LeftCantilevers { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> RightCantilevers { get; set; } = Array.Empty<double>();
    public double LeftCantileverAdjusted { get; set; }
    public double RightCantileverAdjusted { get; set; }
    public string CantileverAdjustedSide { get; set; } = string.Empty;
    public string AdjustmentNote { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public string Note { get; set; } = string.Empty;
}
