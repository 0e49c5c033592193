/*
 * Draws a live preview of slab reinforcement from a SlabRebarViewModel on three canvases: a plan
 * and two sections, one transverse and one longitudinal. Each redraw clears every canvas and
 * rebuilds it from the view model's outline, covers, thickness and ReferencePlan bar sets. Redraws
 * are triggered by the view model's PreviewChanged event, by canvas resizes and once by Loaded.
 * Plan and sections share helpers that map a mat and direction to its config, reference layout and
 * legend text, and that skip bars drawn closer than MinBarGapPx. OK first pushes the focused text
 * box's pending text into its binding, then validates, and closes with a true result only on
 * success; Enter follows the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI;

public partial class SlabWindow : Window
{
    /// <summary>
    /// Smallest on-screen gap, in pixels, between two drawn bars; denser bars are thinned to every
    /// n-th bar instead of merging into a solid band.
    /// </summary>
    private const double MinBarGapPx = 3;

    private readonly SlabRebarViewModel _vm;

    public SlabWindow(SlabRebarViewModel vm)
    {
        // A null view model throws before any XAML is built, so every later member can use _vm
        // without checks.
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        InitializeComponent();
        DataContext = _vm;

        _vm.PreviewChanged += ViewModel_PreviewChanged;
        // The first draw waits for Loaded because RedrawAll ignores calls until then, and the
        // canvases have no ActualWidth before layout.
        Loaded += (_, _) => RedrawAll();
        // Unsubscribing on Closed drops the view model's reference to this window, so later
        // preview changes no longer redraw a closed dialog.
        Closed += (_, _) => _vm.PreviewChanged -= ViewModel_PreviewChanged;
    }

    private void ViewModel_PreviewChanged(object sender, EventArgs e) => RedrawAll();

    /// <summary>
    /// Every layout below is derived from ActualWidth/ActualHeight, so any size change needs a full
    /// redraw.
    /// </summary>
    private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawAll();

    private void RedrawAll()
    {
        // Events that arrive before the window is loaded are dropped; the Loaded handler performs
        // the first draw.
        if (!IsLoaded) return;
        DrawPlan();
        DrawSection(TransverseCanvas, transverse: true);
        DrawSection(LongitudinalCanvas, transverse: false);
    }

    private static readonly Brush ConcreteFill = PreviewDrawing.MakeBrush(229, 231, 235);
    private static readonly Brush ConcreteStroke = PreviewDrawing.MakeBrush(156, 163, 175);
    private static readonly Brush CoverStroke = PreviewDrawing.MakeBrush(196, 201, 209);
    private static readonly Brush BottomBarBrush = PreviewDrawing.MakeBrush(232, 115, 12);
    private static readonly Brush TopBarBrush = PreviewDrawing.MakeBrush(30, 111, 217);
    /// <summary>
    /// Lap brushes take the same colour values as the bar brushes with an extra leading 115; laps
    /// are stroked 5 px wide beneath the 1.2 px bars.
    /// </summary>
    private static readonly Brush BottomLapBrush = PreviewDrawing.MakeBrush(115, 232, 115, 12);
    private static readonly Brush TopLapBrush = PreviewDrawing.MakeBrush(115, 30, 111, 217);
    private static readonly Brush DimBrush = PreviewDrawing.MakeBrush(107, 114, 128);
    private static readonly Brush ErrorBrush = PreviewDrawing.MakeBrush(220, 38, 38);

    private static Brush MatBrush(FootingMat mat)
        => mat == FootingMat.Bottom ? BottomBarBrush : TopBarBrush;

    /// <summary>
    /// Any mat other than Bottom resolves to the top mat's configuration.
    /// </summary>
    private SlabMatConfig MatConfig(FootingMat mat) => mat == FootingMat.Bottom ? _vm.BottomMat : _vm.TopMat;

    private void DrawPlan()
    {
        var canvas = PlanCanvas;
        canvas.Children.Clear();

        var outline = _vm.Outline;
        double w = canvas.ActualWidth, h = canvas.ActualHeight;
        // Too small a canvas (under 160×140 px) leaves no room for the margins, so nothing is
        // drawn.
        if (outline == null || w < 160 || h < 140) return;

        SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
        double worldW = maxX - minX, worldH = maxY - minY;
        // A zero-width or zero-height outline would make the scale below divide by zero.
        if (worldW <= 0 || worldH <= 0) return;

        var sets = _vm.ReferencePlan.BarSets;
        // One legend row per distinct mat in use, with at least one row kept for the error
        // message; with two mats, topMargin = 16 + 32 + 12 = 60 px.
        int legendRows = Math.Max(1, sets.Select(s => s.Mat).Distinct().Count());
        const double rightMargin = 64, bottomMargin = 44, sideMargin = 30;
        double topMargin = 16 + 16 * legendRows + 12;

        double availW = w - sideMargin - rightMargin;
        double availH = h - topMargin - bottomMargin;
        if (availW < 40 || availH < 40) return;

        // A single uniform scale fits the bounding box and centres it. Example: 400×200 px
        // available for a 10000×4000 mm slab gives min(0.04, 0.05) = 0.04 px/mm, a 400×160 px
        // drawing, and 20 px of spare height above and below. yB is the screen Y of minY.
        double scale = Math.Min(availW / worldW, availH / worldH);
        double x0 = sideMargin + (availW - worldW * scale) / 2;
        double yB = topMargin + (availH - worldH * scale) / 2 + worldH * scale;

        // Screen Y grows downward, so world Y is subtracted from the bottom line yB.
        Point ToScreen(double x, double y) => new(x0 + (x - minX) * scale, yB - (y - minY) * scale);
        Point ToScreenPoint(SlabPoint p) => ToScreen(p.X, p.Y);

        // EvenOdd lets the openings, added to the same geometry as the boundary, appear as holes
        // in the concrete fill.
        var concrete = new PreviewDrawing.GeometryBatch(FillRule.EvenOdd);
        concrete.Polyline(SlabScan.CleanRing(outline.Boundary).Select(ToScreenPoint).ToList(), true, true);
        foreach (var opening in outline.Openings)
            concrete.Polyline(SlabScan.CleanRing(opening).Select(ToScreenPoint).ToList(), true, true);
        PreviewDrawing.AddPath(canvas, concrete.Finish(), ConcreteFill, ConcreteStroke, 1.0, false, null);

        var cover = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
        cover.Polyline(PreviewDrawing.OffsetRing(outline.Boundary, _vm.SideCover, false).Select(ToScreenPoint).ToList(), true, false);
        // Cover outlines around openings appear only when bars are cut at openings; otherwise only
        // the boundary offset is drawn.
        if (_vm.CutAtOpenings)
        {
            foreach (var opening in outline.Openings)
                cover.Polyline(PreviewDrawing.OffsetRing(opening, _vm.OpeningCover, true).Select(ToScreenPoint).ToList(), true, false);
        }
        PreviewDrawing.AddPath(canvas, cover.Finish(), null, CoverStroke, 1.0, true, null);

        // For each mat, laps are added first, then bar lines, then end dots, so the bars stay
        // visible over the wide lap strokes.
        foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
        {
            var lines = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            var vertices = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            var laps = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            foreach (var direction in new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY })
            {
                var directionSets = sets.Where(s => s.Mat == mat && s.Direction == direction).ToList();
                // Both directions of one mat are collected into the same three batches, which
                // makes three paths per mat.
                CollectPlanBars(directionSets, mat, direction, scale, ToScreen, lines, vertices, laps);
            }
            PreviewDrawing.AddPath(canvas, laps.Finish(), null,
                mat == FootingMat.Bottom ? BottomLapBrush : TopLapBrush, 5, false, null);
            PreviewDrawing.AddPath(canvas, lines.Finish(), null, MatBrush(mat), 1.2,
                mat == FootingMat.Top, null);
            PreviewDrawing.AddPath(canvas, vertices.Finish(), MatBrush(mat), null, 0, false, null);
        }

        // Dash-dot axes through the bounding-box centre mark the two section cuts: the vertical
        // one (T) at centre X feeds the transverse section, and the horizontal one (L) at centre Y
        // feeds the longitudinal section. Both extend 8 px past the outline.
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        var axis = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
        var naxis = ToScreen(cx, maxY);
        var saxis = ToScreen(cx, minY);
        var r = ToScreen(minX, cy);
        var s2 = ToScreen(maxX, cy);
        axis.Line(new Point(naxis.X, naxis.Y - 8), new Point(saxis.X, saxis.Y + 8));
        axis.Line(new Point(r.X - 8, r.Y), new Point(s2.X + 8, s2.Y));
        PreviewDrawing.AddPath(canvas, axis.Finish(), null, DimBrush, 1,
            false, new DoubleCollection { 8, 3, 1.5, 3 });
        PreviewDrawing.DrawText(canvas, "T", naxis.X - 4, naxis.Y - 24, DimBrush, 11, FontWeights.SemiBold);
        PreviewDrawing.DrawText(canvas, "L", r.X - 22, r.Y - 8, DimBrush, 11, FontWeights.SemiBold);
        // Only the X of ToScreen matters for this dimension and only the Y for the next, so the
        // other coordinate is passed as 0.
        PreviewDrawing.DrawHorizontalDimension(canvas, ToScreen(minX, 0).X, ToScreen(maxX, 0).X, yB + 14,
            "L = " + _vm.FormatLengthWithUnit(_vm.Length), DimBrush);
        PreviewDrawing.DrawVerticalDimension(canvas, ToScreen(maxX, 0).X + 16, ToScreen(0, maxY).Y, yB,
            "B = " + _vm.FormatLengthWithUnit(_vm.Width), DimBrush);

        // The legend has one row per mat that has sets, at least one label per row; DirectionLabel
        // returns null for directions with nothing to show, and those are dropped.
        double legendY = 6;
        foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
        {
            if (!sets.Any(s => s.Mat == mat)) continue;
            string name = mat == FootingMat.Bottom ? "Inferior" : "Superior";
            var text = string.Join("   ·   ", new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY }
                .Select(d => DirectionLabel(mat, d)).Where(t => t != null));
            PreviewDrawing.DrawText(canvas, name + ": " + text, 10, legendY, MatBrush(mat), 11,
                FontWeights.SemiBold, false, w - 20);
            legendY += 16;
        }
        // With no bar sets at all, this message takes the first legend row.
        if (sets.Count == 0)
            PreviewDrawing.DrawText(canvas, "Las barras no caben con los recubrimientos indicados.", 10, 6, ErrorBrush, 11, FontWeights.SemiBold);
    }

    /// <summary>
    /// Adds one mat-and-direction's bars to the plan batches. Lines are thinned with one stride for
    /// all sets, end dots mark bars with legs, and lap segments are found where runs on the same
    /// bar line overlap.
    /// </summary>
    private void CollectPlanBars(List<SlabBarSet> sets, FootingMat mat, FootingBarDirection direction, double scale,
        Func<double, double, Point> toScreen,
        PreviewDrawing.GeometryBatch lines, PreviewDrawing.GeometryBatch vertices, PreviewDrawing.GeometryBatch laps)
    {
        if (sets.Count == 0) return;
        bool alongX = direction == FootingBarDirection.AlongX;
        // At takes (across, along): for AlongX bars the X-extent is across and the repeat position
        // is Y; for AlongY bars the two are swapped.
        Point At(double across, double along) => alongX ? toScreen(across, along) : toScreen(along, across);

        // The reference layout supplies a common grid start and spacing, so positions from
        // different sets map to the same global index when they lie on the same bar line.
        var reference = _vm.ReferenceLayout(MatConfig(mat).Get(direction));
        double positionStart = reference?.FirstPositionMm ?? 0;
        double spacing = reference?.SpacingMm ?? 0;

        double spacingPx = spacing * scale;
        // Example: 150 mm spacing at 0.015 px/mm is 2.25 px, under 3 px, so stride = ceil(3/2.25)
        // = 2 and every second bar line is drawn. With zero spacing the stride stays 1.
        int stride = spacingPx > 0 && spacingPx < MinBarGapPx ? (int)Math.Ceiling(MinBarGapPx / spacingPx) : 1;
        // End dots are 80% of the drawn gap, clamped to 2.5–4.5 px.
        double dotPx = Math.Max(2.5, Math.Min(4.5, spacingPx * stride * 0.8));

        // Índice de barra GLOBAL (por posición, sin importar en qué conjunto vaya): agrupa los
        // tramos de una misma barra para poder detectar dónde se solapan.
        var overlapBars = new Dictionary<int, List<(double start, double end, double along)>>();
        foreach (var set in sets)
        {
            for (int j = 0; j < set.Count; j++)
            {
                double position = set.FirstPositionMm + j * set.SpacingMm;
                // With zero reference spacing every bar falls in index 0, which is then the only
                // overlap group.
                int globalIndex = spacing > 0 ? (int)Math.Round((position - positionStart) / spacing) : 0;
                if (globalIndex % stride != 0) continue;

                var a = At(set.BarStartMm, position);
                var b = At(set.BarEndMm, position);
                lines.Line(a, b);
                // A bar with a leg gets a dot at that end, since in plan the leg runs out of the
                // drawing plane.
                if (set.StartLegMm > 0) vertices.Dot(a, dotPx);
                if (set.EndLegMm > 0) vertices.Dot(b, dotPx);

                if (!overlapBars.TryGetValue(globalIndex, out var runs))
                {
                    runs = new List<(double, double, double)>();
                    overlapBars[globalIndex] = runs;
                }
                runs.Add((set.BarStartMm, set.BarEndMm, position));
            }
        }

        // Sólo se señalan como traslape los solapes de más de medio mm: tramos que van alineados
        // (start == end) no son traslape — el tramo empieza exactamente donde acaba el otro.
        foreach (var runs in overlapBars.Values)
        {
            if (runs.Count < 2) continue;
            // After sorting by start, only neighbouring runs are compared; the lap drawn runs from
            // the next start to the smaller of the two ends. Example: 0–6000 and 5400–9000 give a
            // lap from 5400 to 6000, while 0–6000 and 6000–9000 are skipped because 6000 ≥ 5999.5.
            runs.Sort((p, q) => p.start.CompareTo(q.start));
            for (int i = 0; i + 1 < runs.Count; i++)
            {
                if (runs[i + 1].start >= runs[i].end - 0.5) continue;
                laps.Line(At(runs[i + 1].start, runs[i].along), At(Math.Min(runs[i].end, runs[i + 1].end), runs[i].along));
            }
        }
    }

    /// <summary>Un canvas de sección. <paramref name="transverse"/> = línea de corte transversal
    /// (la sección recorre la losa en Y, cortando por el centro en X).</summary>
    private void DrawSection(Canvas canvas, bool transverse)
    {
        canvas.Children.Clear();

        var outline = _vm.Outline;
        double cw = canvas.ActualWidth, ch = canvas.ActualHeight;
        double t = _vm.Thickness;
        // A canvas under 160×100 px, a missing outline or a non-positive thickness leaves the
        // section empty.
        if (outline == null || cw < 160 || ch < 100 || t <= 0) return;

        SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
        // The transverse section runs along Y at the centre X; the longitudinal one runs along X
        // at the centre Y, matching the T and L axes in the plan.
        double sMin = transverse ? minY : minX;
        double sMax = transverse ? maxY : maxX;
        double span = sMax - sMin;
        double cut = transverse ? (minX + maxX) / 2 : (minY + maxY) / 2;
        if (span <= 0) return;

        var sets = _vm.ReferencePlan.BarSets;
        // Bars running along the section line are drawn as lines with legs; bars of the other
        // direction are cut, so they are drawn as dots.
        var inPlane = transverse ? FootingBarDirection.AlongY : FootingBarDirection.AlongX;

        // Márgenes: la cota de grosor va a la derecha y las líneas de leyenda encima del dibujo.
        // En vertical siempre cabe el espesor real (escala mínima sh); si sobra altura se sobredibuja
        // sólo lo vertical hasta que el canto sea visible, sin pasar de la escala horizontal.
        double topMargin = 20 + 16 * Math.Max(1, sets.Select(s => s.Mat).Distinct().Count());
        double rightMargin = 70, bottomMargin = 36, sideMargin = 20;

        double availW = cw - sideMargin - rightMargin;
        double availH = ch - topMargin - bottomMargin;
        if (availW < 40 || availH < 30) return;

        // sh is the horizontal px/mm, reduced if the true thickness would not fit vertically.
        // minSv is the drawn slab height: at least t·sh, raised to 90 px when there is room, and
        // never above availH. Example: span 8000, t 250, availW 560 gives sh 0.07 and 17.5 px;
        // with availH 150, minSv = 90 and sv = 0.36, a ×5.1 vertical scale.
        double sh = availW / span;
        if (t * sh > availH) sh = availH / t;
        double minSv = Math.Min(availH, Math.Max(t * sh, Math.Min(90, availH)));
        double sv = minSv / t;

        double x0 = sideMargin + (availW - span * sh) / 2;
        double yBottom = topMargin + (availH - minSv) / 2 + minSv;
        Func<double, double> ax = s => x0 + (s - sMin) * sh;
        Func<double, double> az = z => yBottom - z * sv;
        double yTop = yBottom - minSv;

        // Hormigón: secciones contiguas del cuerpo de la losa en la línea de corte (puede ser más
        // de un fragmento), con los huecos como espacio libre.
        var concreteSpans = SlabScan.InsideIntervals(SlabScan.BuildEdges(outline, alongX: !transverse, true), cut);
        foreach (var span2 in concreteSpans)
        {
            var rect = new System.Windows.Rect(ax(span2.Start), yTop, (span2.End - span2.Start) * sh, minSv);
            PreviewDrawing.AddRect(canvas, rect, ConcreteFill, ConcreteStroke, 1, false);
        }

        double barBottom = _vm.BottomCover, barTop = t - _vm.TopCover;
        // The dashed cover band lies between the bottom cover and the thickness minus the top
        // cover. Its extents take the side and opening covers, and openings count only when
        // CutAtOpenings is set. If the covers leave no room, the band is skipped.
        if (barTop > barBottom)
        {
            var coverSpans = SlabScan.Spans(SlabScan.BuildEdges(outline, alongX: !transverse, _vm.CutAtOpenings), cut,
                _vm.SideCover, _vm.OpeningCover);
            foreach (var coverSpan in coverSpans)
            {
                var rect = new System.Windows.Rect(ax(coverSpan.Start), az(barTop), (coverSpan.End - coverSpan.Start) * sh,
                    (barTop - barBottom) * sv);
                PreviewDrawing.AddRect(canvas, rect, null, CoverStroke, 1, true);
            }
        }

        if (concreteSpans.Count == 0)
        {
            PreviewDrawing.DrawText(canvas, "La línea de corte no atraviesa la losa.", 10, yTop, DimBrush, 11);
        }

        foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
        {
            var bars = sets.Where(s => s.Mat == mat && s.Direction == inPlane).ToList();
            if (bars.Count == 0) continue;

            // Se dibujan los tramos que tienen barra en la posición más próxima a la línea de corte.
            double best = double.NaN;
            double bestGap = double.MaxValue;
            foreach (var s in bars)
            {
                double near = NearestPosition(s, cut);
                if (Math.Abs(near - cut) < bestGap)
                {
                    bestGap = Math.Abs(near - cut);
                    best = near;
                }
            }
            // Legs point upward from bottom bars and downward from top bars.
            double side = mat == FootingMat.Bottom ? 1 : -1;
            int zigzag = 0;
            foreach (var s in bars.Where(s => HasBarAt(s, best)).OrderBy(s => s.BarStartMm))
            {
                // Every second run, in start order, is shifted 2.5 px toward the slab interior, so
                // lapped runs do not hide each other.
                double offset = zigzag % 2 == 1 ? -2.5 * side : 0;
                var points = new List<Point>();
                if (s.StartLegMm > 0) points.Add(new Point(ax(s.BarStartMm), az(s.ElevationMm + side * s.StartLegMm)));
                points.Add(new Point(ax(s.BarStartMm), az(s.ElevationMm) + offset));
                points.Add(new Point(ax(s.BarEndMm), az(s.ElevationMm) + offset));
                if (s.EndLegMm > 0) points.Add(new Point(ax(s.BarEndMm), az(s.ElevationMm + side * s.EndLegMm)));
                PreviewDrawing.AddPolyline(canvas, points, MatBrush(mat), 2.2);
                zigzag++;
            }
        }

        foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
        {
            var dots = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            // Perpendicular sets are drawn only if their length covers the cut, with a 0.5 mm
            // tolerance at each end.
            foreach (var s in sets.Where(s => s.Mat == mat && s.Direction != inPlane
                                              && !(cut < s.BarStartMm - 0.5) && !(cut > s.BarEndMm + 0.5)))
            {
                // The dot size follows the bar diameter at the smaller of the two scales, clamped
                // to 3.5–9 px; Step thins dots using the horizontal scale only.
                double dot = Math.Max(3.5, Math.Min(9, s.DiameterMm * Math.Min(sh, sv)));
                int stride = Step(s, sh);
                for (int k = 0; k < s.Count; k += stride)
                {
                    double position = s.FirstPositionMm + k * s.SpacingMm;
                    dots.Dot(new Point(ax(position), az(s.ElevationMm)), dot);
                }
            }
            PreviewDrawing.AddPath(canvas, dots.Finish(), MatBrush(mat), null, 0, false, null);
        }

        // Cotas de luz y espesor.
        PreviewDrawing.DrawHorizontalDimension(canvas, ax(sMin), ax(sMax), yBottom + 10,
            (transverse ? "B" : "L") + " = " + _vm.FormatLengthWithUnit(transverse ? _vm.Width : _vm.Length), DimBrush);
        PreviewDrawing.DrawVerticalDimension(canvas, ax(sMax) + 14, yTop, yBottom,
            "h = " + _vm.FormatLengthWithUnit(t), DimBrush);

        double legendY = 6;
        foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
        {
            if (!sets.Any(s => s.Mat == mat)) continue;
            string name = mat == FootingMat.Bottom ? "Inferior" : "Superior";
            var parts = new List<string>();
            string lat = DirectionLabel(mat, inPlane);
            if (lat != null)
            {
                var cfg = MatConfig(mat).Get(inPlane);
                var layout = _vm.ReferenceLayout(cfg);
                parts.Add("— " + lat + (layout != null && layout.LegMm > 0 ? " (patas " + _vm.FormatLength(layout.LegMm) + ")" : ""));
            }
            string lon = DirectionLabel(mat, transverse ? FootingBarDirection.AlongX : FootingBarDirection.AlongY);
            if (lon != null) parts.Add("● " + lon);
            PreviewDrawing.DrawText(canvas, name + ": " + string.Join("   ·   ", parts), 10, legendY, MatBrush(mat), 11,
                FontWeights.SemiBold, false, cw - 20);
            legendY += 16;
        }
        // When vertical exaggeration exceeds 5%, the factor is printed at the bottom-left.
        if (sv > sh * 1.05)
            PreviewDrawing.DrawText(canvas, $"Escala vertical ×{sv / sh:0.#}", 10, ch - 16, DimBrush, 10);
    }

    /// <summary>Posición real de la barra de un conjunto más próxima a <paramref name="coordinate"/>
    /// a lo largo de su dirección de repetición.</summary>
    private static double NearestPosition(SlabBarSet set, double coordinate)
    {
        // A single bar or a non-positive spacing has only one position. Otherwise the index is
        // rounded and clamped to 0..Count−1. Example: first 100, spacing 200, Count 5 and
        // coordinate 1000 give round(4.5) = 4, because Math.Round rounds half to even, so the
        // result is 900.
        if (set.Count <= 1 || set.SpacingMm <= 0) return set.FirstPositionMm;
        int k = (int)Math.Round((coordinate - set.FirstPositionMm) / set.SpacingMm);
        k = Math.Max(0, Math.Min(set.Count - 1, k));
        return set.FirstPositionMm + k * set.SpacingMm;
    }

    /// <summary>True si la coordinate cae sobre alguna barra real del conjunto (con una tolerancia de medio mm).</summary>
    private static bool HasBarAt(SlabBarSet set, double position)
    {
        // best stays NaN only when no set was examined; the NaN guard makes HasBarAt false instead
        // of comparing against NaN.
        if (double.IsNaN(position)) return false;
        return Math.Abs(NearestPosition(set, position) - position) < 0.5;
    }

    /// <summary>
    /// Builds "axis: positions-with-bars × bar", adding the spacing only when there is more than
    /// one position and the set count only when there is more than one set. Returns null when the
    /// layout is missing, does not fit or has no sets; callers drop that direction from the legend.
    /// </summary>
    private string DirectionLabel(FootingMat mat, FootingBarDirection direction)
    {
        var cfg = MatConfig(mat).Get(direction);
        var layout = _vm.ReferenceLayout(cfg);
        if (layout == null || !layout.Fits || layout.SetCount == 0) return null;
        string axis = direction == FootingBarDirection.AlongX ? "X:" : "Y:";
        // When no bar type is chosen, the label falls back to Ø with the layout diameter rounded
        // to whole millimetres.
        string bar = cfg.BarType?.Label ?? $"Ø{layout.DiameterMm:0}";
        string repeat = layout.PositionCount > 1 ? " @ " + _vm.FormatLength(layout.SpacingMm) : "";
        string sets = layout.SetCount > 1 ? $" ({layout.SetCount} conj.)" : "";
        return $"{axis} {layout.PositionsWithBars} × {bar}{repeat}{sets}";
    }

    /// <summary>Paso (en barras) con el que se dibujan las barras de un conjunto si quedan más juntas
    /// que <see cref="MinBarGapPx"/> a la escala actual.</summary>
    private static int Step(SlabBarSet set, double scale)
    {
        // Same thinning rule as the plan, but per set. The 0.000001 floor keeps a zero spacing
        // from dividing by zero.
        double gap = set.SpacingMm * scale;
        return set.Count <= 1 || gap >= MinBarGapPx
            ? 1
            : (int)Math.Ceiling(MinBarGapPx / Math.Max(gap, 0.000001));
    }

    // ---------------- Acciones ----------------

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The status text is set after Reset so the message is not lost if Reset itself updates
        // the status.
        _vm.Reset();
        _vm.StatusText = "Valores de armado restablecidos.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (!_vm.Validate(out var error))
        {
            _vm.StatusText = error;
            MessageBox.Show(this, error, "Armado Estructural", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is left to combo boxes that are open or have an item focused, so it picks the item
        // instead of confirming the dialog.
        if (Keyboard.FocusedElement is ComboBoxItem || (Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true)
            return;
        // Marking Enter handled stops it from reaching the focused control before the OK path
        // runs.
        e.Handled = true;
        Ok_Click(sender, e);
    }
}
