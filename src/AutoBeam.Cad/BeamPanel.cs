/*
 * Builds the WPF panel hosted in AutoCAD that gathers every setting for the bridge beam layout
 * tool: input files, source and output layer names, beam and wet-joint dimensions, and drawing
 * switches, spread over five tabs. Each action button calls Run with a BeamAction and that page's
 * log box. Run checks the licence and a conflicting option pair, copies all controls into a
 * BeamRunOptions through CreateOptions, hands it to BeamCadService.Run and shows the returned
 * lines, or the error message, in the log. The layer combo boxes are filled from the current
 * drawing at construction and on refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace AutoBeam.Cad;

/// <summary>
/// All controls are created once as readonly fields and the pages only place these instances, so
/// CreateOptions can read every setting whichever tab is visible, and values persist across tab
/// switches.
/// </summary>
public sealed class BeamPanel : UserControl
{
    /// <summary>
    /// Initial path text only; Browse replaces it, and CreateOptions trims it before passing it on.
    /// </summary>
    private readonly TextBox _icdPath = Input(@"D:\000-cloude\buliang\A匝道路线数据一览表及cad边线\A匝道.ICD");
    private readonly TextBox _excelPath = Input(@"D:\000-cloude\buliang\A匝道路线数据一览表及cad边线\桥梁信息.xlsx");
    /// <summary>
    /// LoadLayers builds the preferred side and span layer names from this text, so editing it
    /// changes the combo defaults only after the next refresh.
    /// </summary>
    private readonly TextBox _routeName = Input("A匝道");
    /// <summary>
    /// Editable combos, so a layer name not present in the drawing can be typed; Fill keeps such
    /// typed text when it reloads the list.
    /// </summary>
    private readonly ComboBox _leftLayer = Combo();
    private readonly ComboBox _rightLayer = Combo();
    private readonly ComboBox _spanLayer = Combo();
    private readonly ComboBox _centerLayer = Combo();
    /// <summary>
    /// Output layer names are trimmed and passed through unchanged; nothing here checks that they
    /// differ from the source layers.
    /// </summary>
    private readonly TextBox _routeOutLayer = Input("VELRIVEX-路线核查");
    private readonly TextBox _stationOutLayer = Input("VELRIVEX-桩号核查");
    private readonly TextBox _spanOutLayer = Input("VELRIVEX-表格跨径线核查");
    private readonly TextBox _widthOutLayer = Input("VELRIVEX-桥宽结果");
    private readonly TextBox _beamOutLayer = Input("VELRIVEX-梁线");
    /// <summary>
    /// Numeric settings stay as text until CreateOptions runs Parse, which falls back to a default
    /// equal to the initial text when the entry is not a number.
    /// </summary>
    private readonly TextBox _stationInterval = Input("20");
    private readonly TextBox _generatedSpanLength = Input("30");
    private readonly TextBox _widthSpanDisplayLength = Input("30");
    private readonly TextBox _beamSpacing = Input("2.4");
    private readonly TextBox _edgeDistance = Input("0.75");
    private readonly TextBox _leftEdgeBeamOuterWidth = Input("1.625");
    private readonly TextBox _rightEdgeBeamOuterWidth = Input("1.625");
    private readonly TextBox _edgeBeamInnerHalfWidth = Input("1.2");
    private readonly TextBox _middleBeamHalfWidth = Input("1.2");
    private readonly TextBox _wetJointMin = Input("0.4");
    private readonly TextBox _wetJointMax = Input("0.8");
    private readonly TextBox _standardBeamMinCantilever = Input("0.8");
    private readonly CheckBox _enableSpecialBeamLayout = Check("特殊布梁：仅对常规无法布梁的简支孔启用", false);
    /// <summary>
    /// Rounded and raised to at least 1 in CreateOptions: "10" gives 10 divisions, "0.4" rounds to
    /// 0 and becomes 1.
    /// </summary>
    private readonly TextBox _cantileverDivisionCount = Input("10");
    private readonly TextBox _beamTextHeight = Input("1");
    /// <summary>
    /// Left empty by default; an empty style name is passed on as an empty string.
    /// </summary>
    private readonly TextBox _beamTextStyle = Input("");
    private readonly TextBox _beamTableOutLayer = Input("VELRIVEX-布梁表");
    /// <summary>
    /// An empty entry makes ResolveExportExcelPath fall back to a default location.
    /// </summary>
    private readonly TextBox _exportExcelPath = Input("");
    /// <summary>
    /// Either station checkbox being on also sets DrawStationMarks in CreateOptions.
    /// </summary>
    private readonly CheckBox _drawStationTicks = Check("生成桩号短线", true);
    private readonly CheckBox _drawStationText = Check("生成桩号文字", true);
    private readonly CheckBox _drawGeneratedSpanLines = Check("按桥梁表生成跨径线，放到核查图层", true);
    private readonly CheckBox _drawRouteAlignment = Check("生成路线", true);
    /// <summary>
    /// For AnnotateSpanWidths, CreateOptions overrides this box and the next two: span lines and
    /// pier circles are forced off and width text is forced on.
    /// </summary>
    private readonly CheckBox _drawWidthSpanLines = Check("桥宽计算时显示跨径线", true);
    private readonly CheckBox _drawWidthText = Check("桥宽计算时显示桥宽文字", true);
    private readonly CheckBox _drawPierNumbers = Check("显示墩号圆圈", true);
    private readonly CheckBox _useCadCenterlineForRoute = Check("生成路线优先使用CAD中心线图层，并按桥梁中心桩号校准标注", false);
    private readonly CheckBox _allowNoRouteFileMode = Check("无路线文件模式：ICD为空时使用CAD中心线和已有跨径线布梁", true);
    private readonly CheckBox _useLayerSelection = Check("按图层读取边线/跨径线；取消勾选后运行时手动框选", true);
    /// <summary>
    /// Master switch. A click copies its state to the three per-page clear switches, and
    /// ShouldClear falls back to it for actions not assigned to a page.
    /// </summary>
    private readonly CheckBox _clearOutputLayers = Check("生成前清理本插件输出图层已有内容", true);
    private readonly CheckBox _clearRouteOutputLayers = Check("生成前清理路线、桩号、跨径线等输出图层已有内容", true);
    private readonly CheckBox _clearWidthOutputLayers = Check("生成前清理桥宽、墩号等输出图层已有内容", true);
    private readonly CheckBox _clearBeamOutputLayers = Check("生成前清理梁线、布梁表等输出图层已有内容", true);
    /// <summary>
    /// The UI allows both wet-joint preferences to be ticked; Run rejects that combination before
    /// any options are built.
    /// </summary>
    private readonly CheckBox _preferWetJointMax = Check("湿接缝尽量大", false);
    private readonly CheckBox _preferWetJointMin = Check("湿接缝尽量小", false);
    private readonly CheckBox _drawBeamLengthText = Check("标注梁长数值", true);
    private readonly CheckBox _drawCantileverLengthText = Check("标注悬臂数值", true);
    private readonly CheckBox _negativeCantileverWhenOutside = Check("梁位线在路基边线外侧时悬臂记为负值", true);
    private readonly CheckBox _exportExcel = Check("输出Excel布梁信息", true);
    private readonly CheckBox _writeReviewColumnContent = Check("写入复核列内容", false);
    /// <summary>
    /// One log per action page. The route log also receives layer-loading errors from LoadLayers.
    /// </summary>
    private readonly TextBox _routeLog = LogBox();
    private readonly TextBox _widthLog = LogBox();
    private readonly TextBox _beamLog = LogBox();

    /// <summary>
    /// Tabs are built first and LoadLayers runs last. A failure there is written to the route log
    /// instead of escaping the constructor.
    /// </summary>
    public BeamPanel()
    {
        Background = Brushes.White;
        var tabs = new TabControl { Background = Brushes.White, Foreground = Brushes.Black };
        tabs.Items.Add(Tab("基础设置", CreateBasePage()));
        tabs.Items.Add(Tab("路线/跨径线核查", CreateRoutePage()));
        tabs.Items.Add(Tab("桥宽交点", CreateWidthPage()));
        tabs.Items.Add(Tab("自动布梁", CreateBeamPage()));
        tabs.Items.Add(Tab("帮助/使用说明", CreateHelpPage()));
        Content = tabs;
        LoadLayers();
    }

    private UIElement CreateBasePage()
    {
        var root = Page();
        root.Children.Add(Title("自动布梁 SGCTOOL  V" + AutoBeamVersion.Version));
        AddPathRow(root, "ICD路线文件：EICAD/纬地平面线数据，必须支持按数据生成CAD路线", _icdPath, "路线文件|*.icd;*.pm;*.jd;*.jdx;*.txt|所有文件|*.*");
        AddPathRow(root, "桥梁信息Excel：包含桥名、中心桩号、跨径组合、角度", _excelPath, "Excel文件|*.xlsx;*.xlsm;*.xls|所有文件|*.*");
        AddTextRow(root, "路线名称：用于默认匹配图层名，如 A匝道-左边线、A匝道-跨径线", _routeName);
        AddComboRow(root, "左边线图层", _leftLayer);
        AddComboRow(root, "右边线图层", _rightLayer);
        AddComboRow(root, "图中已有跨径线图层：用于精确计算桥宽", _spanLayer);
        AddComboRow(root, "CAD中心线/设计线图层：仅作临时校核，最终仍要吃透ICD", _centerLayer);
        root.Children.Add(_allowNoRouteFileMode);
        root.Children.Add(_useLayerSelection);
        root.Children.Add(_clearOutputLayers);
        // The sync runs one way only. Later clicks on a page switch do not update the master, so
        // the two can disagree until the master is clicked again.
        _clearOutputLayers.Click += (_, _) => _clearRouteOutputLayers.IsChecked = _clearWidthOutputLayers.IsChecked = _clearBeamOutputLayers.IsChecked = _clearOutputLayers.IsChecked;
        root.Children.Add(Label("上面的总开关会同步各功能页清理选项；也可在各页单独控制。"));
        var refresh = Button("刷新当前CAD图层");
        // Rereads the drawing's layers; Fill keeps each combo's current choice when that layer
        // still exists.
        refresh.Click += (_, _) => LoadLayers();
        root.Children.Add(refresh);
        return Scroll(root);
    }

    private UIElement CreateRoutePage()
    {
        var root = Page();
        root.Children.Add(Title("路线、桩号、表格跨径线核查"));
        AddTextRow(root, "路线输出图层：根据ICD生成路线线形", _routeOutLayer);
        AddTextRow(root, "桩号输出图层：按间隔生成短线和文字", _stationOutLayer);
        AddTextRow(root, "表格跨径线输出图层：按桥梁表中心桩号、跨径、角度生成", _spanOutLayer);
        AddTextRow(root, "桩号标注间隔(m)", _stationInterval);
        AddTextRow(root, "表格跨径线总长度(m)：按中心向两侧各一半", _generatedSpanLength);
        root.Children.Add(_drawRouteAlignment);
        root.Children.Add(_drawStationTicks);
        root.Children.Add(_drawStationText);
        root.Children.Add(_drawGeneratedSpanLines);
        root.Children.Add(_useCadCenterlineForRoute);
        root.Children.Add(_clearRouteOutputLayers);
        var run = Button("生成路线、桩号线、跨径线");
        run.Click += (_, _) => Run(BeamAction.DrawRoute, _routeLog);
        root.Children.Add(run);
        root.Children.Add(Label("运行结果："));
        root.Children.Add(_routeLog);
        return Scroll(root);
    }

    private UIElement CreateWidthPage()
    {
        var root = Page();
        root.Children.Add(Title("跨径线与边线交点坐标 / 桥宽计算"));
        AddTextRow(root, "桥宽结果分层输出：桥宽表、桥宽控制线、桥宽文字、墩号圆圈、墩号文字", _widthOutLayer);
        AddTextRow(root, "桥宽页显示跨径线总长度(m)：按中心向两侧各一半", _widthSpanDisplayLength);
        root.Children.Add(Label("本页优先使用图中已有跨径线与左右边线求交，输出设计线交点、左/右交点坐标、正宽和斜宽。"));
        root.Children.Add(_drawWidthSpanLines);
        root.Children.Add(_drawWidthText);
        root.Children.Add(_drawPierNumbers);
        root.Children.Add(_clearWidthOutputLayers);
        var width = Button("标注每个跨径线位置桥宽");
        // Both buttons on this page write to the width log, so each run replaces the other's
        // output.
        width.Click += (_, _) => Run(BeamAction.AnnotateSpanWidths, _widthLog);
        root.Children.Add(width);
        var calculate = Button("计算桥宽和交点坐标");
        calculate.Click += (_, _) => Run(BeamAction.CalculateWidth, _widthLog);
        root.Children.Add(calculate);
        root.Children.Add(Label("交点坐标和桥宽结果："));
        root.Children.Add(_widthLog);
        return Scroll(root);
    }

    private UIElement CreateBeamPage()
    {
        var root = Page();
        root.Children.Add(Title("自动布梁"));
        AddTextRow(root, "左边梁外侧宽(m，垂直值)", _leftEdgeBeamOuterWidth);
        AddTextRow(root, "右边梁外侧宽(m，垂直值)", _rightEdgeBeamOuterWidth);
        AddTextRow(root, "边梁内侧半宽(m)", _edgeBeamInnerHalfWidth);
        AddTextRow(root, "中梁半宽(m)", _middleBeamHalfWidth);
        AddTextRow(root, "湿接缝最小值(m，垂直值)", _wetJointMin);
        AddTextRow(root, "湿接缝最大值(m，垂直值)", _wetJointMax);
        AddTextRow(root, "标准布梁最小悬臂(m，默认0.8)", _standardBeamMinCantilever);
        root.Children.Add(_enableSpecialBeamLayout);
        root.Children.Add(Label("说明：本页宽度、湿接缝、悬臂Xb均按垂直于梁/边梁的值填写；斜交桥按梁位线与跨径线夹角自动换算。"));
        AddTextRow(root, "悬臂等分数：默认10，输出Xb1~Xb11", _cantileverDivisionCount);
        root.Children.Add(_preferWetJointMax);
        root.Children.Add(_preferWetJointMin);
        root.Children.Add(_drawBeamLengthText);
        root.Children.Add(_drawCantileverLengthText);
        AddTextRow(root, "CAD标注字高（梁号/梁长/悬臂，默认1）", _beamTextHeight);
        AddTextRow(root, "CAD文字样式（留空使用当前样式）", _beamTextStyle);
        root.Children.Add(_negativeCantileverWhenOutside);
        AddSavePathRow(root, "Excel布梁信息输出路径", _exportExcelPath, "Excel文件|*.xlsx|所有文件|*.*");
        root.Children.Add(_exportExcel);
        root.Children.Add(_writeReviewColumnContent);
        AddTextRow(root, "梁线输出图层", _beamOutLayer);
        AddTextRow(root, "布梁表输出图层", _beamTableOutLayer);
        root.Children.Add(_clearBeamOutputLayers);
        var run = Button("自动布梁");
        // All five beam-page actions share the beam log, and each run replaces its whole text.
        run.Click += (_, _) => Run(BeamAction.DrawBeams, _beamLog);
        root.Children.Add(run);
        var cantilever = Button("生成悬臂线");
        cantilever.Click += (_, _) => Run(BeamAction.DrawCantileverLines, _beamLog);
        root.Children.Add(cantilever);
        var widened = Button("输出桥梁加宽边线");
        widened.Click += (_, _) => Run(BeamAction.DrawWidenedBridgeEdges, _beamLog);
        root.Children.Add(widened);
        var refreshCantilever = Button("刷新悬臂线");
        refreshCantilever.Click += (_, _) => Run(BeamAction.RefreshCantileverLines, _beamLog);
        root.Children.Add(refreshCantilever);
        var area = Button("输出桥梁面积");
        area.Click += (_, _) => Run(BeamAction.ExportBridgeAreaExcel, _beamLog);
        root.Children.Add(area);
        root.Children.Add(Label("运行结果："));
        root.Children.Add(_beamLog);
        return Scroll(root);
    }

    private UIElement CreateHelpPage()
    {
        var root = Page();
        root.Children.Add(Title("布梁程序帮助  V" + AutoBeamVersion.Version));
        root.Children.Add(Label("开发：quavivel  000-0000-0000"));
        root.Children.Add(Label("基础流程：先在基础设置中选择桥梁信息 Excel、左右边线图层、已有跨径线图层和 CAD 中心线/设计线图层；需要路线核查时先生成路线、桩号线、跨径线；正式出图时在自动布梁页执行自动布梁、生成悬臂线、输出桥梁加宽边线。"));
        root.Children.Add(Label("有路线文件模式：填写 ICD/PM/JD/JDX 等路线文件时，程序按路线文件桩号和切向控制桥宽、梁位、悬臂线和加宽边线。"));
        root.Children.Add(Label("无路线文件模式：ICD 路线文件留空并勾选“无路线文件模式”时，程序使用 CAD 中心线/设计线和已有跨径线建立临时路线；该模式必须已有中心线和跨径线，不自动猜全桥方向。"));
        root.Children.Add(Label("Excel 修正：自动布梁会读取同一输出 Excel 中的悬臂修正 sheet 和湿接缝修正 sheet，按 K/L 悬臂修正、G/H 湿接缝范围参与计算，并在输出时保留人工填写内容。"));
        return Scroll(root);
    }

    /// <summary>
    /// Every failure, including a licence refusal and the wet-joint conflict, is caught and shown
    /// as the log text, so no exception leaves the click handler.
    /// </summary>
    private void Run(BeamAction action, TextBox log)
    {
        try
        {
            if (!LicenseGuard.IsLicensed(out string licenseMessage))
            {
                throw new InvalidOperationException(licenseMessage);
            }
            // Checked before CreateOptions, because CreateOptions would quietly let the maximum
            // preference win.
            if (_preferWetJointMax.IsChecked == true && _preferWetJointMin.IsChecked == true)
            {
                throw new InvalidOperationException("湿接缝尽量大和尽量小不能同时勾选。");
            }
            var options = CreateOptions(action);
            log.Text = "正在执行，请稍候...";
            // ToList enumerates the whole result inside the try, so an error raised while the
            // sequence is being produced is still caught and logged.
            var lines = BeamCadService.Run(options).ToList();
            log.Text = string.Join("\r\n", lines);
        }
        catch (Exception ex)
        {
            log.Text = ex.Message;
        }
    }

    /// <summary>
    /// Snapshots the controls at click time. Text values are trimmed and numbers go through Parse
    /// with fixed defaults. Some values are clamped: a minimum cantilever of "-0.3" becomes 0, and
    /// a text height of "0" becomes 0.1. The special minimum cantilever, the 0.8–1.8 cantilever
    /// range, cantilever optimisation and the correction paths are fixed here and not exposed in
    /// the UI. The export path is resolved even when Excel export is unticked.
    /// </summary>
    private BeamRunOptions CreateOptions(BeamAction action)
    {
        return new BeamRunOptions
        {
            Action = action,
            IcdPath = _icdPath.Text.Trim(),
            ExcelPath = _excelPath.Text.Trim(),
            RouteName = _routeName.Text.Trim(),
            LeftLayerName = _leftLayer.Text.Trim(),
            RightLayerName = _rightLayer.Text.Trim(),
            SpanLayerName = _spanLayer.Text.Trim(),
            CenterLayerName = _centerLayer.Text.Trim(),
            UseLayerSelection = _useLayerSelection.IsChecked == true,
            DrawStationMarks = _drawStationTicks.IsChecked == true || _drawStationText.IsChecked == true,
            DrawStationTicks = _drawStationTicks.IsChecked == true,
            DrawStationText = _drawStationText.IsChecked == true,
            BeamSpacing = Parse(_beamSpacing.Text, 2.4),
            EdgeDistance = Parse(_edgeDistance.Text, 0.75),
            LeftEdgeBeamOuterWidth = Parse(_leftEdgeBeamOuterWidth.Text, 1.625),
            RightEdgeBeamOuterWidth = Parse(_rightEdgeBeamOuterWidth.Text, 1.625),
            EdgeBeamInnerHalfWidth = Parse(_edgeBeamInnerHalfWidth.Text, 1.2),
            MiddleBeamHalfWidth = Parse(_middleBeamHalfWidth.Text, 1.2),
            WetJointMin = Parse(_wetJointMin.Text, 0.4),
            WetJointMax = Parse(_wetJointMax.Text, 0.8),
            StandardBeamMinCantilever = Math.Max(0, Parse(_standardBeamMinCantilever.Text, 0.8)),
            EnableSpecialBeamLayout = _enableSpecialBeamLayout.IsChecked == true,
            SpecialBeamMinCantilever = 0.5,
            EnableCantileverOptimization = false,
            CantileverMin = 0.8,
            CantileverMax = 1.8,
            CantileverDivisionCount = Math.Max(1, (int)Math.Round(Parse(_cantileverDivisionCount.Text, 10d))),
            WetJointPreference = _preferWetJointMax.IsChecked == true ? WetJointPreference.Max : _preferWetJointMin.IsChecked == true ? WetJointPreference.Min : WetJointPreference.Middle,
            RouteOutputLayer = _routeOutLayer.Text.Trim(),
            StationOutputLayer = _stationOutLayer.Text.Trim(),
            SpanOutputLayer = _spanOutLayer.Text.Trim(),
            WidthOutputLayer = _widthOutLayer.Text.Trim(),
            BeamOutputLayer = _beamOutLayer.Text.Trim(),
            BeamTableOutputLayer = _beamTableOutLayer.Text.Trim(),
            StationInterval = Parse(_stationInterval.Text, 20),
            GeneratedSpanLength = Parse(_generatedSpanLength.Text, 30),
            WidthSpanDisplayLength = Parse(_widthSpanDisplayLength.Text, 30),
            DrawGeneratedSpanLines = _drawGeneratedSpanLines.IsChecked == true,
            DrawWidthSpanLines = action != BeamAction.AnnotateSpanWidths && _drawWidthSpanLines.IsChecked == true,
            DrawWidthText = action == BeamAction.AnnotateSpanWidths || _drawWidthText.IsChecked == true,
            DrawPierNumbers = action != BeamAction.AnnotateSpanWidths && _drawPierNumbers.IsChecked == true,
            DrawBeamLengthText = _drawBeamLengthText.IsChecked == true,
            DrawCantileverLengthText = _drawCantileverLengthText.IsChecked == true,
            BeamTextHeight = Math.Max(0.1, Parse(_beamTextHeight.Text, 1.0)),
            BeamTextStyleName = _beamTextStyle.Text.Trim(),
            NegativeCantileverWhenOutside = _negativeCantileverWhenOutside.IsChecked == true,
            ExportExcel = _exportExcel.IsChecked == true,
            ExportExcelPath = ResolveExportExcelPath(),
            CorrectionExcelPath = string.Empty,
            CorrectionExportExcelPath = string.Empty,
            WriteReviewColumnContent = _writeReviewColumnContent.IsChecked == true,
            ClearOutputLayers = ShouldClear(action),
            UseCadCenterlineForRoute = _useCadCenterlineForRoute.IsChecked == true,
            AllowNoRouteFileMode = _allowNoRouteFileMode.IsChecked == true,
            DrawRouteAlignment = _drawRouteAlignment.IsChecked == true
        };
    }

    /// <summary>
    /// Maps each action to its page's clear switch. Any action not listed, such as
    /// ExportBridgeAreaExcel, uses the master switch.
    /// </summary>
    private bool ShouldClear(BeamAction action)
    {
        return action switch
        {
            BeamAction.DrawRoute => _clearRouteOutputLayers.IsChecked == true,
            BeamAction.CalculateWidth or BeamAction.AnnotateSpanWidths => _clearWidthOutputLayers.IsChecked == true,
            BeamAction.DrawBeams or BeamAction.DrawCantileverLines or BeamAction.RefreshCantileverLines or BeamAction.DrawWidenedBridgeEdges => _clearBeamOutputLayers.IsChecked == true,
            _ => _clearOutputLayers.IsChecked == true
        };
    }

    /// <summary>
    /// Picks the export file in priority order: the typed path with quotes stripped and ".xlsx"
    /// added when it has no extension ("out" becomes "out.xlsx", "out.xls" is kept); then the
    /// folder of the saved drawing; then the folder of the bridge-info Excel; then the user's
    /// Documents folder. The last three join the same fixed file name.
    /// </summary>
    private string ResolveExportExcelPath()
    {
        var target = NormalizePathText(_exportExcelPath.Text);
        if (!string.IsNullOrWhiteSpace(target))
        {
            return EnsureXlsxExtension(target);
        }

        var drawingDir = GetCurrentDrawingDirectory();
        if (!string.IsNullOrWhiteSpace(drawingDir))
        {
            return Path.Combine(drawingDir, "自动布梁信息.xlsx");
        }

        var sourceDir = SafeGetDirectoryName(NormalizePathText(_excelPath.Text));
        if (!string.IsNullOrWhiteSpace(sourceDir))
        {
            return Path.Combine(sourceDir, "自动布梁信息.xlsx");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "自动布梁信息.xlsx");
    }

    /// <summary>
    /// Whitespace is trimmed before quotes, so a pasted value like ` "C:\a.xlsx" ` becomes
    /// C:\a.xlsx, but spaces inside the quotes remain. Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizePathText(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim().Trim('"', '\'', '“', '”');
    }

    /// <summary>
    /// Only a path with no extension at all is changed; any existing extension is kept as it is.
    /// </summary>
    private static string EnsureXlsxExtension(string path)
    {
        return string.IsNullOrWhiteSpace(Path.GetExtension(path)) ? path + ".xlsx" : path;
    }

    /// <summary>
    /// Any exception from Path.GetDirectoryName, such as one for invalid characters, gives an empty
    /// string, as does a null result for a root path. The callers treat empty as "no directory".
    /// </summary>
    private static string SafeGetDirectoryName(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            return Path.GetDirectoryName(path) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the path itself when it exists as a file or folder, otherwise its parent folder.
    /// That folder may not exist either, so OpenPath checks again.
    /// </summary>
    private static string SafeGetOpenTarget(string path)
    {
        path = NormalizePathText(path);
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                return path;
            }
            return SafeGetDirectoryName(path);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// No active document, an unsaved drawing with an empty file name, or any AutoCAD API exception
    /// all give an empty string, so the export path falls through to the next fallback.
    /// </summary>
    private static string GetCurrentDrawingDirectory()
    {
        try
        {
            var filename = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database?.Filename;
            if (string.IsNullOrWhiteSpace(filename))
            {
                return string.Empty;
            }
            return Path.GetDirectoryName(filename) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The side and span defaults come from the route name plus a suffix. The centre-line default
    /// uses fixed names instead.
    /// </summary>
    private void LoadLayers()
    {
        try
        {
            var layers = BeamCadService.GetLayerNames().ToArray();
            var routeName = _routeName.Text.Trim();
            Fill(_leftLayer, layers, Preferred(layers, routeName + "-左边线", "左边线"));
            Fill(_rightLayer, layers, Preferred(layers, routeName + "-右边线", "右边线"));
            Fill(_spanLayer, layers, Preferred(layers, routeName + "-跨径线", "跨径线"));
            Fill(_centerLayer, layers, Preferred(layers, "A线设计线", "设计线"));
        }
        catch (Exception ex)
        {
            _routeLog.Text = "读取图层失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Three-column row: the editor takes the remaining width, and the browse and open buttons size
    /// to their content.
    /// </summary>
    private void AddPathRow(Panel root, string label, TextBox editor, string filter)
    {
        root.Children.Add(Label(label));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(editor, 0);
        grid.Children.Add(editor);
        var browse = SmallButton("浏览");
        browse.Click += (_, _) => Browse(editor, filter);
        Grid.SetColumn(browse, 1);
        grid.Children.Add(browse);
        var open = SmallButton("打开");
        open.Click += (_, _) => OpenPath(editor.Text);
        Grid.SetColumn(open, 2);
        grid.Children.Add(open);
        root.Children.Add(grid);
    }

    /// <summary>
    /// Same layout as AddPathRow, but browsing uses a save dialog, and Open on an empty field opens
    /// the resolved default export location.
    /// </summary>
    private void AddSavePathRow(Panel root, string label, TextBox editor, string filter)
    {
        root.Children.Add(Label(label));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(editor, 0);
        grid.Children.Add(editor);
        var browse = SmallButton("浏览");
        browse.Click += (_, _) => BrowseSave(editor, filter);
        Grid.SetColumn(browse, 1);
        grid.Children.Add(browse);
        var open = SmallButton("打开");
        open.Click += (_, _) => OpenPath(string.IsNullOrWhiteSpace(editor.Text) ? ResolveDefaultSavePath(editor) : editor.Text);
        Grid.SetColumn(open, 2);
        grid.Children.Add(open);
        root.Children.Add(grid);
    }

    /// <summary>
    /// Returns the same path CreateOptions would pass as ExportExcelPath, so Browse and Open point
    /// where the export will actually be written.
    /// </summary>
    private string ResolveDefaultSavePath(TextBox editor)
    {
        return ResolveExportExcelPath();
    }

    /// <summary>
    /// Control factories that fix the white background and black text, so the panel looks the same
    /// whatever AutoCAD's theme is.
    /// </summary>
    private static TabItem Tab(string title, UIElement content) => new() { Header = title, Content = content };
    private static StackPanel Page() => new() { Margin = new Thickness(10), Background = Brushes.White };
    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private static TextBlock Title(string text) => new() { Text = text, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 8) };
    private static TextBox Input(string text) => new() { Text = text, Background = Brushes.White, Foreground = Brushes.Black, Margin = new Thickness(0, 2, 0, 4) };
    private static ComboBox Combo() => new() { IsEditable = true, Background = Brushes.White, Foreground = Brushes.Black, Margin = new Thickness(0, 2, 0, 4) };
    private static CheckBox Check(string text, bool isChecked) => new() { Content = text, IsChecked = isChecked, Foreground = Brushes.Black, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// No wrapping, with scrollbars, so long coordinate or table lines in the results stay on one
    /// line at a fixed 340 height.
    /// </summary>
    private static TextBox LogBox() => new() { AcceptsReturn = true, IsReadOnly = true, Height = 340, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White, Foreground = Brushes.Black };
    private static TextBlock Label(string text) => new() { Text = text, Foreground = Brushes.Black, Margin = new Thickness(0, 5, 0, 1), TextWrapping = TextWrapping.Wrap };
    private static Button Button(string text) => new() { Content = text, Margin = new Thickness(0, 8, 0, 4), Height = 32, Background = Brushes.WhiteSmoke, Foreground = Brushes.Black };
    private static Button SmallButton(string text) => new() { Content = text, Width = 46, Margin = new Thickness(4, 2, 0, 4), Background = Brushes.WhiteSmoke, Foreground = Brushes.Black };
    private static void AddTextRow(Panel root, string label, Control editor) { root.Children.Add(Label(label)); root.Children.Add(editor); }
    private static void AddComboRow(Panel root, string label, ComboBox editor) { root.Children.Add(Label(label)); root.Children.Add(editor); }

    /// <summary>
    /// The dialog starts from the current text. Cancelling leaves the editor unchanged.
    /// </summary>
    private void Browse(TextBox editor, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, FileName = editor.Text };
        if (dialog.ShowDialog() == true) editor.Text = dialog.FileName;
    }

    /// <summary>
    /// Starts from the typed path with quotes stripped and the extension ensured, or from the
    /// resolved default. The dialog asks before overwriting an existing file.
    /// </summary>
    private void BrowseSave(TextBox editor, string filter)
    {
        var defaultPath = string.IsNullOrWhiteSpace(editor.Text) ? ResolveDefaultSavePath(editor) : EnsureXlsxExtension(NormalizePathText(editor.Text));
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultPath,
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() == true) editor.Text = dialog.FileName;
    }

    /// <summary>
    /// Shell execution opens a file in its associated application and a folder in the file browser.
    /// A missing file opens its parent folder if that exists; otherwise nothing happens.
    /// </summary>
    private void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        path = SafeGetOpenTarget(path);
        if (string.IsNullOrWhiteSpace(path)) return;
        if (File.Exists(path) || Directory.Exists(path))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// An exact match wins. Otherwise the first layer whose name contains the substring wins, in
    /// the order GetLayerNames returned them (ordinal, case-sensitive). Failing both, the exact
    /// name is returned even though no such layer exists.
    /// </summary>
    private static string Preferred(string[] layers, string exact, string contains)
    {
        if (layers.Contains(exact)) return exact;
        return layers.FirstOrDefault(x => x.Contains(contains)) ?? exact;
    }

    /// <summary>
    /// Choice order: the current text if it is a layer, then the preferred name if it is a layer,
    /// then the current text if not blank, and finally the preferred name. For example, a blank
    /// combo with no matching layer shows the unmatched preferred name.
    /// </summary>
    private static void Fill(ComboBox combo, string[] layers, string preferred)
    {
        var current = combo.Text;
        combo.Items.Clear();
        foreach (var layer in layers) combo.Items.Add(layer);
        combo.Text = layers.Contains(current) ? current : layers.Contains(preferred) ? preferred : (string.IsNullOrWhiteSpace(current) ? preferred : current);
    }

    /// <summary>
    /// Uses double.TryParse with the current culture. Blank or malformed text silently becomes the
    /// default, so a typo like "2,4m" runs with the default value.
    /// </summary>
    private static double Parse(string? text, double defaultValue) => double.TryParse(text, out var value) ? value : defaultValue;
}
