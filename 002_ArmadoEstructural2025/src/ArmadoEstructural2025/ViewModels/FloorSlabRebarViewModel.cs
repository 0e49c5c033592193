/*
 * Holds the settings and the loaded reference slab for solid slab reinforcement in one or two
 * directions, and adds corner reinforcement bars to a reinforcement plan. Display choices (length
 * unit, diameter format, stress unit) are read from and saved to user settings. Changing them
 * refreshes texts and notifies the preview through PreviewChanged. LoadSlab takes an outline,
 * works out the dimensions, detects the main direction and then resets the configuration.
 * AddCornerReinforcement visits every convex vertex and works out a strip length from the spans
 * there. For each mat and direction, AddCornerLayer places new bars halfway between bar sets
 * already in the plan, trims them to the slab spans and groups them into evenly spaced sets, so
 * the main bar sets should be added to the plan first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// ViewModel de los armados de losa maciza (en una o en dos direcciones). La losa
    /// de referencia se carga con su contorno, huecos y apoyos.
    /// </summary>
    public partial class FloorSlabRebarViewModel : ObservableObject
    {
        public const double MinSteelRatio = 0.0018;

        /// <summary>
        /// Lower bound for the clear gap that a corner bar needs between existing bars; the bound
        /// used is max(25 mm, db).
        /// </summary>
        public const double MinClearSpacing = 25.0;
        public const double MaxSpacingAbsolute = 450.0;
        /// <summary>
        /// Shortest corner bar piece kept, combined as max(150 mm, 10·db); for example, a 16 mm bar
        /// needs at least 160 mm.
        /// </summary>
        public const double MinSpanMm = 150.0;
        public const int ManySetsThreshold = 500;

        private const int MaxPositions = 5000;
        /// <summary>
        /// Tolerance in mm for merging bar positions that nearly coincide, and for deciding whether
        /// consecutive gaps count as the same spacing.
        /// </summary>
        private const double GroupTolerance = 1.0;
        private const double SteelDensity = 7850.0;
        private const double DistributionInset = 50.0;
        private const int SampleLines = 21;

        private LengthUnitOption _selectedUnit;
        private DiameterFormatOption _selectedDiameterFormat;
        private StressUnitOption _selectedStressUnit;
        private string _slabName;
        private SlabOutline _outline;
        private double _length;
        private double _width;
        private double _thickness;
        private double _area;
        private FootingBarDirection _primaryDirection;
        private FootingBarDirection _detectedPrimary;
        private string _detectionText;
        private double _bottomCover;
        private double _topCover;
        private double _sideCover;
        private double _interiorFactor;
        private double _exteriorFactor;
        private bool _useDevelopmentMin;
        private bool _edgesAsSupports;
        private bool _anchorInEdgeSupports;
        private double _bendFactor;
        private bool _cutAtOpenings;
        private double _openingCover;
        private bool _openingLegs;
        private double _maxBarLength;
        private double _lapDiameters;
        private double _lapLength;
        private bool _preferredSplices;
        private string _statusText;
        private bool _suspendPreview;
        private bool _concreteFromModel;
        private bool _extendX;
        private bool _extendY;

        /// <summary>
        /// A slab count always starts at 1 and the setter never lets it drop below 1.
        /// </summary>
        private int _slabCount = 1;
        private double _concreteStrength = 21.0;
        private double _steelYield = 420.0;
        private FloorBendAngleOption _bendAngle = FloorBendAngleOption.All[1];
        private FloorDetailingOption _detailingMethod = FloorDetailingOption.Get(FloorDetailingMethod.Traditional);
        private FloorCornerModeOption _cornerMode = FloorCornerModeOption.Get(FloorCornerMode.TopAndBottom);
        private FloorCornerBaseOption _cornerBase = FloorCornerBaseOption.All[0];
        /// <summary>
        /// Fraction of the chosen base span that sets the corner strip length; with 0.2 and a 4000
        /// mm span the strip is 800 mm before rounding.
        /// </summary>
        private double _cornerFactor = 0.2;
        private FloorLapOption _lapMode = FloorLapOption.All[0];
        private double _bendInteriorFactor = 1.0 / 3.0;
        private double _bendCantileverFactor = 0.25;
        private double _extendFactorX = 1.0 / 3.0;
        private double _extendFactorY = 1.0 / 3.0;
        private FloorExtendSideOption _extendSideX = FloorExtendSideOption.AllX[0];
        private FloorExtendSideOption _extendSideY = FloorExtendSideOption.AllY[0];

        private FloorPlanResult _reference;

        public FloorSlabRebarViewModel(FloorSlabKind kind, IEnumerable<RebarOption> modelBarTypes = null)
        {
            Kind = kind;
            Units = LengthUnitOption.All;
            // Each saved setting is matched by key, and a missing or unknown key falls back to the
            // default option.
            string savedUnit = UserSettings.Get("unidad");
            _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;
            DiameterFormats = DiameterFormatOption.All;
            string savedFormat = UserSettings.Get("diametro");
            _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];
            string savedStress = UserSettings.Get("esfuerzo");
            _selectedStressUnit = StressUnitOption.All.FirstOrDefault(u => u.Key == savedStress) ?? StressUnitOption.KgCm2;

            // A null list counts as empty, and bar types with zero or negative diameter are
            // dropped; the rest are sorted by diameter and then by name, so the list order is
            // stable.
            var types = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
                .Where(t => t.Diameter > 0)
                .OrderBy(t => t.Diameter)
                .ThenBy(t => t.RevitName)
                .ToList();
            // BarTypesFromModel is true only if at least one usable model type is left after
            // filtering.
            BarTypesFromModel = types.Count > 0;
            if (!BarTypesFromModel)
            {
                // Generic diameters use -1 as the type id, which keeps them apart from real model
                // types.
                types = new[] { 6.0, 8.0, 10.0, 12.0, 16.0, 20.0, 25.0 }
                    .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1L, 0.0))
                    .ToList();
            }
            BarTypes = types.AsReadOnly();

            PrimaryOptions = new[]
            {
                new FootingOuterOption(FootingBarDirection.AlongX),
                new FootingOuterOption(FootingBarDirection.AlongY)
            };
            UpdateOptionLabels();
            // The mats get this view model, and they exist before the direction labels are updated
            // and before the slab is loaded.
            BottomMat = new FloorMatConfig(this, FootingMat.Bottom);
            TopMat = new FloorMatConfig(this, FootingMat.Top);
            UpdateDirectionLabels();
            // A sample outline is loaded so that every dimension and text property has a value
            // before a real slab arrives.
            LoadSlab("Sin losa", SampleOutline(kind));
            if (!BarTypesFromModel)
            {
                // Written after the sample load, so this message is the constructor's last status
                // update.
                StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
            }
        }

        public event EventHandler PreviewChanged;

        // ------------------------------------------------------------------ tipo de losa y unidades

        public FloorSlabKind Kind { get; }

        public bool IsOneWay => Kind == FloorSlabKind.OneWay;

        public bool IsTwoWay => Kind == FloorSlabKind.TwoWay;

        public string KindName => IsOneWay ? "losa maciza en una dirección" : "losa maciza en dos direcciones";

        public string KindTitle => IsOneWay
            ? "LOSA MACIZA EN UNA DIRECCIÓN (SOLO LECTURA)"
            : "LOSA MACIZA EN DOS DIRECCIONES (SOLO LECTURA)";

        public string WindowTitle => "Armado Estructural · Armado de " + KindName;

        public IReadOnlyList<LengthUnitOption> Units { get; }

        public LengthUnitOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // A null value is ignored, and SetField returns false when the value does not
                // change, so the save and the refresh run only on a real change.
                if (value == null || !this.SetField(ref _selectedUnit, value, nameof(SelectedUnit))) return;
                UserSettings.Set("unidad", value.Key);
                RefreshDisplayTexts();
                RaisePreviewChanged();
            }
        }

        public IReadOnlyList<DiameterFormatOption> DiameterFormats { get; }

        public DiameterFormatOption SelectedDiameterFormat
        {
            get => _selectedDiameterFormat;
            set
            {
                if (value == null || !this.SetField(ref _selectedDiameterFormat, value, nameof(SelectedDiameterFormat))) return;
                UserSettings.Set("diametro", value.Key);
                UpdateOptionLabels();
                RaisePreviewChanged();
            }
        }

        public IReadOnlyList<StressUnitOption> StressUnits => StressUnitOption.All;

        public StressUnitOption SelectedStressUnit
        {
            get => _selectedStressUnit;
            set
            {
                // Only the stress texts are refreshed here; unlike the length unit, no preview
                // change is raised.
                if (value == null || !this.SetField(ref _selectedStressUnit, value, nameof(SelectedStressUnit))) return;
                UserSettings.Set("esfuerzo", value.Key);
                OnPropertyChanged(nameof(StressSymbol));
                OnPropertyChanged(nameof(ConcreteStrengthText));
                OnPropertyChanged(nameof(SteelYieldText));
            }
        }

        public string StressSymbol => SelectedStressUnit.Symbol;

        public string UnitSymbol => SelectedUnit.Symbol;

        public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);

        public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

        // ------------------------------------------------------------------ losa de referencia

        public string SlabName
        {
            get => _slabName;
            private set => this.SetField(ref _slabName, value, nameof(SlabName));
        }

        public int SlabCount
        {
            get => _slabCount;
            set
            {
                // Values below 1 are clamped, so 0 or -3 both give 1.
                if (this.SetField(ref _slabCount, Math.Max(1, value), nameof(SlabCount)))
                {
                    OnPropertyChanged(nameof(SlabCountText));
                }
            }
        }

        public string SlabCountText => SlabCount == 1
            ? "Se armará 1 losa."
            : $"Se armarán {SlabCount} losas. La vista previa muestra la primera; cada losa usa su propio contorno, " +
              "huecos y apoyos (bastones, número de barras y conjuntos se recalculan con la configuración indicada).";

        public SlabOutline Outline => _outline;

        public double Length => _length;

        public double Width => _width;

        public double Thickness => _thickness;

        public double AreaM2 => _area;

        public int OpeningCount => _outline?.Openings.Count ?? 0;

        public bool HasOpenings => OpeningCount > 0;

        public string OpeningsInfoText
        {
            get
            {
                if (OpeningCount == 0)
                    return "La losa de referencia no tiene huecos (la opción se aplica a las demás losas que sí tengan).";
                return OpeningCount == 1
                    ? "La losa de referencia tiene 1 hueco."
                    : $"La losa de referencia tiene {OpeningCount} huecos.";
            }
        }

        public string LengthText => FormatLengthWithUnit(Length);

        public string WidthText => FormatLengthWithUnit(Width);

        public string ThicknessText => FormatLengthWithUnit(Thickness);

        public string AreaText => $"{AreaM2:0.##} m²";

        public string ShapeText
        {
            get
            {
                if (_outline == null) return "—";
                string shape = _outline.IsRectangular
                    ? "Rectangular"
                    : $"Contorno poligonal ({_outline.Boundary.Count} vértices)";
                string openings = OpeningCount == 0 ? "sin huecos"
                    : OpeningCount == 1 ? "1 hueco"
                    : $"{OpeningCount} huecos";
                return shape + ", " + openings;
            }
        }

        public string SupportsText
        {
            get
            {
                if (_outline == null || !_outline.SupportsRead)
                    return "Apoyos: vista de ejemplo (sin modelo).";
                int beams = _outline.Supports.Count(s => s.Kind == SlabSupportKind.Beam);
                int walls = _outline.Supports.Count(s => s.Kind == SlabSupportKind.Wall);
                int columns = _outline.Supports.Count(s => s.Kind == SlabSupportKind.Column);
                if (beams + walls + columns == 0)
                    return "No se detectaron vigas, muros ni columnas bajo la losa.";
                var parts = new List<string>();
                if (beams > 0) parts.Add(beams == 1 ? "1 viga" : $"{beams} vigas");
                if (walls > 0) parts.Add(walls == 1 ? "1 muro" : $"{walls} muros");
                if (columns > 0) parts.Add(columns == 1 ? "1 columna" : $"{columns} columnas");
                return "Apoyos detectados: " + string.Join(", ", parts) + ".";
            }
        }

        public string SpansText
        {
            get
            {
                // A clear span of zero is shown as the direction having no supports.
                string Describe(FloorSpanInfo info) =>
                    info.MaxClearSpan > 0 ? FormatLengthWithUnit(info.MaxClearSpan) : "sin apoyos";

                var spanX = SpanInfo(FootingBarDirection.AlongX);
                var spanY = SpanInfo(FootingBarDirection.AlongY);
                return "Luz libre máx. ℓn: barras en X " + Describe(spanX) + " · barras en Y " + Describe(spanY);
            }
        }

        public void LoadSlab(string slabName, SlabOutline outline)
        {
            // A null outline is replaced by the sample outline for the slab kind, so the rest of
            // the method never sees null.
            _outline = outline ?? SampleOutline(Kind);
            SlabName = string.IsNullOrWhiteSpace(slabName) ? "Losa" : slabName;
            SlabScan.Bounds(_outline, out double minX, out double minY, out double maxX, out double maxY);
            // Values from the outline win when positive; otherwise the bounding box is used, for
            // example maxX 6000 and minX 0 give a length of 6000 mm.
            _length = _outline.LengthMm > 0 ? _outline.LengthMm : Math.Max(0.0, maxX - minX);
            _width = _outline.WidthMm > 0 ? _outline.WidthMm : Math.Max(0.0, maxY - minY);
            _thickness = _outline.ThicknessMm;
            // The net area in mm² is converted to m², for example 24,000,000 mm² gives 24 m².
            _area = _outline.AreaM2 > 0 ? _outline.AreaM2 : SlabScan.NetAreaMm2(_outline) / 1e6;
            // The previous reference plan is invalidated before the new outline is used to detect
            // the primary direction.
            InvalidateReference();
            _detectedPrimary = DetectPrimary(_outline, out string detection);
            _detectionText = detection;
            // Only the fields written here are raised by hand, because they have no setters of
            // their own.
            foreach (string name in new[]
            {
                "Outline", "Length", "Width", "Thickness", "AreaM2", "AreaText", "OpeningCount", "HasOpenings",
                "OpeningsInfoText", "ShapeText", "SupportsText", "SpansText", "DetectionText"
            })
            {
                OnPropertyChanged(name);
            }
            // The configuration is reset last, after the dimensions and the detected direction are
            // in place.
            Reset();
        }

        // ------------------------------------------------------------- refuerzo de esquina

        /// <summary>
        /// Refuerzo adicional en las esquinas convexas del contorno. Cada esquina recibe (según el modo)
        /// barras en las parrillas inferior y superior o sólo en la superior.
        /// </summary>
        private void AddCornerReinforcement(SlabOutline outline, FloorPlanResult result)
        {
            var plan = result.Plan;
            double h = outline.ThicknessMm;
            // Corner reinforcement needs a real polygon of at least three points and a positive
            // thickness; otherwise nothing is added.
            var poly = SlabScan.CleanRing(outline.Boundary);
            if (poly.Count < 3 || h <= 0) return;

            // The sign of the area gives the winding, which sets the sign that the convexity test
            // expects.
            bool ccw = SlabScan.SignedArea(poly) > 0;
            SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
            bool bothMats = CornerMode.Mode == FloorCornerMode.TopAndBottom;

            // Counts candidate bars skipped because they did not fit, across all corners, mats and
            // directions, for a single note at the end.
            int skippedTight = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var v = poly[i];
                // The modulo wraps around so that the first vertex takes the last one as its
                // previous neighbour.
                var p1 = poly[(i + poly.Count - 1) % poly.Count];
                var p2 = poly[(i + 1) % poly.Count];

                // Lados que concurren (salientes): e1 = hacia p1, e2 = hacia p2.
                double e1x = p1.X - v.X, e1y = p1.Y - v.Y;
                double e2x = p2.X - v.X, e2y = p2.Y - v.Y;
                double l1 = Math.Sqrt(e1x * e1x + e1y * e1y);
                double l2 = Math.Sqrt(e2x * e2x + e2y * e2y);
                // Edges shorter than 1 mm are skipped to avoid dividing by near-zero lengths.
                if (l1 < 1.0 || l2 < 1.0) continue;
                e1x /= l1; e1y /= l1; e2x /= l2; e2y /= l2;

                // Sólo esquinas convexas; se omiten las casi planas y las de bisectriz casi
                // alineada con un eje.
                double cross = -e1x * e2y + e1y * e2x;
                if (!(ccw ? cross > 1e-6 : cross < -1e-6)) continue;
                double dotEdges = e1x * e2x + e1y * e2y;
                // A dot product below -0.5 means the edges open wider than 120°, so nearly flat
                // vertices are skipped.
                if (dotEdges < -0.5) continue;
                double bx = e1x + e2x, by = e1y + e2y;
                double bLen = Math.Sqrt(bx * bx + by * by);
                if (bLen < 1e-6) continue;
                // Since e1 and e2 are unit vectors, their sum points into the corner's interior
                // angle. A component under 0.3 of its length means the bisector lies within about
                // 17° of an axis. A rectangle corner with edges (1,0) and (0,1) gives (1,1), which
                // passes.
                if (Math.Abs(bx) < 0.3 * bLen || Math.Abs(by) < 0.3 * bLen) continue;

                // The signs of the bisector give the directions in which the strip runs away from
                // the vertex along X and Y.
                int sx = bx > 0 ? 1 : -1;
                int sy = by > 0 ? 1 : -1;

                // Luces en ambas direcciones desde el vértice; la base es la corta o la larga según la opción.
                double shortSpan = FirstSpan(outline, v, sx, sy, true, minX, minY, maxX, maxY);
                double longSpan = FirstSpan(outline, v, sx, sy, false, minX, minY, maxX, maxY);
                double small = Math.Min(shortSpan, longSpan);
                double large = Math.Max(shortSpan, longSpan);
                // If one direction has no span, the other is used for both.
                if (small <= 0) small = large;
                double baseSpan = CornerBase.UsesLongSpan ? large : small;

                // A zero length, for example with both spans zero, gives no corner.
                double length = RoundUp(CornerFactor * baseSpan);
                if (length <= 0) continue;
                var corner = new FloorCorner
                {
                    X = v.X,
                    Y = v.Y,
                    SignX = sx,
                    SignY = sy,
                    LengthMm = length,
                    ShortSpanMm = small,
                    LongSpanMm = large
                };
                // The number is taken before bars are added, and a corner that ends with no bars
                // is not stored, so the next corner reuses that number.
                int number = result.Corners.Count + 1;

                // In top-and-bottom mode both mats get bars; otherwise only the top mat does. Each
                // mat gets layers in both X and Y.
                foreach (FootingMat mat in bothMats
                    ? new[] { FootingMat.Bottom, FootingMat.Top }
                    : new[] { FootingMat.Top })
                {
                    foreach (var dir in new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY })
                    {
                        corner.BarCount += AddCornerLayer(outline, plan, corner, number, mat, dir, h, ref skippedTight);
                    }
                }
                // Only corners that received at least one bar are recorded.
                if (corner.BarCount > 0) result.Corners.Add(corner);
            }
            if (skippedTight > 0)
            {
                plan.Notes.Add(
                    $"Refuerzo de esquina: {skippedTight} barra(s) no caben entre las barras existentes " +
                    "(separación libre < máx(25 mm, db)); se omitieron.");
            }
        }

        /// <summary>
        /// Adds the corner bars of one mat and one direction to the plan and returns how many bars
        /// it added. It increments skippedTight for each midpoint with too little clear space.
        /// </summary>
        private int AddCornerLayer(SlabOutline outline, SlabRebarPlan plan, FloorCorner corner, int number,
            FootingMat mat, FootingBarDirection direction, double h, ref int skippedTight)
        {
            FloorBarConfig bar;
            double z;
            double legLength;
            double spanSide;
            // Bottom bars take their elevation, legs and edge cover from the bottom mat
            // configuration for the same direction.
            if (mat == FootingMat.Bottom)
            {
                bar = BottomMat.Get(direction);
                z = Elevation(BottomMat, bar, h);
                legLength = LegLength(BottomMat, bar, h, null, null);
                spanSide = SideCover + bar.Diameter / 2.0;
            }
            else
            {
                var tl = TopMat.Get(direction);
                var bl = BottomMat.Get(direction);
                // Sin parrilla superior en esta dirección se toman las barras inferiores levantadas, si las hay.
                bar = tl.IsPlaced ? tl : bl.IsBentUp ? bl : tl;
                z = CornerTopElevation(direction, bar.Diameter, h);
                // Legs follow the top mat when it is placed with legs; otherwise the leg is
                // derived from the bent-up bar at this elevation.
                legLength = tl.IsPlaced && tl.HasLegs
                    ? LegLength(TopMat, tl, h, null, null)
                    : BentUpTopLeg(z, bar.Diameter);
                // When a top layer is placed, its edge nesting adds to the side offset at slab
                // edges.
                spanSide = SideCover + bar.Diameter / 2.0 + (tl.IsPlaced ? EdgeNest(TopMat, tl, h) : 0.0);
            }
            // With no bar type, for example an unplaced top layer and no bent-up bottom bar, no
            // bars are added.
            if (bar.BarType == null) return 0;
            double db = bar.Diameter;
            // The bar must fit between the bottom and top covers, with 0.01 mm of tolerance.
            if (z - db / 2 < BottomCover - 0.01 || z + db / 2 > h - TopCover + 0.01) return 0;

            bool alongX = direction == FootingBarDirection.AlongX;
            // sn and s describe the bar axis (the corner coordinate and the direction the strip
            // runs); sc and t describe the cross axis along which the bars are spaced.
            double sn = alongX ? corner.X : corner.Y;
            int s = alongX ? corner.SignX : corner.SignY;
            double sc = alongX ? corner.Y : corner.X;
            int t = alongX ? corner.SignY : corner.SignX;
            double length = corner.LengthMm;
            double stripEnd = sn + s * length;
            double posMin = Math.Min(sn, stripEnd), posMax = Math.Max(sn, stripEnd);
            double side = SideCover + db / 2.0;
            // The band across the bars starts one side cover plus half a diameter away from the
            // corner edge. For example, a corner at 0 with t > 0, length 800, cover 20 and db 12
            // gives a band of [26, 800].
            double vLo = t > 0 ? sc + side : sc - length;
            double vHi = t > 0 ? sc + length : sc - side;

            // Barras ya existentes de esta dirección que se cruzan con la trama, en la MISMA capa.
            var existing = new List<double>();
            foreach (var set in plan.BarSets)
            {
                if (set.Direction != direction) continue;
                if (set.BarEndMm < posMin || set.BarStartMm > posMax) continue;
                // Two bars are treated as being in the same layer when their elevations, or any
                // point of an existing bar's profile, differ by less than half the sum of their
                // diameters.
                double touch = (set.DiameterMm + db) / 2.0;
                bool sameLayer = Math.Abs(set.ElevationMm - z) < touch ||
                                 (set.Profile != null && set.Profile.Any(pt => Math.Abs(pt.Y - z) < touch));
                if (!sameLayer) continue;
                for (int k = 0; k < set.Count; k++)
                {
                    double pos = set.FirstPositionMm + k * set.SpacingMm;
                    // Positions up to 900 mm outside the band are kept, so that bars just beyond
                    // it can still bound a midpoint at the band edge.
                    if (pos < vLo - 900 || pos > vHi + 900) continue;
                    existing.Add(pos);
                }
            }
            existing.Sort();
            // After sorting, positions within GroupTolerance of the previous kept one are dropped,
            // so overlapping sets count once.
            var dedup = new List<double>();
            foreach (double pos in existing)
            {
                if (dedup.Count == 0 || pos - dedup[dedup.Count - 1] > GroupTolerance) dedup.Add(pos);
            }

            // Centros de la nueva trama: a media distancia entre barras existentes, dentro de la banda.
            double limpLibre = Math.Max(MinClearSpacing, db);
            var centers = new List<double>();
            // Midpoint placement is used only when at least one existing bar falls inside the band
            // and there are at least two positions to pair.
            bool dentro = dedup.Count(p => p >= vLo && p <= vHi) >= 1;
            if (dentro && dedup.Count >= 2)
            {
                for (int k = 0; k + 1 < dedup.Count; k++)
                {
                    double center = (dedup[k] + dedup[k + 1]) / 2.0;
                    if (center < vLo - 0.5 || center > vHi + 0.5) continue;
                    // The clear gap is half the spacing minus db. With existing bars at 0 and 200
                    // and db 12, the new bar goes at 100 with 88 mm of clearance. Bars at 0 and 70
                    // leave 23 mm, which is below 25 and so is skipped.
                    double libre = (dedup[k + 1] - dedup[k]) / 2.0 - db;   // libre hasta cada barra vecina
                    if (libre < limpLibre - 0.01) { skippedTight++; continue; }
                    centers.Add(center);
                }
            }
            else if (bar.Spacing > 0 && vHi - vLo > 0.5)
            {
                var run = MakeRun(vLo, vHi, bar.Spacing);  // sin barras existentes en la banda: a paso fijo
                for (int k = 0; k < run.Count; k++) centers.Add(run.First + k * run.Spacing);
            }
            // With no candidate positions, this mat and direction add nothing.
            if (centers.Count == 0) return 0;

            // Bordes del contorno (y de los huecos si se cortan las barras en ellos).
            var edges = SlabScan.BuildEdges(outline, alongX, CutAtOpenings);
            double openCover = OpeningCover + db / 2.0;
            // probe, the midpoint of the strip, picks which span along each line is the one being
            // reinforced.
            double minLen = Math.Max(MinSpanMm, 10.0 * db);
            double probe = sn + s * length / 2.0;   // el tramo que contiene la mitad de la franja de esquina
            bool openingLegsOn = CutAtOpenings && OpeningLegs;

            var pieces = new List<(double pos, FloorPiece piece)>();
            foreach (double q in centers)
            {
                // The spans along the line at q have the side and opening covers taken off; a line
                // with no span containing the probe gets no bar.
                var spans = SlabScan.Spans(edges, q, spanSide, openCover);
                int hit = spans.FindIndex(r => r.Start <= probe && probe <= r.End);
                if (hit < 0) continue;
                var host = spans[hit];
                // The uncovered inside interval containing the probe gives the raw ends that are
                // used to find the supports crossing this bar.
                var cantilevers = SlabScan.InsideIntervals(edges, q);
                int ci = cantilevers.FindIndex(r => r.Start <= probe && probe <= r.End);
                double rawStart = ci >= 0 ? cantilevers[ci].Start : host.Start;
                double rawEnd = ci >= 0 ? cantilevers[ci].End : host.End;
                // Supports are kept if they overlap the raw interval with 10 mm of slack.
                var supports = SupportIntervals(outline, alongX, q)
                    .Where(c => c.B >= rawStart - 10.0 && c.A <= rawEnd + 10.0).ToList();

                // La trama sólo cubre la parte de los tramos que cae dentro del rectángulo de refuerzo.
                double bStart = s > 0 ? host.Start : Math.Max(posMin, host.Start);
                double bEnd = s > 0 ? Math.Min(posMax, host.End) : host.End;
                // Anchoring moves only the end at the corner's edge (the start when s > 0, the end
                // otherwise); the end inside the slab stays at the strip limit.
                if (AnchorInEdgeSupports && supports.Count > 0)
                {
                    if (s > 0) bStart = AnchorStart(bStart, host.StartOnOpening, rawStart, supports, spanSide);
                    else bEnd = AnchorEnd(bEnd, host.EndOnOpening, rawEnd, supports, spanSide);
                }
                // Pieces shorter than max(MinSpanMm, 10·db) are dropped.
                if (bEnd - bStart < minLen) continue;

                // The end at the corner's edge is always bent. The inner end is bent only when it
                // reaches the span end, within 0.5 mm.
                bool bentStart = s > 0 || bStart <= host.Start + 0.5;
                bool bentEnd = s < 0 || bEnd >= host.End - 0.5;
                // A bent end gets a leg, except at an opening, where it gets one only when bars
                // are both cut at openings and given legs there.
                double legStart = bentStart ? (host.StartOnOpening ? (openingLegsOn ? legLength : 0.0) : legLength) : 0.0;
                double legEnd = bentEnd ? (host.EndOnOpening ? (openingLegsOn ? legLength : 0.0) : legLength) : 0.0;
                pieces.Add((q, new FloorPiece { Start = bStart, End = bEnd, StartLeg = legStart, EndLeg = legEnd }));
            }

            string description = $"Esquina {number} · {(mat == FootingMat.Bottom ? "parrilla inferior" : "parrilla superior")} · " +
                                 $"barras en {(alongX ? "X" : "Y")}";
            // Runs of consecutive pieces with the same geometry and a steady gap become one bar
            // set. Positions 100, 300, 500 and 800 give a set of 3 at 200 mm spacing plus a single
            // bar at 800.
            int added = 0;
            int k0 = 0;
            while (k0 < pieces.Count)
            {
                int k1 = k0;
                double step = 0;
                while (k1 + 1 < pieces.Count && pieces[k1 + 1].piece.SameAs(pieces[k0].piece))
                {
                    double gap = pieces[k1 + 1].pos - pieces[k1].pos;
                    // The first gap sets the step; any later gap that differs by more than
                    // GroupTolerance ends the run.
                    if (k1 > k0 && Math.Abs(gap - step) > GroupTolerance) break;
                    step = gap;
                    k1++;
                }

                var p = pieces[k0].piece;
                // A single bar is stored with a spacing of 0.
                int count = k1 - k0 + 1;
                plan.BarSets.Add(new SlabBarSet
                {
                    Description = description,
                    Mat = mat,
                    Direction = direction,
                    Role = SlabBarRole.Corner,
                    BarTypeId = bar.BarType.TypeId,
                    DiameterMm = db,
                    ElevationMm = z,
                    BarStartMm = p.Start,
                    BarEndMm = p.End,
                    StartLegMm = p.StartLeg,
                    EndLegMm = p.EndLeg,
                    FirstPositionMm = pieces[k0].pos,
                    Count = count,
                    SpacingMm = count > 1 ? step : 0.0
                });
                added += count;
                k0 = k1 + 1;
            }
            return added;
        }

        /// <summary>Luz desde el vértice en la dirección indicada, medida en una línea desplazada hacia el interior.</summary>
        private static double FirstSpan(SlabOutline outline, SlabPoint p, int sx, int sy, bool alongX,
            double minX, double minY, double maxX, double maxY)
        {
            // The scan line is moved into the slab by a quarter of the bounding-box extent across
            // the bars, capped at 1000 mm. For example, a 3000 mm extent gives 750 mm.
            double span = alongX ? maxY - minY : maxX - minX;
            double step = Math.Min(1000.0, 0.25 * span);
            double sc = alongX ? p.Y + sy * step : p.X + sx * step;
            double u0 = alongX ? p.X : p.Y;
            int su = alongX ? sx : sy;
            // Openings are not cut here, so the span is measured across the full outline.
            var intervals = SlabScan.InsideIntervals(SlabScan.BuildEdges(outline, alongX, false), sc);
            if (intervals.Count == 0) return 0;
            // The interval chosen is the one whose near end, in the walking direction, is closest
            // to the vertex coordinate.
            var host = intervals.OrderBy(r => Math.Abs((su > 0 ? r.Start : r.End) - u0)).First();
            var supports = SupportIntervals(outline, alongX, sc)
                .Where(c => c.B >= host.Start - 10.0 && c.A <= host.End + 10.0)
                .Select(c => (c.A + c.B) / 2.0).ToList();
            // When walking toward decreasing coordinates the list is reversed, so the first
            // entries are taken from that side.
            if (su < 0) supports.Reverse();
            // With two or more supports, the span is the distance between the first two support
            // centres.
            if (supports.Count >= 2) return Math.Abs(supports[1] - supports[0]);
            double dStart = su > 0 ? host.Start : host.End;
            double dEnd = su > 0 ? host.End : host.Start;
            // With one support, the longer of its distances to the two interval ends is used; with
            // none, the whole interval is used. For example, the interval [0, 6000] with a support
            // at 2500 gives 3500.
            return supports.Count == 1
                ? Math.Max(Math.Abs(dEnd - supports[0]), Math.Abs(supports[0] - dStart))
                : host.End - host.Start;
        }

        /// <summary>
        /// Eje de una barra de esquina de la parrilla superior: bajo el recubrimiento superior y, si su
        /// dirección no es la de la capa exterior, también bajo esa capa.
        /// </summary>
        private double CornerTopElevation(FootingBarDirection direction, double db, double h)
        {
            // The outer layer of the top mat lies directly under the top cover; the other
            // direction sits beneath it.
            var outer = TopMat.OuterConfig;
            bool outerMasks = outer.Direction == direction;
            // The diameter of the outer-direction layer gives the offset, and the outer config's
            // diameter is used when that diameter is not positive.
            double innerDiameter = TopLayerDiameter(outer.Direction);
            if (innerDiameter <= 0) innerDiameter = outer.Diameter;
            // For example, h = 200, cover 25, an outer layer of 12 mm and a 10 mm bar in the other
            // direction give 200 − 25 − 12 − 5 = 158 mm.
            return h - TopCover - (outerMasks ? 0.0 : innerDiameter) - db / 2.0;
        }
    }
}
