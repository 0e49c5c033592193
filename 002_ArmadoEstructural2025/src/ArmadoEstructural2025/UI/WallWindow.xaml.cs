/*
 * Draws three schematic previews of wall reinforcement for a WPF dialog: an elevation (X against
 * Z), a cross-section at one X position (Y against Z), and a plan of the top horizontal row and
 * the vertical bars (X against Y). Every redraw asks the view model for a fresh reference plan and
 * reads its bar sets, openings and dimensions. Each drawing clears its canvas, fits a scale to the
 * canvas size, and maps millimetres to pixels through small local functions. Redraws run after
 * loading, when a canvas is resized, and when the view model raises PreviewChanged. The Reset, OK
 * and Escape handlers act on the view model and on DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using ShapePath = System.Windows.Shapes.Path;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI
{
    public partial class WallWindow : Window
    {
        /// <summary>
        /// Smallest pixel distance allowed between neighbouring vertical bars of one set; Step
        /// thins out denser sets until this gap is reached.
        /// </summary>
        private const double MinBarGapPx = 3.0;

        /// <summary>
        /// Supplies every dimension, opening, bar type and formatter, and builds the plans that get
        /// drawn. The window listens to its PreviewChanged event while the window is open.
        /// </summary>
        private readonly WallRebarViewModel _vm;

        // Brushes
        private static readonly Brush ConcreteFill = MakeBrush(229, 231, 235);
        private static readonly Brush ConcreteStroke = MakeBrush(156, 163, 175);
        private static readonly Brush JointStroke = MakeBrush(207, 211, 217);
        private static readonly Brush GroundFill = MakeBrush(243, 244, 246);
        private static readonly Brush GroundStroke = MakeBrush(184, 190, 199);
        private static readonly Brush OpeningStroke = MakeBrush(156, 163, 175);
        /// <summary>
        /// RoleBrush gives these three colours to the Vertical, Jamb and Horizontal roles. Every
        /// other role shares SpecialBrush.
        /// </summary>
        private static readonly Brush VerticalBrush = MakeBrush(232, 115, 12);    // naranja
        private static readonly Brush JambBrush = MakeBrush(180, 83, 9);          // naranja oscuro
        private static readonly Brush HorizontalBrush = MakeBrush(30, 111, 217);  // azul
        private static readonly Brush SpecialBrush = MakeBrush(124, 58, 237);     // morado
        private static readonly Brush DimBrush = MakeBrush(107, 114, 128);
        private static readonly Brush ErrorBrush = MakeBrush(220, 38, 38);

        /// <summary>
        /// Throws on a null view model. The first drawing happens on Loaded, because RedrawAll does
        /// nothing before then. The Closed handler unsubscribes, so the view model's event no
        /// longer holds a reference to a closed window.
        /// </summary>
        public WallWindow(WallRebarViewModel viewModel)
        {
            _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = _vm;

            _vm.PreviewChanged += ViewModel_PreviewChanged;
            Loaded += (s, e) => RedrawAll();
            Closed += (s, e) => _vm.PreviewChanged -= ViewModel_PreviewChanged;
        }

        private void ViewModel_PreviewChanged(object sender, EventArgs e)
        {
            RedrawAll();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawAll();
        }

        private void RedrawAll()
        {
            // Resize and preview events can arrive before the window is loaded. At that point the
            // canvases have no size, so drawing is skipped.
            if (!IsLoaded)
                return;
            // Each of the three drawings calls BuildReferencePlan on its own, so one redraw builds
            // the plan three times.
            DrawElevation();
            DrawSection();
            DrawPlanView();
        }

        /// <summary>
        /// Picks a colour from the set's role. Any role without its own case, such as BondBeam,
        /// Lintel or Sill, falls to the default purple.
        /// </summary>
        private static Brush RoleBrush(WallBarSet set)
        {
            switch (set.Role)
            {
                case WallBarRole.Vertical:
                    return VerticalBrush;
                case WallBarRole.Jamb:
                    return JambBrush;
                case WallBarRole.Horizontal:
                    return HorizontalBrush;
                default:
                    return SpecialBrush;
            }
        }

        // ---------------------------------------------------------------
        // Vista en alzado (cara exterior, X vs Z)
        // ---------------------------------------------------------------
        private void DrawElevation()
        {
            // Rebuilds the elevation from scratch. It gets the vertical range, reserves room for
            // the legend and the dimensions, fits one uniform scale, then draws the ground, wall,
            // block joints, openings, bars, dimensions and legend in that order, so later items
            // paint over earlier ones.
            var canvas = ElevationCanvas;
            canvas.Children.Clear();

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            double L = _vm.Length;
            double Hm = _vm.Height;
            // Below these canvas sizes, or with no positive length or height, the canvas is left
            // empty after the Clear above.
            if (cw < 160 || ch < 140 || L <= 0 || Hm <= 0)
                return;

            var plan = _vm.BuildReferencePlan();
            var labels = ElevationLabels(plan.BarSets);

            // Rango vertical: suelo y cota superior de los patillajes y fundaciones
            double yMin = Math.Min(0.0, plan.BarSets.Where(s => s.IsVertical).Select(s => s.StartMm).DefaultIfEmpty(0.0).Min());
            // The range covers the wall from 0 to Hm, and also any vertical set that starts below
            // ground or ends above the top of the wall.
            double yMax = Math.Max(Hm, plan.BarSets.Where(s => s.IsVertical).Select(s => s.EndMm).DefaultIfEmpty(Hm).Max());
            // When anything goes below ground, the ground band is at least 4% of the wall height
            // deep. For example, Hm = 2400 gives at least 96 mm below zero.
            if (yMin < 0) yMin = Math.Min(yMin, -0.04 * Hm);

            // Space kept above the drawing for the legend, which is written from y = 6 in 16 px
            // steps. It holds at least one line: three labels need 12 + 48 = 60 px.
            double bottomRoom = 12 + 16 * Math.Max(1, labels.Count);
            // 24 px left margin and 64 px on the right for the vertical H dimension. The 44 px
            // taken from the height leaves room under the wall for the L dimension.
            double availW = cw - 24 - 64;
            double availH = ch - bottomRoom - 44;
            if (availW < 40 || availH < 40) return;

            // One scale for both axes keeps the wall's proportions. For example, a 600 px width
            // with L = 6000 gives 0.1, a 300 px height over a 3000 mm range gives 0.1, and the
            // smaller of the two wins.
            double s = Math.Min(availW / L, availH / (yMax - yMin));
            double wallW = L * s;
            double wallH = Hm * s;
            double x0 = 24 + (availW - wallW) / 2.0;
            // Pixel Y of z = 0. The offset adds yMax * s because canvas Y grows downward, so
            // higher z values map to smaller pixel Y.
            double yZ0 = bottomRoom + (availH - (yMax - yMin) * s) / 2.0 + yMax * s;

            // tx and tz turn wall millimetres into canvas pixels. They capture s, x0 and yZ0, so
            // every element drawn below shares the same mapping.
            double tx(double x) => x0 + x * s;
            double tz(double z) => yZ0 - z * s;

            // Suelo
            if (yMin < 0)
            {
                // Dashed ground band below z = 0, 12 px wider than the wall on each side, as deep
                // as the lowest bar end.
                AddRect(canvas, new Rect(tx(0) - 12, tz(0), wallW + 24, -yMin * s), GroundFill, GroundStroke, 1.0, true);
            }
            AddLine(canvas, new Point(tx(0) - 16, tz(0)), new Point(tx(L) + 16, tz(0)), GroundStroke, 1.0);

            // Muro de hormigón
            AddRect(canvas, new Rect(tx(0), tz(Hm), wallW, wallH), ConcreteFill, ConcreteStroke, 1.0);

            // Juntas de las hiladas
            double courseH = _vm.CourseHeight;
            double blockL = _vm.BlockLength;
            // Joints are drawn only when one course is at least 4 px tall on screen; below that
            // they would merge into a solid fill.
            if (courseH > 0 && courseH * s >= 4.0)
            {
                // The small tolerance stops a rounding error from adding an extra course. For
                // example, 2400 / 200 gives 12 courses, not 13.
                int courses = (int)Math.Ceiling(Hm / courseH - 1e-6);
                for (int k = 0; k < courses; k++)
                {
                    double zBase = k * courseH;
                    // The last course is cut at the wall top when Hm is not a whole number of
                    // courses.
                    double zTop = Math.Min(Hm, zBase + courseH);
                    // No bed joint is drawn at k = 0, because that line coincides with the ground
                    // line.
                    if (k > 0)
                        AddLine(canvas, new Point(tx(0), tz(zBase)), new Point(tx(L), tz(zBase)), JointStroke, 0.6);

                    // juntas verticales con traba de fábrica (1/2 bloque en hiladas pares)
                    if (blockL > 0 && blockL * s >= 10.0)
                    {
                        // Courses with odd k start half a block in, so the vertical joints
                        // alternate between courses. With blockL = 400, course 1 has joints at
                        // 200, 600, and so on.
                        double xj = (k % 2) * (blockL / 2.0);
                        // Joints closer than 1 mm to either end of the wall are skipped, so they
                        // don't double the wall outline.
                        while (xj < L - 1)
                        {
                            if (xj >= 1) // evitar arista con la jamba
                                AddLine(canvas, new Point(tx(xj), tz(zBase)), new Point(tx(xj), tz(zTop)), JointStroke, 0.6);
                            xj += blockL;
                        }
                    }
                }
            }

            // Aberturas
            foreach (var o in _vm.Openings)
            {
                // Openings are placed by their top Z1, because that is the smaller pixel Y. They
                // are filled white and outlined dashed over the wall and joints.
                AddRect(canvas, new Rect(tx(o.X0), tz(o.Z1), o.Width * s, o.Height * s), Brushes.White, OpeningStroke, 1.2, true);
            }

            // Barras no verticales: polilíneas con sus patillas
            foreach (var set in plan.BarSets.Where(b => !b.IsVertical))
            {
                // Each non-vertical set becomes one polyline. Its legs hang down from ElevationMm
                // at each end when StartLegMm or EndLegMm is positive. Sets with more than one bar
                // are drawn thicker.
                var pts = new List<Point>();
                if (set.StartLegMm > 0)
                    pts.Add(new Point(tx(set.StartMm), tz(set.ElevationMm - set.StartLegMm)));
                pts.Add(new Point(tx(set.StartMm), tz(set.ElevationMm)));
                pts.Add(new Point(tx(set.EndMm), tz(set.ElevationMm)));
                if (set.EndLegMm > 0)
                    pts.Add(new Point(tx(set.EndMm), tz(set.ElevationMm - set.EndLegMm)));
                AddPolyline(canvas, pts, RoleBrush(set), set.Count > 1 ? 2.2 : 1.6);
            }

            // Verticales (puntos/trazos a lo largo del muro)
            foreach (var set in plan.BarSets.Where(b => b.IsVertical))
            {
                var brush = RoleBrush(set);
                // Every step-th bar of the set is drawn, so a dense set still shows bars at least
                // MinBarGapPx apart.
                int step = Step(set, s);
                for (int i = 0; i < set.Count; i += step)
                {
                    double pos = set.FirstPositionMm + i * set.SpacingMm;
                    AddLine(canvas, new Point(tx(pos), tz(set.StartMm)), new Point(tx(pos), tz(set.EndMm)), brush, 1.6);
                }
            }

            // Acotaciones
            double dimY = tz(Math.Min(0, yMin)) + 14;
            DrawHorizontalDimension(canvas, tx(0), tx(L), dimY, $"L = {_vm.FormatLengthWithUnit(L)}", DimBrush);
            DrawVerticalDimension(canvas, tx(L) + 22, tz(Hm), tz(0), $"H = {_vm.FormatLengthWithUnit(Hm)}", DimBrush);

            // Leyenda
            double ly = 6;
            foreach (var lbl in labels)
            {
                AddText(canvas, lbl.Text, 10, ly, lbl.Brush, 11, FontWeights.SemiBold, maxWidth: cw - 20);
                ly += 16;
            }
            // With an empty plan the label list is also empty, so this message takes the first
            // legend line without overlapping anything.
            if (plan.BarSets.Count == 0)
            {
                AddText(canvas, "Las barras no caben con los recubrimientos indicados.", 10, 6, ErrorBrush, 11, FontWeights.SemiBold);
            }
        }

        /// <summary>
        /// Etiquetas de la leyenda: verticales (incluye el separador máximo real entre barras),
        /// horizontales (filas y cantidad por fila), viga de coronación y elementos de abertura.
        /// </summary>
        private List<(string Text, Brush Brush)> ElevationLabels(List<WallBarSet> sets)
        {
            // Builds up to three legend lines: vertical bars and jambs, horizontal rows, and bond
            // beam with lintels and sills. Each line carries its own colour, and a group with no
            // sets adds no line.
            var list = new List<(string, Brush)>();

            var vertical = sets.Where(b => b.Role == WallBarRole.Vertical).ToList();
            var jambs = sets.Where(b => b.Role == WallBarRole.Jamb).ToList();
            if (vertical.Count > 0 || jambs.Count > 0)
            {
                var parts = new List<string>();
                if (vertical.Count > 0)
                {
                    // The count adds up bars of the Vertical role only. The gap search below uses
                    // every set flagged IsVertical.
                    int count = vertical.Sum(b => b.Count);
                    // Lists every vertical bar position, rounded to 0.1 mm so that bars in the
                    // same spot merge, then sorted. A set with Count 0 still adds its first
                    // position.
                    var positions = sets.Where(b => b.IsVertical)
                                        .SelectMany(b => Enumerable.Range(0, Math.Max(1, b.Count))
                                                                   .Select(i => b.FirstPositionMm + i * b.SpacingMm))
                                        .Select(x => Math.Round(x, 1)).Distinct().OrderBy(x => x).ToList();
                    // Largest gap between adjacent positions. For example, 0, 200, 400 and 450
                    // give gaps 200, 200 and 50, so 200. With fewer than two positions the result
                    // is 0 and the "@" part is left out.
                    double maxGap = positions.Zip(positions.Skip(1), (a, b) => b - a).DefaultIfEmpty(0).Max();
                    // The bar label comes from the first Vertical set only, and the same goes for
                    // the first jamb set below.
                    parts.Add($"{count} × {BarLabel(vertical[0])}" +
                              (maxGap > 0 ? $" @ ≤ {_vm.FormatLength(maxGap)}" : string.Empty));
                }
                if (jambs.Count > 0)
                    parts.Add($"bordes de vano {jambs.Sum(b => b.Count)} × {BarLabel(jambs[0])}");

                list.Add(("Vertical: " + string.Join("   ·   ", parts), VerticalBrush));
            }

            var horizontal = sets.Where(b => b.Role == WallBarRole.Horizontal).ToList();
            if (horizontal.Count > 0)
            {
                // Rows are counted as distinct elevations rounded to whole millimetres. The bar
                // count is the largest Count of any single set, and the spacing comes from the
                // view model's RowSpacing, not from the plan.
                int rows = horizontal.Select(b => Math.Round(b.ElevationMm)).Distinct().Count();
                int maxPerRow = horizontal.Max(b => b.Count);
                list.Add(($"Horizontal: {rows} filas × {maxPerRow} {BarLabel(horizontal[0])} @ {_vm.FormatLength(_vm.RowSpacing)}",
                          HorizontalBrush));
            }

            var special = new List<string>();
            // Only the first bond-beam set is reported. Lintels and sills are counted as numbers
            // of sets, not of bars.
            var bond = sets.FirstOrDefault(b => b.Role == WallBarRole.BondBeam);
            if (bond != null) special.Add($"Coronación {bond.Count} × {BarLabel(bond)}");
            int lintels = sets.Count(b => b.Role == WallBarRole.Lintel);
            if (lintels > 0) special.Add($"dinteles: {lintels}");
            int sills = sets.Count(b => b.Role == WallBarRole.Sill);
            if (sills > 0) special.Add($"alféizares: {sills}");
            if (special.Count > 0)
                list.Add((string.Join("   ·   ", special), SpecialBrush));

            return list;
        }

        private string BarLabel(WallBarSet set)
        {
            // Bar type chosen by role. Lintel, Sill and every other role use the opening bar type.
            var option = set.Role switch
            {
                WallBarRole.Vertical => _vm.VerticalBarType,
                WallBarRole.Jamb => _vm.JambBarType,
                WallBarRole.Horizontal => _vm.HorizontalBarType,
                WallBarRole.BondBeam => _vm.BondBeamBarType,
                _ => _vm.OpeningBarType
            };
            // Falls back to the set's diameter when there is no option or no label. For example,
            // 12.0 gives "Ø12".
            return option?.Label ?? $"Ø{set.DiameterMm:0}";
        }

        /// <summary>
        /// Spacing in pixels is SpacingMm times scale. For example, 100 mm at 0.02 is 2 px, below
        /// 3, so the step is ceil(3 / 2) = 2 and every other bar is drawn. The 1e-6 floor avoids
        /// dividing by zero when spacing is 0.
        /// </summary>
        private static int Step(WallBarSet set, double scale)
        {
            double gapPx = set.SpacingMm * scale;
            if (set.Count <= 1 || gapPx >= MinBarGapPx)
                return 1;
            return (int)Math.Ceiling(MinBarGapPx / Math.Max(gapPx, 1e-6));
        }

        /// <summary>
        /// Skips spans under 1 px. Draws the line with a tick at each end, and the text centred
        /// below it.
        /// </summary>
        private static void DrawHorizontalDimension(Canvas canvas, double xa, double xb, double y, string text, Brush brush)
        {
            if (xb - xa < 1) return;
            AddLine(canvas, new Point(xa, y), new Point(xb, y), brush, 1.0);
            AddLine(canvas, new Point(xa, y - 5), new Point(xa, y + 5), brush, 1.0);
            AddLine(canvas, new Point(xb, y - 5), new Point(xb, y + 5), brush, 1.0);
            AddText(canvas, text, (xa + xb) / 2.0, y + 2, brush, 11, null, centerX: true);
        }

        /// <summary>
        /// The text is measured before rotating. After a -90° turn about its top-left corner, its
        /// width runs upward from Top, so Top = midpoint + width / 2 centres it along the
        /// dimension, 4 px right of the line.
        /// </summary>
        private static void DrawVerticalDimension(Canvas canvas, double x, double ya, double yb, string text, Brush brush)
        {
            if (yb - ya < 1) return;
            AddLine(canvas, new Point(x, ya), new Point(x, yb), brush, 1.0);
            AddLine(canvas, new Point(x - 5, ya), new Point(x + 5, ya), brush, 1.0);
            AddLine(canvas, new Point(x - 5, yb), new Point(x + 5, yb), brush, 1.0);
            var tb = AddText(canvas, text, 0, 0, brush, 11);
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.RenderTransformOrigin = new Point(0, 0);
            tb.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(tb, x + 4);
            Canvas.SetTop(tb, (ya + yb) / 2.0 + tb.DesiredSize.Width / 2.0);
        }

        /// <summary>
        /// The brush is frozen so it cannot change, which lets one static instance serve every
        /// drawing and every window.
        /// </summary>
        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Rectangles with no positive width or height are dropped. Dashed outlines use a 4-on,
        /// 3-off pattern. Like every shape added here, the rectangle ignores hit testing, so the
        /// canvases never take mouse input.
        /// </summary>
        private static void AddRect(Canvas canvas, Rect rect, Brush fill, Brush stroke, double thickness, bool dashed = false)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            var rect2 = new Rectangle { Width = rect.Width, Height = rect.Height, Fill = fill, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false };
            if (dashed) rect2.StrokeDashArray = new DoubleCollection { 4, 3 };
            Canvas.SetLeft(rect2, rect.X);
            Canvas.SetTop(rect2, rect.Y);
            canvas.Children.Add(rect2);
        }

        private static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness)
        {
            var line = new System.Windows.Shapes.Polyline
            {
                Points = new PointCollection(points),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            canvas.Children.Add(line);
        }

        private static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness, bool dashed = false)
        {
            var line = new System.Windows.Shapes.Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Stroke = stroke, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            if (dashed) line.StrokeDashArray = new DoubleCollection { 5, 3 };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Centres the ellipse on the point. The white outline is only added at 6 px and above, so
        /// small dots keep their colour.
        /// </summary>
        private static void AddDot(Canvas canvas, Point center, double diameter, Brush fill)
        {
            var dot = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = fill,
                Stroke = Brushes.White,
                StrokeThickness = diameter >= 6.0 ? 1.0 : 0.0,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, center.X - diameter / 2.0);
            Canvas.SetTop(dot, center.Y - diameter / 2.0);
            canvas.Children.Add(dot);
        }

        /// <summary>
        /// With centerX the block is measured at natural size, clipped by MaxWidth, and moved left
        /// by half its width. Text longer than maxWidth ends with an ellipsis. The block is
        /// returned so callers can move or rotate it.
        /// </summary>
        private static TextBlock AddText(Canvas canvas, string text, double x, double y, Brush foreground, double size,
                                         FontWeight? weight = null, bool centerX = false, double maxWidth = double.PositiveInfinity)
        {
            var block = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                MaxWidth = maxWidth,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            if (centerX)
            {
                block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                x -= block.DesiredSize.Width / 2.0;
            }
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            canvas.Children.Add(block);
            return block;
        }

        // ---------------------------------------------------------------
        // Corte del muro en vista: sección transversal (Y vs Z) + horizontales en planta (X vs Y)
        // ---------------------------------------------------------------

        /// <summary>
        /// Posición X donde se pinta la sección transversal: la vertical más larga que no cae sobre una
        /// abertura; si no hay ninguna, la primera barra vertical; si no, el centro del muro cuando no
        /// cae sobre una abertura; y, como última opción, la distancia al borde limitada al largo del muro.
        /// </summary>
        private double SectionCutX(WallRebarPlan plan)
        {
            // Sorts Vertical-role sets by length and takes the longest whose first bar lies clear
            // of every opening. Only FirstPositionMm is tested, and OverlapsOpening counts a 1 mm
            // margin on both sides of each opening.
            var central = plan.BarSets
                              .Where(b => b.Role == WallBarRole.Vertical)
                              .OrderByDescending(b => b.EndMm - b.StartMm)
                              .FirstOrDefault(b => !OverlapsOpening(b.FirstPositionMm));
            if (central != null)
                return central.FirstPositionMm;

            var any = plan.BarSets.FirstOrDefault(b => b.IsVertical);
            if (any != null)
                return any.FirstPositionMm;

            double mid = _vm.Length / 2.0;
            if (!OverlapsOpening(mid))
                return mid;

            // Last resort: the edge distance limited to the range 0 to Length.
            return Math.Min(_vm.Length, Math.Max(0.0, _vm.EdgeDistance));
        }

        private void DrawSection()
        {
            // Draws the wall cut at xCut. The thickness axis may be stretched so that a thin wall
            // stays readable, and the dimensions still print real sizes.
            var canvas = SectionCanvas;
            canvas.Children.Clear();

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            double t = _vm.Thickness;
            double Hm = _vm.Height;
            if (cw < 140 || ch < 120 || t <= 0 || Hm <= 0)
                return;

            var plan = _vm.BuildReferencePlan();
            // The cut line decides which bars appear: vertical sets with a bar within 0.5 mm of
            // it, and every non-vertical set of any role whose span covers it within 1 mm.
            double xCut = SectionCutX(plan);

            // Barras que cortan el plano del corte (verticales y horizontales que lo atraviesan)
            var sets = plan.BarSets.Where(b => b.IsVertical && Enumerable.Range(0, Math.Max(1, b.Count))
                                                                   .Any(i => Math.Abs(b.FirstPositionMm + i * b.SpacingMm - xCut) < 0.5)).ToList();
            var bond = plan.BarSets.Where(b => !b.IsVertical && b.StartMm - 1 <= xCut && xCut <= b.EndMm + 1).ToList();

            double yMin = Math.Min(0.0, sets.Select(b => b.StartMm).DefaultIfEmpty(0.0).Min());
            double zMax = Math.Max(Hm, sets.Select(b => b.EndMm).DefaultIfEmpty(Hm).Max());
            // Width range across the thickness. It grows past t when a bottom leg reaches out,
            // measured as YMm + StartLegMm.
            double yMax = Math.Max(t, sets.Select(b => b.YMm + b.StartLegMm).DefaultIfEmpty(t).Max());

            double availW = cw - 24 - 70;
            double availH = ch - 28 - 36;
            if (availW < 30 || availH < 40) return;

            // sv fits the height. sh starts equal to it, then is raised so the thickness is at
            // least 90 px wide. For example, t = 200 at sv = 0.1 is 20 px, so sh becomes 0.45.
            double sv = availH / (zMax - yMin);           // escala para Z
            double sh = sv;                               // mantener proporciones si cabe
            double minSectionW = Math.Min(90.0, availW);  // ancho mínimo visible del corte
            if (t * sh < minSectionW) sh = minSectionW / t;
            // sh is then capped so yMax fits the width. If that pushes sh below sv, sv drops to
            // match, so the section is never squeezed sideways.
            sh = Math.Min(sh, availW / yMax);             // limitar al ancho disponible
            if (sh < sv) sv = sh;

            // Centres the wall thickness t, not the full yMax range, so a projecting leg may run
            // into the right margin.
            double x0w = 24 + (availW - t * sh) / 2.0;    // origen X del corte (prof. real)
            double zTop0 = 28 + (availH - (zMax - yMin) * sv) / 2.0 + zMax * sv;

            double tu(double y) => x0w + y * sh;
            double tv(double z) => zTop0 - z * sv;

            if (yMin < 0)
            {
                // The ground band reaches 20 px past each face.
                AddRect(canvas, new Rect(tu(0) - 20, tv(0), t * sh + 40, -yMin * sv), GroundFill, GroundStroke, 1.0, true);
            }
            AddLine(canvas, new Point(tu(0) - 24, tv(0)), new Point(tu(t) + 24, tv(0)), GroundStroke, 1.0);

            // Muro cortado: perfil rectangular macizo
            AddRect(canvas, new Rect(tu(0), tv(Hm), t * sh, Hm * sv), ConcreteFill, ConcreteStroke, 1.0);

            // Aberturas atravesadas por el corte
            foreach (var o in _vm.Openings.Where(o => o.X0 <= xCut && xCut <= o.X1))
            {
                AddRect(canvas, new Rect(tu(0), tv(o.Z1), t * sh, o.Height * sv), Brushes.White, OpeningStroke, 1.2, true);
            }

            // Verticales: barra + patilla inferior
            foreach (var set in sets)
            {
                // A vertical bar is drawn at its YMm. When StartLegMm is positive, its bottom leg
                // runs sideways along Y at StartMm.
                var pts = new List<Point>();
                if (set.StartLegMm > 0)
                    pts.Add(new Point(tu(set.YMm + set.StartLegMm), tv(set.StartMm)));
                pts.Add(new Point(tu(set.YMm), tv(set.StartMm)));
                pts.Add(new Point(tu(set.YMm), tv(set.EndMm)));
                AddPolyline(canvas, pts, RoleBrush(set), 2.2);
            }

            // Horizontales cortadas: puntos
            foreach (var set in bond)
            {
                // Dot size is the bar diameter scaled by the smaller axis scale times 1.5, kept
                // between 4 and 9 px. For example, 12 mm at 0.45 gives 8.1 px.
                double dotD = Math.Max(4, Math.Min(9, set.DiameterMm * Math.Min(sh, sv) * 1.5));
                // For these sets, FirstPositionMm and SpacingMm place the bars across the
                // thickness in Y. A set with Count 0 still draws one dot.
                for (int i = 0; i < Math.Max(1, set.Count); i++)
                {
                    double pos = set.FirstPositionMm + i * set.SpacingMm;
                    AddDot(canvas, new Point(tu(pos), tv(set.ElevationMm)), dotD, RoleBrush(set));
                }
            }

            // Dimensiones del corte: espesor real y altura real (independientes de la escala exagerada)
            DrawHorizontalDimension(canvas, tu(0), tu(t), tv(Math.Min(0, yMin)) + 10, $"t = {_vm.FormatLengthWithUnit(t)}", DimBrush);
            DrawVerticalDimension(canvas, tu(yMax) + 18, tv(Hm), tv(0), $"H = {_vm.FormatLengthWithUnit(Hm)}", DimBrush);

            AddText(canvas, $"Corte en X = {_vm.FormatLengthWithUnit(xCut)}", 10, 6, DimBrush, 11, FontWeights.SemiBold, maxWidth: cw - 20);
            // Shows the stretch factor only when it is more than 5%. For example, sh = 0.45 and sv
            // = 0.1 prints ×4.5.
            if (sh > sv * 1.05)
            {
                AddText(canvas, $"Escala horizontal ×{sh / sv:0.#}", 10, ch - 16, DimBrush, 10);
            }
        }

        private void DrawPlanView()
        {
            // Draws the wall seen from above, with the thickness stretched if needed. It shows the
            // horizontal sets at the top elevation and a dot for each drawn vertical bar.
            var canvas = PlanCanvas;
            canvas.Children.Clear();

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            double L = _vm.Length;
            double t = _vm.Thickness;
            if (cw < 160 || ch < 90 || L <= 0 || t <= 0)
                return;

            var plan = _vm.BuildReferencePlan();
            // Planta del muro (X vs Y): pintadas las barras horizontales SUPERIORES y las verticales,
            // aprovechando la X libre (más ancha que alta) para expandir la medida transversal del
            // espesor, igual que en el corte.
            var vertical = plan.BarSets.Where(b => b.IsVertical).ToList();
            var horizontal = plan.BarSets.Where(b => !b.IsVertical).ToList();

            // NaN marks "no horizontal sets". Every set within 1 mm of the highest elevation
            // counts as part of the top row.
            double topElevation = horizontal.Select(b => b.ElevationMm).DefaultIfEmpty(double.NaN).Max();
            var horizontalTop = double.IsNaN(topElevation) ? new List<WallBarSet>() : horizontal.Where(b => Math.Abs(b.ElevationMm - topElevation) < 1).ToList();

            double yMin = 0.0;
            // The cross range starts at 0 and reaches t, or further where a vertical bar's leg
            // ends beyond it.
            double topH = Math.Max(t, vertical.Select(b => b.YMm + b.StartLegMm).DefaultIfEmpty(t).Max());

            double availW = cw - 24 - 64;
            double availH = ch - 26 - 40;
            if (availW < 40 || availH < 20) return;

            // sx always fills the available width, so x0w below works out to 24. sy starts no
            // larger than sx, then grows so that t is at least 50 px tall, as far as the height
            // allows. For example, sx = 0.1 and t = 200 give sy = 0.25.
            double sx = availW / L;                          // eje X: todo el largo del muro
            double sy = Math.Min(sx, availH / (topH - yMin));
            double minThkPx = Math.Min(50.0, availH);        // grosor mínimo visible del espesor
            if (t * sy < minThkPx) sy = Math.Min(minThkPx / t, availH / (topH - yMin));

            double x0w = 24 + (availW - L * sx) / 2.0;
            // Pixel Y of the face y = 0. It is computed the same way as yZ0 in the elevation, with
            // Y pointing up on screen.
            double yBase = 26 + (availH - (topH - yMin) * sy) / 2.0 + topH * sy;

            double Xp(double x) => x0w + x * sx;
            double Yp(double y) => yBase - y * sy;

            // Plató del muro (cara vista por arriba)
            AddRect(canvas, new Rect(Xp(0), Yp(t), L * sx, t * sy), ConcreteFill, ConcreteStroke, 1.0);

            foreach (var o in _vm.Openings)
                AddRect(canvas, new Rect(Xp(o.X0), Yp(t), o.Width * sx, t * sy), Brushes.White, OpeningStroke, 1.2, true);

            foreach (var set in horizontalTop)
            {
                // Each bar of the top row is a line along X from StartMm to EndMm. FirstPositionMm
                // and SpacingMm give its Y position across the thickness.
                for (int i = 0; i < Math.Max(1, set.Count); i++)
                {
                    double pos = set.FirstPositionMm + i * set.SpacingMm;
                    AddLine(canvas, new Point(Xp(set.StartMm), Yp(pos)), new Point(Xp(set.EndMm), Yp(pos)), RoleBrush(set), 1.4);
                }
            }

            // Verticales con su eje real sobre el plató (cara superior)
            foreach (var set in vertical)
            {
                Brush b = RoleBrush(set);
                // The thinning uses sx because vertical bars spread along X here.
                int step = Step(set, sx);
                double dot = Math.Max(4, Math.Min(9, set.DiameterMm * Math.Min(sx, sy) * 1.5));
                for (int i = 0; i < set.Count; i += step)
                {
                    double pos = set.FirstPositionMm + i * set.SpacingMm;
                    if (set.StartLegMm > 0)
                        AddLine(canvas, new Point(Xp(pos), Yp(set.YMm)), new Point(Xp(pos), Yp(set.YMm + set.StartLegMm)), b, 1.0, true);
                    AddDot(canvas, new Point(Xp(pos), Yp(set.YMm)), dot, b);
                }
            }

            // Acotaciones de la planta
            DrawHorizontalDimension(canvas, Xp(0), Xp(L), yBase + 10, $"L = {_vm.FormatLengthWithUnit(L)}", DimBrush);
            DrawVerticalDimension(canvas, Xp(L) + 14, Yp(t), Yp(0), $"t = {_vm.FormatLengthWithUnit(t)}", DimBrush);

            string label = horizontalTop.Count > 0 ? $"Fila horizontal superior (z = {_vm.FormatLengthWithUnit(topElevation)}) y barras verticales" : "Barras verticales";
            AddText(canvas, label, 10, 6, DimBrush, 11, FontWeights.SemiBold, maxWidth: cw - 20);
            // Prints the thickness stretch factor when sy is more than 5% larger than sx.
            if (sy > sx * 1.05)
            {
                AddText(canvas, $"Escala de t ampliada ×{sy / sx:0.#}", 10, ch - 16, DimBrush, 10);
            }
        }

        // ---------------------------------------------------------------
        // Comandos
        // ---------------------------------------------------------------
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Resets the view model's reinforcement values, then writes a status message
            // confirming the reset.
            _vm.Reset();
            _vm.StatusText = "Valores de armado restablecidos.";
        }

        /// <summary>
        /// A TextBox binding normally updates its source only when it loses focus, so the focused
        /// box is pushed to the view model first. Without this, the last value typed would not be
        /// validated.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Confirmar la edición en curso antes de validar
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            // If validation fails, the error goes to the status line and a warning box, and the
            // window stays open. Only a valid state sets DialogResult to true.
            if (!_vm.Validate(out string error))
            {
                _vm.StatusText = error;
                MessageBox.Show(this,
                                error,
                                "Armado Estructural",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        /// <summary>
        /// This is a Preview (tunnelling) event, so the window sees Escape before its controls. An
        /// open combo box drop-down or a focused item keeps the key, so Escape closes the list
        /// instead of cancelling the dialog.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (Keyboard.FocusedElement is ComboBoxItem
                    || (Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true)
                    return;
                e.Handled = true;
                DialogResult = false;
            }
        }

        // ---------------------------------------------------------------
        // Apoyos geométricos
        // ---------------------------------------------------------------
        private bool OverlapsOpening(double x) => _vm.Openings.Any(o => x > o.X0 - 1 && x < o.X1 + 1);
    }
}
