/*
 * Picks a beam count for a deck width and tabulates the result per control line. Calculate maps
 * each control line to a row through CreateRow, which copies the line's index, station and width
 * and takes the plan from SelectPlan. SelectPlan tries beam counts 2 to 100 and computes each
 * count's body width with GetBeamBodyWidth. It splits the remaining width evenly over the joints
 * and keeps the counts whose joint falls in the allowed range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoBeam.Cad
{
    public static class BeamTableCalculator
    {
        public static IReadOnlyList<BeamTableRow> Calculate(IReadOnlyList<SpanControlLine> controls, BeamTableOptions options)
        {
            // ToArray evaluates eagerly, so rows come out in control order, one per control line.
            return controls.Select(x => CreateRow(x, options)).ToArray();
        }

        public static BeamTableRow CreateRow(SpanControlLine control, BeamTableOptions options)
        {
            var selected = SelectPlan(control.TotalWidth, options);
            return new BeamTableRow
            {
                Index = control.Index,
                Station = control.Station,
                TotalWidth = control.TotalWidth,
                BeamCount = selected.BeamCount,
                WetJointWidth = selected.WetJointWidth,
                BeamBodyWidth = selected.BeamBodyWidth,
                IsValid = selected.IsValid,
                Note = selected.IsValid ? string.Empty : "待复核"
            };
        }

        public static BeamTableRow SelectPlan(double totalWidth, BeamTableOptions options)
        {
            var middle = (options.WetJointMin + options.WetJointMax) / 2.0;
            // Range(2, 99) yields counts 2 through 100; n starts at 2 so the n - 1 joint divisor
            // is never zero.
            var candidates = Enumerable.Range(2, 99)
                .Select(n =>
                {
                    var beamBody = GetBeamBodyWidth(n, options);
                    // Example: body 4.6 and total 5.8 with n = 4 gives (5.8 - 4.6) / 3 = 0.4 per
                    // joint.
                    var wet = (totalWidth - beamBody) / (n - 1);
                    return new BeamTableRow
                    {
                        TotalWidth = totalWidth,
                        BeamCount = n,
                        BeamBodyWidth = beamBody,
                        WetJointWidth = wet,
                        IsValid = wet >= options.WetJointMin - 1e-9 && wet <= options.WetJointMax + 1e-9
                    };
                })
                .Where(x => x.IsValid)
                .ToArray();

            if (candidates.Length == 0)
            {
                // BeamCount stays 0 here, so the row has no usable plan.
                return new BeamTableRow { TotalWidth = totalWidth, IsValid = false, Note = "待复核" };
            }

            switch (options.WetJointPreference)
            {
                case WetJointPreference.Max:
                    // On equal joint widths, fewer beams win.
                    return candidates.OrderByDescending(x => x.WetJointWidth).ThenBy(x => x.BeamCount).First();
                case WetJointPreference.Min:
                    // On equal joint widths, more beams win.
                    return candidates.OrderBy(x => x.WetJointWidth).ThenByDescending(x => x.BeamCount).First();
                default:
                    // The default aims for the midpoint of the allowed joint range, with fewer
                    // beams winning ties.
                    return candidates.OrderBy(x => Math.Abs(x.WetJointWidth - middle)).ThenBy(x => x.BeamCount).First();
            }
        }

        public static double GetBeamBodyWidth(int beamCount, BeamTableOptions options)
        {
            if (beamCount <= 0)
            {
                return 0;
            }

            // A single beam uses only the left outer width and one edge inner half; SelectPlan
            // never asks for this count.
            if (beamCount == 1)
            {
                return options.LeftOuterWidth + options.EdgeBeamInnerHalfWidth;
            }

            // Example: outer widths 0.5 each, edge and middle halves 0.6, four beams gives 0.5 +
            // 0.5 + 1.2 + 2 * 2 * 0.6 = 4.6.
            return options.LeftOuterWidth +
                   options.RightOuterWidth +
                   2 * options.EdgeBeamInnerHalfWidth +
                   Math.Max(0, beamCount - 2) * 2 * options.MiddleBeamHalfWidth;
        }
    }
}
