/*
 * Edits the reinforcement settings of a foundation slab: covers, opening handling, splices and two
 * mats (bottom and top), each with X and Y bar directions, and turns them into bar sets without
 * touching Revit. Every input setter invalidates a lazily computed reference result and, unless
 * preview is suspended, refreshes the per-direction results and the summary texts and raises
 * PreviewChanged. ComputePlan walks the active mats, and for each direction it derives elevation,
 * hook length and bar positions. It then cuts every bar line into spans, splits long spans into
 * lapped pieces, and groups identical pieces into sets. Validate, WarningsText, RatioText and
 * TotalsText all read that same reference result; the last inputs are saved to and restored from a
 * JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// View model for the foundation-slab reinforcement: 4 bar directions (bottom X/Y mats and
    /// top X/Y mats), each with bar type, spacing or count, and end-leg behaviour, shared
    /// cover/opening/splice options, a per-slab layout computation, a preview plan, the
    /// minimum-steel ratio report and the "last configuration" persistence.
    /// </summary>
    public class SlabRebarViewModel : ObservableObject
    {
        #region Model rules

        /// <summary>Minimum reinforcement ratio per direction (As,mín = 0.0018·h per metre strip).</summary>
        public const double MinSteelRatio = 0.0018;

        /// <summary>Minimum horizontal clear spacing between bars (max of 25 mm and db is used).</summary>
        public const double MinClearSpacing = 25.0;

        /// <summary>Maximum recommended spacing of the bars: min(3·h, 450 mm).</summary>
        public const double MaxSpacingAbsolute = 450.0;

        /// <summary>Shortest bar span that is placed (together with 10·db); shorter spans are skipped.</summary>
        public const double MinSpanMm = 150.0;

        /// <summary>Above this number of bar sets per slab a note warns that the creation may be slow.</summary>
        public const int ManySetsThreshold = 500;

        /// <summary>Safety cap for the number of bar positions per direction.</summary>
        private const int MaxPositions = 5000;

        /// <summary>Distance below which two bar pieces are considered the same piece (mm).</summary>
        private const double GroupTolerance = 1.0;

        /// <summary>Steel density for the kg estimate: 7850 kg/m³ = 7.85e-6 kg/mm³.</summary>
        private const double SteelDensity = 7850.0;

        #endregion

        #region State

        private LengthUnitOption _selectedUnit;
        private DiameterFormatOption _selectedDiameterFormat;
        private string _slabName;
        private SlabOutline _outline;
        private double _length;
        private double _width;
        private double _thickness;
        private double _area;
        private double _bottomCover;
        private double _sideCover;
        private double _topCover;
        private bool _cutAtOpenings;
        private double _openingCover;
        private bool _openingLegs;
        private double _maxBarLength;
        private double _lapDiameters;
        private double _lapLength;
        private bool _staggerSplices;
        private string _statusText;
        /// <summary>
        /// While true, setters still invalidate the reference result but skip the preview refresh,
        /// so Reset and the restore of the last configuration can change many inputs and refresh
        /// only once at the end.
        /// </summary>
        private bool _suspendPreview;
        /// <summary>
        /// Initialised here so LapMode is never null before Reset runs; IsLapInDiameters and
        /// IsLapLength read it without a null check.
        /// </summary>
        private SlabLapOption _lapMode = SlabLapOption.All[0];

        /// <summary>Reference layouts of the reference slab (recomputed lazily when the inputs change).</summary>
        private SlabPlanResult _reference;

        #endregion

        #region Construction

        /// <summary>
        /// Construction order matters: BarTypes and their labels must exist before the mats are
        /// built, and both mats must exist before LoadSlab, because LoadSlab calls Reset, which
        /// configures every direction through ClosestBarType.
        /// </summary>
        public SlabRebarViewModel(IEnumerable<RebarOption> modelBarTypes = null)
        {
            // 1) Defaults: saved unit and diameter format, bar types from the Revit model.
            Units = LengthUnitOption.All;
            // An unknown or missing saved key falls back to millimetres, so _selectedUnit is never
            // null.
            string savedUnit = UserSettings.Get("unidad");
            _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;

            DiameterFormats = DiameterFormatOption.All;
            string savedFormat = UserSettings.Get("diametro");
            _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

            // Types with a zero or negative diameter are dropped, and the rest are sorted by
            // diameter and then by name. Because of this order, ClosestBarType resolves a tie
            // towards the smaller diameter.
            List<RebarOption> types = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
                .Where(t => t.Diameter > 0)
                .OrderBy(t => t.Diameter)
                .ThenBy(t => t.RevitName)
                .ToList();
            // The flag records whether real model types were found. Validate later refuses to
            // create rebar when it is false, even though generic diameters are listed for sizing.
            BarTypesFromModel = types.Count > 0;
            if (!BarTypesFromModel)
            {
                // No Revit bar types: allow sizing the bars but warn (Revit rebar needs a RebarBarType).
                types = new[] { 8.0, 10.0, 12.0, 16.0, 20.0, 25.0, 32.0 }
                    .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1, 0))
                    .ToList();
            }
            // BarTypes is never empty after this line, because the generic list replaces an empty
            // result. ClosestBarType relies on that when it calls First().
            BarTypes = types.AsReadOnly();

            // Runs before the mats exist; it only rewrites the Label of each option, so it does
            // not depend on the mats.
            UpdateOptionLabels();

            // 2) The two parallel mats (bottom and top) with their four bar directions.
            BottomMat = new SlabMatConfig(this, FootingMat.Bottom);
            TopMat = new SlabMatConfig(this, FootingMat.Top);
            // The titles are the same for both mats. X bars are described as parallel to the long
            // side L and Y bars as parallel to the short side B.
            UpdateDirectionLabels();

            // 3) Reference slab (refreshed every time the pick tool returns another one) and the
            //    default configuration (outer = main = longitudinal direction).
            LoadSlab("Sin losa", SampleOutline(10000, 8000, 800));

            // Set after LoadSlab because Reset overwrites StatusText with its own ready message.
            if (!BarTypesFromModel)
                StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
        }

        /// <summary>Raised when the preview must be redrawn.</summary>
        public event EventHandler PreviewChanged;

        #endregion

        #region Header and options

        public IReadOnlyList<LengthUnitOption> Units { get; }

        public LengthUnitOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // A null value is ignored, and an unchanged value returns before the setting is
                // stored. After a change, all length texts are re-read in the new unit and the
                // preview is rebuilt.
                if (value == null || !SetField(ref _selectedUnit, value)) return;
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
                if (value == null || !SetField(ref _selectedDiameterFormat, value)) return;
                UserSettings.Set("diametro", value.Key);
                // Relabels the bar options so combo boxes show diameters in the new format; the
                // geometry itself does not change.
                UpdateOptionLabels();
                RaisePreviewChanged();
            }
        }

        public string UnitSymbol => SelectedUnit.Symbol;

        /// <summary>Formats a length (mm) with the selected unit, without the unit symbol (for fields).</summary>
        public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);

        public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

        public string WindowTitle => "Armado Estructural · Armado de losa de cimentación";

        #endregion

        #region Slab data

        public string SlabName
        {
            get => _slabName;
            private set => SetField(ref _slabName, value);
        }

        private int _slabCount = 1;

        /// <summary>Number of slabs that the selection query found (only the first one is previewed).</summary>
        public int SlabCount
        {
            get => _slabCount;
            // Values below 1 are clamped to 1, so SlabCountText never reports zero slabs.
            set { if (SetField(ref _slabCount, Math.Max(1, value))) OnPropertyChanged(nameof(SlabCountText)); }
        }

        public string SlabCountText => SlabCount == 1
            ? "Se armará 1 losa."
            : $"Se armarán {SlabCount} losas. La vista previa muestra la primera; cada losa usa su propio "
              + "contorno y huecos (el número de barras y los conjuntos se recalculan con la configuración indicada).";

        /// <summary>Slab outline of the reference slab (perimeter + openings), in local millimetres.</summary>
        public SlabOutline Outline => _outline;

        public double Length => _length;

        public double Width => _width;

        public double Thickness => _thickness;

        public double AreaM2 => _area;

        public int OpeningCount => _outline?.Openings.Count ?? 0;

        public bool HasOpenings => OpeningCount > 0;

        public string OpeningsInfoText => OpeningCount == 0
            ? "La losa de referencia no tiene huecos (la opción se aplica a las demás losas que sí tengan)."
            : OpeningCount == 1 ? "La losa de referencia tiene 1 hueco." : $"La losa de referencia tiene {OpeningCount} huecos.";

        public string LengthText => FormatLengthWithUnit(Length);

        public string WidthText => FormatLengthWithUnit(Width);

        public string ThicknessText => FormatLengthWithUnit(Thickness);

        public string AreaText => $"{AreaM2:0.##} m²";

        public string DimensionsText => $"{FormatLength(Length)} × {FormatLength(Width)} {UnitSymbol} (envolvente) · h = {FormatLengthWithUnit(Thickness)}";

        public string ShapeText
        {
            get
            {
                if (_outline == null) return "—";
                string shape = _outline.IsRectangular ? "Rectangular" : $"Contorno poligonal ({_outline.Boundary.Count} vértices)";
                string holes = OpeningCount == 0 ? "sin huecos" : OpeningCount == 1 ? "1 hueco" : $"{OpeningCount} huecos";
                return shape + ", " + holes;
            }
        }

        /// <summary>Loads a new reference slab (or a sample one when the outline is missing) and resets the settings.</summary>
        public void LoadSlab(string slabName, SlabOutline outline)
        {
            // A null outline is replaced by a 10000 × 8000 mm sample with h = 800 mm, so later
            // code can read _outline without null checks. A blank name becomes a generic slab
            // name.
            _outline = outline ?? SampleOutline(10000, 8000, 800);
            SlabName = string.IsNullOrWhiteSpace(slabName) ? "Losa de cimentación" : slabName;
            SlabScan.Bounds(_outline, out double minX, out double minY, out double maxX, out double maxY);
            // Recorded dimensions win when they are positive; otherwise the bounding box is used.
            // For example, a boundary from (0,0) to (10000,8000) with no LengthMm gives L = 10000
            // and B = 8000.
            _length = _outline.LengthMm > 0 ? _outline.LengthMm : Math.Max(0, maxX - minX);
            _width = _outline.WidthMm > 0 ? _outline.WidthMm : Math.Max(0, maxY - minY);
            _thickness = _outline.ThicknessMm;
            _area = _outline.AreaM2 > 0 ? _outline.AreaM2 : SlabScan.NetAreaMm2(_outline) / 1e6;
            OnPropertyChanged(nameof(Outline));
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Thickness));
            OnPropertyChanged(nameof(AreaM2));
            OnPropertyChanged(nameof(AreaText));
            OnPropertyChanged(nameof(OpeningCount));
            OnPropertyChanged(nameof(HasOpenings));
            OnPropertyChanged(nameof(OpeningsInfoText));
            OnPropertyChanged(nameof(ShapeText));
            // Reset replaces all user settings with the defaults and chooses the outer layer from
            // the new L and B. Loading a slab therefore discards earlier edits unless the last
            // configuration is restored afterwards.
            Reset();
        }

        /// <summary>
        /// An axis-aligned rectangle with its corner at the origin, no openings, and an area in m²
        /// taken from length × width.
        /// </summary>
        private static SlabOutline SampleOutline(double length, double width, double thickness) => new SlabOutline
        {
            ThicknessMm = thickness,
            LengthMm = length,
            WidthMm = width,
            AreaM2 = length * width / 1e6,
            IsRectangular = true,
            Boundary =
            {
                new SlabPoint(0, 0),
                new SlabPoint(length, 0),
                new SlabPoint(length, width),
                new SlabPoint(0, width)
            }
        };

        #endregion

        #region Covers, openings and splices

        public double BottomCover
        {
            get => _bottomCover;
            // SetAndRefresh triggers OnConfigChanged only when SetField reports a change, so
            // writing the same cover twice does not recompute anything.
            private set => SetAndRefresh(ref _bottomCover, value);
        }

        public string BottomCoverText
        {
            get => FormatLength(BottomCover);
            // The text is parsed in the selected unit and stored in millimetres. Invalid text
            // leaves the value unchanged and only sets StatusText.
            set => ParseLength(value, mm => BottomCover = mm, "recubrimiento inferior");
        }

        public double SideCover
        {
            get => _sideCover;
            private set => SetAndRefresh(ref _sideCover, value);
        }

        public string SideCoverText
        {
            get => FormatLength(SideCover);
            set => ParseLength(value, mm => SideCover = mm, "recubrimiento lateral");
        }

        public double TopCover
        {
            get => _topCover;
            private set => SetAndRefresh(ref _topCover, value);
        }

        public string TopCoverText
        {
            get => FormatLength(TopCover);
            set => ParseLength(value, mm => TopCover = mm, "recubrimiento superior");
        }

        public bool CutAtOpenings
        {
            get => _cutAtOpenings;
            set => SetAndRefresh(ref _cutAtOpenings, value);
        }

        public double OpeningCover
        {
            get => _openingCover;
            private set => SetAndRefresh(ref _openingCover, value);
        }

        public string OpeningCoverText
        {
            get => FormatLength(OpeningCover);
            set => ParseLength(value, mm => OpeningCover = mm, "recubrimiento en huecos");
        }

        public bool OpeningLegs
        {
            get => _openingLegs;
            set => SetAndRefresh(ref _openingLegs, value);
        }

        public double MaxBarLength
        {
            get => _maxBarLength;
            private set => SetAndRefresh(ref _maxBarLength, value);
        }

        public string MaxBarLengthText
        {
            get => FormatLength(MaxBarLength);
            set => ParseLength(value, mm => MaxBarLength = mm, "longitud máxima de barra");
        }

        public IReadOnlyList<SlabLapOption> LapModes => SlabLapOption.All;

        public SlabLapOption LapMode
        {
            get => _lapMode;
            set
            {
                // A mode change also re-raises the two visibility flags used to show either the
                // diameters field or the fixed-length field.
                if (value == null || !SetField(ref _lapMode, value)) return;
                OnPropertyChanged(nameof(IsLapInDiameters));
                OnPropertyChanged(nameof(IsLapLength));
                OnConfigChanged();
            }
        }

        public bool IsLapInDiameters => LapMode.Mode == SlabLapMode.Diameters;

        public bool IsLapLength => LapMode.Mode == SlabLapMode.Length;

        public double LapDiameters
        {
            get => _lapDiameters;
            private set => SetAndRefresh(ref _lapDiameters, value);
        }

        public string LapDiametersText
        {
            get => LapDiameters.ToString("0.#", CultureInfo.InvariantCulture);
            set
            {
                // A comma is accepted as the decimal separator by turning it into a point before
                // an invariant-culture parse, so "40,5" and "40.5" both give 40.5 diameters.
                if (double.TryParse((value ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double diameters))
                {
                    LapDiameters = diameters;
                    return;
                }
                StatusText = "Valor no válido para el número de diámetros del empalme.";
            }
        }

        public double LapLength
        {
            get => _lapLength;
            private set => SetAndRefresh(ref _lapLength, value);
        }

        public string LapLengthText
        {
            get => FormatLength(LapLength);
            set => ParseLength(value, mm => LapLength = mm, "longitud de empalme");
        }

        public bool StaggerSplices
        {
            get => _staggerSplices;
            set => SetAndRefresh(ref _staggerSplices, value);
        }

        /// <summary>Lap length (mm) of a bar of the given diameter: n·db or a fixed length.</summary>
        public double LapLengthFor(double diameterMm) => IsLapInDiameters ? LapDiameters * diameterMm : LapLength;

        public string LapPreviewText
        {
            get
            {
                if (BottomMat == null) return string.Empty;
                // Lists each distinct diameter of the active mats once, in ascending order. For
                // example, Ø16 and Ø12 with 40 diameters give "Ø12 → 480 mm · Ø16 → 640 mm".
                IEnumerable<double> diameters = ActiveMats
                    .SelectMany(m => new[] { m.X.Diameter, m.Y.Diameter })
                    .Distinct()
                    .OrderBy(d => d);
                return "Solape resultante: " + string.Join(" · ",
                    diameters.Select(d => $"Ø{d:0.#} → {FormatLengthWithUnit(LapLengthFor(d))}"));
            }
        }

        #endregion

        #region Options

        public IReadOnlyList<RebarOption> BarTypes { get; }

        public bool BarTypesFromModel { get; }

        #endregion

        #region Mats and directions

        /// <summary>The bottom mat.</summary>
        public SlabMatConfig BottomMat { get; }

        /// <summary>The top mat.</summary>
        public SlabMatConfig TopMat { get; }

        /// <summary>The mats used: both when the top mat is enabled, otherwise only the bottom one.</summary>
        public IEnumerable<SlabMatConfig> ActiveMats
            => TopMat.IsEnabled ? new[] { BottomMat, TopMat } : new[] { BottomMat };

        #endregion

        #region Status

        public string StatusText
        {
            get => _statusText;
            set => SetField(ref _statusText, value);
        }

        /// <summary>
        /// Restores the default inputs: covers 75/75/50 mm, cut at openings with legs and 50 mm
        /// cover, 12 m bars, 40·db staggered laps, Ø16 bottom and Ø12 top at 200 mm with automatic
        /// legs. The preview is suspended so all of these changes produce a single recomputation.
        /// </summary>
        public void Reset()
        {
            _suspendPreview = true;
            try
            {
                BottomCover = 75.0;
                SideCover = 75.0;
                TopCover = 50.0;
                CutAtOpenings = true;
                OpeningCover = 50.0;
                OpeningLegs = true;
                MaxBarLength = 12000.0;
                LapMode = SlabLapOption.Get(SlabLapMode.Diameters);
                LapDiameters = 40.0;
                LapLength = 600.0;
                StaggerSplices = true;

                // Outer bars along L (the long side), inner along B; spacing 200 mm automatic for both.
                FootingBarDirection outer = Length >= Width ? FootingBarDirection.AlongX : FootingBarDirection.AlongY;
                // The bottom mat is filled before TopMat.IsEnabled is set. The outer direction
                // follows the longer plan side, so L ≥ B puts X bars in the outer layer.
                Configure(BottomMat.X, 16, 200, FootingLegMode.Auto);
                Configure(BottomMat.Y, 16, 200, FootingLegMode.Auto);
                BottomMat.SetOuter(outer);
                Configure(TopMat.X, 12, 200, FootingLegMode.Auto);
                Configure(TopMat.Y, 12, 200, FootingLegMode.Auto);
                TopMat.SetOuter(outer);
                TopMat.IsEnabled = true;
            }
            finally
            {
                _suspendPreview = false;
            }
            // Runs after the finally block, so the texts and preview are rebuilt once with
            // _suspendPreview already false, even if one of the setters above threw.
            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Listo. Revisa las parrillas y pulsa «Crear armado».";
        }

        /// <summary>
        /// Applies one direction's defaults: spacing mode with the given maximum spacing, a
        /// fallback count of 20 bars, and a manual leg of 300 mm that is used only if the leg mode
        /// is switched to manual.
        /// </summary>
        private void Configure(SlabBarDirectionConfig config, double diameter, double spacing, FootingLegMode legs)
        {
            // Picks the listed type whose diameter is nearest to the requested one. With only Ø12
            // and Ø20 available, a request for 16 mm ties and gives Ø12 because the list is sorted
            // ascending.
            config.BarType = ClosestBarType(diameter);
            config.SpacingMode = FootingSpacingOption.Get(FootingSpacingMode.MaxSpacing);
            config.Spacing = spacing;
            config.Count = 20;
            config.LegMode = SlabLegOption.Get(legs);
            config.ManualLeg = 300;
        }

        #endregion

        #region Changes and preview

        /// <summary>Called by the per-direction sub-view models when any of their properties changes.</summary>
        internal void OnConfigChanged()
        {
            // The reference is invalidated even while preview is suspended, so a later read of
            // ReferencePlan never sees results from older inputs.
            InvalidateReference();
            if (_suspendPreview) return;
            RaisePreviewChanged();
        }

        /// <summary>Parses a length in the selected unit into mm and applies it; reports invalid text.</summary>
        internal void ParseLength(string text, Action<double> apply, string fieldName)
        {
            // The conversion and its rules belong to the selected unit option. This method only
            // routes the result to the setter or reports the named field.
            if (SelectedUnit.TryParseToMm(text, out double mm)) apply(mm);
            else StatusText = $"Valor no válido para {fieldName}.";
        }

        private void UpdateDirectionLabels()
        {
            foreach (SlabMatConfig mat in new[] { BottomMat, TopMat })
            {
                mat.X.Title = "BARRAS EN X (PARALELAS AL LARGO L)";
                mat.X.ShortName = "barras en X";
                mat.Y.Title = "BARRAS EN Y (PARALELAS AL ANCHO B)";
                mat.Y.ShortName = "barras en Y";
                mat.UpdateLabels("barras en X", "barras en Y");
            }
        }

        private void UpdateOptionLabels()
        {
            DiameterFormatOption format = SelectedDiameterFormat;
            List<(RebarOption Option, string Text)> formatted = BarTypes
                .Select(o => (Option: o, Text: format.FormatDiameter(o.Diameter, o.RevitName)))
                .ToList();
            foreach (IGrouping<string, (RebarOption Option, string Text)> byText in formatted.GroupBy(x => x.Text))
            {
                // Options are grouped by the text produced in the current diameter format. When
                // two model types format to the same text (for example two Ø16 types), the Revit
                // name is appended to tell them apart, unless the text already is that name.
                bool ambiguous = byText.Count() > 1;
                foreach ((RebarOption option, string text) in byText)
                    option.Label = ambiguous && text != option.RevitName ? $"{text} ({option.RevitName})" : text;
            }
        }

        /// <summary>
        /// Never throws on an empty list here, because the constructor always fills BarTypes with
        /// at least the generic diameters.
        /// </summary>
        private RebarOption ClosestBarType(double diameterMm)
            => BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();

        internal string DescribeBar(RebarOption option)
        {
            if (option == null) return "—";
            // Shows the Revit type name only when the label differs from it, so a name-only format
            // is not repeated.
            return option.Label == option.RevitName ? option.Label : $"{option.Label} (tipo Revit «{option.RevitName}»)";
        }

        private void RefreshDisplayTexts()
        {
            // Texts depend on the unit, and note texts in the cached result contain formatted
            // lengths, so the reference is dropped before the text properties are re-raised.
            InvalidateReference();
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(BottomCoverText));
            OnPropertyChanged(nameof(SideCoverText));
            OnPropertyChanged(nameof(TopCoverText));
            OnPropertyChanged(nameof(OpeningCoverText));
            OnPropertyChanged(nameof(MaxBarLengthText));
            OnPropertyChanged(nameof(LapDiametersText));
            OnPropertyChanged(nameof(LapLengthText));
            OnPropertyChanged(nameof(LengthText));
            OnPropertyChanged(nameof(WidthText));
            OnPropertyChanged(nameof(ThicknessText));
            OnPropertyChanged(nameof(DimensionsText));

            foreach (SlabMatConfig mat in new[] { BottomMat, TopMat })
            {
                mat.X.RefreshTexts();
                mat.Y.RefreshTexts();
            }
        }

        /// <summary>
        /// Common path for setters whose change alters the layout: SetField first, then the
        /// recompute and preview path only when the value really changed.
        /// </summary>
        private bool SetAndRefresh<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!SetField(ref field, value, propertyName)) return false;
            OnConfigChanged();
            return true;
        }

        /// <summary>Fires PreviewChanged so the window redraws the layout.</summary>
        private void RaisePreviewChanged()
        {
            // The guard prevents calls made during construction from touching mats that do not
            // exist yet. Without it, the constructor's first notifications would fail on null
            // mats.
            if (BottomMat == null) return; // during construction, before mats exist
            // Each direction's RefreshResult reads the reference afterwards, so the first one to
            // run recomputes the layout and the others reuse it.
            InvalidateReference();
            foreach (SlabMatConfig mat in new[] { BottomMat, TopMat })
            {
                mat.X.RefreshResult();
                mat.Y.RefreshResult();
            }
            OnPropertyChanged(nameof(LapPreviewText));
            OnPropertyChanged(nameof(RatioText));
            OnPropertyChanged(nameof(WarningsText));
            OnPropertyChanged(nameof(TotalsText));
            PreviewChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Plan computation

        /// <summary>
        /// Builds the plan of a slab with the current settings. The plan may be invalid (the
        /// reasons appear in plan.Notes). No Revit access.
        /// </summary>
        public SlabRebarPlan BuildPlan(SlabOutline outline) => ComputePlan(outline).Plan;

        /// <summary>The plan of the reference slab (drawing and detail area).</summary>
        public SlabRebarPlan ReferencePlan => Reference.Plan;

        /// <summary>The computed layout of one direction in the reference slab, or null.</summary>
        public SlabDirectionLayout ReferenceLayout(SlabBarDirectionConfig dir)
            => dir != null && Reference.Layouts.TryGetValue(dir, out SlabDirectionLayout layout) ? layout : null;

        /// <summary>Layouts of every direction and the plan of one slab.</summary>
        private sealed class SlabPlanResult
        {
            /// <summary>
            /// Keyed by the direction config instance, so lookups from ReferenceLayout need the
            /// same object that ComputePlan iterated.
            /// </summary>
            public Dictionary<SlabBarDirectionConfig, SlabDirectionLayout> Layouts { get; } = new Dictionary<SlabBarDirectionConfig, SlabDirectionLayout>();

            public SlabRebarPlan Plan { get; set; }
        }

        /// <summary>
        /// Computes the reference slab's result on first access after any invalidation and keeps it
        /// until the next InvalidateReference.
        /// </summary>
        private SlabPlanResult Reference => _reference ?? (_reference = ComputePlan(_outline));

        internal void InvalidateReference() => _reference = null;

        /// <summary>
        /// Always returns a result with a plan, even for bad input. In that case Layouts stays
        /// empty, so ReferenceLayout returns null for every direction and Validate reports that
        /// nothing fits.
        /// </summary>
        private SlabPlanResult ComputePlan(SlabOutline outline)
        {
            var result = new SlabPlanResult { Plan = new SlabRebarPlan { Outline = outline, ThicknessMm = outline?.ThicknessMm ?? 0 } };
            SlabRebarPlan plan = result.Plan;

            // At least three distinct boundary vertices and a positive thickness are required
            // before any geometry is computed.
            if (outline == null || SlabScan.CleanRing(outline.Boundary).Count < 3 || outline.ThicknessMm <= 0)
            {
                plan.Notes.Add("No se pudo leer el contorno o el espesor de la losa; no se colocó armado.");
                return result;
            }

            // For each mat the outer direction is laid out before the inner one, and bottom before
            // top. Bar sets are appended to the plan in this order.
            foreach (SlabMatConfig mat in ActiveMats)
            {
                foreach (SlabBarDirectionConfig dir in new[] { mat.OuterConfig, mat.InnerConfig })
                    result.Layouts[dir] = ComputeDirection(mat, dir, outline, plan.BarSets, plan.Notes);
            }

            // Only a note is added; the plan is still returned with all its sets.
            if (plan.BarSets.Count > ManySetsThreshold)
                plan.Notes.Add($"El armado de esta losa genera {plan.BarSets.Count} conjuntos de barras " +
                               "(contorno irregular, huecos o empalmes): la creación en Revit puede tardar. " +
                               "Considera simplificar el contorno o aumentar la longitud máxima de barra.");
            return result;
        }

        /// <summary>
        /// Lays out one direction of one mat. It works out elevation, hook length and bar positions
        /// across the span, then scans each bar line for spans within the outline, splits long
        /// spans into lapped pieces, and merges identical pieces on regularly spaced lines into bar
        /// sets that are appended to sets.
        /// </summary>
        private SlabDirectionLayout ComputeDirection(SlabMatConfig mat, SlabBarDirectionConfig dir,
            SlabOutline outline, List<SlabBarSet> sets, List<string> notes)
        {
            double h = outline.ThicknessMm;
            double db = dir.Diameter;
            bool alongX = dir.Direction == FootingBarDirection.AlongX;
            string name = MatName(mat) + " · " + dir.ShortName;

            var layout = new SlabDirectionLayout { Mat = mat.Mat, Direction = dir.Direction, DiameterMm = db, LapMm = LapLengthFor(db) };
            // Without a bar type the layout stays unfit and no note is added; Validate then
            // reports that the direction does not fit.
            if (dir.BarType == null) return layout;

            // --- Elevation of this direction's bars (see Elevation).
            double elevation = Elevation(mat, dir, h);
            layout.ElevationMm = elevation;
            // Checks that the bar's bottom face stays above the bottom cover and its top face
            // below h minus the top cover, with a 0.01 mm tolerance. With h = 800, covers 75/50
            // and Ø16 at z = 83, the bar spans 75 to 91, inside 75 to 750.
            if (elevation - db / 2.0 < BottomCover - 0.01 || elevation + db / 2.0 > h - TopCover + 0.01)
            {
                notes?.Add($"{name}: no cabe en el espesor de la losa ({FormatLengthWithUnit(h)}) con los recubrimientos indicados; no se colocó.");
                return layout;
            }

            // --- Leg (hook) length.
            double leg = LegLength(mat, dir, h, name, notes);
            layout.LegMm = leg;
            // Legs at opening edges need a positive leg, openings being cut, and the opening-legs
            // option on. Otherwise bar ends at holes are straight.
            bool legsOnOpenings = leg > 0 && CutAtOpenings && OpeningLegs;

            // --- Position along the S axis (perpendicular): center of the bars; 1 bar ⇒ centered.
            double edgeNest = EdgeNest(mat, dir, h);
            // These are the distances from the edge to the bar axis at a free end. For example, 75
            // mm cover and Ø16 give 83 mm on the outer edge, plus the top-mat nest where it
            // applies.
            double sideCover = SideCover + db / 2.0 + edgeNest;                 // free ends on the side
            double holeEnd = OpeningCover + db / 2.0 + (legsOnOpenings ? edgeNest : 0.0); // free ends at openings
            SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
            double lo = alongX ? minY : minX, hi = alongX ? maxY : maxX;
            double span = hi - lo;

            // The hooks of the other direction's bars occupy the edge band; the edge bars must clear it.
            SlabBarDirectionConfig other = mat.Other(dir);
            // The other direction is passed with null name and notes so its leg warnings are not
            // reported twice. Its hooks form a band at the edge that this direction's first and
            // last bars must stand clear of.
            double otherLeg = LegLength(mat, other, h, null, null);
            double otherBand = otherLeg > 0 ? EdgeNest(mat, other, h) + other.Diameter : 0.0;
            // For example, bottom X with Ø16 bars and hooked Ø16 Y bars gives otherBand = 16 and
            // periEnd = max(83, 75 + 16 + 8) = 99 mm.
            double periEnd = Math.Max(sideCover, SideCover + otherBand + db / 2.0);

            // Usable width between the first and last bar axes. For an 8000 mm span with periEnd
            // 99, usable is 7802 mm.
            double usable = span - 2.0 * periEnd;
            int count;
            double spacing, first;
            // When the usable width is at most 0.5 mm, a single centred bar is placed if the plain
            // side covers still fit; otherwise the direction is dropped with a note.
            if (usable <= 0.5)
            {
                // The cover band covers the whole span: a single bar, centered.
                if (span - 2.0 * sideCover < 0)
                {
                    notes?.Add($"{name}: no cabe en planta con los recubrimientos indicados; no se colocó.");
                    return layout;
                }
                count = 1; spacing = 0.0; first = (lo + hi) / 2.0;
            }
            else if (dir.IsCountMode)
            {
                // In count mode the usable width is divided evenly between the bars, and a count
                // of 1 puts the single bar in the middle of the span.
                count = Math.Max(1, dir.Count);
                spacing = count > 1 ? usable / (count - 1) : 0.0;
                first = count > 1 ? lo + periEnd : (lo + hi) / 2.0;
            }
            else
            {
                if (dir.Spacing <= 0) return layout;
                // The 1e-6 tolerance stops exact multiples from gaining an extra interval. For
                // example, 7802 / 200 = 39.01 gives 40 intervals and 41 bars, while 7800 / 200
                // gives exactly 39 intervals.
                int intervals = Math.Max(1, (int)Math.Ceiling(usable / dir.Spacing - 1e-6));
                count = intervals + 1;
                // With 40 intervals over 7802 mm the spacing is 195.05 mm, never more than the
                // requested maximum.
                spacing = usable / intervals; // ≤ requested: never under-reinforced
                first = lo + periEnd;
            }
            // Rejects a direction whose spacing would produce more than 5000 positions before any
            // bar lines are scanned.
            if (count > MaxPositions)
            {
                notes?.Add($"{name}: la separación indicada genera más de {MaxPositions} barras; no se colocó.");
                return layout;
            }

            layout.Fits = true;
            layout.PositionCount = count;
            layout.SpacingMm = spacing;
            layout.FirstPositionMm = first;

            // --- Spans along the direction: the slab minus the openings (cut bars) or minus only the
            //     global side cover (bars that go through the holes).
            var edges = SlabScan.BuildEdges(outline, alongX, CutAtOpenings);
            // Pieces shorter than 150 mm or 10·db are skipped and counted. For Ø16 the minimum is
            // 160 mm.
            double minPiece = Math.Max(MinSpanMm, 10.0 * db);
            var active = new List<PieceGroup>();
            var finished = new List<PieceGroup>();
            // One pass per bar line. Active groups collect identical pieces on consecutive lines
            // (or every second line when splices are staggered), and finished groups become bar
            // sets.
            for (int i = 0; i < count; i++)
            {
                // Close the runs whose next occurrence is out of reach (alternating splices).
                for (int g = active.Count - 1; g >= 0; g--)
                {
                    // A group whose next expected line (LastIndex + Stride) has already passed can
                    // no longer grow, so it is moved to finished. This keeps the group search
                    // short on large slabs.
                    if (active[g].LastIndex + active[g].Stride < i) { finished.Add(active[g]); active.RemoveAt(g); }
                }

                double lineS = first + i * spacing;
                bool any = false;
                // Each span is a stretch of the bar line inside the outline, trimmed by the side
                // cover at outer edges and by the opening cover at holes. Its flags tell which
                // ends fall on an opening.
                foreach (SlabScan.Span span2 in SlabScan.Spans(edges, lineS, sideCover, holeEnd))
                {
                    if (span2.End - span2.Start < minPiece) { layout.DiscardedSpans++; continue; }
                    any = true;
                    // Outer edge ends always take the computed leg, and opening ends take it only
                    // when legs at openings apply.
                    double legStart = span2.StartOnOpening ? (legsOnOpenings ? leg : 0.0) : leg;
                    double legEnd = span2.EndOnOpening ? (legsOnOpenings ? leg : 0.0) : leg;

                    // With staggering, odd lines shift their cuts so that neighbouring bars do not
                    // splice at the same section.
                    bool shifted = StaggerSplices && i % 2 == 1;
                    List<SlabPiece> pieces = SplitSpan(span2.Start, span2.End, legStart, legEnd,
                                                       MaxBarLength, layout.LapMm, shifted);
                    // Stride 2 is used only when a staggered span is actually spliced. Straight
                    // single-piece bars group on every line, so unspliced bars are not split into
                    // A/B sets.
                    int stride = StaggerSplices && pieces.Count > 1 ? 2 : 1;
                    if (pieces.Count > 1) layout.SplicedBars++;
                    layout.MaxPiecesPerBar = Math.Max(layout.MaxPiecesPerBar, pieces.Count);

                    foreach (SlabPiece piece in pieces)
                    {
                        layout.PieceCount++;
                        layout.TotalLengthMm += (piece.End - piece.Start) + piece.StartLeg + piece.EndLeg;
                        // A piece joins a group only if that group had a matching piece exactly
                        // one stride earlier. A change in outline or openings therefore starts a
                        // new set at that line.
                        PieceGroup group = active.FirstOrDefault(g => g.Stride == stride
                                                                     && g.LastIndex == i - stride
                                                                     && g.Piece.SameAs(piece));
                        if (group != null) { group.LastIndex = i; group.Count++; }
                        else active.Add(new PieceGroup { Piece = piece, Stride = stride, FirstIndex = i, LastIndex = i, Count = 1 });
                    }
                }
                if (any) layout.PositionsWithBars++;
            }
            // Groups still open after the last line are finished too, so no pieces are lost.
            finished.AddRange(active);

            if (layout.DiscardedSpans > 0)
                notes?.Add($"{name}: se omitieron {layout.DiscardedSpans} tramo(s) de barra más cortos que {FormatLengthWithUnit(minPiece)} " +
                           "(junto a esquinas, bordes inclinados o huecos).");
            if (layout.PositionsWithBars == 0)
            {
                layout.Fits = false;
                notes?.Add($"{name}: ninguna barra cabe dentro del contorno con los recubrimientos indicados; no se colocó.");
                return layout;
            }

            // --- Bar sets.
            foreach (PieceGroup g in finished.OrderBy(g => g.FirstIndex).ThenBy(g => g.Piece.Start))
            {
                // Spliced pieces are labelled by their position in the bar (for example "pieza
                // 2/3"), and staggered groups are labelled A for even starting lines and B for odd
                // ones.
                SlabPiece piece = g.Piece;
                string description = name;
                if (piece.Total > 1) description += $" · pieza {piece.Index + 1}/{piece.Total}";
                if (g.Stride == 2) description += g.FirstIndex % 2 == 0 ? " · barras alternas A" : " · barras alternas B";

                sets.Add(new SlabBarSet
                {
                    Description = description,
                    Mat = mat.Mat,
                    Direction = dir.Direction,
                    BarTypeId = dir.BarType.TypeId,
                    DiameterMm = db,
                    ElevationMm = elevation,
                    BarStartMm = piece.Start,
                    BarEndMm = piece.End,
                    StartLegMm = piece.StartLeg,
                    EndLegMm = piece.EndLeg,
                    FirstPositionMm = first + g.FirstIndex * spacing,
                    Count = g.Count,
                    SpacingMm = g.Count > 1 ? g.Stride * spacing : 0.0
                });
                layout.SetCount++;
            }
            return layout;
        }

        /// <summary>
        /// Central axis height of this direction's bars:
        /// bottom mat · outer z = cov+db/2, inner z = cov+d_main+db/2;
        /// top mat · outer z = h−cov−db/2, inner z = h−cov−d_main−db/2 (stacking towards the
        /// mat's own face). The "main" bars of each mat are its outer ones.
        /// </summary>
        private double Elevation(SlabMatConfig mat, SlabBarDirectionConfig dir, double h)
        {
            double db = dir.Diameter;
            // The outer direction is recognised by identity with mat.OuterConfig, and inner bars
            // sit on top of (or under) the outer ones. With 75 mm bottom cover and Ø16 bars: outer
            // z = 83, inner z = 99. With h = 800, 50 mm top cover and Ø12 bars: outer 744, inner
            // 732.
            bool outer = ReferenceEquals(mat.OuterConfig, dir);
            double mainDb = mat.OuterConfig.Diameter;
            if (mat.Mat == FootingMat.Bottom)
                return outer ? BottomCover + db / 2.0 : BottomCover + mainDb + db / 2.0;
            return outer ? h - TopCover - db / 2.0 : h - TopCover - mainDb - db / 2.0;
        }

        /// <summary>Leg (hook) length: Automática, Manual or none; warns when it does not fit.</summary>
        private double LegLength(SlabMatConfig mat, SlabBarDirectionConfig dir, double h, string name, List<string> notes)
        {
            // Directions without legs return 0 before anything is computed, so no notes are added
            // for them.
            if (!dir.HasLegs) return 0.0;
            double db = dir.Diameter;
            double elevation = Elevation(mat, dir, h);
            double available;
            if (mat.Mat == FootingMat.Bottom)
            {
                // Bottom mat: legs go up to just below the top mat (or the top cover when there is none).
                double topLimit = TopMat.IsEnabled ? h - TopCover - TopMat.X.Diameter - TopMat.Y.Diameter : h - TopCover;
                available = topLimit - db / 2.0 - elevation;
            }
            else
            {
                // Top mat: legs go down to just above the bottom mat.
                double botClear = BottomCover + BottomMat.X.Diameter + BottomMat.Y.Diameter;
                // Example: bottom clear 75 + 16 + 16 = 107. A top outer Ø12 bar at z = 744 then
                // has 744 − 107 − 6 = 631 mm available.
                available = (elevation - botClear) - db / 2.0;
            }

            double leg = available;
            if (dir.IsManualLeg)
            {
                leg = dir.ManualLeg;
                // A manual leg longer than the available height by more than 0.5 mm is cut back to
                // the available height and reported.
                if (leg > available + 0.5)
                {
                    notes?.Add($"{name}: la pata manual ({FormatLengthWithUnit(dir.ManualLeg)}) no cabe en el espesor; " +
                               $"se limitó a {FormatLengthWithUnit(Math.Max(0, available))}.");
                    leg = available;
                }
            }
            // Legs shorter than one bar diameter (including negative values when nothing fits) are
            // removed, and the bar stays straight.
            if (leg < db)
            {
                notes?.Add($"{name}: no hay espacio para la pata; la barra queda recta.");
                leg = 0.0;
            }
            return leg;
        }

        /// <summary>
        /// Top mat only: when both this direction and the bottom mat's bars of the same direction
        /// have legs, this direction's edge bars step in by the bottom bar diameter. Otherwise 0.
        /// </summary>
        private double EdgeNest(SlabMatConfig mat, SlabBarDirectionConfig dir, double h)
        {
            // Only top-mat bars move inwards. The step equals the diameter of the bottom bars in
            // the same direction, and only when both directions really have legs, so the two hook
            // layers do not collide at the edge.
            if (mat.Mat != FootingMat.Top) return 0.0;
            SlabBarDirectionConfig bottom = BottomMat.Get(dir.Direction);
            return LegLength(mat, dir, h, null, null) > 0 && LegLength(BottomMat, bottom, h, null, null) > 0
                ? bottom.Diameter
                : 0.0;
        }

        /// <summary>A bar part between two cuts of the bar line (positions along the bar axis).</summary>
        private struct SlabPiece
        {
            public double Start, End, StartLeg, EndLeg;
            public int Index, Total;

            /// <summary>
            /// Two pieces count as the same only if their index within the bar, their piece count,
            /// their ends and both legs all agree within 1 mm.
            /// </summary>
            public bool SameAs(SlabPiece other)
                => Index == other.Index && Total == other.Total
                   && Math.Abs(Start - other.Start) <= GroupTolerance && Math.Abs(End - other.End) <= GroupTolerance
                   && Math.Abs(StartLeg - other.StartLeg) <= GroupTolerance && Math.Abs(EndLeg - other.EndLeg) <= GroupTolerance;
        }

        /// <summary>A group of identical bar parts (one set) repeated every <see cref="Stride"/> lines from FirstIndex.</summary>
        private sealed class PieceGroup
        {
            /// <summary>
            /// FirstIndex and LastIndex are bar-line indices; Count is the number of lines in the
            /// group, which becomes the set's bar count.
            /// </summary>
            public SlabPiece Piece;
            public int Stride;
            public int FirstIndex, LastIndex, Count;
        }

        #endregion

        #region Splice splitting

        /// <summary>
        /// Splits a bar span into pieces no longer than <paramref name="maxLength"/> total (bar +
        /// possible legs), every neighbouring pair overlapping by roughly <paramref name="lap"/> and
        /// of balanced length. <paramref name="shifted"/> shifts the cuts for the alternate-bar
        /// staggering (single-piece spans are never shifted: there is nothing to stagger).
        /// </summary>
        private static List<SlabPiece> SplitSpan(double start, double end, double startLeg, double endLeg,
                                                 double maxLength, double lap, bool shifted)
        {
            // The unshifted layout is also the result when there is only one piece, so single bars
            // are never staggered.
            List<SlabPiece> pieces = Balanced(start, end, startLeg, endLeg, maxLength, lap);
            if (!shifted || pieces.Count < 2) return Number(pieces);

            // The shifted first cut falls at half the first balanced piece, measured including its
            // start leg. With a 20000 mm span, no legs and pitch 10320, the cut is at 5160.
            double offset = (pieces[0].End - pieces[0].Start + startLeg) / 2.0;
            double cut = start + offset - startLeg;
            // Shifting is skipped when either side of the cut would be shorter than twice the lap,
            // and the unshifted pieces are used instead.
            if (cut - start < 2.0 * lap || end - cut < 2.0 * lap) return Number(pieces); // spans too short to shift

            var shiftedPieces = new List<SlabPiece>();
            shiftedPieces.Add(new SlabPiece { Start = start, End = cut, StartLeg = startLeg, EndLeg = 0.0 });
            // The remainder starts one lap before the cut so it overlaps the first piece. In the
            // example above, Balanced(4520, 20000) gives 4520–12580 and 11940–20000, three pieces
            // in total.
            shiftedPieces.AddRange(Balanced(cut - lap, end, 0.0, endLeg, maxLength, lap));
            return Number(shiftedPieces);
        }

        /// <summary>
        /// Splits a span into equal lapped pieces whose total length (with legs) stays within
        /// maxLength. A single piece is returned when the span already fits, when fewer than 100 mm
        /// would remain after the lap, or when the lap is not positive.
        /// </summary>
        private static List<SlabPiece> Balanced(double start, double end, double startLeg, double endLeg, double maxLength, double lap)
        {
            double total = (end - start) + startLeg + endLeg;
            if (total <= maxLength + 0.5 || maxLength - lap < 100 || lap <= 0)
                return new List<SlabPiece> { new SlabPiece { Start = start, End = end, StartLeg = startLeg, EndLeg = endLeg } };

            // The piece count is at least 2 and at most 1000. For 20000 mm with a 12000 mm maximum
            // and a 640 mm lap: ceil(19360 / 11360) = 2 pieces.
            int pieces = Math.Max(2, (int)Math.Ceiling((total - lap) / (maxLength - lap) - 1e-9));
            pieces = Math.Min(pieces, 1000);
            // Every piece has the same length including legs, and each pair overlaps by the lap.
            // In the example, (20000 + 640) / 2 = 10320, giving 0–10320 and 9680–20000.
            double pitch = (total + (pieces - 1) * lap) / pieces; // every overlap = lap (avg)
            var result = new List<SlabPiece>(pieces);
            double cursor = start;
            for (int p = 0; p < pieces; p++)
            {
                double lh = p == 0 ? startLeg : 0.0;
                double lt = p == pieces - 1 ? endLeg : 0.0;
                // The first piece subtracts its start leg so that bar plus hook equals the pitch.
                // The last piece always ends exactly at the span end, which absorbs any rounding.
                double pieceEnd = p == pieces - 1 ? end : cursor + pitch - lh;
                result.Add(new SlabPiece { Start = cursor, End = pieceEnd, StartLeg = lh, EndLeg = lt });
                // Each next piece starts one lap before the end of the previous piece.
                cursor = pieceEnd - lap;
            }
            return result;
        }

        private static List<SlabPiece> Number(List<SlabPiece> pieces)
        {
            for (int k = 0; k < pieces.Count; k++)
            {
                // SlabPiece is a struct, so the list item is copied, changed and written back;
                // changing the loop copy alone would leave the list unchanged.
                SlabPiece p = pieces[k];
                p.Index = k;
                p.Total = pieces.Count;
                pieces[k] = p;
            }
            return pieces;
        }

        private static string MatName(SlabMatConfig mat)
            => mat.Mat == FootingMat.Bottom ? "Parrilla inferior" : "Parrilla superior";

        #endregion

        #region Result summary of a config slot

        /// <summary>Two-line layout summary of one direction in the reference slab.</summary>
        internal string DescribeResult(SlabBarDirectionConfig dir)
        {
            // Returns a message instead of numbers for a disabled mat or a direction that does not
            // fit. The first line gives the bar count and spacing, the second the sets, pieces and
            // splices.
            SlabMatConfig mat = dir.Mat == FootingMat.Bottom ? BottomMat : TopMat;
            if (mat == null) return string.Empty;
            if (!mat.IsEnabled) return "Parrilla desactivada.";

            SlabDirectionLayout layout = ReferenceLayout(dir);
            if (layout == null || !layout.Fits) return "No cabe en la losa con los recubrimientos indicados.";

            // The spacing shown is the computed one, which can be smaller than the requested
            // maximum, and a single bar is described as centred.
            string spacing = layout.PositionCount > 1 ? " @ " + FormatLengthWithUnit(layout.SpacingMm) : " (centrada)";
            string legs = layout.LegMm > 0 ? $"patas de {FormatLengthWithUnit(layout.LegMm)}" : "sin patas";
            string splices = layout.SplicedBars > 0
                ? $"{layout.SplicedBars} empalmadas (hasta {layout.MaxPiecesPerBar} piezas, solape {FormatLengthWithUnit(layout.LapMm)})"
                : "sin empalmes";

            return $"{layout.PositionsWithBars} barras{spacing} · {legs}" + Environment.NewLine +
                   $"{layout.SetCount} conjunto(s) · {layout.PieceCount} piezas · {splices}";
        }

        #endregion

        #region Validation

        /// <summary>Checks the inputs; returns false and sets error (units of the selected unit system).</summary>
        public bool Validate(out string error)
        {
            // Input checks run in order and only the first failure is reported. Layout checks on
            // the reference slab follow only when all input checks pass.
            error = null;
            // Only directions of active mats are checked, so a disabled top mat cannot block
            // creation.
            List<SlabBarDirectionConfig> dirs = ActiveMats.SelectMany(m => new[] { m.X, m.Y }).ToList();

            // The first check rejects a missing or degenerate outline and zero plan dimensions;
            // later checks cover thickness, covers, spacing, legs, bar length, laps and bar types.
            if (_outline == null || SlabScan.CleanRing(_outline.Boundary).Count < 3 || Length <= 0 || Width <= 0)
                error = "No se pudo leer el contorno de la losa.";
            else if (Thickness <= 0)
                error = "No se pudo leer el espesor h de la losa.";
            else if (BottomCover <= 0 || SideCover <= 0 || TopCover <= 0)
                error = "Los recubrimientos deben ser mayores que 0.";
            else if (CutAtOpenings && HasOpenings && OpeningCover <= 0)
                error = "El recubrimiento en el borde de los huecos debe ser mayor que 0.";
            else if (RequiredThickness() >= Thickness)
                error = $"Los recubrimientos y los diámetros de las parrillas ({FormatLengthWithUnit(RequiredThickness())}) " +
                        $"no caben en el espesor de la losa ({FormatLengthWithUnit(Thickness)}).";
            else if (2.0 * SideCover + 50.0 >= Math.Min(Length, Width))
                error = $"El recubrimiento lateral no deja espacio para las barras en planta.";
            else if (dirs.Any(d => d.IsSpacingMode && d.Spacing <= 0))
                error = "La separación máxima debe ser mayor que 0.";
            else if (dirs.Any(d => d.IsCountMode && d.Count < 1))
                error = "El número de barras debe ser al menos 1.";
            else if (dirs.Any(d => d.IsManualLeg && d.ManualLeg <= 0))
                error = "La longitud manual de la pata debe ser mayor que 0 (o elige «Sin pata»).";
            else if (MaxBarLength < 1000)
                error = "La longitud máxima de barra debe ser de al menos " + FormatLengthWithUnit(1000) + ".";
            else if ((IsLapInDiameters && LapDiameters <= 0) || (IsLapLength && LapLength <= 0))
                error = "La longitud de empalme debe ser mayor que 0.";
            else if (dirs.Any(d => 3.0 * LapLengthFor(d.Diameter) > MaxBarLength))
                error = $"La longitud máxima de barra ({FormatLengthWithUnit(MaxBarLength)}) debe ser al menos 3 veces la " +
                        $"longitud de empalme ({FormatLengthWithUnit(dirs.Max(d => LapLengthFor(d.Diameter)))}).";
            else if (!BarTypesFromModel || dirs.Any(d => d.BarType?.IsFromModel != true))
                error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en Revit antes de crear el armado.";

            // Every active direction must have produced at least one set in the reference slab,
            // and its clear spacing must be at least max(25 mm, db).
            if (error != null) return false;

            // --- Layout of the reference slab: every direction must place bars, and the bars must
            //     keep the minimum clear spacing.
            foreach (SlabMatConfig mat in ActiveMats)
            {
                foreach (SlabBarDirectionConfig dir in new[] { mat.X, mat.Y })
                {
                    SlabDirectionLayout layout = ReferenceLayout(dir);
                    string name = MatName(mat) + " · " + dir.ShortName;
                    if (layout == null || !layout.Fits || layout.SetCount == 0)
                    {
                        error = $"{name}: las barras no caben en la losa con los recubrimientos indicados.";
                        return false;
                    }
                    // Example: Ø32 bars at 50 mm spacing leave 18 mm clear, below max(25, 32) =
                    // 32, so creation is blocked.
                    double minClear = Math.Max(MinClearSpacing, layout.DiameterMm);
                    if (layout.PositionCount > 1 && (layout.SpacingMm - layout.DiameterMm) < minClear - 0.01)
                    {
                        error = $"{name}: la separación libre entre barras ({FormatLengthWithUnit(layout.SpacingMm - layout.DiameterMm)}) " +
                                $"es menor que la mínima ({FormatLengthWithUnit(minClear)} = máx(25 mm, db)). " +
                                "Aumenta la separación o reduce el número de barras.";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the covers and the diameters of both directions of each active mat. With covers 75
        /// + 50, Ø16 × 2 and Ø12 × 2 this is 181 mm, which must stay below h.
        /// </summary>
        private double RequiredThickness()
        {
            double need = BottomCover + TopCover + BottomMat.X.Diameter + BottomMat.Y.Diameter;
            if (TopMat.IsEnabled) need += TopMat.X.Diameter + TopMat.Y.Diameter;
            return need;
        }

        #endregion

        #region Warnings and ratios

        /// <summary>
        /// Advisories for the user: spacing, leg and splice values of the reference slab vs ACI 318
        /// (they never block the creation).
        /// </summary>
        public string WarningsText
        {
            get
            {
                if (BottomMat == null) return string.Empty;
                // Starts from the plan's notes, which already include skipped spans, leg limits
                // and fit failures, then adds the code-based advisories.
                var warnings = new List<string>(ReferencePlan.Notes);

                // For h = 800 the limit is min(2400, 450) = 450 mm; for h = 120 it is 360 mm.
                double maxSpacing = Math.Min(3.0 * Thickness, MaxSpacingAbsolute);
                foreach (SlabMatConfig mat in ActiveMats)
                {
                    foreach (SlabBarDirectionConfig dir in new[] { mat.X, mat.Y })
                    {
                        SlabDirectionLayout layout = ReferenceLayout(dir);
                        if (layout == null || !layout.Fits) continue;
                        string name = MatName(mat) + " · " + dir.ShortName;
                        if (layout.PositionCount > 1 && layout.SpacingMm > maxSpacing + 0.5)
                            warnings.Add($"{name}: separación {FormatLengthWithUnit(layout.SpacingMm)} mayor que " +
                                         $"la máxima recomendada min(3h, 450 mm) = {FormatLengthWithUnit(maxSpacing)} (ACI 318).");
                        if (layout.LegMm > 0 && layout.LegMm < 12.0 * layout.DiameterMm)
                            warnings.Add($"{name}: la pata ({FormatLengthWithUnit(layout.LegMm)}) es menor que " +
                                         $"12·db = {FormatLengthWithUnit(12.0 * layout.DiameterMm)} (gancho estándar a 90°).");
                        if (layout.SplicedBars > 0 && layout.LapMm < 299.5)
                            warnings.Add($"{name}: la longitud de empalme ({FormatLengthWithUnit(layout.LapMm)}) es menor que " +
                                         $"{FormatLengthWithUnit(300)} (mínimo ACI 318 para empalmes por traslapo).");
                    }
                }

                if (HasOpenings && !CutAtOpenings)
                    warnings.Add("Las barras atraviesan los huecos (no se cortan): activa «Cortar barras en huecos» si el hueco debe quedar libre.");

                // Duplicate lines are removed before joining. BuildSummary checks the "Sin avisos"
                // prefix to decide whether to print the block.
                return warnings.Count == 0
                    ? "Sin avisos para la losa de referencia."
                    : string.Join(Environment.NewLine, warnings.Distinct().Select(n => "• " + n));
            }
        }

        /// <summary>
        /// Reinforcement per metre strip of the reference slab for each direction (both mats
        /// together) against As,mín = 0.0018·h per metre.
        /// </summary>
        public string RatioText
        {
            get
            {
                if (BottomMat == null || Thickness <= 0) return string.Empty;
                var sb = new StringBuilder();
                foreach (FootingBarDirection direction in new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY })
                {
                    // Area per metre strip for one bar direction, summed over both active mats.
                    double asPerMeter = 0.0; // mm²/m
                    var parts = new List<string>();
                    foreach (SlabMatConfig mat in ActiveMats)
                    {
                        SlabBarDirectionConfig dir = mat.Get(direction);
                        SlabDirectionLayout layout = ReferenceLayout(dir);
                        // Single centred bars (spacing 0) and unfit layouts add nothing to the
                        // sum.
                        if (layout == null || !layout.Fits || layout.SpacingMm <= 0) continue;
                        double area = Math.PI * Math.Pow(layout.DiameterMm, 2) / 4.0; // mm²
                        // Uses the computed spacing. Example: Ø16 at 200 mm gives 201.06 × 5 =
                        // 1005.3 mm²/m; with Ø12 at 200 mm on top (565.5) the total is 1570.8
                        // mm²/m.
                        asPerMeter += area * 1000.0 / layout.SpacingMm;
                        parts.Add($"{(mat.Mat == FootingMat.Bottom ? "inf." : "sup.")} {dir.BarType?.Label} @ {FormatLength(layout.SpacingMm)}");
                    }

                    // For h = 800: 0.0018 × 1000 × 800 = 1440 mm²/m, so the example above passes.
                    double required = MinSteelRatio * 1000.0 * Thickness; // mm² per metre (B = 1 m)
                    double ratio = asPerMeter / (1000.0 * Thickness);
                    string label = BottomMat.Get(direction).ShortName;
                    // A 0.5 mm² tolerance lets values that are equal after rounding pass.
                    string verdict = asPerMeter + 0.5 >= required ? "cumple" : "NO cumple";
                    sb.AppendLine(
                        $"{char.ToUpperInvariant(label[0])}{label.Substring(1)} ({string.Join(" + ", parts)}): " +
                        $"As = {FormatArea(asPerMeter)}/m · ρ = {ratio.ToString("0.00000", CultureInfo.InvariantCulture)} · " +
                        $"As,mín = 0.0018·h = {FormatArea(required)}/m → {verdict}");
                }
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>Set, bar, length and steel weight totals of the reference slab.</summary>
        public string TotalsText
        {
            get
            {
                if (BottomMat == null) return string.Empty;
                List<SlabDirectionLayout> layouts = ActiveMats.SelectMany(m => new[] { m.X, m.Y })
                    .Select(ReferenceLayout)
                    .Where(l => l != null && l.Fits)
                    .ToList();
                int sets = layouts.Sum(l => l.SetCount);
                int pieces = layouts.Sum(l => l.PieceCount);
                double totalLengthMm = layouts.Sum(l => l.TotalLengthMm);
                // Mass is length in metres × area in mm² × 1e-6 (to m²) × 7850 kg/m³. For example,
                // 100 m of Ø16 is 100 × 201.06e-6 × 7850 ≈ 157.8 kg.
                double kg = layouts.Sum(l => (l.TotalLengthMm / 1000.0) * Math.PI * Math.Pow(l.DiameterMm, 2) / 4.0 * 1e-6 * SteelDensity);
                return $"Losa de referencia: {sets} conjuntos · {pieces} barras · " +
                       $"{(totalLengthMm / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} m de barra · " +
                       $"≈ {kg.ToString("0", CultureInfo.InvariantCulture)} kg de acero";
            }
        }

        /// <summary>
        /// Inches give in² (645.16 mm² each) and millimetres give mm²; any other unit gives cm².
        /// </summary>
        private string FormatArea(double mm2)
        {
            if (SelectedUnit == LengthUnitOption.Inches) return (mm2 / 645.16).ToString("0.###", CultureInfo.InvariantCulture) + " pulg²";
            if (SelectedUnit == LengthUnitOption.Millimeters) return mm2.ToString("0", CultureInfo.InvariantCulture) + " mm²";
            return (mm2 / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " cm²";
        }

        #endregion

        #region Summaries (creation dialog and report)

        /// <summary>
        /// Builds the text report: slab data, covers, opening and splice options, each mat's
        /// directions with their reference results, then totals, ratios and any warnings. It reads
        /// the same reference result as the preview.
        /// </summary>
        public string BuildSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Losa de cimentación: " + SlabName + (SlabCount > 1 ? $" (+{SlabCount - 1} losas más)" : string.Empty));
            sb.AppendLine($"Dimensiones L × B (envolvente): {FormatLength(Length)} × {FormatLengthWithUnit(Width)} · " +
                          $"espesor h = {FormatLengthWithUnit(Thickness)} · área {AreaText}");
            sb.AppendLine("Forma: " + ShapeText);
            sb.AppendLine($"Recubrimientos: inferior {FormatLengthWithUnit(BottomCover)}, lateral {FormatLengthWithUnit(SideCover)}, " +
                          $"superior {FormatLengthWithUnit(TopCover)}");
            if (HasOpenings)
                sb.AppendLine(CutAtOpenings
                    ? $"Huecos: barras cortadas, recubrimiento {FormatLengthWithUnit(OpeningCover)}, " +
                      (OpeningLegs ? "con patas en el borde del hueco" : "sin patas en el borde del hueco")
                    : "Huecos: las barras los atraviesan (no se cortan)");

            string splice = IsLapInDiameters ? $"{LapDiameters.ToString("0.#", CultureInfo.InvariantCulture)}Ø" : FormatLengthWithUnit(LapLength);
            sb.AppendLine($"Empalmes: longitud máxima de barra {FormatLengthWithUnit(MaxBarLength)}, solape {splice}" +
                          (StaggerSplices ? ", escalonados en barras alternas" : ", sin escalonar"));

            foreach (SlabMatConfig mat in new[] { BottomMat, TopMat })
            {
                if (!mat.IsEnabled)
                {
                    sb.AppendLine($"{MatName(mat)}: no");
                    continue;
                }
                sb.AppendLine($"{MatName(mat)} (capa exterior: {mat.OuterConfig.ShortName}):");
                foreach (SlabBarDirectionConfig dir in new[] { mat.OuterConfig, mat.InnerConfig })
                {
                    string spacing = dir.IsCountMode ? $"{dir.Count} barras" : "separación máx. " + FormatLengthWithUnit(dir.Spacing);
                    sb.AppendLine($"  • {dir.ShortName}: {DescribeBar(dir.BarType)}, {spacing}, {dir.LegMode.Name.ToLowerInvariant()}");
                    foreach (string line in DescribeResult(dir).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        sb.AppendLine("    → " + line);
                }
            }
            sb.AppendLine(TotalsText);

            sb.AppendLine("Cuantías por metro (losa de referencia):");
            foreach (string line in RatioText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("  • " + line);

            string warnings = WarningsText;
            // The warnings block is added only when WarningsText is not its no-warnings message.
            if (!warnings.StartsWith("Sin avisos", StringComparison.Ordinal))
            {
                sb.AppendLine("Avisos (losa de referencia):");
                sb.Append(warnings);
            }
            return sb.ToString().TrimEnd();
        }

        #endregion

        #region Last configuration (ApplicationData)

        /// <summary>Persisted plain-data mirror of the inputs used to generate the reinforcement.</summary>
        private sealed class SavedSlabConfiguration
        {
            /// <summary>
            /// Version is written out; the restore path does not read it.
            /// </summary>
            public int Version { get; set; } = 1;
            public double BottomCover { get; set; }
            public double SideCover { get; set; }
            public double TopCover { get; set; }
            /// <summary>
            /// JSON keys missing from the file keep these initial values, so older files without
            /// the boolean options restore them as true.
            /// </summary>
            public bool CutAtOpenings { get; set; } = true;
            public double OpeningCover { get; set; }
            public bool OpeningLegs { get; set; } = true;
            public double MaxBarLength { get; set; }
            public string LapMode { get; set; }
            public double LapDiameters { get; set; }
            public double LapLength { get; set; }
            public bool StaggerSplices { get; set; } = true;
            public bool TopMatEnabled { get; set; } = true;
            public string BottomOuter { get; set; }
            public string TopOuter { get; set; }
            public List<SavedSlabDirection> Directions { get; set; }
        }

        private sealed class SavedSlabDirection
        {
            /// <summary>"bottom" or "top".</summary>
            public string Mat { get; set; }
            /// <summary>"x" or "y".</summary>
            public string Direction { get; set; }
            public string BarName { get; set; }
            public double BarDiameter { get; set; }
            public string SpacingMode { get; set; }
            public double Spacing { get; set; }
            public int Count { get; set; }
            public string LegMode { get; set; }
            public double ManualLeg { get; set; }

            /// <summary>
            /// Stores the Revit type name and its diameter. The diameter lets a restore on another
            /// model fall back to a type of about the same size.
            /// </summary>
            public static SavedSlabDirection From(SlabBarDirectionConfig dir) => new SavedSlabDirection
            {
                Mat = dir.Mat == FootingMat.Top ? "top" : "bottom",
                Direction = KeyOf(dir.Direction),
                BarName = dir.BarType?.RevitName,
                BarDiameter = dir.Diameter,
                SpacingMode = dir.SpacingMode.Key,
                Spacing = dir.Spacing,
                Count = dir.Count,
                LegMode = dir.LegMode.Key,
                ManualLeg = dir.ManualLeg
            };
        }

        /// <summary>
        /// One file per user under ApplicationData, shared by every model.
        /// </summary>
        private static string LastConfigurationPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArmadoEstructural2025", "ultima-configuracion-losa-cimentacion.json");

        /// <summary>Saves the current inputs in ApplicationData.</summary>
        public void SaveAsLastConfiguration()
        {
            try
            {
                var saved = new SavedSlabConfiguration
                {
                    BottomCover = BottomCover,
                    SideCover = SideCover,
                    TopCover = TopCover,
                    CutAtOpenings = CutAtOpenings,
                    OpeningCover = OpeningCover,
                    OpeningLegs = OpeningLegs,
                    MaxBarLength = MaxBarLength,
                    LapMode = LapMode.Key,
                    LapDiameters = LapDiameters,
                    LapLength = LapLength,
                    StaggerSplices = StaggerSplices,
                    TopMatEnabled = TopMat.IsEnabled,
                    BottomOuter = KeyOf(BottomMat.Outer.Direction),
                    TopOuter = KeyOf(TopMat.Outer.Direction),
                    Directions = new[] { BottomMat.X, BottomMat.Y, TopMat.X, TopMat.Y }.Select(SavedSlabDirection.From).ToList()
                };
                // Any failure in creating the folder, serialising or writing the file is swallowed
                // by the catch below.
                Directory.CreateDirectory(Path.GetDirectoryName(LastConfigurationPath));
                File.WriteAllText(LastConfigurationPath, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
                // Never fail the creation because the cache could not be written.
            }
        }

        /// <summary>
        /// Restores the last configuration if it exists. Returns false when there is no usable
        /// file; bar types missing from the model keep the defaults and are reported in
        /// the status text.
        /// </summary>
        public bool TryRestoreLastConfiguration()
        {
            // A missing, unreadable or null-deserialising file returns false and changes nothing.
            SavedSlabConfiguration config;
            try
            {
                if (!File.Exists(LastConfigurationPath)) return false;
                config = JsonSerializer.Deserialize<SavedSlabConfiguration>(File.ReadAllText(LastConfigurationPath));
                if (config == null) return false;
            }
            catch (Exception)
            {
                return false;
            }

            var notes = new List<string>();
            // Preview is suspended while saved values are applied. Zero or negative numbers and
            // unknown keys leave the current values in place.
            _suspendPreview = true;
            try
            {
                if (config.BottomCover > 0) BottomCover = config.BottomCover;
                if (config.SideCover > 0) SideCover = config.SideCover;
                if (config.TopCover > 0) TopCover = config.TopCover;
                CutAtOpenings = config.CutAtOpenings;
                if (config.OpeningCover > 0) OpeningCover = config.OpeningCover;
                OpeningLegs = config.OpeningLegs;
                if (config.MaxBarLength > 0) MaxBarLength = config.MaxBarLength;
                // An unknown lap key keeps the current mode.
                LapMode = SlabLapOption.All.FirstOrDefault(o => o.Key == config.LapMode) ?? LapMode;
                if (config.LapDiameters > 0) LapDiameters = config.LapDiameters;
                if (config.LapLength > 0) LapLength = config.LapLength;
                StaggerSplices = config.StaggerSplices;

                // Each saved entry is routed by mat and direction key. Unknown mat keys go to the
                // bottom mat and unknown direction keys to X, so duplicate entries overwrite each
                // other and the last one wins.
                foreach (SavedSlabDirection saved in config.Directions ?? new List<SavedSlabDirection>())
                {
                    SlabMatConfig mat = saved.Mat == "top" ? TopMat : BottomMat;
                    SlabBarDirectionConfig dir = mat.Get(DirectionOf(saved.Direction));
                    string role = $"{(mat.Mat == FootingMat.Bottom ? "inferior" : "superior")} ({dir.ShortName})";
                    // When no type matches, the current type is kept and the missing name is
                    // reported in the status text.
                    dir.BarType = FindBarType(saved.BarName, saved.BarDiameter, notes, role) ?? dir.BarType;
                    dir.SpacingMode = FootingSpacingOption.All.FirstOrDefault(o => o.Key == saved.SpacingMode) ?? dir.SpacingMode;
                    if (saved.Spacing > 0) dir.Spacing = saved.Spacing;
                    if (saved.Count >= 1) dir.Count = saved.Count;
                    dir.LegMode = SlabLegOption.All.FirstOrDefault(o => o.Key == saved.LegMode) ?? dir.LegMode;
                    if (saved.ManualLeg > 0) dir.ManualLeg = saved.ManualLeg;
                }

                // The outer layer is set after all directions are restored, and enabling the top
                // mat comes last.
                if (config.BottomOuter != null) BottomMat.SetOuter(DirectionOf(config.BottomOuter));
                if (config.TopOuter != null) TopMat.SetOuter(DirectionOf(config.TopOuter));
                TopMat.IsEnabled = config.TopMatEnabled;
            }
            finally
            {
                _suspendPreview = false;
            }
            // These flags depend on LapMode but are not raised by the restore path, so they are
            // re-raised here.
            OnPropertyChanged(nameof(IsLapInDiameters));
            OnPropertyChanged(nameof(IsLapLength));
            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Se cargó tu última configuración de armado de losas de cimentación" +
                         (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")." : ".");
            return true;
        }

        /// <summary>
        /// Tries an exact Revit name match first, then the nearest type within 0.6 mm of the saved
        /// diameter. For example, a saved 15.9 mm bar maps to a 16 mm type. A note is added only
        /// when nothing matches and a name had been saved.
        /// </summary>
        private RebarOption FindBarType(string name, double diameter, List<string> notes, string role)
        {
            RebarOption exact = BarTypes.FirstOrDefault(t => t.RevitName == name);
            if (exact != null) return exact;
            RebarOption closest = BarTypes.Where(t => Math.Abs(t.Diameter - diameter) <= 0.6)
                                          .OrderBy(t => Math.Abs(t.Diameter - diameter))
                                          .FirstOrDefault();
            if (closest == null && !string.IsNullOrEmpty(name)) notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
            return closest;
        }

        private static string KeyOf(FootingBarDirection direction) => direction == FootingBarDirection.AlongX ? "x" : "y";

        /// <summary>
        /// Any key other than "y", including null, maps to AlongX.
        /// </summary>
        private static FootingBarDirection DirectionOf(string key) => key == "y"
            ? FootingBarDirection.AlongY
            : FootingBarDirection.AlongX;

        #endregion
    }
}
