/*
 * Draws a live preview of a footing's reinforcement as a plan and two sections (transverse and
 * longitudinal) on three WPF canvases, using the bar plan the view model builds. The constructor
 * subscribes to the view model's PreviewChanged event. That event, the first Loaded and any canvas
 * resize all go through RedrawAll, which clears each canvas and redraws it from a freshly built
 * plan. Each drawing works out its own millimetre-to-pixel scales, sometimes exaggerating one axis
 * for legibility, and adds shapes through static helpers that make every element non-hit-testable.
 * Ok applies pending text edits and validates before closing, while Esc cancels unless a combo box
 * is handling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI
{
    public partial class FootingWindow : Window
    {
        #region Fields

        /// <summary>
        /// Smallest on-screen distance between neighbouring bars of one set; Step skips bars so
        /// drawn bars are at least about this far apart.
        /// </summary>
        private const double MinBarGapPx = 3.0;

        /// <summary>
        /// All brushes are frozen by MakeBrush, so these static instances are read-only and can be
        /// shared by every window instance.
        /// </summary>
        private static readonly Brush ConcreteFill = MakeBrush(229, 231, 235);   // gris
        private static readonly Brush ConcreteStroke = MakeBrush(156, 163, 175);
        private static readonly Brush CoverStroke = MakeBrush(196, 201, 209);
        private static readonly Brush SupportFill = MakeBrush(243, 244, 246);
        private static readonly Brush SupportStroke = MakeBrush(156, 163, 175);
        /// <summary>
        /// Bottom-mat bars and their legend line use this colour; top-mat ones use TopBarBrush, as
        /// chosen by MatBrush.
        /// </summary>
        private static readonly Brush BottomBarBrush = MakeBrush(232, 115, 12);  // naranja
        private static readonly Brush TopBarBrush = MakeBrush(30, 111, 217);     // azul
        private static readonly Brush BarFill = MakeBrush(55, 65, 81);
        private static readonly Brush DimBrush = MakeBrush(107, 114, 128);
        private static readonly Brush TextFill = MakeBrush(31, 41, 55);
        private static readonly Brush ErrorBrush = MakeBrush(220, 38, 38);

        private readonly FootingRebarViewModel _vm;

        #endregion

        #region Constructor

        public FootingWindow(FootingRebarViewModel viewModel)
        {
            // The null check comes before InitializeComponent so a bad argument fails before any
            // XAML is loaded.
            _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = _vm;

            // The view model's event holds a delegate to this window, hence the matching
            // unsubscribe on Closed.
            _vm.PreviewChanged += ViewModel_PreviewChanged;
            // The first draw waits for Loaded because ActualWidth and ActualHeight are zero before
            // layout, which would make every drawing bail out.
            Loaded += (s, e) => RedrawAll();
            Closed += (s, e) => _vm.PreviewChanged -= ViewModel_PreviewChanged;
        }

        #endregion

        #region Geometry helpers

        /// <summary>
        /// Sets de barras del plan actual, con las dimensiones de la zapata.
        /// </summary>
        private List<FootingBarSet> ReferenceSets()
        {
            // Rebuilds the plan on every call, and each drawing method calls it once, so one
            // RedrawAll builds the plan three times.
            return _vm.BuildPlan(_vm.Length, _vm.Width, _vm.Thickness).BarSets;
        }

        private static Brush MatBrush(FootingBarSet set)
        {
            return set.Mat == FootingMat.Bottom ? BottomBarBrush : TopBarBrush;
        }

        #endregion

        #region Drawing — plan

        private void DrawPlan()
        {
            var canvas = PlanCanvas;
            // Every redraw starts from an empty canvas, so nothing from a previous plan or size
            // survives.
            canvas.Children.Clear();

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            double length = _vm.Length;
            double width = _vm.Width;
            // Too small a canvas or a non-positive footing dimension leaves the plan blank rather
            // than drawing at a degenerate scale.
            if (cw < 160 || ch < 140 || length <= 0 || width <= 0) return;

            var sets = ReferenceSets();

            // Borde superior: título del canvas + una línea de leyenda por lecho + cotas.
            double topBand = 16 + 16 * Math.Max(1, sets.Select(s => s.Mat).Distinct().Count());
            // The band above holds 16 px of title plus 16 px per distinct mat, at least one; two
            // mats give 48 px. Horizontally, 24 px is the left margin and 64 px the right band for
            // the B dimension.
            double availW = cw - 24 - 64;   // margen y banda para la cota de ancho
            // 44 px below the footing is kept for the L dimension and the scale note.
            double availH = ch - topBand - 44;
            if (availW < 40 || availH < 40) return;

            // A single uniform scale fits both sides; for example availW 512 and length 3000 give
            // 0.171, availH 300 and width 1500 give 0.2, so sx = 0.171.
            double sx = Math.Min(availW / length, availH / width);
            double sy = sx;

            // Una zapata de proporciones extremas con una sola escala dejaría la
            // dimensión corta en una franja ilegible. En ese caso se amplía la
            // escala de B; se avisa bajo el dibujo.
            const double drawableFloor = 120.0;        // px de lado mínimo a considerar legible
            // Example: width 400 mm at sx 0.05 is only 20 px, below 120, so sy becomes 120 / 400 =
            // 0.3, six times sx, which the note at the bottom reports.
            if (width * sy < Math.Min(drawableFloor, availH))
            {
                sy = Math.Min(availH, drawableFloor) / width;
            }

            double w = length * sx;
            double h = width * sy;
            // Centres the drawing in the free area; yB is the pixel row of the footing's y = 0
            // edge.
            double x0 = 24 + (availW - w) / 2.0;
            double yB = topBand + (availH - h) / 2.0 + h; // Y de px del borde inferior

            double Px(double x) => x0 + x * sx;
            // Canvas Y grows downward, so y is subtracted from the bottom edge to put larger y
            // values higher.
            double Py(double y) => yB - y * sy;   // invierte: y máx arriba

            // Zapata
            AddRect(canvas, new Rect(Px(0), Py(width), w, h), ConcreteFill, ConcreteStroke, 1);

            double sideCover = _vm.SideCover;
            // The cover outline is drawn only when the covers leave a positive inner rectangle on
            // both sides.
            if (2 * sideCover < length && 2 * sideCover < width)
            {
                AddRect(canvas,
                        new Rect(Px(sideCover), Py(width - sideCover), (length - 2 * sideCover) * sx, (width - 2 * sideCover) * sy),
                        null, CoverStroke, 1, dashed: true);
            }

            // The support rectangle is in millimetres; because Py flips the axis, its Bottom (Y +
            // Height) maps to the top pixel of the drawn rectangle.
            var support = SupportInPlan(length, width);
            AddRect(canvas, new Rect(Px(support.X), Py(support.Bottom), support.Width * sx, support.Height * sy),
                    null, SupportStroke, 1.2, dashed: true);

            // Barras en planta: las del lecho superior, discontinuas, se dibujan
            // encima de las inferiores.
            foreach (var set in sets.OrderBy(s => s.Mat == FootingMat.Top ? 1 : 0))
            {
                var brush = MatBrush(set);
                bool topMat = set.Mat == FootingMat.Top;
                bool alongX = set.Direction == FootingBarDirection.AlongX;

                // No se pintan todas las barras: se respeta un hueco mínimo de 3 px
                // entre las del mismo set.
                double gapPerMm = alongX ? sy : sx;
                // Bars along X are spaced in Y, so their pixel gap uses the vertical scale, and
                // the reverse for bars along Y.
                int step = Step(set, gapPerMm);

                // With step > 1 only every step-th bar is drawn, counted from the first, so the
                // last bar may not appear.
                for (int i = 0; i < set.Count; i += step)
                {
                    // Bars are placed from the first position at uniform spacing; pos is measured
                    // across the bar's own direction.
                    double pos = set.FirstPositionMm + i * set.SpacingMm;
                    Point a, b;
                    if (alongX)
                    {
                        a = new Point(Px(set.BarStartMm), Py(pos));
                        b = new Point(Px(set.BarEndMm), Py(pos));
                    }
                    else
                    {
                        a = new Point(Px(pos), Py(set.BarStartMm));
                        b = new Point(Px(pos), Py(set.BarEndMm));
                    }
                    // Top-mat bars are dashed so they stay distinguishable where they lie over
                    // bottom bars.
                    AddLine(canvas, a, b, brush, 1.4, dashed: topMat);

                    // Marca del extremo donde arranca la pata.
                    if (set.StartLegMm > 0) AddDot(canvas, a, 4.5, brush);
                    // Point a is always the BarStartMm end and b the BarEndMm end, so each dot
                    // matches the leg on that side.
                    if (set.EndLegMm > 0) AddDot(canvas, b, 4.5, brush);
                }
            }

            // Cotas principales
            DrawHorizontalDimension(canvas, Px(0), Px(length), yB + 14,
                                    $"L = {_vm.FormatLengthWithUnit(length)}", DimBrush);
            // The B dimension sits 16 px right of the footing inside the 64 px band kept in
            // availW.
            DrawVerticalDimension(canvas, Px(length) + 16, Py(width), yB,
                                  $"B = {_vm.FormatLengthWithUnit(width)}", DimBrush);

            // Leyenda: una línea por lecho, en el color de sus barras.
            double legendY = 6;
            // Fixed order, bottom then top, so legend lines stack in the same order in every view;
            // a mat with no sets takes no line.
            foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
            {
                var matSets = sets.Where(s => s.Mat == mat).ToList();
                if (matSets.Count == 0) continue;

                string prefix = mat == FootingMat.Bottom ? "Inferior" : "Superior";
                string text = prefix + ": " + string.Join("   ·   ",
                    matSets.Select(s => $"{DirectionName(s)} {SetLabel(s)}"));
                AddText(canvas, text, 10, legendY, mat == FootingMat.Bottom ? BottomBarBrush : TopBarBrush,
                        11, FontWeights.SemiBold, maxWidth: cw - 20);
                legendY += 16;
            }

            // With no sets no legend line is drawn, so this message at y = 6 does not overlap one.
            if (sets.Count == 0)
            {
                AddText(canvas, "Las barras no caben con los recubrimientos indicados.", 10, 6,
                        ErrorBrush, 11, FontWeights.SemiBold);
            }

            // The note appears only when the B scale exceeds the L scale by more than 5 %, shown
            // with at most one decimal.
            if (sy > sx * 1.05)
            {
                AddText(canvas, $"Escala de B ampliada ×{sy / sx:0.#}", 10, ch - 16,
                        DimBrush, 10);
            }
        }

        /// <summary>
        /// Rectángulo del pedestal/muro en planta, centrado en la zapata.
        /// </summary>
        private Rect SupportInPlan(double length, double width)
        {
            // A wall runs the full footing length along X and occupies a centred band across the
            // width.
            if (_vm.IsWall)
            {
                // Ancho transversal y longitud completa.
                double wallWidth = SupportWidth(width);
                return new Rect(0, (width - wallWidth) / 2.0, length, wallWidth);
            }

            // A pedestal is sized independently on each side and centred in the footing.
            double a = PedestalSize(length);
            double b = PedestalSize(width);
            return new Rect((length - a) / 2.0, (width - b) / 2.0, a, b);
        }

        private static double PedestalSize(double side)
        {
            // 30 % of the side, at least 300 mm, but never over 60 %: 2000 gives 600; 800 gives
            // 300; 400 gives 240, because the cap wins over the floor.
            return Math.Min(Math.Max(0.3 * side, 300.0), 0.6 * side);
        }

        /// <summary>Ancho de zapata ocupado por el apoyo en el sentido transversal.</summary>
        private static double SupportWidth(double width)
        {
            // 25 % of the width, at least 150 mm, capped at 50 %: 2000 gives 500; 400 gives 150;
            // 200 gives 100.
            return Math.Min(Math.Max(0.25 * width, 150.0), 0.5 * width);
        }

        #endregion

        #region Drawing — sections (alzados)

        /// <param name="transverse">
        /// true = alzado transversal: se ven las barras del sentido Y, en
        /// sección ancho-canto; false = alzado longitudinal, barras del sentido X.
        /// </param>
        private void DrawSection(Canvas canvas, bool transverse)
        {
            // Like the plan, each section is rebuilt from scratch on every redraw.
            canvas.Children.Clear();

            double cw = canvas.ActualWidth;
            double ch = canvas.ActualHeight;
            double thickness = _vm.Thickness;
            // The transverse section cuts across the width, the longitudinal one along the length;
            // the vertical axis is always the thickness.
            double span = transverse ? _vm.Width : _vm.Length;   // eje horizontal del alzado
            if (cw < 160 || ch < 100 || span <= 0 || thickness <= 0) return;

            var sets = ReferenceSets();
            // Bars running in this direction are drawn full length in the section; the others are
            // cut and shown as dots.
            var inPlane = transverse ? FootingBarDirection.AlongY : FootingBarDirection.AlongX;

            // Banda de título + una línea de leyenda por lecho; a la derecha, la cota del canto.
            double topBand = 28 + 16 * Math.Max(1, sets.Select(s => s.Mat).Distinct().Count());
            // 20 px on the left and 70 px on the right, where the thickness dimension goes.
            double availW = cw - 20 - 70;
            // 36 px at the bottom for the span dimension and the scale note.
            double availH = ch - topBand - 36;
            if (availW < 40 || availH < 30) return;

            // Apoyo: pedestal/muro por encima de la cara superior en todos los alzados.
            double supportH = Math.Min(40, availH * 0.3);
            // The support takes at most 40 px above the top face, or 30 % of the free height if
            // smaller.
            double geomH = availH - supportH;

            // The horizontal scale fits the span first and is reduced only if the true-scale
            // thickness would not fit below the support.
            double sh = availW / span;                                  // escala de s (a lo largo)
            if (thickness * sh > geomH)
            {
                sh = geomH / thickness;
            }

            // El canto se exagera hasta un mínimo legible si la zapata es muy delgada
            // respecto a su longitud; la escala vertical sigue al canto dibujado.
            double canto = Math.Min(geomH, Math.Max(thickness * sh, Math.Min(90, geomH)));
            // Example: thickness 500 at sh 0.1 is 50 px; with geomH 200 the drawn depth is
            // min(200, max(50, 90)) = 90 px, so sv = 0.18 and the note reads ×1.8.
            double sv = canto / thickness;

            double x0 = 20 + (availW - span * sh) / 2.0;
            // The drawn footing is centred vertically in geomH, below the support band; yBottom is
            // the pixel row of z = 0.
            double yBottom = topBand + supportH + (geomH - canto) / 2.0 + canto;   // Y de px de la cara inferior
            double yTop = yBottom - canto;

            double Sx(double s) => x0 + s * sh;
            double Sz(double z) => yBottom - z * sv;

            // Pedestal/muro sobre la cara superior
            double supportS0, supportS1;
            // In the longitudinal section a wall spans the whole footing; in the transverse one it
            // is cut and appears at its centred width.
            if (_vm.IsWall && !transverse)
            {
                // El muro recorre todo el alzado longitudinal (span = longitud).
                supportS0 = 0;
                supportS1 = span;
            }
            else
            {
                // Uses the same size rules as the plan, so support widths agree between plan and
                // section.
                double size = _vm.IsWall ? SupportWidth(span) : PedestalSize(span);
                supportS0 = (span - size) / 2.0;
                supportS1 = supportS0 + size;
            }
            // Clamped to 4 px from the canvas top; the support rectangle fills the space from
            // there down to the top face.
            double supportY = Math.Max(4, yTop - supportH - 6);
            AddRect(canvas, new Rect(Sx(supportS0), supportY, (supportS1 - supportS0) * sh, yTop - supportY),
                    SupportFill, SupportStroke, 1, dashed: true);

            // Zapata
            AddRect(canvas, new Rect(Sx(0), yTop, span * sh, canto), ConcreteFill, ConcreteStroke, 1);

            double cover = _vm.SideCover;
            // Despite its name, topCover is an elevation: the z of the top cover line measured
            // from the bottom face.
            double topCover = thickness - _vm.TopCover;
            double botCover = _vm.BottomCover;
            // The cover outline is drawn only when side covers leave a positive span and the top
            // line lies above the bottom one.
            if (2 * cover < span && topCover > botCover)
            {
                AddRect(canvas,
                        new Rect(Sx(cover), Sz(topCover), (span - 2 * cover) * sh, (topCover - botCover) * sv),
                        null, CoverStroke, 1, dashed: true);
            }

            // Barras en el plano del alzado: se dibujan completas, con sus patas.
            foreach (var set in sets.Where(s => s.Direction == inPlane))
            {
                // Bottom-mat legs rise from the bar and top-mat legs hang down, so leg lengths are
                // added or subtracted from the bar elevation.
                double dir = set.Mat == FootingMat.Bottom ? 1.0 : -1.0;   // patas hacia arriba (inf) o abajo (sup)
                var pts = new List<Point>();

                // The polyline has two to four points: optional start leg tip, the two bar ends,
                // optional end leg tip.
                if (set.StartLegMm > 0)
                    pts.Add(new Point(Sx(set.BarStartMm), Sz(set.ElevationMm + dir * set.StartLegMm)));
                pts.Add(new Point(Sx(set.BarStartMm), Sz(set.ElevationMm)));
                pts.Add(new Point(Sx(set.BarEndMm), Sz(set.ElevationMm)));
                if (set.EndLegMm > 0)
                    pts.Add(new Point(Sx(set.BarEndMm), Sz(set.ElevationMm + dir * set.EndLegMm)));

                AddPolyline(canvas, pts, MatBrush(set), 2.2);
            }

            // Barras del otro sentido: se ven de canto, como puntos.
            foreach (var set in sets.Where(s => s.Direction != inPlane))
            {
                // The size follows the bar diameter at the smaller of the two scales, clamped to
                // 3.5–9 px, and is passed to AddDot as the dot size.
                double radius = Math.Max(3.5, Math.Min(9, set.DiameterMm * Math.Min(sh, sv)));
                // Cut bars are spaced along the span, so their pixel gap uses the horizontal
                // scale.
                int step = Step(set, sh);

                for (int i = 0; i < set.Count; i += step)
                {
                    double s = set.FirstPositionMm + i * set.SpacingMm;
                    AddDot(canvas, new Point(Sx(s), Sz(set.ElevationMm)), radius, MatBrush(set));
                }
            }

            // Cotas
            DrawHorizontalDimension(canvas, Sx(0), Sx(span), yBottom + 10,
                                    $"{(transverse ? "B" : "L")} = {_vm.FormatLengthWithUnit(span)}", DimBrush);
            DrawVerticalDimension(canvas, Sx(span) + 14, yTop, yBottom,
                                  $"h = {_vm.FormatLengthWithUnit(thickness)}", DimBrush);

            // Leyenda: ambas direcciones en cada alzado. Las que cortan el alzado
            // van de canto (●) y las del plano de pasada (—).
            double legendY = 6;
            foreach (var mat in new[] { FootingMat.Bottom, FootingMat.Top })
            {
                // Within each mat, in-plane sets are listed before the cut ones.
                var matSets = sets.Where(s => s.Mat == mat).OrderBy(s => s.Direction == inPlane ? 0 : 1).ToList();
                if (matSets.Count == 0) continue;

                string prefix = mat == FootingMat.Bottom ? "Inferior" : "Superior";
                // Only in-plane sets show a leg note, and it reports the start leg length alone.
                string text = prefix + ": " + string.Join("   ·   ", matSets.Select(s =>
                {
                    string view = s.Direction == inPlane ? "—" : "●";
                    return $"{view} {SetLabel(s)}"
                        + (s.Direction == inPlane && s.StartLegMm > 0
                            ? $" (patas {_vm.FormatLength(s.StartLegMm)})"
                            : string.Empty);
                }));
                AddText(canvas, text, 10, legendY, mat == FootingMat.Bottom ? BottomBarBrush : TopBarBrush,
                        11, FontWeights.SemiBold, maxWidth: cw - 20);
                legendY += 16;
            }

            // As in the plan, a scale note is shown only when the vertical exaggeration exceeds 5
            // %.
            if (sv > sh * 1.05)
            {
                AddText(canvas, $"Escala vertical ×{sv / sh:0.#}", 10, ch - 16,
                        DimBrush, 10);
            }
        }

        private string DirectionName(FootingBarSet set)
        {
            // Wall footings name directions by the wall (X is along it); pad footings use the axis
            // letters.
            return _vm.IsWall
                ? (set.Direction == FootingBarDirection.AlongX ? "Long." : "Transv.")
                : (set.Direction == FootingBarDirection.AlongY ? "Y:" : "X:");
        }

        private string SetLabel(FootingBarSet set)
        {
            // The label comes from the view model's bar type for that mat and direction, falling
            // back to the diameter when no type is set.
            string typeName = (set.Mat == FootingMat.Bottom ? _vm.BottomMat : _vm.TopMat)
                .Get(set.Direction).BarType?.Label ?? $"Ø{set.DiameterMm:0}";
            // A single bar has no spacing, so the "@" part is left out.
            string spacing = set.Count > 1 ? " @ " + _vm.FormatLength(set.SpacingMm) : string.Empty;
            return $"{set.Count} × {typeName}{spacing}";
        }

        /// <summary>Cada cuántas barras se dibuja una, para que el hueco entre ellas sea visible.</summary>
        private static int Step(FootingBarSet set, double scale)
        {
            // Example: spacing 150 mm at 0.01 px/mm gives 1.5 px, under 3, so step = ceil(3 / 1.5)
            // = 2 and every second bar is drawn.
            double gap = set.SpacingMm * scale;
            // Written as !(gap < MinBarGapPx) so a NaN gap still yields 1; the 1e-6 floor keeps a
            // zero gap from dividing by zero.
            return set.Count <= 1 || !(gap < MinBarGapPx) ? 1 : (int)Math.Ceiling(MinBarGapPx / Math.Max(gap, 1e-6));
        }

        #endregion

        #region Line and text helpers

        private static void DrawHorizontalDimension(Canvas canvas, double xa, double xb, double y,
                                                    string text, Brush brush)
        {
            // Dimensions shorter than 1 px are skipped.
            if (xb - xa < 1) return;
            AddLine(canvas, new Point(xa, y), new Point(xb, y), brush, 1);
            AddLine(canvas, new Point(xa, y - 5), new Point(xa, y + 5), brush, 1);
            AddLine(canvas, new Point(xb, y - 5), new Point(xb, y + 5), brush, 1);
            AddText(canvas, text, (xa + xb) / 2, y + 2, brush, 11, centerX: true);
        }

        private static void DrawVerticalDimension(Canvas canvas, double x, double ya, double yb,
                                                  string text, Brush brush)
        {
            if (yb - ya < 1) return;
            AddLine(canvas, new Point(x, ya), new Point(x, yb), brush, 1);
            AddLine(canvas, new Point(x - 5, ya), new Point(x + 5, ya), brush, 1);
            AddLine(canvas, new Point(x - 5, yb), new Point(x + 5, yb), brush, 1);

            // The text is added at the origin first, then measured and moved once rotated.
            var tb = AddText(canvas, text, 0, 0, brush, 11);
            // Texto rotado y centrado en la cota, según el ancho medido del texto.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.RenderTransformOrigin = new Point(0, 0);
            // Rotating −90° about the top-left corner makes the text run upward from its anchor,
            // so the anchor must sit at the lower end of the text.
            tb.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(tb, x + 4);
            // Setting Top to the midpoint plus half the measured width centres the rotated text on
            // the dimension line.
            Canvas.SetTop(tb, (ya + yb) / 2 + tb.DesiredSize.Width / 2);
        }

        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush unmodifiable, which allows the static sharing above.
            brush.Freeze();
            return brush;
        }

        private static void AddRect(Canvas canvas, Rect rect, Brush fill, Brush stroke, double thickness,
                                    bool dashed = false)
        {
            // Rectangles with no area are ignored, so supports or cover outlines that collapse to
            // zero are not drawn.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            var rectangle = new Rectangle { Width = rect.Width, Height = rect.Height,
                                            Fill = fill, Stroke = stroke, StrokeThickness = thickness,
                                            IsHitTestVisible = false };
            // Rectangle dashes (4, 3) are slightly shorter than line dashes (5, 3).
            if (dashed) rectangle.StrokeDashArray = new DoubleCollection { 4, 3 };
            Canvas.SetLeft(rectangle, rect.X);
            Canvas.SetTop(rectangle, rect.Y);
            canvas.Children.Add(rectangle);
        }

        private static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness)
        {
            var polyline = new Polyline { Points = new PointCollection(points), Stroke = stroke,
                                          StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round,
                                          StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                                          IsHitTestVisible = false };
            canvas.Children.Add(polyline);
        }

        private static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness, bool dashed = false)
        {
            var line = new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                                  Stroke = stroke, StrokeThickness = thickness,
                                  StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                                  IsHitTestVisible = false };
            if (dashed) line.StrokeDashArray = new DoubleCollection { 5, 3 };
            canvas.Children.Add(line);
        }

        private static void AddDot(Canvas canvas, Point center, double diameter, Brush fill)
        {
            // The white outline is only added to dots of 6 px or more; smaller dots stay solid so
            // the outline does not swallow them.
            var ellipse = new Ellipse { Width = diameter, Height = diameter, Fill = fill,
                                        Stroke = Brushes.White, StrokeThickness = diameter >= 6 ? 1 : 0,
                                        IsHitTestVisible = false };
            Canvas.SetLeft(ellipse, center.X - diameter / 2);
            Canvas.SetTop(ellipse, center.Y - diameter / 2);
            canvas.Children.Add(ellipse);
        }

        private static TextBlock AddText(Canvas canvas, string text, double x, double y, Brush foreground,
                                         double size, FontWeight? weight = null, bool centerX = false,
                                         double maxWidth = double.PositiveInfinity)
        {
            var tb = new TextBlock { Text = text, Foreground = foreground, FontSize = size,
                                     FontWeight = weight ?? FontWeights.Normal,
                                     MaxWidth = maxWidth, TextTrimming = TextTrimming.CharacterEllipsis,
                                     IsHitTestVisible = false };
            if (centerX)
            {
                // Centring needs the measured width before the element is placed, so the text is
                // measured at unlimited size first.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                x -= tb.DesiredSize.Width / 2;
            }
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
            return tb;
        }

        #endregion

        #region UI events

        private void ViewModel_PreviewChanged(object sender, EventArgs e)
        {
            // Any preview change redraws all three views, not only the affected one.
            RedrawAll();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize of any canvas redraws every view.
            RedrawAll();
        }

        private void RedrawAll()
        {
            // Resize and preview events can fire before Loaded; drawing then would find zero
            // canvas sizes.
            if (!IsLoaded) return;
            DrawPlan();
            DrawSection(TransverseCanvas, transverse: true);
            DrawSection(LongitudinalCanvas, transverse: false);
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _vm.Reset();
            // The status message is set after Reset so it is not lost when Reset changes the view
            // model.
            _vm.StatusText = "Valores de armado restablecidos.";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Aplica los TextBox enfocados antes de validar
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            // On failure the error goes to both the status line and a warning box, and the dialog
            // stays open.
            if (!_vm.Validate(out string error))
            {
                _vm.StatusText = error;
                MessageBox.Show(this, error, "Armado Estructural",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult closes the window and returns true to the caller of ShowDialog.
            DialogResult = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Esc is caught in the preview phase so the window decides before focused controls
            // handle it.
            if (e.Key == Key.Escape)
            {
                // Esc con un ComboBox abierto cierra la lista, no cancela el diálogo
                bool inCombo = Keyboard.FocusedElement is ComboBoxItem
                            || (Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true;
                if (!inCombo)
                {
                    // Marking the key handled stops other handlers; DialogResult = false closes
                    // the dialog as cancelled.
                    e.Handled = true;
                    DialogResult = false;
                }
            }
        }

        #endregion
    }
}
