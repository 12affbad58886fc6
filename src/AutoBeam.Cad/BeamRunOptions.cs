/*
 * Defines plain mutable settings and result types with no logic of their own. BeamRunOptions
 * carries every setting for a run, with its defaults set by property initializers.
 * BeamExportOptions is a smaller set of values without defaults. The workbook classes carry what a
 * layout read or a correction write reports back. String properties start as string.Empty and the
 * list properties start as empty arrays, so they begin non-null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad
{
    /// <summary>
    /// Each instance starts with the defaults below. The five bool properties without an
    /// initializer start false. WetJointPreference starts at the enum's default (zero) value.
    /// </summary>
    public sealed class BeamRunOptions
    {
        public bool WriteReviewColumnContent { get; set; }
        public bool UseCadCenterlineForRoute { get; set; }
        public bool EnableSpecialBeamLayout { get; set; }
        public bool EnableCantileverOptimization { get; set; }
        public WetJointPreference WetJointPreference { get; set; }
        /// <summary>
        /// A new instance requests DrawBeams unless Action is set to something else.
        /// </summary>
        public BeamAction Action { get; set; } = BeamAction.DrawBeams;
        /// <summary>
        /// The input paths default to empty strings rather than null, so a caller checking for an
        /// unset path has to test for empty.
        /// </summary>
        public string IcdPath { get; set; } = string.Empty;
        public string ExcelPath { get; set; } = string.Empty;
        /// <summary>
        /// The route name and the four input layer names default to fixed strings. They apply
        /// whenever a caller leaves them unset.
        /// </summary>
        public string RouteName { get; set; } = "A匝道";
        public string LeftLayerName { get; set; } = "A匝道-左边线";
        public string RightLayerName { get; set; } = "A匝道-右边线";
        public string SpanLayerName { get; set; } = "A匝道-跨径线";
        public string CenterLayerName { get; set; } = "A线设计线";
        public bool UseLayerSelection { get; set; } = true;
        public bool DrawStationMarks { get; set; } = true;
        public bool DrawStationTicks { get; set; } = true;
        public bool DrawStationText { get; set; } = true;
        public bool DrawGeneratedSpanLines { get; set; } = true;
        public bool DrawWidthSpanLines { get; set; } = true;
        public bool DrawWidthText { get; set; } = true;
        public bool DrawPierNumbers { get; set; } = true;
        public bool DrawBeamLengthText { get; set; } = true;
        public bool DrawCantileverLengthText { get; set; } = true;
        public double BeamTextHeight { get; set; } = 1.0;
        public string BeamTextStyleName { get; set; } = string.Empty;
        public bool NegativeCantileverWhenOutside { get; set; } = true;
        public bool ExportExcel { get; set; } = true;
        public string ExportExcelPath { get; set; } = string.Empty;
        public string CorrectionExcelPath { get; set; } = string.Empty;
        public string CorrectionExportExcelPath { get; set; } = string.Empty;
        public bool ClearOutputLayers { get; set; } = true;
        public bool AllowNoRouteFileMode { get; set; } = true;
        public bool DrawRouteAlignment { get; set; } = true;
        /// <summary>
        /// None of the geometry values are validated here. Any value, including zero or a negative
        /// number, is stored as given.
        /// </summary>
        public double BeamSpacing { get; set; } = 2.4;
        public double EdgeDistance { get; set; } = 0.75;
        public double EdgeBeamOuterHalfWidth { get; set; } = 1.625;
        /// <summary>
        /// The left and right outer widths are separate properties from EdgeBeamOuterHalfWidth,
        /// although all three share the same default.
        /// </summary>
        public double LeftEdgeBeamOuterWidth { get; set; } = 1.625;
        public double RightEdgeBeamOuterWidth { get; set; } = 1.625;
        public double EdgeBeamInnerHalfWidth { get; set; } = 1.2;
        public double MiddleBeamHalfWidth { get; set; } = 1.2;
        /// <summary>
        /// Nothing here enforces WetJointMin &lt;= WetJointMax. Keeping that order is the caller's
        /// job.
        /// </summary>
        public double WetJointMin { get; set; } = 0.4;
        public double WetJointMax { get; set; } = 0.8;
        public double StandardBeamMinCantilever { get; set; } = 0.8;
        public double SpecialBeamMinCantilever { get; set; } = 0.5;
        /// <summary>
        /// CantileverMin and CantileverMax (0.8 to 1.8) are separate from the per-beam-type
        /// minimums above. Their relative order is not checked.
        /// </summary>
        public double CantileverMin { get; set; } = 0.8;
        public double CantileverMax { get; set; } = 1.8;
        /// <summary>
        /// The count defaults to 10 and is not guarded, so zero or a negative value can be stored.
        /// </summary>
        public int CantileverDivisionCount { get; set; } = 10;
        public double StationInterval { get; set; } = 20.0;
        public double GeneratedSpanLength { get; set; } = 30.0;
        public double WidthSpanDisplayLength { get; set; } = 30.0;
        /// <summary>
        /// Every output layer name defaults to a fixed string with a common prefix. Changing one
        /// renames only that layer.
        /// </summary>
        public string RouteOutputLayer { get; set; } = "VELRIVEX-路线核查";
        public string StationOutputLayer { get; set; } = "VELRIVEX-桩号核查";
        public string SpanOutputLayer { get; set; } = "VELRIVEX-表格跨径线核查";
        public string WidthOutputLayer { get; set; } = "VELRIVEX-桥宽结果";
        public string BeamOutputLayer { get; set; } = "VELRIVEX-梁线";
        public string BeamTableOutputLayer { get; set; } = "VELRIVEX-布梁表";
        public string WidthTableLayer { get; set; } = "VELRIVEX-桥宽表";
        public string WidthControlLineLayer { get; set; } = "VELRIVEX-桥宽控制线";
        public string WidthTextLayer { get; set; } = "VELRIVEX-桥宽文字";
        public string WidthAnnotationLayer { get; set; } = "VELRIVEX-桥宽标注";
        public string PierNumberCircleLayer { get; set; } = "VELRIVEX-墩号圆圈";
        public string PierNumberTextLayer { get; set; } = "VELRIVEX-墩号文字";
        public string WetJointLayer { get; set; } = "VELRIVEX-湿接缝";
        public string CantileverControlLayer { get; set; } = "VELRIVEX-悬臂控制";
        public string BridgeAreaBoundaryLayer { get; set; } = "VELRIVEX-桥梁面积闭合线";
        public string WidenedBridgeEdgeLayer { get; set; } = "VELRIVEX-加宽桥梁边线";
    }


    /// <summary>
    /// There are no numeric initializers here, so every number starts at 0 and
    /// WriteReviewColumnContent starts false. WetJointPreference is a string here, unlike the enum
    /// in BeamRunOptions. A single CantileverControl value takes the place of a min and max pair.
    /// </summary>
    public sealed class BeamExportOptions
    {
        public double EdgeBeamOuterHalfWidth { get; set; }
        public double LeftEdgeBeamOuterWidth { get; set; }
        public double RightEdgeBeamOuterWidth { get; set; }
        public double EdgeBeamInnerHalfWidth { get; set; }
        public double MiddleBeamHalfWidth { get; set; }
        public double WetJointMin { get; set; }
        public double WetJointMax { get; set; }
        public string WetJointPreference { get; set; } = string.Empty;
        public double CantileverControl { get; set; }
        public int CantileverDivisionCount { get; set; }
        public bool WriteReviewColumnContent { get; set; }
    }

    /// <summary>
    /// Holds one span's layout. It has a beam count, the wet joint values at the start and end, and
    /// the left and right beam points at each end.
    /// </summary>
    public sealed class WorkbookBeamLayoutSpan
    {
        public int SpanIndex { get; set; }
        public int BeamCount { get; set; }
        public double StartWetJoint { get; set; }
        public double EndWetJoint { get; set; }
        public Point2 StartLeftBeam { get; set; }
        public Point2 StartRightBeam { get; set; }
        public Point2 EndLeftBeam { get; set; }
        public Point2 EndRightBeam { get; set; }
    }

    /// <summary>
    /// FoundSheet and DataRowCount are separate fields, so a missing sheet can be told apart from a
    /// sheet that has no data rows.
    /// </summary>
    public sealed class WorkbookBeamLayoutReadResult
    {
        public bool FoundSheet { get; set; }
        public int DataRowCount { get; set; }
        public IReadOnlyList<WorkbookBeamLayoutSpan> Spans { get; set; } = Array.Empty<WorkbookBeamLayoutSpan>();
        public IReadOnlyList<string> Messages { get; set; } = Array.Empty<string>();
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Both counts start at 0. MatchCount and WriteCount are stored independently, so nothing here
    /// ties one to the other.
    /// </summary>
    public sealed class CantileverCorrectionWriteResult
    {
        public bool FoundSheet { get; set; }
        public int MatchCount { get; set; }
        public int WriteCount { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
