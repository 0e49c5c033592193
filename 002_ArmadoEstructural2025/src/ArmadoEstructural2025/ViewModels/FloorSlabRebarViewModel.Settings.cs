/*
 * Holds the settings of the floor-slab rebar wizard: covers, f'c and fy, bend and extension
 * factors, corner bars, laps, and the bottom and top mats. Numbers are stored in millimetres or
 * MPa. The UI writes them only through the *Text properties, which parse the text in the chosen
 * unit; a bad entry keeps the old value and puts a message in StatusText. Option changes run
 * OnConfigChanged, which invalidates the reference and raises a preview change unless
 * _suspendPreview is set. Reset sets that flag while it restores every default and derives bar
 * spacings from minimum steel, then raises one preview change at the end. SampleOutline builds a
 * rectangular demo slab with beam supports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArmadoEstructural2025.Placement;
using Autodesk.Revit.UI;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// UI state of the floor (slab) rebar wizard: covers, materials, bottom and
    /// top mats, bends, neighbour extensions, laps and corner bars for one-way
    /// (ACI 318-19 ch. 7) and two-way (ch. 8) slabs.
    /// </summary>
    public partial class FloorSlabRebarViewModel : ObservableObject
    {
        /// <summary>
        /// Builds an 8000 mm long rectangular outline. The one-way sample is 6000 mm wide and 170
        /// mm thick; the two-way sample is 4000 mm wide and 150 mm thick.
        /// </summary>
        private static ArmadoEstructural2025.Placement.SlabOutline SampleOutline(FloorSlabKind kind)
        {
            bool oneWay = kind == FloorSlabKind.OneWay;
            double span;
            double width = oneWay ? 6000.0 : 4000.0;
            double thickness = oneWay ? 170.0 : 150.0;
            // span is assigned inside the LengthMm initializer, and object initializers run in
            // order, so AreaM2 sees 8000. For the one-way sample that gives 8000·6000/1e6 = 48 m².
            var outline = new SlabOutline
            {
                ThicknessMm = thickness,
                LengthMm = span = 8000.0,
                WidthMm = width,
                AreaM2 = span * width / 1_000_000.0,
                IsRectangular = true
            };

            // Adds a beam support. A beam running along Y carries the bars that run along X, and a
            // beam along X carries the bars along Y: bars rest on the supports that cross them.
            void Beam(SlabSupportOrientation o, double minX, double maxX, double minY, double maxY)
            {
                outline.Supports.Add(new SlabSupport
                {
                    Name = "Viga de ejemplo", Kind = SlabSupportKind.Beam, Orientation = o,
                    MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY,
                    SupportsBarsAlongX = o == SlabSupportOrientation.AlongY,
                    SupportsBarsAlongY = o == SlabSupportOrientation.AlongX
                });
            }

            // Corners run counter-clockwise from the origin: (0,0), (span,0), (span,width),
            // (0,width).
            outline.Boundary.Add(new SlabPoint(0.0, 0.0));
            outline.Boundary.Add(new SlabPoint(span, 0.0));
            outline.Boundary.Add(new SlabPoint(span, width));
            outline.Boundary.Add(new SlabPoint(0.0, width));

            // Three 250 mm beams along Y; the two-way sample adds two edge beams along X.
            Beam(SlabSupportOrientation.AlongY, 0.0, 250.0, 0.0, width);
            // The middle beam is centred on the half span: 3875 to 4125 mm for the 8000 mm sample.
            Beam(SlabSupportOrientation.AlongY, span / 2.0 - 125.0, span / 2.0 + 125.0, 0.0, width);
            Beam(SlabSupportOrientation.AlongY, span - 250.0, span, 0.0, width);
            // Only the two-way sample gets the two 250 mm edge beams along X, at y 0–250 and y
            // width−250…width, so all four edges are supported.
            if (!oneWay)
            {
                Beam(SlabSupportOrientation.AlongX, 0.0, span, 0.0, 250.0);
                Beam(SlabSupportOrientation.AlongX, 0.0, span, width - 250.0, width);
            }
            return outline;
        }

        // ------------------------------------------------------------------
        // Bar directions
        // ------------------------------------------------------------------

        public IReadOnlyList<FootingOuterOption> PrimaryOptions { get; }

        /// <summary>
        /// The getter needs PrimaryOptions to hold an option for the current _primaryDirection,
        /// because First throws when none matches.
        /// </summary>
        public FootingOuterOption PrimaryOption
        {
            get => PrimaryOptions.First(o => o.Direction == _primaryDirection);
            set
            {
                // Null or the same direction returns early, so no notifications cascade.
                if (value == null || value.Direction == _primaryDirection)
                    return;
                _primaryDirection = value.Direction;
                OnPropertyChanged(nameof(PrimaryOption));
                // Swapping the primary axis changes which bottom config lies along X and which
                // along Y. The labels and both HasCamellas flags must therefore be re-raised.
                UpdateDirectionLabels();
                OnPropertyChanged(nameof(HasCamellasX));
                OnPropertyChanged(nameof(HasCamellasY));
                OnConfigChanged();
            }
        }

        public FootingBarDirection PrimaryDirection => _primaryDirection;

        public string PrimaryLabel => IsOneWay
            ? "Barras principales"
            : "Dirección corta";

        public string PrimaryHint => IsOneWay
            ? "Las barras principales corren perpendiculares a los apoyos (de viga a viga) y van en la capa exterior; la repartición (retracción y temperatura) corre paralela a los apoyos."
            : "La dirección de luz más corta resiste el mayor momento: sus barras van en la capa exterior arriba y abajo (mayor peralte efectivo d).";

        public string DetectionText => _detectionText;

        /// <summary>
        /// Primary maps to the chosen axis and every other role maps to the opposite axis. For
        /// example, with primary AlongY the secondary bars run AlongX.
        /// </summary>
        internal FootingBarDirection DirectionOf(FloorBarRole role) =>
            role == FloorBarRole.Primary ? _primaryDirection : OtherDirection(_primaryDirection);

        internal static FootingBarDirection OtherDirection(FootingBarDirection direction) =>
            direction == FootingBarDirection.AlongX
                ? FootingBarDirection.AlongY
                : FootingBarDirection.AlongX;

        // ------------------------------------------------------------------
        // Cover
        // ------------------------------------------------------------------

        public double BottomCover
        {
            // Covers are in millimetres. The private setter means the UI can only change them
            // through the matching *Text property.
            get => _bottomCover;
            private set => SetAndRefresh(ref _bottomCover, value);
        }

        public string BottomCoverText
        {
            get => FormatLength(BottomCover);
            // ParseLength applies the value only when the text parses in the selected unit.
            // Otherwise BottomCover stays as it was and StatusText names the field.
            set => ParseLength(value, mm => BottomCover = mm, "recubrimiento inferior");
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

        // ------------------------------------------------------------------
        // Materials — f'c of the concrete, fy of the steel, stored in MPa and
        // shown in the chosen stress unit.
        // ------------------------------------------------------------------

        /// <summary>f'c in MPa, always.</summary>
        public double ConcreteStrength
        {
            get => _concreteStrength;
            private set
            {
                // ConcreteStrengthText is raised only when SetAndRefresh reports an actual change.
                if (SetAndRefresh(ref _concreteStrength, value))
                    OnPropertyChanged(nameof(ConcreteStrengthText));
            }
        }

        public string ConcreteStrengthText
        {
            // The text is formatted in the selected stress unit while the stored value stays in
            // MPa, so switching units never alters f'c.
            get => SelectedStressUnit.FormatStress(ConcreteStrength);
            set
            {
                // A failed parse leaves f'c unchanged and only updates StatusText.
                if (SelectedStressUnit.TryParseToMpa(value, out var mpa))
                    ConcreteStrength = mpa;
                else
                    StatusText = "Valor no válido para f'c.";
            }
        }

        /// <summary>fy in MPa, always.</summary>
        public double SteelYield
        {
            get => _steelYield;
            private set
            {
                if (SetAndRefresh(ref _steelYield, value))
                    OnPropertyChanged(nameof(SteelYieldText));
            }
        }

        public string SteelYieldText
        {
            get => SelectedStressUnit.FormatStress(SteelYield);
            set
            {
                if (SelectedStressUnit.TryParseToMpa(value, out var mpa))
                    SteelYield = mpa;
                else
                    StatusText = "Valor no válido para fy.";
            }
        }

        /// <summary>Origen de f'c: leído del material de la losa o introducido por
        /// el usuario.</summary>
        public string ConcreteSourceText => _concreteFromModel
            ? "f'c leído del material estructural de la losa en Revit."
            : "f'c introducido por el usuario (el material de la losa no lo define).";

        /// <summary>Toma f'c del material de concreto estructural de la losa y deja
        /// la fuente visible como lectura del modelo. Valores nulos o no positivos
        /// se ignoran.</summary>
        public void SetConcreteStrengthFromModel(double? mpa)
        {
            // A missing, zero or negative model value is ignored, and the user's f'c and source
            // flag stay as they were.
            if (mpa == null || mpa <= 0)
                return;
            ConcreteStrength = mpa.Value;
            _concreteFromModel = true;
            // Raised again explicitly because the ConcreteStrength setter raises this text only on
            // change. When the model value equals the current one, the source readout still needs
            // refreshing.
            OnPropertyChanged(nameof(ConcreteStrengthText));
            OnPropertyChanged(nameof(ConcreteSourceText));
        }

        // ------------------------------------------------------------------
        // Geometry factors (one-way)
        // ------------------------------------------------------------------

        public double InteriorFactor
        {
            // Fraction of the clear span ℓn used for support bars at continuous supports; Reset
            // sets 0.30.
            get => _interiorFactor;
            private set => SetAndRefresh(ref _interiorFactor, value);
        }

        public string InteriorFactorText
        {
            get => FormatFactor(InteriorFactor);
            set => ParseFactor(value, f => InteriorFactor = f, "extensión en apoyos continuos");
        }

        public double ExteriorFactor
        {
            // Fraction of ℓn used for support bars at end supports; Reset sets 0.25.
            get => _exteriorFactor;
            private set => SetAndRefresh(ref _exteriorFactor, value);
        }

        public string ExteriorFactorText
        {
            get => FormatFactor(ExteriorFactor);
            set => ParseFactor(value, f => ExteriorFactor = f, "extensión en apoyos extremos");
        }

        /// <summary>
        /// The boolean switches are set directly by the UI through SetAndRefresh, with no text
        /// parsing.
        /// </summary>
        public bool UseDevelopmentMin
        {
            get => _useDevelopmentMin;
            set => SetAndRefresh(ref _useDevelopmentMin, value);
        }

        public bool EdgesAsSupports
        {
            get => _edgesAsSupports;
            set => SetAndRefresh(ref _edgesAsSupports, value);
        }

        public bool AnchorInEdgeSupports
        {
            get => _anchorInEdgeSupports;
            set => SetAndRefresh(ref _anchorInEdgeSupports, value);
        }

        // ------------------------------------------------------------------
        // Detailing method (traditional camellas vs. standard)
        // ------------------------------------------------------------------

        public IReadOnlyList<FloorDetailingOption> DetailingMethods => FloorDetailingOption.All;

        public FloorDetailingOption DetailingMethod
        {
            get => _detailingMethod;
            set
            {
                // SetField returns false for an unchanged value, so re-selecting the same method
                // neither reshapes the bars nor triggers a preview.
                if (value == null || !SetField(ref _detailingMethod, value)) return;
                // The bottom shapes are reassigned before IsTraditional and the hint are raised,
                // so the UI reads the new shapes.
                ApplyDetailingMethod();
                OnPropertyChanged(nameof(IsTraditional));
                OnPropertyChanged(nameof(DetailingHint));
                OnConfigChanged();
            }
        }

        public bool IsTraditional => DetailingMethod.Method == FloorDetailingMethod.Traditional;

        /// <summary>
        /// The hint depends on both the method and IsOneWay: in a traditional one-way slab only the
        /// main bars get camellas, in a two-way slab both directions do.
        /// </summary>
        public string DetailingHint => IsTraditional
            ? "Camellas en " +
              (IsOneWay ? "las barras principales" : "ambas direcciones") +
              ": en cada vano, una barra sube sobre el apoyo izquierdo y se prolonga a la " +
              "losa vecina, y baja para morir en la viga derecha; la siguiente hace lo mismo " +
              "al revés. Doblez a ℓ/5 del eje en apoyos extremos, ℓ/3 en interiores y ℓ/4 junto " +
              "a voladizos. Sobre los apoyos no hacen falta bastones."
            : "Todas las barras inferiores rectas de borde a borde (empalmes sobre los " +
              "apoyos) y bastones superiores sobre cada apoyo (0,30·ℓn interiores, " +
              "0,25·ℓn extremos, ≥ ℓd).";

        /// <summary>
        /// Bottom primary bars are bent up (camellas) in the traditional method and
        /// straight in the standard one; the bottom secondary bars are bent up only
        /// in a traditional two-way slab. The top mat's texts are refreshed.
        /// </summary>
        private void ApplyDetailingMethod()
        {
            // The guard lets this run before the mats exist.
            if (BottomMat == null) return;
            var bentUp = FloorBarShapeOption.Get(FloorBarShape.BentUp);
            var straight = FloorBarShapeOption.Get(FloorBarShape.Straight);

            BottomMat.Primary.Shape = IsTraditional ? bentUp : straight;
            // Traditional one-way gives bent-up primary and straight secondary bars. Traditional
            // two-way bends both. The standard method leaves both straight.
            BottomMat.Secondary.Shape = IsTraditional && IsTwoWay ? bentUp : straight;
            RefreshBentUpCoverage();
        }

        /// <summary>
        /// The top rows' coverage and both HasCamellas follow the bottom rows' shapes.
        /// </summary>
        internal void RefreshBentUpCoverage()
        {
            // The text of each top config is recomputed, because the summary ties top coverage to
            // the bottom shapes just assigned.
            foreach (var top in TopMat.Configs)
                top.RefreshTexts();

            // HasCamellasX and HasCamellasY read the bottom shapes, so they are raised after every
            // reshaping.
            OnPropertyChanged(nameof(HasCamellasX));
            OnPropertyChanged(nameof(HasCamellasY));
        }

        // ------------------------------------------------------------------
        // Corner reinforcement (two-way, non-continuous corners)
        // ------------------------------------------------------------------

        public IReadOnlyList<FloorCornerModeOption> CornerModes => FloorCornerModeOption.All;

        public FloorCornerModeOption CornerMode
        {
            get => _cornerMode;
            set
            {
                // Null or unchanged modes are ignored. HasCornerBars is raised because it depends
                // on the mode.
                if (value == null || !SetField(ref _cornerMode, value)) return;
                OnPropertyChanged(nameof(HasCornerBars));
                OnConfigChanged();
            }
        }

        /// <summary>
        /// A one-way slab never gets corner bars, whatever mode is selected.
        /// </summary>
        public bool HasCornerBars => IsTwoWay && CornerMode.Mode != FloorCornerMode.None;

        public IReadOnlyList<FloorCornerBaseOption> CornerBases => FloorCornerBaseOption.All;

        public FloorCornerBaseOption CornerBase
        {
            get => _cornerBase;
            set
            {
                // A null or unchanged base is ignored; a real change triggers the preview.
                if (value != null && SetField(ref _cornerBase, value))
                    OnConfigChanged();
            }
        }

        public double CornerFactor
        {
            get => _cornerFactor;
            // Fraction of the span used for the corner zone; Reset sets 0.2, which FormatFactor
            // shows as 1/5.
            private set => SetAndRefresh(ref _cornerFactor, value);
        }

        public string CornerFactorText
        {
            get => FormatFactor(CornerFactor);
            set => ParseFactor(value, f => CornerFactor = f, "longitud de la zona de esquina");
        }

        public double BendFactor
        {
            get => _bendFactor;
            // Position of the bend foot at end supports as a fraction of the span. Reset uses 0.2,
            // 1/3 and 0.25 for the end, interior and cantilever factors, matching the ℓ/5, ℓ/3 and
            // ℓ/4 in DetailingHint.
            private set => SetAndRefresh(ref _bendFactor, value);
        }

        public string BendFactorText
        {
            get => FormatFactor(BendFactor);
            set => ParseFactor(value, f => BendFactor = f, "doblez en apoyos extremos");
        }

        public double BendInteriorFactor
        {
            get => _bendInteriorFactor;
            private set => SetAndRefresh(ref _bendInteriorFactor, value);
        }

        public string BendInteriorFactorText
        {
            get => FormatFactor(BendInteriorFactor);
            set => ParseFactor(value, f => BendInteriorFactor = f, "doblez en apoyos interiores");
        }

        public double BendCantileverFactor
        {
            get => _bendCantileverFactor;
            private set => SetAndRefresh(ref _bendCantileverFactor, value);
        }

        public string BendCantileverFactorText
        {
            get => FormatFactor(BendCantileverFactor);
            set => ParseFactor(value, f => BendCantileverFactor = f, "doblez junto a voladizos");
        }

        /// <summary>True when the bottom bars along X are bent up (camellas).
        /// Drives the tab's camella group.</summary>
        public bool HasCamellasX => BottomMat != null &&
                                    BottomMat.Get(FootingBarDirection.AlongX).IsBentUp;

        /// <summary>
        /// Both flags are false while BottomMat is null.
        /// </summary>
        public bool HasCamellasY => BottomMat != null &&
                                    BottomMat.Get(FootingBarDirection.AlongY).IsBentUp;

        // --- Neighbour extension per direction -------------------------------
        public bool ExtendX
        {
            get => _extendX;
            // The X readout is raised together with the switch.
            set { if (SetAndRefresh(ref _extendX, value)) OnPropertyChanged(nameof(ExtendXInfo)); }
        }
        public bool ExtendY
        {
            get => _extendY;
            set { if (SetAndRefresh(ref _extendY, value)) OnPropertyChanged(nameof(ExtendYInfo)); }
        }

        /// <summary>Fracción de la longitud de la losa que se prolonga sobre el vano
        /// vecino, medida desde el eje de la viga de borde.</summary>
        public double ExtendFactorX
        {
            get => _extendFactorX;
            // The readout is raised only when SetAndRefresh reports a change in the factor.
            private set { if (SetAndRefresh(ref _extendFactorX, value)) OnPropertyChanged(nameof(ExtendXInfo)); }
        }

        public double ExtendFactorY
        {
            get => _extendFactorY;
            private set { if (SetAndRefresh(ref _extendFactorY, value)) OnPropertyChanged(nameof(ExtendYInfo)); }
        }

        public string ExtendFactorXText
        {
            get => FormatFactor(ExtendFactorX);
            set => ParseFactor(value, f => ExtendFactorX = f, "prolongación de las camellas en X");
        }

        public string ExtendFactorYText
        {
            get => FormatFactor(ExtendFactorY);
            set => ParseFactor(value, f => ExtendFactorY = f, "prolongación de las camellas en Y");
        }

        /// <summary>Lados hacia los que se prolonga cada dirección, elegidos por
        /// separado para X e Y.</summary>
        public IReadOnlyList<FloorExtendSideOption> ExtendSidesX => FloorExtendSideOption.AllX;
        public IReadOnlyList<FloorExtendSideOption> ExtendSidesY => FloorExtendSideOption.AllY;

        public FloorExtendSideOption ExtendSideX
        {
            get => _extendSideX;
            // Null selections are ignored, so a side option always stays chosen.
            set { if (value != null) SetAndRefresh(ref _extendSideX, value); }
        }

        public FloorExtendSideOption ExtendSideY
        {
            get => _extendSideY;
            set { if (value != null) SetAndRefresh(ref _extendSideY, value); }
        }

        /// <summary>Readout of the X extension length for the tab.</summary>
        public string ExtendXInfo => ExtendInfo(true);

        public string ExtendYInfo => ExtendInfo(false);

        /// <summary>
        /// Shows factor × slab length rounded up by RoundUp. With factor 1/3 and Lx = 8000 mm that
        /// is RoundUp(2666.67). The readout appears even when the extension is switched off.
        /// </summary>
        private string ExtendInfo(bool alongX)
        {
            double slabLength = SlabLengthAlong(alongX);
            double factor = alongX ? ExtendFactorX : ExtendFactorY;
            string axis = alongX ? "x" : "y";
            return $"= {FormatLengthWithUnit(RoundUp(factor * slabLength))} desde el eje de la viga de borde " +
                   $"(L{axis} = {FormatLengthWithUnit(slabLength)})";
        }

        /// <summary>Longitud de la losa a lo largo de X o de Y;
        /// 0 si la losa aún no tiene contorno.</summary>
        private double SlabLengthAlong(bool alongX)
        {
            // With no outline the length is 0, so the readout and the extension both show zero.
            if (_outline == null) return 0.0;
            // The length is the bounding-box extent of the outline: 8000 mm along X for either
            // sample, and 6000 or 4000 mm along Y. Math.Max keeps it from going negative.
            SlabScan.Bounds(_outline,
                out double minX, out double minY, out double maxX, out double maxY);
            return Math.Max(0.0, alongX ? maxX - minX : maxY - minY);
        }

        /// <summary>Prolongación sobre el vano vecino medida desde el eje de la viga
        /// de borde, en mm (0 si no se prolonga).</summary>
        internal double NeighbourExtensionMm(bool alongX)
        {
            // When the direction's switch is off the extension is 0. Otherwise it is the same
            // rounded product as the readout, so the placed bars and the text agree.
            if (!(alongX ? ExtendX : ExtendY)) return 0.0;
            return RoundUp((alongX ? ExtendFactorX : ExtendFactorY)
                           * SlabLengthAlong(alongX));
        }

        public IReadOnlyList<FloorBendAngleOption> BendAngles => FloorBendAngleOption.All;

        public FloorBendAngleOption BendAngle
        {
            get => _bendAngle;
            set
            {
                // Null or unchanged angles return early.
                if (value == null || !SetField(ref _bendAngle, value)) return;
                // The bends' hook lengths depend on the angle: refresh the texts.
                if (BottomMat != null)
                    foreach (var c in BottomMat.Configs) c.RefreshTexts();
                // A real angle change both refreshes the texts and triggers the preview.
                OnConfigChanged();
            }
        }

        /// <summary>
        /// True when any bottom config is bent up; false while BottomMat is null.
        /// </summary>
        public bool HasBentUp => BottomMat != null && BottomMat.Configs.Any(c => c.IsBentUp);

        public bool CutAtOpenings
        {
            get => _cutAtOpenings;
            set => SetAndRefresh(ref _cutAtOpenings, value);
        }

        public double OpeningCover
        {
            get => _openingCover;
            // Opening cover is in millimetres and, like the other lengths, is set only through its
            // *Text property.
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
            // Maximum bar length in millimetres; Reset sets 12000.
            private set => SetAndRefresh(ref _maxBarLength, value);
        }

        public string MaxBarLengthText
        {
            get => FormatLength(MaxBarLength);
            set => ParseLength(value, mm => MaxBarLength = mm, "longitud máxima de barra");
        }

        // ------------------------------------------------------------------
        // Lap mode
        // ------------------------------------------------------------------

        public IReadOnlyList<FloorLapOption> LapModes => FloorLapOption.All;

        public FloorLapOption LapMode
        {
            get => _lapMode;
            set
            {
                // IsLapInDiameters and IsLapLength are raised so the UI can switch between the
                // diameter-count input and the fixed-length input.
                if (value == null || !SetField(ref _lapMode, value)) return;
                OnPropertyChanged(nameof(IsLapInDiameters));
                OnPropertyChanged(nameof(IsLapLength));
                OnConfigChanged();
            }
        }

        public bool IsLapInDiameters => LapMode.Mode == FloorLapMode.Diameters;

        public bool IsLapLength => LapMode.Mode == FloorLapMode.Length;

        public double LapDiameters
        {
            get => _lapDiameters;
            private set => SetAndRefresh(ref _lapDiameters, value);
        }

        public string LapDiametersText
        {
            // The lap count has no unit and is shown in the invariant culture with one optional
            // decimal.
            get => LapDiameters.ToString("0.#", CultureInfo.InvariantCulture);
            set
            {
                // A comma is turned into a dot so that "40,5" parses as 40.5. Null becomes empty
                // text and fails, which keeps the old value and sets StatusText.
                if (double.TryParse((value ?? string.Empty).Trim().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    LapDiameters = v;
                else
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

        public bool PreferredSplices
        {
            get => _preferredSplices;
            set => SetAndRefresh(ref _preferredSplices, value);
        }

        /// <summary>The resulting lap per placed diameter, in the chosen unit.</summary>
        public string LapPreviewText
        {
            get
            {
                // Empty while the mats are missing.
                if (BottomMat == null) return string.Empty;
                // Collects the distinct diameters of the placed bars in both mats, in ascending
                // order. For example, 8 and 12 produce "Ø8 → … · Ø12 → …", each with
                // LapLengthFor's length in the selected unit.
                var diameters = PlacedConfigs.Select(c => c.Diameter).Distinct()
                    .OrderBy(d => d);
                return "Solape resultante: " + string.Join(" · ",
                    diameters.Select(d => $"Ø{d:0.#} → {FormatLengthWithUnit(LapLengthFor(d))}"));
            }
        }

        // ------------------------------------------------------------------
        // Bar types and the mats
        // ------------------------------------------------------------------

        public IReadOnlyList<RebarOption> BarTypes { get; }
        public bool BarTypesFromModel { get; }

        public FloorMatConfig BottomMat { get; }
        public FloorMatConfig TopMat { get; }

        /// <summary>
        /// Always the bottom mat first, then the top mat.
        /// </summary>
        public IEnumerable<FloorMatConfig> Mats => new[] { BottomMat, TopMat };

        /// <summary>
        /// Only configs marked IsPlaced count toward the lap preview.
        /// </summary>
        public IEnumerable<FloorBarConfig> PlacedConfigs =>
            Mats.SelectMany(m => m.Configs)
                .Where(c => c.IsPlaced);

        // ------------------------------------------------------------------
        // Status text
        // ------------------------------------------------------------------

        public string StatusText
        {
            get => _statusText;
            // Uses SetField alone, so a status message never triggers a preview or invalidates the
            // reference.
            set => SetField(ref _statusText, value);
        }

        /// <summary>Spanish one-liner the tab shows, quoting the code behind the
        /// rules the preview paints.</summary>
        public string CodeCriteriaText => IsOneWay
            ? "Losa en una dirección (ACI 318-19 cap. 7). Capas: acero principal abajo en el sentido corto (de apoyo a apoyo) y temperatura encima, perpendicular; arriba, bastones principales en la capa superior y repartición debajo. As ≥ 0,0018·b·h (§7.6.1.1 y §24.4.3.2); s principal ≤ mín(3h, 450 mm) (§7.7.2.3), temperatura ≤ mín(5h, 450 mm) (§24.4.3.3): se exige para crear el armado. Espesor mínimo: tabla 7.3.1.1. Bastones: 0,30·ℓn continuos, 0,25·ℓn extremos (≥ ℓd). Método tradicional: camellas alternas a 45° (1 de cada 2 sube en cada apoyo y muere con gancho en la viga opuesta), pie del doblez a ℓ/5 del eje en apoyos extremos, ℓ/3 en interiores y ℓ/4 junto a voladizos (§7.7.3.3, §7.7.3.8)."
            : "Losa en dos direcciones (ACI 318-19 cap. 8). Capas: abajo, el claro corto L1 junto al fondo y el largo encima; arriba, el corto junto a la cara superior y el largo debajo (mayor peralte d para el claro corto). As ≥ 0,0018·b·h en cada dirección (§8.6.1.1) y s ≤ mín(2h, 450 mm) en secciones críticas (§8.7.2.2, más estricto que 3h): se exige para crear el armado. Espesor mínimo: §8.3.1.2. Bastones: 0,30·ℓn continuos (luz mayor adyacente, §8.7.4.1.3), 0,25·ℓn extremos. Método tradicional: camellas alternas a 45° en ambas direcciones, pie del doblez a ℓ/5 (extremos), ℓ/3 (interiores) y ℓ/4 (junto a voladizos) del eje del apoyo. Esquinas exteriores discontinuas: parrilla superior e inferior en una zona L/5 (§8.7.3).";

        // ------------------------------------------------------------------
        // Reset to the industry standard
        // ------------------------------------------------------------------

        public void Reset()
        {
            // While the flag is set, OnConfigChanged still invalidates the reference but raises no
            // preview. The many setters below therefore cause no intermediate redraws.
            _suspendPreview = true;
            try
            {
                // The field is written directly. The HasCamellas flags are raised later through
                // ApplyDetailingMethod's call to RefreshBentUpCoverage.
                _primaryDirection = _detectedPrimary;
                OnPropertyChanged(nameof(PrimaryOption));
                UpdateDirectionLabels();

                BottomCover = 20;
                TopCover = 20;
                SideCover = 20;

                InteriorFactor = 0.3;
                ExteriorFactor = 0.25;
                UseDevelopmentMin = true;
                EdgesAsSupports = true;
                AnchorInEdgeSupports = true;
                BendFactor = 0.2;
                BendInteriorFactor = 1.0 / 3.0;
                BendCantileverFactor = 0.25;
                // Requires a 45° option to exist, because First throws otherwise.
                BendAngle = FloorBendAngleOption.All.First(a => a.Degrees == 45);
                ExtendX = false;
                ExtendY = false;
                ExtendFactorX = 1.0 / 3.0;
                ExtendFactorY = 1.0 / 3.0;
                ExtendSideX = FloorExtendSideOption.AllX[0];
                ExtendSideY = FloorExtendSideOption.AllY[0];
                CornerMode = FloorCornerModeOption.Get(FloorCornerMode.TopAndBottom);
                CornerBase = FloorCornerBaseOption.All[0];
                CornerFactor = 0.2;

                CutAtOpenings = true;
                OpeningCover = 20;
                OpeningLegs = true;
                MaxBarLength = 12000;

                LapMode = FloorLapOption.Get(FloorLapMode.AciClassB);
                LapDiameters = 40;
                LapLength = 600;
                PreferredSplices = true;

                // The thickness is clamped from below by DistributionInset. The minimum steel
                // 0.0018·b·h with b = 1000 mm is 1.8·h mm²/m; for h = 170 that is 306 mm²/m.
                double usable = Math.Max(Thickness, DistributionInset);
                // Minimum steel 0.0018·h per metre width, in mm²/m.
                double areaPerMeter = 1.8 * usable;

                if (IsOneWay)
                {
                    // Main steel s ≤ min(3h, 450); temperature steel s ≤ min(5h, 450).
                    double mainMax = Math.Min(3.0 * usable, MaxSpacingAbsolute);
                    double tempMax = Math.Min(5.0 * usable, MaxSpacingAbsolute);
                    // For Ø12 the bar area is π·144/4 ≈ 113.1 mm², and 113.1·1000/306 ≈ 369.6 mm
                    // before flooring and capping. The outer Math.Min then keeps the main spacing
                    // at 200 mm or less.
                    double main = Math.Min(200, AutoSpacing(BottomMat.Primary, 12,
                        areaPerMeter, mainMax));
                    Configure(BottomMat.Primary, 12, main, FootingLegMode.None, FloorTopMode.Continuous);
                    // The top main bars reuse the bottom main spacing, with automatic legs and
                    // support-bar (bastón) mode.
                    Configure(TopMat.Primary, 12, main, FootingLegMode.Auto, FloorTopMode.SupportBars);
                    // For Ø8 the bar area is ≈ 50.3 mm², and 50.3·1000/306 ≈ 164.3 mm before
                    // flooring to a multiple of MinClearSpacing.
                    double temp = AutoSpacing(BottomMat.Secondary, 8, areaPerMeter, tempMax);
                    Configure(BottomMat.Secondary, 8, temp, FootingLegMode.None, FloorTopMode.Continuous);
                    // The top distribution spacing comes only from the temperature limit, capped
                    // at 250 mm, and not from the steel area.
                    Configure(TopMat.Secondary, 8, Math.Min(250, Floor25(tempMax)),
                        FootingLegMode.None, FloorTopMode.Distribution);
                }
                else
                {
                    // Two-way: s ≤ min(2h, 450) in both directions.
                    double topMax = Math.Min(2.0 * usable, MaxSpacingAbsolute);
                    double bottom = Math.Min(200, AutoSpacing(BottomMat.Primary, 12,
                        areaPerMeter, topMax));
                    Configure(BottomMat.Primary, 12, bottom, FootingLegMode.None, FloorTopMode.Continuous);
                    Configure(BottomMat.Secondary, 12, bottom, FootingLegMode.None, FloorTopMode.Continuous);
                    Configure(TopMat.Primary, 12, bottom, FootingLegMode.Auto, FloorTopMode.SupportBars);
                    Configure(TopMat.Secondary, 12, bottom, FootingLegMode.Auto, FloorTopMode.SupportBars);
                }

                // The field is written directly because the setter returns early when the method
                // is already traditional. Calling ApplyDetailingMethod here reapplies the shapes
                // even in that case.
                _detailingMethod = FloorDetailingOption.Get(FloorDetailingMethod.Traditional);
                ApplyDetailingMethod();
                OnPropertyChanged(nameof(DetailingMethod));
                OnPropertyChanged(nameof(IsTraditional));
                OnPropertyChanged(nameof(DetailingHint));

                // Both mats put the primary bars in the outer layer, where they get the larger
                // effective depth.
                BottomMat.SetOuter(FloorBarRole.Primary);
                TopMat.SetOuter(FloorBarRole.Primary);
            }
            finally
            {
                // The flag is cleared in finally, so a failure inside the block cannot leave the
                // preview suspended.
                _suspendPreview = false;
            }

            // The notifications and the single preview change are raised only after suspension
            // ends, once all values are in place.
            OnPropertyChanged(nameof(IsLapInDiameters));
            OnPropertyChanged(nameof(IsLapLength));
            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Listo. Revisa las parrillas y los bastones y pulsa «Crear armado».";
        }

        private void Configure(FloorBarConfig config, double diameter, double spacing,
            FootingLegMode legs, FloorTopMode topMode)
        {
            // Takes the available bar type closest to the requested diameter.
            config.BarType = ClosestBarType(diameter);
            config.Spacing = spacing;
            config.LegMode = SlabLegOption.Get(legs);
            // Set in millimetres directly, not through the formatted text.
            config.ManualLeg = MinSpanMm;
            config.TopMode = FloorTopModeOption.Get(topMode);
        }

        private double AutoSpacing(FloorBarConfig config, double diameter, double areaPerMeter,
            double maxSpacing)
        {
            // Uses the diameter of the closest bar type when one exists, otherwise the requested
            // diameter.
            double d = ClosestBarType(diameter)?.Diameter ?? diameter;
            double barArea = Math.PI * d * d / 4.0;
            // spacing = bar area × 1000 / required area per metre, floored. When the required area
            // is zero or less, the limit itself is used.
            double spacing = areaPerMeter > 0 ? Floor25(barArea * 1000.0 / areaPerMeter) : maxSpacing;
            // The result is clamped to at most the floored limit and at least 75 mm. Because
            // Math.Max is applied last, 75 wins even when the limit is smaller.
            return Math.Max(75, Math.Min(spacing, Floor25(maxSpacing)));
        }

        /// <summary>
        /// Floors to a multiple of MinClearSpacing and never goes below MinClearSpacing. The 1e-9
        /// keeps a quotient computed just under a whole number from dropping one step.
        /// </summary>
        private static double Floor25(double mm) =>
            Math.Max(MinClearSpacing, Math.Floor(mm / MinClearSpacing + 1e-9) * MinClearSpacing);

        // ------------------------------------------------------------------
        // Preview trigger
        // ------------------------------------------------------------------

        internal void OnConfigChanged()
        {
            // The reference is invalidated on every change, even while Reset has the preview
            // suspended.
            InvalidateReference();
            if (!_suspendPreview)
                RaisePreviewChanged();
        }

        internal void ParseLength(string text, Action<double> apply, string fieldName)
        {
            // Parses in the selected length unit and calls apply with millimetres only on success.
            // Otherwise only StatusText changes, naming the field.
            if (SelectedUnit.TryParseToMm(text, out double mm))
                apply(mm);
            else
                StatusText = "Valor no válido para " + fieldName + ".";
        }

        /// <summary>Fractions 1/2 … 1/10 are shown as such; any other factor with
        /// up to three decimals in the invariant culture.</summary>
        private static string FormatFactor(double factor)
        {
            // Checks 1/2 to 1/10 with a tolerance of 0.0005: 0.2 gives "1/5", 1/3 gives "1/3" and
            // 0.25 gives "1/4". 0.3 matches none and prints "0.3", and 1.0 prints "1".
            for (int n = 2; n <= 10; n++)
            {
                if (Math.Abs(factor - 1.0 / n) < 0.0005)
                    return "1/" + n;
            }
            return factor.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
