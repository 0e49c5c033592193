/*
 * Draws three live previews of floor slab reinforcement in a WPF window: a plan, and a transverse
 * and a longitudinal section cut through the middle of the slab's bounding box. The view model's
 * PreviewChanged event, any canvas resize and the Loaded event all go through RedrawAll, which
 * does nothing until the window is loaded. Each drawing reads the outline, the reference bar plan,
 * the covers and the per-mat configs from the view model. It widens the slab bounds to take in
 * nearby supports and every bar's extent, fits that range to the canvas, and emits geometry in
 * batches per colour layer through PreviewDrawing. OK pushes pending text input and validates
 * before closing with DialogResult true, and Escape closes with false.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI
{
    /// <summary>
    /// Ventana de armado de losas: vista previa en planta y en los cortes transversal
    /// y longitudinal.
    /// </summary>
    public partial class FloorSlabWindow : Window
    {
        /// <summary>
        /// These static brushes are shared by every window. BarBrush hands back these same
        /// instances, so section dots can be grouped by brush and plan line widths can be chosen
        /// with ReferenceEquals.
        /// </summary>
        private static readonly Brush ConcreteFill = PreviewDrawing.MakeBrush(229, 231, 235);
        private static readonly Brush ConcreteStroke = PreviewDrawing.MakeBrush(156, 163, 175);
        private static readonly Brush CoverStroke = PreviewDrawing.MakeBrush(196, 201, 209);
        private static readonly Brush SupportFill = PreviewDrawing.MakeBrush(203, 213, 225);
        private static readonly Brush SupportStroke = PreviewDrawing.MakeBrush(100, 116, 139);
        private static readonly Brush ColumnFill = PreviewDrawing.MakeBrush(100, 116, 139);
        private static readonly Brush BottomBarBrush = PreviewDrawing.MakeBrush(232, 115, 12);
        private static readonly Brush TopBarBrush = PreviewDrawing.MakeBrush(30, 111, 217);
        private static readonly Brush DistributionBrush = PreviewDrawing.MakeBrush(14, 159, 110);
        private static readonly Brush BentUpBrush = PreviewDrawing.MakeBrush(147, 51, 234);
        private static readonly Brush CornerBrush = PreviewDrawing.MakeBrush(219, 39, 119);
        private static readonly Brush BentUpBBrush = PreviewDrawing.MakeBrush(8, 145, 178);
        /// <summary>
        /// The lap brushes use the four-argument MakeBrush with the same last three components as
        /// the bottom and top bar brushes. They are painted wide under the bars.
        /// </summary>
        private static readonly Brush BottomLapBrush = PreviewDrawing.MakeBrush(115, 232, 115, 12);
        private static readonly Brush TopLapBrush = PreviewDrawing.MakeBrush(115, 30, 111, 217);
        private static readonly Brush DimBrush = PreviewDrawing.MakeBrush(107, 114, 128);
        private static readonly Brush ErrorBrush = PreviewDrawing.MakeBrush(220, 38, 38);
        /// <summary>
        /// This is the minimum on-screen gap in pixels between drawn bars; denser sets draw only
        /// every step-th bar. Example: 150 mm spacing at 0.01 px/mm gives 1.5 px, so step = ceil(3
        /// / 1.5) = 2.
        /// </summary>
        private const double MinBarGapPx = 3.0;

        /// <summary>
        /// Set once in the constructor and never null afterwards. Its PreviewChanged subscription
        /// is removed when the window closes.
        /// </summary>
        private readonly FloorSlabRebarViewModel _vm;

        /// <summary>Color de trazo según el papel y la capa de la barra.</summary>
        private static Brush BarBrush(SlabBarSet set)
        {
            // Role is checked before mat: bent-up bars split by group A/B, then corner bars, then
            // the mat decides. A bottom-mat distribution set therefore gets the bottom colour, not
            // the distribution colour.
            if (set.Role == SlabBarRole.BentUp)
            {
                return IsCamellaA(set) ? BentUpBrush : BentUpBBrush;
            }
            if (set.Role == SlabBarRole.Corner)
            {
                return CornerBrush;
            }
            return set.Mat == FootingMat.Bottom
                ? BottomBarBrush
                : (set.Role == SlabBarRole.Distribution ? DistributionBrush : TopBarBrush);
        }

        /// <summary>Una camella pertenece al grupo A si el primer punto de su perfil está por encima de su cota.</summary>
        private static bool IsCamellaA(SlabBarSet set)
        {
            // The 1 mm tolerance keeps a profile that starts at the bar's own elevation out of
            // group A. Bent-up sets with a null or empty profile fall into group B.
            return set.Role == SlabBarRole.BentUp
                && set.Profile != null
                && set.Profile.Count > 0
                && set.Profile[0].Y > set.ElevationMm + 1.0;
        }

        /// <summary>Extremos horizontales de la barra (tomados del perfil si lo tiene).</summary>
        private static (double U0, double U1) BarExtent(SlabBarSet set)
        {
            // For profiled bars the X range of the profile points is used, so bent ends are
            // counted. Otherwise start and end are ordered, so U0 <= U1 even when BarEndMm is less
            // than BarStartMm.
            if (set.Profile != null && set.Profile.Count > 0)
            {
                return (set.Profile.Min(p => p.X), set.Profile.Max(p => p.X));
            }

            return (System.Math.Min(set.BarStartMm, set.BarEndMm), System.Math.Max(set.BarStartMm, set.BarEndMm));
        }

        private static Brush MatBrush(FootingMat mat)
        {
            return mat == FootingMat.Bottom ? BottomBarBrush : TopBarBrush;
        }

        /// <summary>
        /// Used by DirectionLabel to pick which mat's per-direction bar config to describe.
        /// </summary>
        private FloorMatConfig MatConfig(FootingMat mat)
        {
            return mat == FootingMat.Bottom ? _vm.BottomMat : _vm.TopMat;
        }

        // ------------------------------------------------------------------
        // Planta
        // ------------------------------------------------------------------
        private void DrawPlan()
        {
            var canvas = PlanCanvas;
            // The canvas is cleared before any early return, so an unusable size or a missing
            // outline leaves it blank instead of stale.
            canvas.Children.Clear();

            var outline = _vm.Outline;
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            if (outline == null || width < 160.0 || height < 140.0)
            {
                return;
            }

            double loX, loY, hiX, hiY;
            // SlabScan.Bounds gives the slab's bounding box. It also sets the cut lines and
            // dimension extents further down.
            SlabScan.Bounds(outline, out loX, out loY, out hiX, out hiY);
            double visMinX = loX, visMinY = loY, visMaxX = hiX, visMaxY = hiY;
            foreach (SlabSupport support in outline.Supports)
            {
                // Supports widen the view, but no more than 1000 mm past the slab bounds on each
                // side. Example: loX = 0 and a support from -3000 gives Max(-3000, -1000) = -1000.
                visMinX = System.Math.Min(visMinX, System.Math.Max(support.MinX, loX - 1000.0));
                visMinY = System.Math.Min(visMinY, System.Math.Max(support.MinY, loY - 1000.0));
                visMaxX = System.Math.Max(visMaxX, System.Math.Min(support.MaxX, hiX + 1000.0));
                visMaxY = System.Math.Max(visMaxY, System.Math.Min(support.MaxY, hiY + 1000.0));
            }

            var barSets = _vm.ReferencePlan.BarSets;
            // Bar extents widen the view only along each bar's own direction and without the 1000
            // mm cap, so hooks and laps running past the slab stay visible.
            foreach (SlabBarSet set in barSets)
            {
                (double u0, double u1) = BarExtent(set);
                if (set.Direction == FootingBarDirection.AlongX)
                {
                    visMinX = System.Math.Min(visMinX, u0);
                    visMaxX = System.Math.Max(visMaxX, u1);
                }
                else
                {
                    visMinY = System.Math.Min(visMinY, u0);
                    visMaxY = System.Math.Max(visMaxY, u1);
                }
            }

            double viewWidth = visMaxX - visMinX;
            double viewHeight = visMaxY - visMinY;
            if (viewWidth <= 0.0 || viewHeight <= 0.0)
            {
                return;
            }

            // Fixed pixel margins are kept: 30 left, 64 right for the B dimension, 60 top for the
            // legend rows, and 44 bottom for the L dimension.
            double availWidth = width - 30.0 - 64.0;
            double availHeight = height - 60.0 - 44.0;
            if (availWidth < 40.0 || availHeight < 40.0)
            {
                return;
            }

            // A single scale keeps the plan undistorted. Example: 600×400 px available and a
            // 12000×6000 mm view give min(0.05, 0.0667) = 0.05 px/mm.
            double scale = System.Math.Min(availWidth / viewWidth, availHeight / viewHeight);
            // This centres the scaled view horizontally. yBottom is the screen Y of visMinY,
            // because ToScreen flips world Y to match the downward screen axis.
            double x0 = 30.0 + (availWidth - viewWidth * scale) / 2.0;
            double yBottom = 60.0 + (availHeight - viewHeight * scale) / 2.0 + viewHeight * scale;
            Point ToScreen(double x, double y)
            {
                return new Point(x0 + (x - visMinX) * scale, yBottom - (y - visMinY) * scale);
            }

            // EvenOdd filling makes opening rings drawn inside the boundary ring come out as holes
            // in the concrete fill.
            var slab = new PreviewDrawing.GeometryBatch(FillRule.EvenOdd);
            slab.Polyline(SlabScan.CleanRing(outline.Boundary).Select(p => ToScreen(p.X, p.Y)).ToList(), true, true);
            foreach (List<SlabPoint> hole in outline.Openings)
            {
                slab.Polyline(SlabScan.CleanRing(hole).Select(p => ToScreen(p.X, p.Y)).ToList(), true, true);
            }

            PreviewDrawing.AddPath(canvas, slab.Finish(), ConcreteFill, ConcreteStroke, 1.0);
            // Walls and beams go in a separate batch from columns, so columns get a solid fill
            // with no stroke while other supports are filled and stroked.
            var supports = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            var columns = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            foreach (SlabSupport support in outline.Supports)
            {
                var polygon = new List<Point>
                {
                    ToScreen(support.MinX, support.MinY), ToScreen(support.MaxX, support.MinY),
                    ToScreen(support.MaxX, support.MaxY), ToScreen(support.MinX, support.MaxY)
                };
                (support.Kind == SlabSupportKind.Column ? columns : supports).Polyline(polygon, true, true);
            }

            PreviewDrawing.AddPath(canvas, supports.Finish(), SupportFill, SupportStroke, 1.0, true);
            PreviewDrawing.AddPath(canvas, columns.Finish(), ColumnFill, null, 0.0);

            // Recubrimiento en planta: recuadro y huecos recortados.
            var cover = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            // The slab boundary is offset by SideCover and drawn as an outline only. Openings get
            // their own cover boxes, offset by OpeningCover with the other OffsetRing flag, and
            // only when CutAtOpenings is set.
            cover.Polyline(PreviewDrawing.OffsetRing(outline.Boundary, _vm.SideCover, false).Select(p => ToScreen(p.X, p.Y)).ToList(), true, false);
            if (_vm.CutAtOpenings)
            {
                foreach (List<SlabPoint> hole in outline.Openings)
                {
                    List<SlabPoint> box = PreviewDrawing.OffsetRing(hole, _vm.OpeningCover, true);
                    cover.Polyline(box.Select(p => ToScreen(p.X, p.Y)).ToList(), true, false);
                }
            }

            PreviewDrawing.AddPath(canvas, cover.Finish(), null, CoverStroke, 1.0, true);

            // Barras en planta por capas; cada capa se traza con su propio color.
            (FootingMat mat, System.Func<SlabBarSet, bool> include)[] planLayers =
            {
                (FootingMat.Bottom, s => s.Mat == FootingMat.Bottom && s.Role != SlabBarRole.BentUp && s.Role != SlabBarRole.Corner),
                (FootingMat.Bottom, s => s.Role == SlabBarRole.BentUp && IsCamellaA(s)),
                (FootingMat.Bottom, s => s.Role == SlabBarRole.BentUp && !IsCamellaA(s)),
                (FootingMat.Top, s => s.Mat == FootingMat.Top && s.Role == SlabBarRole.Distribution),
                (FootingMat.Top, s => s.Mat == FootingMat.Top && s.Role != SlabBarRole.Distribution && s.Role != SlabBarRole.Corner),
                (FootingMat.Bottom, s => s.Role == SlabBarRole.Corner && s.Mat == FootingMat.Bottom),
                (FootingMat.Top, s => s.Role == SlabBarRole.Corner && s.Mat == FootingMat.Top)
            };
            // Layers are painted in array order, so later ones sit on top. Corner bars come last,
            // and top bars are drawn over bottom bars and both camella groups. The layer's mat
            // picks the lap brush and, for Top, the thicker line width.
            foreach ((FootingMat mat, System.Func<SlabBarSet, bool> include) in planLayers)
            {
                // Empty layers are skipped, so plan[0] below always exists.
                var plan = barSets.Where(include).ToList();
                if (plan.Count == 0)
                {
                    continue;
                }

                var lines = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
                var legs = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
                var laps = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
                // Each direction is collected separately. Inside CollectPlanBars this lets one
                // axis swap serve every set, and laps are only sought between bars running the
                // same way.
                foreach (FootingBarDirection direction in new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY })
                {
                    CollectPlanBars(plan.Where(s => s.Direction == direction).ToList(),
                        direction, scale, ToScreen, lines, legs, laps);
                }

                // The whole layer takes the colour of its first set, since every set that passes
                // one layer's filter maps to a single BarBrush result there.
                Brush strokeBrush = BarBrush(plan[0]);
                // El solape se pinta primero, ancho y translúcido, bajo las barras.
                PreviewDrawing.AddPath(canvas, laps.Finish(), null,
                    mat == FootingMat.Bottom ? BottomLapBrush : TopLapBrush, 5.0);
                // Top-mat and camella lines draw at 1.6 px, and everything else at 1.1 px.
                PreviewDrawing.AddPath(canvas, lines.Finish(), null, strokeBrush,
                    (mat == FootingMat.Top || ReferenceEquals(strokeBrush, BentUpBrush) || ReferenceEquals(strokeBrush, BentUpBBrush)) ? 1.6 : 1.1);
                // The legs batch holds hook-end dots, so it is filled with the bar colour rather
                // than stroked.
                PreviewDrawing.AddPath(canvas, legs.Finish(), strokeBrush, null, 0.0);
            }

            // Barras de esquina: recuadro de su extensión.
            if (_vm.ReferenceCorners.Count > 0)
            {
                // Each corner bar is shown as a box from its anchor to the tip, reached by moving
                // LengthMm along SignX and SignY. Example: anchor (0, 0), signs (-1, +1), length
                // 1200 spans x -1200..0 and y 0..1200.
                var corners = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
                foreach (FloorCorner c in _vm.ReferenceCorners)
                {
                    double tipX = c.X + c.SignX * c.LengthMm;
                    double tipY = c.Y + c.SignY * c.LengthMm;
                    corners.Polyline(new List<Point>
                    {
                        ToScreen(c.X, c.Y), ToScreen(tipX, c.Y), ToScreen(tipX, tipY), ToScreen(c.X, tipY)
                    }, true, false);
                }

                PreviewDrawing.AddPath(canvas, corners.Finish(), null, CornerBrush, 1.0, true);
            }

            // Ejes de corte: T transversal y L longitudinal.
            double midX = (loX + hiX) / 2.0;
            // The markers pass through the bounding-box centre, the same coordinates DrawSection
            // uses as its cut positions.
            double midY = (loY + hiY) / 2.0;
            var dim = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
            Point T = ToScreen(midX, hiY), TInner = ToScreen(midX, loY);
            Point L = ToScreen(loX, midY), LInner = ToScreen(hiX, midY);
            // Both cut lines run 8 px past the slab edge at each end, to leave room for the T and
            // L labels.
            dim.Line(new Point(T.X, T.Y - 8.0), new Point(TInner.X, TInner.Y + 8.0));
            dim.Line(new Point(L.X - 8.0, L.Y), new Point(LInner.X + 8.0, LInner.Y));
            PreviewDrawing.AddPath(canvas, dim.Finish(), null, DimBrush, 1.0, false, new DoubleCollection { 8, 3, 1.5, 3 });
            PreviewDrawing.DrawText(canvas, "T", T.X - 4, T.Y - 24, DimBrush, 11, FontWeights.SemiBold);
            PreviewDrawing.DrawText(canvas, "L", L.X - 22, L.Y - 8, DimBrush, 11, FontWeights.SemiBold);
            // The L dimension spans the slab's own X bounds, not the widened view. The B dimension
            // sits 16 px right of the visible extent so that bars and supports do not cover it.
            PreviewDrawing.DrawHorizontalDimension(canvas, ToScreen(loX, 0).X, ToScreen(hiX, 0).X, yBottom + 14, "L = " + _vm.FormatLengthWithUnit(_vm.Length), DimBrush);
            PreviewDrawing.DrawVerticalDimension(canvas, ToScreen(visMaxX, 0).X + 16, ToScreen(0, hiY).Y, ToScreen(0, loY).Y, "B = " + _vm.FormatLengthWithUnit(_vm.Width), DimBrush);

            // Legend rows start 6 px from the top and step 16 px down. A mat is listed only if it
            // has bar sets and at least one direction whose layout fits.
            double y = 6.0;
            foreach (FootingMat mat in new[] { FootingMat.Bottom, FootingMat.Top })
            {
                if (!barSets.Any(s => s.Mat == mat))
                {
                    continue;
                }

                string matLabel = mat == FootingMat.Bottom ? "Inferior" : "Superior";
                var dirParts = new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY }
                    .Select(d => DirectionLabel(mat, d))
                    .Where(t => t != null).ToList();
                if (dirParts.Count == 0)
                {
                    continue;
                }

                string line = matLabel + ": " + string.Join("   ·   ", dirParts);
                PreviewDrawing.DrawText(canvas, line, 10.0, y, MatBrush(mat), 11, FontWeights.SemiBold, false, width - 20.0);
                y += 16.0;
            }

            // With no bar sets, no legend rows were drawn, so the warning takes the first legend
            // position.
            if (barSets.Count == 0)
            {
                PreviewDrawing.DrawText(canvas, "Las barras no caben con los recubrimientos indicados.", 10.0, 6.0, ErrorBrush, 11, FontWeights.SemiBold, false, double.PositiveInfinity);
            }
        }

        /// <summary>
        /// Traza cada barra de la capa como recta a lo largo de su dirección, con un punto
        /// en los extremos con gancho, y marca los tramos en que dos barras de una misma
        /// línea se solapan.
        /// </summary>
        private static void CollectPlanBars(List<SlabBarSet> sets, FootingBarDirection direction,
            double scale, System.Func<double, double, Point> toScreen,
            PreviewDrawing.GeometryBatch lines, PreviewDrawing.GeometryBatch legs,
            PreviewDrawing.GeometryBatch laps)
        {
            // An empty set list happens when a layer has bars in only one direction.
            if (sets.Count == 0)
            {
                return;
            }

            bool alongX = direction == FootingBarDirection.AlongX;
            // u runs along the bar and v across it. For AlongY bars the pair is swapped before
            // projecting to world X/Y.
            Point At(double u, double v) => alongX ? toScreen(u, v) : toScreen(v, u);

            // Bars are grouped by position rounded to whole millimetres, so bars from different
            // sets on the same line can be checked for laps.
            var linesByPosition = new Dictionary<long, List<(double u0, double u1, double v)>>();
            foreach (SlabBarSet set in sets)
            {
                double spacingPx = set.SpacingMm * scale;
                // step thins out sets that would draw closer than MinBarGapPx apart. The lap
                // grouping below sees only the drawn bars.
                int step = set.Count > 1 && spacingPx > 0.0 && spacingPx < MinBarGapPx
                    ? (int)System.Math.Ceiling(MinBarGapPx / spacingPx) : 1;
                // The dot size is 80% of the drawn gap, clamped to 2.5–4.5 px. Example: 5 px
                // spacing at step 1 gives 4.0. Zero spacing uses 6 × 0.8 = 4.8, which clamps to
                // 4.5.
                double legWidth = System.Math.Max(2.5, System.Math.Min(4.5,
                    (spacingPx > 0.0 ? spacingPx * step : 6.0) * 0.8));

                for (int i = 0; i < set.Count; i += step)
                {
                    double v = set.FirstPositionMm + i * set.SpacingMm;
                    Point start = At(set.BarStartMm, v);
                    Point end = At(set.BarEndMm, v);
                    lines.Line(start, end);
                    // A dot marks each end that has a hook leg, since legs turn out of the plan
                    // and cannot be drawn as lengths there.
                    if (set.StartLegMm > 0.0)
                    {
                        legs.Dot(start, legWidth);
                    }

                    if (set.EndLegMm > 0.0)
                    {
                        legs.Dot(end, legWidth);
                    }

                    long key = (long)System.Math.Round(v);
                    List<(double u0, double u1, double v)> positionLine;
                    if (!linesByPosition.TryGetValue(key, out positionLine))
                    {
                        positionLine = new List<(double u0, double u1, double v)>();
                        linesByPosition[key] = positionLine;
                    }

                    // Raw start and end are stored. Laps assume BarStartMm <= BarEndMm, since only
                    // u0 is sorted on.
                    positionLine.Add((set.BarStartMm, set.BarEndMm, v));
                }
            }

            // Traslapes: tramo común entre barras consecutivas de una misma línea.
            foreach (List<(double u0, double u1, double v)> line in linesByPosition.Values)
            {
                if (line.Count < 2)
                {
                    continue;
                }

                // After sorting by start, each bar is compared only with the next one on its line.
                line.Sort((a, b) => a.u0.CompareTo(b.u0));
                for (int k = 0; k + 1 < line.Count; k++)
                {
                    // The lap runs from the next bar's start to the nearer of the two ends. It is
                    // drawn only if that start lies more than 0.5 mm before the current end.
                    // Example: 0–6000 and 5400–12000 give a lap from 5400 to 6000.
                    double overlapStart = line[k + 1].u0;
                    double overlapEnd = System.Math.Min(line[k].u1, line[k + 1].u1);
                    if (overlapStart < line[k].u1 - 0.5)
                    {
                        laps.Line(At(overlapStart, line[k].v), At(overlapEnd, line[k].v));
                    }
                }
            }
        }

        /// <summary>
        /// The transverse section cuts at the slab's mid X and lays world Y along the screen; the
        /// longitudinal one cuts at mid Y and lays X along the screen. s is the horizontal section
        /// coordinate, and z is height above the slab's bottom face.
        /// </summary>
        private void DrawSection(Canvas canvas, bool transverse)
        {
            canvas.Children.Clear();
            var outline = _vm.Outline;
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            double thickness = _vm.Thickness;
            if (outline == null || width < 160.0 || height < 100.0 || thickness <= 0.0)
            {
                return;
            }

            double loX, loY, hiX, hiY;
            SlabScan.Bounds(outline, out loX, out loY, out hiX, out hiY);
            // Corte en el centro de la planta: sección transversal si el vano es en X,
            // sección longitudinal si el vano es en Y.
            double cut = transverse ? (loX + hiX) / 2.0 : (loY + hiY) / 2.0;

            // Apoyos visibles (hasta 1 m fuera del borde) y vano sin desbordes.
            var supports = outline.Supports
                .Where(s => transverse ? (s.MinX <= cut && cut <= s.MaxX) : (s.MinY <= cut && cut <= s.MaxY))
                .Select(s => transverse ? (s.MinY, s.MaxY, s.Kind) : (s.MinX, s.MaxX, s.Kind))
                .ToList();
            // The section range starts as the slab bounds along the screen axis. Only supports
            // crossing the cut line are considered.
            double sMin = transverse ? loY : loX;
            double sMax = transverse ? hiY : hiX;
            foreach ((double a, double b, _) in supports)
            {
                // Each crossing support can extend the range by up to 1000 mm past the current
                // running bounds.
                sMin = System.Math.Min(sMin, System.Math.Max(a, sMin - 1000.0));
                sMax = System.Math.Max(sMax, System.Math.Min(b, sMax + 1000.0));
            }

            var barSets = _vm.ReferencePlan.BarSets;
            // Bars lying along the section axis are drawn as lines; the other direction crosses
            // the cut and is drawn as dots.
            FootingBarDirection inPlane = transverse ? FootingBarDirection.AlongY : FootingBarDirection.AlongX;
            foreach (SlabBarSet set in barSets.Where(s => s.Direction == inPlane))
            {
                (double k0, double k1) = BarExtent(set);
                sMin = System.Math.Min(sMin, k0);
                sMax = System.Math.Max(sMax, k1);
            }

            double spanInSection = sMax - sMin;
            if (spanInSection <= 0.0)
            {
                return;
            }

            // Franja superior para la leyenda, una fila por capa.
            int legendRows = 0;
            // The top band holds one legend row per distinct mat in the plan, with at least one
            // row: 20 px plus 16 px per row.
            var mats = barSets.Select(s => s.Mat).Distinct().Count();
            legendRows = System.Math.Max(1, mats);
            double topPad = 20 + legendRows * 16;
            double availWidth = width - 20.0 - 70.0;
            double availHeight = height - topPad - 36.0;
            if (availWidth < 40.0 || availHeight < 40.0)
            {
                return;
            }

            // sh first fits the whole range to the width. It is reduced only if the slab thickness
            // at that scale would not fit the height left after the support strip.
            double sh = availWidth / spanInSection;
            // The support strip below the slab is at most 36 px or 30% of the height, and only
            // appears when supports cross the cut.
            double supportStrip = supports.Count > 0 ? System.Math.Min(36.0, availHeight * 0.3) : 0.0;
            double beamHeight = availHeight - supportStrip;
            if (thickness * sh > beamHeight)
            {
                sh = beamHeight / thickness;
            }

            // Thin slabs are stretched vertically to at least min(90, beamHeight) px, so sv can
            // exceed sh. Example: 200 mm thick at sh = 0.05 gives 10 px, drawn at 90 px, so sv =
            // 0.45, which is 9× vertical.
            double drawnHeight = System.Math.Min(beamHeight, System.Math.Max(thickness * sh, System.Math.Min(90.0, beamHeight)));
            double sv = drawnHeight / thickness;
            double x0 = 20.0 + (availWidth - spanInSection * sh) / 2.0;
            // The slab and support strip are centred together in the space below the legend band.
            double vStrip = topPad + (availHeight - drawnHeight - supportStrip) / 2.0;
            double yBottom = vStrip + drawnHeight;
            double ToScreenX(double s) => x0 + (s - sMin) * sh;
            double ToScreenY(double z) => yBottom - z * sv;

            // Apoyos: bajo la losa, a partir del nivel inferior.
            foreach ((double a, double b, SlabSupportKind kind) in supports)
            {
                // Support rectangles hang below the slab's bottom face and are kept at least 1 px
                // wide.
                PreviewDrawing.AddRect(canvas, new Rect(ToScreenX(a), yBottom, System.Math.Max(1.0, (b - a) * sh), supportStrip),
                    kind == SlabSupportKind.Column ? ColumnFill : SupportFill, SupportStroke, 1.0, false);
            }

            // Cuerpo del corte: tramos de losa que atraviesa la línea de corte.
            List<SlabScan.Span> free = SlabScan.InsideIntervals(SlabScan.BuildEdges(outline, !transverse, true), cut);
            // Concrete is drawn only over the spans where SlabScan reports the cut line inside the
            // slab, so openings on the cut show as gaps.
            foreach (SlabScan.Span s in free)
            {
                PreviewDrawing.AddRect(canvas, new Rect(ToScreenX(s.Start), vStrip, (s.End - s.Start) * sh, drawnHeight), ConcreteFill, ConcreteStroke, 1.0, false);
            }

            // Recubrimiento: banda libre del concreto en el plano de corte.
            double bottomCover = _vm.BottomCover;
            // The cover band runs from BottomCover up to thickness minus TopCover. It is skipped
            // when the two covers meet or overlap.
            double topCover = thickness - _vm.TopCover;
            if (topCover > bottomCover)
            {
                // The band's horizontal limits come from SlabScan.Spans with the side and opening
                // covers. CutAtOpenings decides which edges take part.
                List<SlabScan.Span> covered = SlabScan.Spans(
                    SlabScan.BuildEdges(outline, !transverse, _vm.CutAtOpenings), cut, _vm.SideCover, _vm.OpeningCover);
                foreach (SlabScan.Span s in covered)
                {
                    PreviewDrawing.AddRect(canvas,
                        new Rect(ToScreenX(s.Start), ToScreenY(topCover),
                            (s.End - s.Start) * sh, (topCover - bottomCover) * sv),
                        null, CoverStroke, 1.0, true);
                }
            }

            // With no concrete spans, a note replaces the body, while bars, dimensions and legend
            // are still drawn.
            if (free.Count == 0)
            {
                PreviewDrawing.DrawText(canvas, "La línea de corte no atraviesa la losa.", 10.0, vStrip, DimBrush, 11);
            }

            // Barras contenidas en el plano de corte, dibujadas en alzado.
            (FootingMat mat, System.Func<SlabBarSet, bool> include, double)[] layers =
            {
                (FootingMat.Bottom, s => s.Mat == FootingMat.Bottom && s.Role != SlabBarRole.BentUp && s.Role != SlabBarRole.Corner, 0.0),
                (FootingMat.Bottom, s => s.Role == SlabBarRole.BentUp && IsCamellaA(s), 0.0),
                (FootingMat.Bottom, s => s.Role == SlabBarRole.BentUp && !IsCamellaA(s), 3.5),
                (FootingMat.Top, s => s.Mat == FootingMat.Top && s.Role != SlabBarRole.Corner, 0.0)
            };
            // The third value is added to screen Y in pixels, so group B camellas draw 3.5 px
            // below group A ones.
            foreach ((FootingMat mat, System.Func<SlabBarSet, bool> include, double shiftMm) in layers)
            {
                var strands = barSets.Where(s => include(s) && s.Direction == inPlane).ToList();
                if (strands.Count == 0)
                {
                    continue;
                }

                // Posición más cercana a la línea de corte entre las líneas comprendidas.
                double best = double.NaN;
                // Only one bar line per layer is shown: the position, across all sets in the
                // layer, that lies closest to the cut.
                double bestDistance = double.MaxValue;
                foreach (SlabBarSet set in strands)
                {
                    double nearest = NearestPosition(set, cut);
                    if (System.Math.Abs(nearest - cut) < bestDistance)
                    {
                        bestDistance = System.Math.Abs(nearest - cut);
                        best = nearest;
                    }
                }

                double sign = mat == FootingMat.Bottom ? 1 : -1;
                int slot = 0;
                // Only sets with a bar on that line, within 0.5 mm, are drawn, ordered by start.
                // Consecutive bars that overlap at laps then take alternating slots.
                foreach (SlabBarSet set in strands.Where(s => HasBarAt(s, best)).OrderBy(s => s.BarStartMm))
                {
                    // Odd slots are offset 2.5 px, upward for the bottom mat and downward for the
                    // top mat, so lapped bars do not draw over each other.
                    double shift = (slot % 2 == 1 ? -2.5 * sign : 0.0) + shiftMm;
                    // A profile point more than 1 mm above the bar's elevation gets a leg going
                    // down, and any other point gets a leg going up. Leg ends are not offset by
                    // shift.
                    double LegDir(SlabPoint p) => p.Y > set.ElevationMm + 1.0 ? -1.0 : 1.0;
                    Point NodeOf(SlabPoint p) => new Point(ToScreenX(p.X), ToScreenY(p.Y) + shift);
                    var points = new List<Point>();
                    // Profiled bars are drawn from their X-Z points, with optional legs at the
                    // first and last point; slot still advances.
                    if (set.Profile != null && set.Profile.Count >= 2)
                    {
                        SlabPoint first = set.Profile[0];
                        SlabPoint last = set.Profile[set.Profile.Count - 1];
                        if (set.StartLegMm > 0.0)
                        {
                            points.Add(new Point(ToScreenX(first.X), ToScreenY(first.Y + LegDir(first) * set.StartLegMm)));
                        }

                        points.AddRange(set.Profile.Select(NodeOf));
                        if (set.EndLegMm > 0.0)
                        {
                            points.Add(new Point(ToScreenX(last.X), ToScreenY(last.Y + LegDir(last) * set.EndLegMm)));
                        }

                        PreviewDrawing.AddPolyline(canvas, points, BarBrush(set), 2.2);
                        slot++;
                        continue;
                    }

                    // A straight bar's legs point up for the bottom mat (sign +1) and down for the
                    // top mat (sign -1).
                    if (set.StartLegMm > 0.0)
                    {
                        points.Add(new Point(ToScreenX(set.BarStartMm), ToScreenY(set.ElevationMm + sign * set.StartLegMm)));
                    }

                    points.Add(new Point(ToScreenX(set.BarStartMm), ToScreenY(set.ElevationMm) + shift));
                    points.Add(new Point(ToScreenX(set.BarEndMm), ToScreenY(set.ElevationMm) + shift));
                    if (set.EndLegMm > 0.0)
                    {
                        points.Add(new Point(ToScreenX(set.BarEndMm), ToScreenY(set.ElevationMm + sign * set.EndLegMm)));
                    }

                    PreviewDrawing.AddPolyline(canvas, points, BarBrush(set), 2.2);
                    slot++;
                }
            }

            // Barras perpendiculares al corte: un punto por barra, a la cota que tienen
            // en la línea de corte.
            foreach (System.Linq.IGrouping<Brush, SlabBarSet> group in barSets
                .Where(s => s.Direction != inPlane)
                .GroupBy(BarBrush))
            {
                // One filled path is built per colour, because the sets are grouped by the brush
                // instance BarBrush returns.
                var geometry = new PreviewDrawing.GeometryBatch(FillRule.Nonzero);
                foreach (SlabBarSet set in group)
                {
                    // Sets whose start–end range does not reach the cut line, with 0.5 mm
                    // tolerance, have no bars in this section.
                    if (cut < set.BarStartMm - 0.5 || cut > set.BarEndMm + 0.5)
                    {
                        continue;
                    }
                    // The dot radius is the bar diameter at the smaller of the two scales, clamped
                    // to 3.5–9 px so it stays visible.
                    double radius = System.Math.Max(3.5, System.Math.Min(9.0, set.DiameterMm * System.Math.Min(sh, sv)));
                    double spacingPx = set.SpacingMm * sh;
                    int step = set.Count > 1 && spacingPx > 0.0 && spacingPx < MinBarGapPx
                        ? (int)System.Math.Ceiling(MinBarGapPx / spacingPx) : 1;
                    // Profiled bars are placed at their profile height interpolated at the cut.
                    // Other bars use their fixed elevation.
                    double elevation = set.Profile != null ? ProfileZ(set.Profile, cut) : set.ElevationMm;
                    for (int barIndex = 0; barIndex < set.Count; barIndex += step)
                    {
                        double position = set.FirstPositionMm + barIndex * set.SpacingMm;
                        geometry.Dot(new Point(ToScreenX(position), ToScreenY(elevation)), radius);
                    }
                }

                PreviewDrawing.AddPath(canvas, geometry.Finish(), group.Key, null, 0.0);
            }

            // Dimensiones.
            double vanoMin = transverse ? loY : loX, vanoMax = transverse ? hiY : hiX;
            // The span dimension covers the slab bounds only and sits below the support strip. It
            // shows B (Width) on the transverse section and L (Length) on the longitudinal one.
            PreviewDrawing.DrawHorizontalDimension(canvas, ToScreenX(vanoMin), ToScreenX(vanoMax), yBottom + supportStrip + 10, (transverse ? "B" : "L") + " = " + _vm.FormatLengthWithUnit(transverse ? _vm.Width : _vm.Length), DimBrush);
            // The thickness dimension sits 14 px right of the section range.
            PreviewDrawing.DrawVerticalDimension(canvas, ToScreenX(sMax) + 14, vStrip, yBottom, "h = " + _vm.FormatLengthWithUnit(thickness), DimBrush);

            // Leyenda de armado por capa.
            double y = 6.0;
            foreach (FootingMat mat in new[] { FootingMat.Bottom, FootingMat.Top })
            {
                if (!barSets.Any(s => s.Mat == mat))
                {
                    continue;
                }

                string matLabel = mat == FootingMat.Bottom ? "Inferior" : "Superior";
                // In-plane bars are labelled with a dash, matching their line drawing. The
                // crossing direction gets a dot, matching its dot markers.
                FootingBarDirection observada = inPlane == FootingBarDirection.AlongX ? FootingBarDirection.AlongY : FootingBarDirection.AlongX;
                var parts = new List<string>();
                string observed = DirectionLabel(mat, inPlane);
                if (observed != null)
                {
                    parts.Add("— " + observed);
                }

                string through = DirectionLabel(mat, observada);
                if (through != null)
                {
                    parts.Add("● " + through);
                }

                if (parts.Count == 0)
                {
                    continue;
                }

                PreviewDrawing.DrawText(canvas, matLabel + ": " + string.Join("   ·   ", parts), 10.0, y, MatBrush(mat), 11, FontWeights.SemiBold, false, width - 20.0);
                y += 16.0;
            }

            // The exaggeration ratio appears only when the vertical scale exceeds the horizontal
            // one by more than 5%.
            if (sv > sh * 1.05)
            {
                PreviewDrawing.DrawText(canvas, string.Format("Escala vertical ×{0:0.#}", sv / sh), 10.0, height - 16.0, DimBrush, 10);
            }
        }

        /// <summary>Posición de barra más cercana a una coordenada.</summary>
        private static double NearestPosition(SlabBarSet set, double coordinate)
        {
            // Single-bar sets, or sets with zero or negative spacing, always answer their first
            // position.
            if (set.Count <= 1 || set.SpacingMm <= 0.0)
            {
                return set.FirstPositionMm;
            }

            // The position is rounded to the nearest index and clamped to 0..Count-1. Example:
            // first 100, spacing 200, count 10, coordinate 750: 650/200 = 3.25, index 3, giving
            // 700.
            int index = System.Math.Max(0, System.Math.Min(set.Count - 1, (int)System.Math.Round((coordinate - set.FirstPositionMm) / set.SpacingMm)));
            return set.FirstPositionMm + index * set.SpacingMm;
        }

        /// <summary>Cota Z interpolada en un perfil polilineal X-Z.</summary>
        private static double ProfileZ(List<SlabPoint> profile, double u)
        {
            // The profile is read as points in increasing X; values before the first or after the
            // last point take that end's height.
            if (u <= profile[0].X)
            {
                return profile[0].Y;
            }

            for (int i = 0; i + 1 < profile.Count; i++)
            {
                SlabPoint a = profile[i], b = profile[i + 1];
                if (u <= b.X)
                {
                    // Linear interpolation within the segment containing u. A vertical segment
                    // returns its upper-end height. Example: (0, 50) to (1000, 150) at u = 250
                    // gives 75.
                    return b.X - a.X <= 1e-9 ? b.Y : a.Y + (u - a.X) / (b.X - a.X) * (b.Y - a.Y);
                }
            }

            return profile[profile.Count - 1].Y;
        }

        private static bool HasBarAt(SlabBarSet set, double position)
        {
            // NaN means no position was found. Otherwise a set has a bar here only if its nearest
            // bar is within 0.5 mm.
            return !double.IsNaN(position) && System.Math.Abs(NearestPosition(set, position) - position) < 0.5;
        }

        /// <summary>Texto de armado de una dirección de la capa, o null si no lleva barras.</summary>
        private string DirectionLabel(FootingMat mat, FootingBarDirection direction)
        {
            // Returns null when the layout is missing or does not fit, or it places no sets.
            // Callers then drop that direction from the legend.
            FloorBarConfig config = MatConfig(mat).Get(direction);
            FloorLayerLayout layout = _vm.ReferenceLayout(config);
            if (layout == null || !layout.Fits || layout.SetCount == 0)
            {
                return null;
            }

            string sense = direction == FootingBarDirection.AlongX ? "X:" : "Y:";
            // The bar type's label is used when one is set. Otherwise the text falls back to Ø and
            // the layout diameter rounded to whole units.
            string type = config.BarType?.Label ?? ("Ø" + layout.DiameterMm.ToString("0"));
            // Spacing is shown only when the layout has more than one bar position.
            string spacing = layout.PositionCount > 1 ? " @ " + _vm.FormatLength(layout.SpacingMm) : string.Empty;
            // Mode suffixes take precedence: support bars, then distribution, and only then
            // camellas when BentUpLines is positive.
            string special = layout.Mode == FloorTopMode.SupportBars ? " (bastones)"
                : (layout.Mode == FloorTopMode.Distribution ? " (repartición)"
                : (layout.BentUpLines > 0 ? " (camellas)" : string.Empty));
            return sense + " " + type + spacing + special;
        }

        public FloorSlabWindow(FloorSlabRebarViewModel vm)
        {
            // The null check runs before InitializeComponent. Drawing waits for Loaded, because
            // RedrawAll ignores calls before then, including preview changes during
            // initialisation.
            _vm = vm ?? throw new System.ArgumentNullException(nameof(vm));
            this.InitializeComponent();
            this.DataContext = _vm;
            _vm.PreviewChanged += ViewModel_PreviewChanged;
            this.Loaded += (s, e) => this.RedrawAll();
            // Unsubscribing on Closed stops the view model's event from redrawing a closed window
            // and from holding a reference to it.
            this.Closed += (s, e) => _vm.PreviewChanged -= ViewModel_PreviewChanged;
        }

        private void ViewModel_PreviewChanged(object sender, System.EventArgs e)
        {
            this.RedrawAll();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any single canvas resize redraws all three previews, since they share one redraw
            // path.
            this.RedrawAll();
        }

        private void RedrawAll()
        {
            if (!IsLoaded)
            {
                return;
            }

            // The three drawings are independent; each reads the view model and clears only its
            // own canvas.
            DrawPlan();
            DrawSection(TransverseCanvas, transverse: true);
            DrawSection(LongitudinalCanvas, transverse: false);
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reset comes first, so the status message is set after any status the reset itself
            // produces.
            _vm.Reset();
            _vm.StatusText = "Valores de armado restablecidos.";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as System.Windows.Controls.TextBox)?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            // The focused TextBox's pending text was pushed to its binding just above. Validate
            // therefore checks what the user sees, even if focus never left the box.
            string message;
            if (!_vm.Validate(out message))
            {
                _vm.StatusText = message;
                // On failure the message goes both to the status line and to a modal warning, and
                // the window stays open.
                System.Windows.MessageBox.Show(this, message, "Armado Estructural", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        // Echap cancela, salvo mientras una lista desplegable está abierta.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape is left alone while a combo box item has focus or its drop-down is open,
                // so the key closes the list instead of the window.
                if (Keyboard.FocusedElement is System.Windows.Controls.ComboBoxItem
                    || (Keyboard.FocusedElement as System.Windows.Controls.ComboBox)?.IsDropDownOpen == true)
                {
                    return;
                }

                // Marking the key handled stops it from reaching other controls before the window
                // closes with false.
                e.Handled = true;
                DialogResult = false;
            }
        }
    }
}
