/*
 * Holds the settings of the concrete-block wall reinforcement window and turns them into a
 * WallRebarPlan with no Revit calls. LoadWall fixes the wall size and openings and then calls
 * Reset. Every editable value goes through SetAndRefresh, which raises PreviewChanged unless
 * _suspendPreview is set, so bulk updates (Reset and TryRestoreLastConfiguration) switch it on and
 * refresh once at the end. BuildPlan clips the openings and then runs the vertical,
 * horizontal-row, bond-beam and opening-bar passes in that order, collecting bar sets and notes in
 * a Context. The result, warning and ratio texts each rebuild the reference plan whenever they are
 * read, and SaveAsLastConfiguration / TryRestoreLastConfiguration keep the settings in a JSON file
 * between sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Estado de la ventana de armado de muros de bloques de concreto:
    /// parámetros del muro, refuerzo vertical (barras en bloques rellenos),
    /// horizontal en juntas o en bloque U, viga de coronación, dinteles /
    /// alféizares alrededor de vanos y control de cuantías
    /// (ρ ≥ 0.0007 en cada dirección y ρv + ρh ≥ 0.002).
    /// </summary>
    public class WallRebarViewModel : ObservableObject
    {
        // ------------------------------------------------------------------
        // Unidades y formato de diámetros (compartidos con la ventana).
        // ------------------------------------------------------------------
        public IReadOnlyList<LengthUnitOption> Units { get; }

        private LengthUnitOption _selectedUnit;
        public LengthUnitOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // A null or unchanged unit returns early. Otherwise the key is stored under
                // "unidad" and every text is raised again, because lengths are kept in millimetres
                // and only converted when they are shown.
                if (value == null || !SetField(ref _selectedUnit, value)) return;
                UserSettings.Set("unidad", value.Key);
                RefreshDisplayTexts();
                RaisePreviewChanged();
            }
        }

        public IReadOnlyList<DiameterFormatOption> DiameterFormats { get; }

        private DiameterFormatOption _selectedDiameterFormat;
        public DiameterFormatOption SelectedDiameterFormat
        {
            get => _selectedDiameterFormat;
            set
            {
                // Bar labels are built from the diameter format, so changing the format relabels
                // every option before the preview is refreshed.
                if (value == null || !SetField(ref _selectedDiameterFormat, value)) return;
                UserSettings.Set("diametro", value.Key);
                UpdateOptionLabels();
                RaisePreviewChanged();
            }
        }

        /// <summary>
        /// Read by every formatting helper below, so SelectedUnit must never be null; the setter
        /// ignores null and the constructor always assigns a unit.
        /// </summary>
        public string UnitSymbol => SelectedUnit.Symbol;

        /// <summary>
        /// Every length in this class is in millimetres; these two helpers only convert for display
        /// in the selected unit.
        /// </summary>
        public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);
        public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

        // ------------------------------------------------------------------
        // Reglas usadas para validaciones y avisos.
        // ------------------------------------------------------------------

        /// <summary>ρ mínima en cada dirección.</summary>
        public const double MinRatioPerDirection = 0.0007;
        /// <summary>ρv + ρh mínima.</summary>
        public const double MinRatioSum = 0.002;
        /// <summary>Separación máxima absoluta entre barras (TMS 402).</summary>
        public const double MaxSpacingAbsolute = 1200.0;
        /// <summary>Libre mínimo entre barras.</summary>
        public const double MinClearSpacing = 25.0;
        /// <summary>Longitud mínima de una barra colocada.
        /// Por debajo de esto se omite y se avisa, en vez de dibujar un tramo ínfimo.</summary>
        public const double MinSegmentLength = 300.0;
        /// <summary>Espesor típico de la junta de mortero.</summary>
        public const double AssumedJointThickness = 12.0;
        /// <summary>Espesor de pared del bloque supuesto para estimar la celda libre.</summary>
        public const double AssumedFaceShell = 30.0;

        // ------------------------------------------------------------------
        // Muro actual (lo fija LoadWall).
        // ------------------------------------------------------------------
        private string _wallName;
        /// <summary>
        /// Starts at 1. In this class the count is only read by WallCountText and BuildSummary; the
        /// plan itself is always built for one wall at a time.
        /// </summary>
        private int _wallCount = 1;
        private double _length;
        private double _thickness;
        private double _height;
        /// <summary>
        /// LoadWall replaces this list and keeps it sorted by X0, so code that walks the openings
        /// sees them from left to right.
        /// </summary>
        private List<WallOpening> _openings = new List<WallOpening>();

        public string WallName
        {
            get => _wallName;
            private set => SetField(ref _wallName, value);
        }

        public int WallCount
        {
            get => _wallCount;
            set
            {
                // Values below 1 are clamped to 1 before they are stored, so 0 or a negative count
                // becomes one wall. WallCountText is raised only when the stored value actually
                // changed.
                if (SetField(ref _wallCount, Math.Max(1, value)))
                    OnPropertyChanged(nameof(WallCountText));
            }
        }

        public string WallCountText
        {
            get
            {
                if (WallCount == 1)
                    return "Se armará 1 muro.";
                // For more than one wall the text also says that the preview shows only the first
                // wall.
                return $"Se armarán {WallCount} muros. La vista previa muestra el primero; cada muro usa sus propias " +
                       "dimensiones y vanos (las barras se recalculan con las separaciones indicadas).";
            }
        }

        public double Length => _length;
        public double Thickness => _thickness;
        public double Height => _height;
        public IReadOnlyList<WallOpening> Openings => _openings;

        public string LengthText => FormatLengthWithUnit(Length);
        public string ThicknessText => FormatLengthWithUnit(Thickness);
        public string HeightText => FormatLengthWithUnit(Height);

        public string DimensionsText =>
            $"{FormatLength(Length)} × {FormatLength(Thickness)} × {FormatLength(Height)} {UnitSymbol}";

        public string OpeningsText
        {
            get
            {
                if (_openings.Count == 0) return "Sin vanos.";
                // Every opening whose IsDoor is false is counted as a window or hole. Example:
                // three openings with one door give "3 vano(s): 1 puerta, 2 ventanas / huecos."
                int doors = _openings.Count(o => o.IsDoor);
                int windows = _openings.Count - doors;
                var parts = new List<string>();
                if (doors > 0) parts.Add(doors == 1 ? "1 puerta" : $"{doors} puertas");
                if (windows > 0) parts.Add(windows == 1 ? "1 ventana / hueco" : $"{windows} ventanas / huecos");
                return $"{_openings.Count} vano(s): {string.Join(", ", parts)}.";
            }
        }

        /// <summary>Carga las dimensiones y los vanos del muro de bloques de
        /// concreto elegido en Revit y reinicia la configuración a los valores
        /// por defecto.</summary>
        public void LoadWall(string name, double lengthMm, double thicknessMm, double heightMm,
            IEnumerable<WallOpening> openings)
        {
            // Dimensions are stored as given, with no range check; BuildPlan returns an empty plan
            // and Validate reports an error when any of them is zero or negative.
            WallName = name;
            _length = lengthMm;
            _thickness = thicknessMm;
            _height = heightMm;
            // A null openings argument becomes an empty list, and the copy is sorted by X0 so
            // later passes see the openings in order along the wall.
            _openings = (openings ?? Enumerable.Empty<WallOpening>()).OrderBy(o => o.X0).ToList();

            // The raw fields bypass SetField, so each dependent property is announced here by hand
            // before Reset refreshes the rest.
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Thickness));
            OnPropertyChanged(nameof(Height));
            OnPropertyChanged(nameof(Openings));
            OnPropertyChanged(nameof(OpeningsText));
            OnPropertyChanged(nameof(HasOpenings));

            // Reinicia a los valores por defecto y previsualiza.
            Reset();
        }

        /// <summary>
        /// Drives whether the opening-related controls and OpeningResultText apply to the reference
        /// wall.
        /// </summary>
        public bool HasOpenings => _openings.Count > 0;

        // ------------------------------------------------------------------
        // Módulo del bloque y recubrimientos.
        // ------------------------------------------------------------------
        private double _blockLength;
        public double BlockLength
        {
            get => _blockLength;
            // Private setter: the view edits BlockLengthText, which parses and validates the text
            // before it reaches this property and through it the preview.
            private set => SetAndRefresh(ref _blockLength, value);
        }

        public string BlockLengthText
        {
            get => FormatLength(BlockLength);
            // The text is read in the selected unit. Text that is not a positive length leaves
            // BlockLength unchanged and only writes an error to StatusText.
            set => ParseLength(value, mm => BlockLength = mm, "largo del bloque");
        }

        private double _courseHeight;
        public double CourseHeight
        {
            get => _courseHeight;
            // CourseHeight feeds RowSpacing, the row and bond-beam elevations, and the lintel and
            // sill offsets, so changing it moves every horizontal line.
            private set => SetAndRefresh(ref _courseHeight, value);
        }

        public string CourseHeightText
        {
            get => FormatLength(CourseHeight);
            set => ParseLength(value, mm => CourseHeight = mm, "altura de hilada");
        }

        /// <summary>Separación entre celdas del bloque = la mitad del largo del
        /// bloque. Las barras verticales ajustadas a celdas se colocan en
        /// múltiplos de esto.</summary>
        public double CellSpacing => BlockLength / 2.0;

        private double _jointFaceCover;
        public double JointFaceCover
        {
            get => _jointFaceCover;
            // Cover used for horizontal rows only when the placement is Joint; U-block rows, the
            // bond beam and opening bars use UBlockFaceCover instead.
            private set => SetAndRefresh(ref _jointFaceCover, value);
        }

        public string JointFaceCoverText
        {
            get => FormatLength(JointFaceCover);
            set => ParseLength(value, mm => JointFaceCover = mm, "recubrimiento en junta");
        }

        private double _uBlockFaceCover;
        public double UBlockFaceCover
        {
            get => _uBlockFaceCover;
            private set => SetAndRefresh(ref _uBlockFaceCover, value);
        }

        public string UBlockFaceCoverText
        {
            get => FormatLength(UBlockFaceCover);
            set => ParseLength(value, mm => UBlockFaceCover = mm, "recubrimiento en bloque U");
        }

        private double _endCover;
        public double EndCover
        {
            get => _endCover;
            // EndCover is also the margin added on each side of an opening when bars are cut
            // around it and when jamb bars are tested against other openings.
            private set => SetAndRefresh(ref _endCover, value);
        }

        public string EndCoverText
        {
            get => FormatLength(EndCover);
            set => ParseLength(value, mm => EndCover = mm, "recubrimiento en extremos");
        }

        private double _topCover;
        public double TopCover
        {
            get => _topCover;
            // TopCover lowers the vertical bar top below the wall top when there is no top
            // extension, and widens the cut around openings above and below.
            private set => SetAndRefresh(ref _topCover, value);
        }

        public string TopCoverText
        {
            get => FormatLength(TopCover);
            set => ParseLength(value, mm => TopCover = mm, "recubrimiento superior");
        }

        // ------------------------------------------------------------------
        // Refuerzo vertical.
        // ------------------------------------------------------------------
        /// <summary>Catálogo de barras: preferentemente los tipos reales del
        /// modelo (RebarBarType) con su diámetro y la etiqueta del diámetro
        /// elegido; respaldo con diámetros genéricos si el modelo no tiene.</summary>
        public IReadOnlyList<RebarOption> BarTypes { get; }
        /// <summary>
        /// True only when at least one model bar type with a positive diameter was passed to the
        /// constructor; Validate refuses to build when it is false.
        /// </summary>
        public bool BarTypesFromModel { get; }

        private RebarOption _verticalBarType;
        public RebarOption VerticalBarType
        {
            get => _verticalBarType;
            // A null assignment is ignored, so the property keeps its previous bar type.
            set { if (value != null) SetAndRefresh(ref _verticalBarType, value); }
        }

        private double _verticalSpacing;
        public double VerticalSpacing
        {
            get => _verticalSpacing;
            private set => SetAndRefresh(ref _verticalSpacing, value);
        }

        public string VerticalSpacingText
        {
            get => FormatLength(VerticalSpacing);
            // VerticalSpacing is the largest allowed centre-to-centre distance that FillBetween
            // may leave between vertical bars, not a fixed pitch.
            set => ParseLength(value, mm => VerticalSpacing = mm, "separación vertical");
        }

        private double _edgeDistance;
        public double EdgeDistance
        {
            get => _edgeDistance;
            // Distance from each wall end, and from each opening side, to the outermost or jamb
            // vertical bar.
            private set => SetAndRefresh(ref _edgeDistance, value);
        }

        public string EdgeDistanceText
        {
            get => FormatLength(EdgeDistance);
            set => ParseLength(value, mm => EdgeDistance = mm, "distancia al borde");
        }

        private bool _snapToCells;
        /// <summary>Ajustar las barras verticales intermedias a las celdas del
        /// bloque (múltiplos de la mitad del largo del bloque).</summary>
        public bool SnapToCells
        {
            get => _snapToCells;
            set => SetAndRefresh(ref _snapToCells, value);
        }

        private double _bottomExtension;
        public double BottomExtension
        {
            get => _bottomExtension;
            // Extends the bars below the wall base: AddVerticalBars starts them at minus this
            // value.
            private set => SetAndRefresh(ref _bottomExtension, value);
        }

        public string BottomExtensionText
        {
            get => FormatLength(BottomExtension);
            // These three fields pass allowZero, so 0 is accepted, meaning no extension or leg,
            // while negative text is still rejected.
            set => ParseLength(value, mm => BottomExtension = mm, "prolongación inferior", allowZero: true);
        }

        private double _bottomLeg;
        public double BottomLeg
        {
            get => _bottomLeg;
            private set => SetAndRefresh(ref _bottomLeg, value);
        }

        public string BottomLegText
        {
            get => FormatLength(BottomLeg);
            set => ParseLength(value, mm => BottomLeg = mm, "pata inferior", allowZero: true);
        }

        private double _topExtension;
        public double TopExtension
        {
            // When positive, vertical bars end this far above the wall top and TopCover is ignored
            // for their upper end.
            get => _topExtension;
            private set => SetAndRefresh(ref _topExtension, value);
        }

        public string TopExtensionText
        {
            get => FormatLength(TopExtension);
            set => ParseLength(value, mm => TopExtension = mm, "prolongación superior", allowZero: true);
        }

        private bool _jambBarsEnabled;
        /// <summary>Barras verticales a cada lado de los vanos.</summary>
        public bool JambBarsEnabled
        {
            get => _jambBarsEnabled;
            set => SetAndRefresh(ref _jambBarsEnabled, value);
        }

        private RebarOption _jambBarType;
        public RebarOption JambBarType
        {
            get => _jambBarType;
            set { if (value != null) SetAndRefresh(ref _jambBarType, value); }
        }

        // ------------------------------------------------------------------
        // Refuerzo horizontal: en la junta entre bloques o dentro del bloque
        // en forma de U. Solo cambian el recubrimiento de cara y la elevación
        // de las filas.
        // ------------------------------------------------------------------
        private bool _horizontalEnabled;
        public bool HorizontalEnabled
        {
            get => _horizontalEnabled;
            set => SetAndRefresh(ref _horizontalEnabled, value);
        }

        private RebarOption _horizontalBarType;
        public RebarOption HorizontalBarType
        {
            get => _horizontalBarType;
            set { if (value != null) SetAndRefresh(ref _horizontalBarType, value); }
        }

        /// <summary>
        /// Defaults to the first entry of the option list until Reset picks the Joint option
        /// explicitly.
        /// </summary>
        private WallHorizontalPlacementOption _horizontalPlacement = WallHorizontalPlacementOption.All[0];
        public IReadOnlyList<WallHorizontalPlacementOption> HorizontalPlacements => WallHorizontalPlacementOption.All;
        public WallHorizontalPlacementOption HorizontalPlacement
        {
            get => _horizontalPlacement;
            set { if (value != null) SetAndRefresh(ref _horizontalPlacement, value); }
        }

        /// <summary>
        /// Joint rows sit at the joint elevation with JointFaceCover; any other placement uses
        /// U-block elevations and UBlockFaceCover.
        /// </summary>
        public bool IsJointPlacement => HorizontalPlacement.Placement == WallHorizontalPlacement.Joint;

        private int _coursesBetweenRows;
        /// <summary>Filas horizontales cada N hiladas.</summary>
        public int CoursesBetweenRows
        {
            get => _coursesBetweenRows;
            // The value is clamped to at least 1 before storing, and RowSpacingText is raised only
            // on a change because it depends on this property.
            set { if (SetAndRefresh(ref _coursesBetweenRows, Math.Max(1, value))) OnPropertyChanged(nameof(RowSpacingText)); }
        }

        /// <summary>Separación real entre filas según la altura de hilada.</summary>
        public double RowSpacing => CoursesBetweenRows * CourseHeight;

        /// <summary>Texto corto para mostrar junto al control: «= cada 600 mm».</summary>
        public string RowSpacingText => "= cada " + FormatLengthWithUnit(RowSpacing);

        public IReadOnlyList<WallBarsPerRowOption> BarsPerRowOptions => WallBarsPerRowOption.All;

        /// <summary>
        /// Defaults to the second entry of the list until Reset selects the option for 2 bars.
        /// </summary>
        private WallBarsPerRowOption _horizontalBarsPerRow = WallBarsPerRowOption.All[1];
        public WallBarsPerRowOption HorizontalBarsPerRow
        {
            get => _horizontalBarsPerRow;
            set { if (value != null) SetAndRefresh(ref _horizontalBarsPerRow, value); }
        }

        private WallHookOption _hookMode = WallHookOption.All[0];
        public IReadOnlyList<WallHookOption> HookModes => WallHookOption.All;
        public WallHookOption HookMode
        {
            get => _hookMode;
            // IsManualHook is raised only when the mode actually changed, so the manual-length
            // field's state follows the mode.
            set { if (value != null && SetAndRefresh(ref _hookMode, value)) OnPropertyChanged(nameof(IsManualHook)); }
        }

        public bool IsManualHook => HookMode.Mode == WallHookMode.Manual;

        private double _manualHook;
        /// <summary>Longitud manual del gancho del refuerzo horizontal; editable.</summary>
        public double ManualHook
        {
            get => _manualHook;
            private set => SetAndRefresh(ref _manualHook, value);
        }

        public string ManualHookText
        {
            get => FormatLength(ManualHook);
            set => ParseLength(value, mm => ManualHook = mm, "longitud de gancho");
        }

        private bool _bondBeamEnabled;
        /// <summary>Viga de coronación: fila horizontal a media hilada bajo el
        /// tope del muro (ver BondBeamElevation).</summary>
        public bool BondBeamEnabled
        {
            get => _bondBeamEnabled;
            set => SetAndRefresh(ref _bondBeamEnabled, value);
        }

        private RebarOption _bondBeamBarType;
        public RebarOption BondBeamBarType
        {
            get => _bondBeamBarType;
            set { if (value != null) SetAndRefresh(ref _bondBeamBarType, value); }
        }

        private WallBarsPerRowOption _bondBeamBarsPerRow = WallBarsPerRowOption.All[1];
        public WallBarsPerRowOption BondBeamBarsPerRow
        {
            get => _bondBeamBarsPerRow;
            set { if (value != null) SetAndRefresh(ref _bondBeamBarsPerRow, value); }
        }

        // ------------------------------------------------------------------
        // Refuerzo de vanos: corridos dobles (dinteles) y alféizares.
        // ------------------------------------------------------------------
        private bool _lintelEnabled;
        public bool LintelEnabled
        {
            get => _lintelEnabled;
            // OpeningBarsEnabled is derived from both flags, so each setter raises it when its own
            // value changes.
            set { if (SetAndRefresh(ref _lintelEnabled, value)) OnPropertyChanged(nameof(OpeningBarsEnabled)); }
        }

        private bool _sillEnabled;
        public bool SillEnabled
        {
            get => _sillEnabled;
            set { if (SetAndRefresh(ref _sillEnabled, value)) OnPropertyChanged(nameof(OpeningBarsEnabled)); }
        }

        /// <summary>
        /// AddOpeningBars runs in BuildPlan only when this is true.
        /// </summary>
        public bool OpeningBarsEnabled => LintelEnabled || SillEnabled;

        private RebarOption _openingBarType;
        public RebarOption OpeningBarType
        {
            get => _openingBarType;
            set { if (value != null) SetAndRefresh(ref _openingBarType, value); }
        }

        private WallBarsPerRowOption _openingBarsPerRow = WallBarsPerRowOption.All[1];
        public WallBarsPerRowOption OpeningBarsPerRow
        {
            get => _openingBarsPerRow;
            set { if (value != null) SetAndRefresh(ref _openingBarsPerRow, value); }
        }

        private double _openingAnchorage;
        /// <summary>Prolongación de dinteles y alféizares a cada lado del vano; editable.</summary>
        public double OpeningAnchorage
        {
            get => _openingAnchorage;
            private set => SetAndRefresh(ref _openingAnchorage, value);
        }

        public string OpeningAnchorageText
        {
            get => FormatLength(OpeningAnchorage);
            set => ParseLength(value, mm => OpeningAnchorage = mm, "anclaje a cada lado del vano");
        }

        // ------------------------------------------------------------------
        // Estado y acciones.
        // ------------------------------------------------------------------
        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            // Uses plain SetField: a status message never triggers a preview rebuild.
            set => SetField(ref _statusText, value);
        }

        /// <summary>
        /// While true, SetAndRefresh stores values and raises their own change events but skips the
        /// costly preview refresh; Reset and TryRestoreLastConfiguration set it around their batch
        /// updates.
        /// </summary>
        private bool _suspendPreview;

        /// <summary>
        /// Raised after any setting change that affects the plan, so the window can redraw the
        /// reference wall.
        /// </summary>
        public event EventHandler PreviewChanged;

        public string WindowTitle => "Armado Estructural · Armado de muro de bloques";

        public WallRebarViewModel(IEnumerable<RebarOption> modelBarTypes = null)
        {
            Units = LengthUnitOption.All;
            string savedUnit = UserSettings.Get("unidad");
            // A saved unit key that matches no option falls back to millimetres.
            _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;

            DiameterFormats = DiameterFormatOption.All;
            string savedFormat = UserSettings.Get("diametro");
            // A saved format key that matches no option falls back to the first format in the
            // list.
            _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

            // Model types with a non-positive diameter are dropped; the rest are ordered by
            // diameter, then by Revit name, which fixes both the list order and which type
            // ClosestBarType returns on a tie.
            var fromModel = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
                .Where(t => t.Diameter > 0)
                .OrderBy(t => t.Diameter)
                .ThenBy(t => t.RevitName)
                .ToList();

            BarTypesFromModel = fromModel.Count > 0;
            if (!BarTypesFromModel)
            {
                // Without model types, six generic diameters with type id -1 are listed instead,
                // so BarTypes is never empty and ClosestBarType always finds a type; Validate
                // still refuses to build with them.
                fromModel = new[] { 6.0, 8.0, 10.0, 12.0, 16.0, 20.0 }
                    .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1L, 0d)).ToList();
            }
            BarTypes = fromModel.AsReadOnly();

            // Labels and BarTypes must exist before LoadWall runs, because LoadWall calls Reset,
            // which picks default bar types from BarTypes.
            UpdateOptionLabels();

            // Muro de referencia por defecto, con un vano.
            LoadWall("Sin muro", 4000.0, 150.0, 2600.0,
                new[] { new WallOpening(1600.0, 2800.0, 900.0, 2100.0) });

            // Written after LoadWall because Reset overwrites StatusText with its own ready
            // message.
            if (!BarTypesFromModel)
                StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
        }

        public void Reset()
        {
            // Suspends preview refreshes so the many assignments below trigger a single refresh
            // instead of one plan rebuild each; finally clears the flag even if a setter throws.
            _suspendPreview = true;
            try
            {
                BlockLength = 400.0;
                CourseHeight = 200.0;
                JointFaceCover = 20.0;
                UBlockFaceCover = 40.0;
                EndCover = 50.0;
                TopCover = 50.0;

                // Asks for the type nearest 12 mm, the value of AssumedJointThickness; with the
                // generic list that is the 12 mm option.
                VerticalBarType = ClosestBarType(AssumedJointThickness);
                VerticalSpacing = 800.0;
                EdgeDistance = 100.0;
                SnapToCells = true;
                BottomExtension = 0.0;
                BottomLeg = 0.0;
                TopExtension = 0.0;
                JambBarsEnabled = true;
                JambBarType = ClosestBarType(AssumedJointThickness);

                HorizontalEnabled = true;
                // Horizontal bars default to the type nearest 6 mm.
                HorizontalBarType = ClosestBarType(6.0);
                HorizontalPlacement = WallHorizontalPlacementOption.Get(WallHorizontalPlacement.Joint);
                CoursesBetweenRows = 3;
                HorizontalBarsPerRow = WallBarsPerRowOption.Get(2);
                HookMode = WallHookOption.Get(WallHookMode.Standard);
                ManualHook = 150.0;

                BondBeamEnabled = true;
                BondBeamBarType = ClosestBarType(AssumedJointThickness);
                BondBeamBarsPerRow = WallBarsPerRowOption.Get(2);

                LintelEnabled = true;
                SillEnabled = true;
                OpeningBarType = ClosestBarType(AssumedJointThickness);
                OpeningBarsPerRow = WallBarsPerRowOption.Get(2);
                OpeningAnchorage = 600.0;
            }
            finally
            {
                _suspendPreview = false;
            }

            // One full refresh after the batch: every binding is raised, then the computed texts
            // and PreviewChanged.
            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Listo. Revisa el refuerzo vertical y horizontal y pulsa «Crear armado».";
        }

        internal void ParseLength(string text, Action<double> apply, string fieldName, bool allowZero = false)
        {
            // The value must be positive, or non-negative when allowZero is set. Example in
            // millimetres: "0" is rejected for a cover but accepted for the bottom extension. On
            // failure the target setter is never called.
            if (SelectedUnit.TryParseToMm(text, out double mm) && (mm > 0 || (allowZero && mm >= 0)))
            {
                apply(mm);
            }
            else
            {
                StatusText = "Valor no válido para " + fieldName + ".";
            }
        }

        /// <summary>
        /// Builds each option's display label from the selected diameter format, adding the Revit
        /// name only where labels would otherwise clash.
        /// </summary>
        private void UpdateOptionLabels()
        {
            // Every option is formatted first, then the options are grouped by the resulting text,
            // so clashes are detected across the whole list.
            foreach (var group in BarTypes.Select(o => new { Option = o, Text = SelectedDiameterFormat.FormatDiameter(o.Diameter, o.RevitName) })
                                          .ToList()
                                          .GroupBy(x => x.Text))
            {
                // When two or more types render the same text, each gets its Revit name in
                // parentheses, unless the text already is that name. A type whose text is unique
                // keeps the bare text.
                bool ambiguous = group.Count() > 1;
                foreach (var item in group)
                    item.Option.Label = (ambiguous && item.Text != item.Option.RevitName)
                        ? item.Text + " (" + item.Option.RevitName + ")"
                        : item.Text;
            }
        }

        private RebarOption ClosestBarType(double diameterMm)
        {
            // Picks the type with the smallest diameter difference; OrderBy is stable, so a tie
            // keeps the earlier type. Example: asking for 7 mm between 6 and 8 returns the 6 mm
            // type. BarTypes is never empty here.
            return BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();
        }

        internal string DescribeBar(RebarOption option)
        {
            if (option == null) return "—";
            // The Revit type name is appended only when the label differs from it, so a label that
            // already shows the name is not repeated.
            return option.Label == option.RevitName
                ? option.Label
                : option.Label + " (tipo Revit «" + option.RevitName + "»)";
        }

        /// <summary>
        /// Raising PropertyChanged with an empty name is the INotifyPropertyChanged convention for
        /// "all properties changed", so every bound text and setting is read again.
        /// </summary>
        private void RefreshDisplayTexts()
        {
            // Propiedades calculadas del texto; placement/ratio también quedan al día.
            OnPropertyChanged(string.Empty);
        }

        private bool SetAndRefresh<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Nothing further happens unless SetField reports a change, so re-entering the same
            // value never rebuilds the preview.
            if (!SetField(ref field, value, propertyName)) return false;
            // During a suspended batch the value and its own notification still go through; only
            // the preview refresh is deferred to the end of the batch.
            if (!_suspendPreview) RaisePreviewChanged();
            return true;
        }

        private void RaisePreviewChanged()
        {
            // Guarded as well, so direct calls during a batch are ignored. The texts raised below
            // each rebuild the reference plan when a binding reads them.
            if (_suspendPreview) return;
            OnPropertyChanged(nameof(IsJointPlacement));
            OnPropertyChanged(nameof(RowSpacingText));
            OnPropertyChanged(nameof(VerticalResultText));
            OnPropertyChanged(nameof(HorizontalResultText));
            OnPropertyChanged(nameof(OpeningResultText));
            OnPropertyChanged(nameof(RatioText));
            OnPropertyChanged(nameof(WarningsText));
            PreviewChanged?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Plan de refuerzo (motor sin Revit — ArmadoEstructural2025.Placement).
        // ------------------------------------------------------------------

        /// <summary>Plan del muro cargado (el que muestra la vista previa).</summary>
        public WallRebarPlan BuildReferencePlan()
        {
            // Uses the loaded wall's fields, so the preview, the result texts and Validate all
            // work on the same wall.
            return BuildPlan(Length, Thickness, Height, Openings);
        }

        /// <summary>Construye el plan de refuerzo desde cero para cualquier
        /// muro: vertical (recortado en los vanos), horizontal en filas
        /// (recortada alrededor de los vanos), viga de coronación y
        /// dinteles / alféizares.</summary>
        public WallRebarPlan BuildPlan(double lengthMm, double thicknessMm, double heightMm,
            IEnumerable<WallOpening> openings)
        {
            // The plan always records the given dimensions, even when it returns empty.
            var plan = new WallRebarPlan
            {
                LengthMm = lengthMm,
                ThicknessMm = thicknessMm,
                HeightMm = heightMm
            };
            // A zero or negative dimension returns the plan with no bars and no notes.
            if (lengthMm <= 0 || thicknessMm <= 0 || heightMm <= 0) return plan;

            // Vanos válidos (recortados a la cara del muro y a su altura).
            foreach (var raw in openings ?? Enumerable.Empty<WallOpening>())
            {
                // Each opening is clipped to the wall face: x to 0..length and z to 0..height.
                double x0 = Math.Max(0, raw.X0), x1 = Math.Min(lengthMm, raw.X1);
                double z0 = Math.Max(0, raw.Z0), z1 = Math.Min(heightMm, raw.Z1);
                // Openings narrower or lower than 50 mm after clipping are discarded. Example: an
                // opening from x = 3980 to 4100 on a 4000 mm wall is clipped to 20 mm and dropped.
                if (x1 - x0 >= 50 && z1 - z0 >= 50)
                    plan.Openings.Add(new WallOpening(x0, x1, z0, z1));
            }
            // Sorted again because the caller's openings may come in any order; later passes walk
            // them left to right.
            plan.Openings.Sort((a, b) => a.X0.CompareTo(b.X0));

            // All passes share this Context, so their bar sets and notes land in one plan in call
            // order.
            var ctx = new Context(plan);

            // Vertical bars are always attempted; the other three passes follow their toggles. The
            // opening pass reads row elevations directly from RowElevations, not from earlier bar
            // sets.
            AddVerticalBars(ctx);
            if (HorizontalEnabled) AddHorizontalRows(ctx);
            if (BondBeamEnabled) AddBondBeam(ctx);
            if (LintelEnabled || SillEnabled) AddOpeningBars(ctx);

            return plan;
        }

        // --- Refuerzo vertical -------------------------------------------------

        /// <summary>Layout del refuerzo vertical: fila extrema a la distancia
        /// indicada del borde, un soporte en cada extremo de vano (jamba) y
        /// rellenos a una separación uniforme, sin superar la separación
        /// indicada.</summary>
        private void AddVerticalBars(Context ctx)
        {
            // With no vertical type the whole vertical pass, including jamb bars, is skipped.
            if (VerticalBarType == null) return;

            var positions = VerticalPositions(ctx);

            // The bottom starts below the base by BottomExtension (0 by default). Example with
            // defaults on a 2600 mm wall: zBottom = 0 and zTop = 2600 - 50 = 2550.
            double zBottom = -BottomExtension;
            double zTop = TopExtension > 0
                ? ctx.H + TopExtension
                : ctx.H - TopCover;               // debajo del amarre o al nivel de la coronación
            // If the whole bar would be shorter than 300 mm no vertical bar is placed at all, and
            // no note is added.
            if (zTop - zBottom < MinSegmentLength)
                return;

            // Each entry is one straight piece of bar at one X; pieces are later grouped into bar
            // sets.
            var segments = new List<(WallBarRole Role, double X, double Z0, double Z1, double Leg, RebarOption Type)>();
            int skipped = 0;
            foreach (var pos in positions)
            {
                // Jamb positions use the jamb type when one is set and fall back to the vertical
                // type otherwise.
                var type = (pos.IsJamb && JambBarType != null) ? JambBarType : VerticalBarType;

                // Tramos de la barra en este recorrido: parten el vertical por los vanos.
                var parts = new List<(double Z0, double Z1)> { (zBottom, zTop) };
                foreach (var o in ctx.Openings)
                {
                    // Solo se recortan las barras que cruzan el vano.
                    if (pos.X <= o.X0 - EndCover || pos.X >= o.X1 + EndCover) continue;
                    // Puertas: se recorta desde abajo; ventanas: entre alféizar y dintel.
                    double gapFrom = o.IsDoor ? zBottom - 1 : o.Z0 - TopCover;
                    // The cut extends TopCover above the opening's top, and for windows also
                    // TopCover below its sill.
                    double gapTo = o.Z1 + TopCover;
                    // Example: a bar at x = 2300 crossing a window from z = 900 to 2100 with
                    // TopCover 50 splits (0, 2550) into (0, 850) and (2150, 2550).
                    parts = Subtract(parts, gapFrom, gapTo);
                }
                foreach (var part in parts)
                {
                    double z0 = part.Z0, z1 = part.Z1;
                    // Pieces under 300 mm are dropped and counted, so a short stub between an
                    // opening and the wall top or base is left out and reported once.
                    if (z1 - z0 < MinSegmentLength)
                    {
                        skipped++;
                        continue;
                    }
                    // Only a piece that starts at the bar's bottom gets the bottom leg; pieces
                    // above an opening start without one.
                    double leg = z0 <= zBottom + 0.5 ? BottomLeg : 0.0;
                    segments.Add((pos.IsJamb ? WallBarRole.Jamb : WallBarRole.Vertical, pos.X, z0, z1, leg, type));
                }
            }
            // One note for the whole pass, whatever the number of skipped pieces.
            if (skipped > 0)
                ctx.Note($"Refuerzo vertical: {skipped} tramo(s) de barra junto a vanos medían menos de " +
                         $"{FormatLengthWithUnit(MinSegmentLength)} y no se colocaron.");

            // Pieces with the same role, rounded ends, leg and type can share one bar set;
            // rounding to 0.1 mm stops tiny float differences from splitting a group.
            foreach (var group in segments
                .GroupBy(s => (s.Role, z0: Math.Round(s.Z0, 1), z1: Math.Round(s.Z1, 1), leg: Math.Round(s.Leg, 1), t: s.Type)))
            {
                // Positions in a group are split into runs of equal spacing, because a bar set
                // describes a first position, a count and one spacing.
                foreach (var run in UniformRuns(group.Select(s => s.X).OrderBy(x => x).ToList()))
                {
                    var first = group.First();
                    double db = first.Type.Diameter;
                    // A leg shorter than the bar diameter is dropped. Example: a 10 mm leg on a 12
                    // mm bar gives no leg.
                    double leg = first.Leg >= db ? first.Leg : 0.0;
                    // Vertical bars sit at mid-thickness; the spacing is the mean step of the run,
                    // which is uniform to within 0.5 mm by construction.
                    ctx.Plan.BarSets.Add(new WallBarSet
                    {
                        Description = VerticalDescription(first.Role, first.Z0, first.Z1, zBottom, zTop),
                        Role = first.Role,
                        BarTypeId = first.Type.TypeId,
                        DiameterMm = db,
                        StartMm = first.Z0,
                        EndMm = first.Z1,
                        YMm = ctx.T / 2.0,
                        StartLegMm = leg,
                        EndLegMm = 0,
                        FirstPositionMm = run[0],
                        Count = run.Count,
                        SpacingMm = run.Count > 1 ? (run[run.Count - 1] - run[0]) / (run.Count - 1) : 0
                    });
                }
            }
        }

        private static string VerticalDescription(WallBarRole role, double z0, double z1, double zBottom, double zTop)
        {
            // The suffix depends on whether the piece starts above the bar's bottom and ends below
            // its top, both with a 0.5 mm tolerance.
            string baseText = role == WallBarRole.Jamb ? "Barras de borde de vano" : "Refuerzo vertical";
            bool abovePart = z0 > zBottom + 0.5;
            bool belowPart = z1 < zTop - 0.5;
            // Example: (2150, 2550) on a bar from 0 to 2550 starts above the bottom and reaches
            // the top, so it is described as above an opening; (0, 850) is below one.
            if (abovePart && belowPart) return baseText + " (entre vanos)";
            if (abovePart) return baseText + " (sobre vano)";
            if (belowPart) return baseText + " (bajo vano)";
            return baseText;
        }

        /// <summary>Posiciones X del refuerzo vertical: fija en cada extremo del
        /// muro a la distancia pedida, una a cada lado de cada vano y rellenos
        /// uniformes que se encajan a las celdas del bloque cuando se puede.</summary>
        private List<VerticalPosition> VerticalPositions(Context ctx)
        {
            double L = ctx.L;
            double edge = EdgeDistance;
            // Smallest allowed centre distance: bar diameter plus 25 mm clear, but never under 50
            // mm. Example: a 12 mm bar gives max(37, 50) = 50. With no vertical type 12 mm is
            // assumed.
            double minGap = Math.Max((VerticalBarType?.Diameter ?? 12.0) + MinClearSpacing, 50.0);
            var set = new List<VerticalPosition>();

            // A wall too short for two edge bars plus that distance gets one bar at mid-length.
            // Example: edge 100 and minimum 50 mean any wall under 250 mm.
            if (L < 2 * edge + minGap)
            {
                set.Add(new VerticalPosition { X = L / 2.0 });
                return set;
            }

            // The two end bars are always added first, at EdgeDistance from each end.
            set.Add(new VerticalPosition { X = edge });
            set.Add(new VerticalPosition { X = L - edge });
            if (JambBarsEnabled)
            {
                foreach (var o in ctx.Openings)
                {
                    // One jamb candidate at EdgeDistance outside each side of each opening.
                    // Example: an opening from 1600 to 2800 with edge 100 gives 1500 and 2900.
                    foreach (double x in new[] { o.X0 - edge, o.X1 + edge })
                    {
                        // A candidate within half the edge distance of a wall end is skipped,
                        // because the end bar already covers it.
                        if (x < edge * 0.5 || x > L - edge * 0.5) continue;          // ya cubierto por la fila extrema
                        // A candidate that falls inside any opening widened by EndCover is
                        // skipped, so a jamb bar of one opening never lands in a neighbouring
                        // opening.
                        if (ctx.Openings.Any(other => x > other.X0 - EndCover && x < other.X1 + EndCover)) continue;
                        set.Add(new VerticalPosition { X = x, IsJamb = true });
                    }
                }
            }

            // Sorted so the merge and fill steps below work on neighbouring pairs.
            set = set.OrderBy(s => s.X).ToList();

            // Fusiona posiciones demasiado cercanas (≈ mismas barras).
            var merged = new List<VerticalPosition>();
            foreach (var pos in set)
            {
                // A position closer than the minimum distance to the last kept one is merged into
                // it.
                if (merged.Count > 0 && pos.X - merged[merged.Count - 1].X < minGap)
                {
                    // When the incoming position is a jamb it replaces the kept one, X included,
                    // so jamb bars win over end bars that coincide with them.
                    if (pos.IsJamb) merged[merged.Count - 1] = pos;
                    continue;
                }
                merged.Add(pos);
            }

            // Rellena cada espacio entre posiciones consecutivas.
            var full = new List<VerticalPosition>();
            // Each consecutive pair of fixed positions gets its own fill, so filler bars never
            // cross an opening's jamb bar.
            for (int i = 0; i < merged.Count; i++)
            {
                full.Add(merged[i]);
                if (i + 1 < merged.Count)
                    foreach (double x in FillBetween(merged[i].X, merged[i + 1].X, minGap, ctx))
                        full.Add(new VerticalPosition { X = x });
            }
            return full;
        }

        /// <summary>Barras intermedias entre a y b (ambas ya colocadas): n tramos
        /// ≤ separación indicada (mínimo ceil(gap/separación)); con ajuste a celdas,
        /// cada barra se lleva a la celda más cercana y n crece hasta que todos los
        /// tramos respeten la separación y el libre mínimo. Si no se logra, se
        /// reparte uniformemente.</summary>
        private IEnumerable<double> FillBetween(double a, double b, double minGap, Context ctx)
        {
            double h = VerticalSpacing;
            double gap = b - a;
            // No filler is needed when the gap already fits within the allowed spacing plus 0.5
            // mm; a non-positive spacing also yields no filler.
            if (h <= 0 || gap <= h + 0.5) return Enumerable.Empty<double>();

            // Least number of intervals that keeps every interval within the spacing; the 1e-6
            // tolerance keeps an exact ratio from rounding up. Example: a 1600 mm gap at 800 gives
            // 2 intervals, not 3.
            int nMin = (int)Math.Ceiling(gap / h - 1e-6);
            double cell = CellSpacing;
            // Snapping is attempted only when a cell is no larger than the allowed spacing;
            // otherwise no cell position could keep the limit.
            if (SnapToCells && cell > 0 && cell <= h)
            {
                // Tries up to 50 interval counts above the minimum and returns the first one whose
                // snapped chain passes the checks.
                for (int n = nMin; n < nMin + 50; n++)
                {
                    var inner = new List<double>();
                    for (int i = 1; i < n; i++)
                    {
                        // Cells are counted from a, not from the wall end. Math.Round rounds
                        // halves to even. Example: a = 100, gap 1400, n = 2: 1400/2/200 = 3.5
                        // rounds to 4, giving x = 900.
                        double x = a + Math.Round(i * gap / n / cell) * cell;   // celda más cercana al reparto uniforme
                        // Two fillers that snap to the same cell would coincide, so the later one
                        // is left out.
                        if (inner.Count == 0 || x - inner[inner.Count - 1] > 0.5) inner.Add(x);
                    }
                    var chain = new List<double> { a };
                    chain.AddRange(inner);
                    chain.Add(b);
                    bool ok = true;
                    // Every interval, including those to a and b, must stay within the spacing
                    // plus 0.5 mm and be at least the minimum distance. Example: 100, 900, 1500
                    // gives 800 and 600, which pass.
                    for (int i = 0; i + 1 < chain.Count && ok; i++)
                    {
                        double s = chain[i + 1] - chain[i];
                        ok = s <= h + 0.5 && s >= minGap - 0.01;
                    }
                    if (ok) return inner;
                }
                // Reached only when all 50 counts fail; the note is added once per plan because
                // Context.Note skips duplicates.
                ctx.Note("Refuerzo vertical: no se pudieron ajustar todas las barras a las celdas del bloque con la " +
                         "separación indicada; algunas se repartieron uniformemente.");
            }
            // Uniform fallback with the minimum count. Example: a = 100, b = 1500, nMin = 2 gives
            // one filler at 800.
            return Enumerable.Range(1, nMin - 1).Select(k => a + k * gap / nMin);
        }

        /// <summary>Agrupa posiciones ordenadas en tramos de separación uniforme.</summary>
        private static IEnumerable<List<double>> UniformRuns(List<double> xs)
        {
            var run = new List<double>();
            foreach (double x in xs)
            {
                // A new run starts when the step to x differs by more than 0.5 mm from the run's
                // first step. Example: 100, 900, 3300, 3900 splits into [100, 900] and [3300,
                // 3900].
                if (run.Count >= 2 && Math.Abs(x - run[run.Count - 1] - (run[1] - run[0])) > 0.5)
                {
                    yield return run;
                    run = new List<double>();
                }
                run.Add(x);
            }
            // The last run is returned as well; an empty input yields nothing.
            if (run.Count > 0)
                yield return run;
        }

        // --- Refuerzo horizontal y horizontal de coronación / vanos -------------

        /// <summary>Elevación de la viga de coronación: media hilada bajo el tope
        /// del muro.</summary>
        private double BondBeamElevation(double heightMm)
        {
            // Example: a 2600 mm wall with 200 mm courses puts the bond beam at 2500.
            return heightMm - CourseHeight / 2.0;
        }

        /// <summary>Elevaciones de las filas de refuerzo horizontal: una fila
        /// cada <see cref="CoursesBetweenRows"/> hiladas; en junta a la altura de
        /// la junta y en bloque U a mitad de hilada. Llegan hasta debajo de la
        /// viga de coronación (o hasta media hilada bajo el tope si no la hay).</summary>
        internal List<double> RowElevations(double heightMm)
        {
            var rows = new List<double>();
            // Returns an empty list when rows are off or the course data is unusable, so callers
            // can count rows without checking those settings.
            if (!HorizontalEnabled || CourseHeight <= 0 || CoursesBetweenRows < 1) return rows;

            double spacing = RowSpacing;
            // U-block rows are shifted down half a course from the joint elevation.
            double offset = IsJointPlacement ? 0 : -CourseHeight / 2.0;      // U: a mitad de hilada
            // With a bond beam the rows stop three quarters of a course below it. Example: 2600 mm
            // wall, 200 mm courses: limit = 2500 - 150 = 2350.
            double limit = BondBeamEnabled ? BondBeamElevation(heightMm) - 0.75 * CourseHeight : heightMm - CourseHeight / 2.0;

            // Rows are k times the row spacing plus the offset. Example: spacing 600 gives joint
            // rows at 600, 1200 and 1800 (2400 exceeds 2350.5) and U rows at 500, 1100, 1700 and
            // 2300. The 2000 cap bounds the loop.
            for (int k = 1; k < 2000; k++)
            {
                double z = k * spacing + offset;
                if (z > limit + 0.5) break;
                // Rows at or below the base are skipped, which matters for the U offset when the
                // spacing is one course.
                if (z > 0) rows.Add(z);
            }
            return rows;
        }

        private void AddHorizontalRows(Context ctx)
        {
            if (HorizontalBarType == null) return;
            // The face cover follows the placement, so Joint rows use the thinner joint cover.
            double faceCover = IsJointPlacement ? JointFaceCover : UBlockFaceCover;
            foreach (double z in RowElevations(ctx.H))
                AddHorizontalLine(ctx, WallBarRole.Horizontal, z, EndCover, ctx.L - EndCover,
                    HorizontalBarType, HorizontalBarsPerRow.Count, faceCover, "Fila horizontal z = " + FormatLength(z));
        }

        private void AddBondBeam(Context ctx)
        {
            if (BondBeamBarType == null) return;
            // A wall lower than two courses gets no bond beam, with a note; HorizontalArea uses
            // the same test so the ratios agree with the plan.
            if (ctx.H < 2 * CourseHeight)
            {
                ctx.Note("Viga de coronación: el muro es demasiado bajo; no se colocó.");
                return;
            }
            // The bond beam always uses the U-block cover, whatever the placement of the ordinary
            // rows.
            double z = BondBeamElevation(ctx.H);
            AddHorizontalLine(ctx, WallBarRole.BondBeam, z, EndCover, ctx.L - EndCover,
                BondBeamBarType, BondBeamBarsPerRow.Count, UBlockFaceCover, "Viga de coronación");
        }

        /// <summary>Corridos alrededor de cada vano: dintel media hilada sobre el
        /// vano y alféizar media hilada bajo él (no en puertas). Cada corrido se
        /// prolonga el anclaje indicado a cada lado; los que quedan a la misma
        /// elevación se fusionan en un solo corrido. No se duplica una fila
        /// horizontal existente.</summary>
        private void AddOpeningBars(Context ctx)
        {
            // Nothing happens without a type or without openings that survived clipping.
            if (OpeningBarType == null || ctx.Openings.Count == 0) return;

            double db = OpeningBarType.Diameter;
            var rows = RowElevations(ctx.H);
            // Existing rows plus the bond beam are the lines a lintel or sill must not duplicate.
            if (BondBeamEnabled) rows.Add(BondBeamElevation(ctx.H));
            double hc = CourseHeight;

            // Spans are keyed by elevation rounded to 0.1 mm, so spans of openings at the same
            // height merge; the sorted keys emit bar sets from bottom to top.
            var byElevation = new SortedDictionary<double, (WallBarRole Role, List<(double X0, double X1)> Spans)>();

            // Checks one lintel or sill of one opening and, if it fits, adds its anchored span
            // under its elevation.
            void Add(WallOpening o, WallBarRole role, double z)
            {
                string side = role == WallBarRole.Lintel ? "Dintel" : "Alféizar";
                string owner = "vano en x = " + FormatLength(o.X0) + "–" + FormatLength(o.X1);
                // The bar must keep 25 mm clear to the base and to the wall top. Example: a lintel
                // at 2590 in a 2600 mm wall is refused.
                if (z - db / 2.0 < MinClearSpacing || z + db / 2.0 > ctx.H - MinClearSpacing)
                {
                    ctx.Note(side + " del " + owner + ": no hay muro suficiente; no se colocó.");
                    return;
                }
                // Any existing row closer than half a course counts as already present. Example:
                // an opening top at 1700 puts the lintel at 1800, which matches the 1800 row and
                // is left out.
                double? rowZ = rows.Cast<double?>().FirstOrDefault(r => Math.Abs(r.Value - z) < hc / 2.0);
                if (rowZ != null)
                {
                    ctx.Note(side + " del " + owner + ": ya hay una fila horizontal a z = " +
                             FormatLengthWithUnit(rowZ.Value) + "; no se duplicó.");
                    return;
                }
                // The span is anchored OpeningAnchorage past each side but kept within EndCover of
                // the wall ends. Example: an opening from 1600 to 2800 with 600 mm anchorage gives
                // 1000 to 3400.
                double xs = Math.Max(EndCover, o.X0 - OpeningAnchorage);
                double xe = Math.Min(ctx.L - EndCover, o.X1 + OpeningAnchorage);
                double key = Math.Round(z, 1);
                // The first bar added at an elevation fixes the entry's role; later spans at that
                // key only add to its span list.
                if (!byElevation.TryGetValue(key, out var entry))
                {
                    entry = (role, new List<(double, double)>());
                    byElevation[key] = entry;
                }
                entry.Spans.Add((xs, xe));
            }

            // Example: an opening with z from 900 to 2100 and 200 mm courses gets a lintel at 2200
            // and a sill at 800.
            foreach (var o in ctx.Openings)
            {
                if (LintelEnabled) Add(o, WallBarRole.Lintel, o.Z1 + hc / 2.0);
                if (SillEnabled && !o.IsDoor)
                {
                    // A sill needs at least one course of wall below the opening, otherwise a note
                    // is added instead.
                    if (o.Z0 >= hc) Add(o, WallBarRole.Sill, o.Z0 - hc / 2.0);
                    else ctx.Note("Alféizar del vano en x = " + FormatLength(o.X0) + "–" + FormatLength(o.X1) +
                                  ": el vano está a menos de una hilada de la base; no se colocó.");
                }
            }

            // Overlapping or touching spans at one elevation are joined first, so two close
            // openings share one continuous bar.
            foreach (var kv in byElevation)
                foreach (var span in Union(kv.Value.Spans))
                {
                    string label = kv.Value.Role == WallBarRole.Lintel ? "Dintel" : "Alféizar";
                    AddHorizontalLine(ctx, kv.Value.Role, kv.Key, span.X0, span.X1,
                        OpeningBarType, OpeningBarsPerRow.Count, UBlockFaceCover, label + " z = " + FormatLength(kv.Key));
                }
        }

        /// <summary>Añade un corrido horizontal entre xStart y xEnd a la
        /// elevación z: una barra centrada o dos con el recubrimiento de cara
        /// indicado (si el espesor lo permite), recortado alrededor de los vanos
        /// y con gancho en los extremos.</summary>
        private void AddHorizontalLine(Context ctx, WallBarRole role, double z,
            double xStart, double xEnd, RebarOption bar, int barsPerRow, double faceCover, string label)
        {
            double db = bar.Diameter;

            // The line starts as one span and is cut around each opening it crosses.
            var parts = new List<(double X0, double X1)> { (xStart, xEnd) };
            foreach (var o in ctx.Openings)
            {
                // Puertas: se recorta desde la base hasta el dintel.
                double top = o.IsDoor ? double.NegativeInfinity : o.Z0;
                // A window cuts the line only when z lies within the opening height widened by
                // half a bar and 10 mm; a door has no lower limit, so every line below its top
                // plus that margin is cut.
                if (z <= top - db / 2.0 - 10 || z >= o.Z1 + db / 2.0 + 10) continue;
                parts = Subtract(parts, o.X0 - EndCover, o.X1 + EndCover);
            }

            int count = barsPerRow;
            double first = ctx.T / 2.0;
            double spacing = 0;
            // Two bars are placed one cover plus half a bar in from each face; spacing is their
            // centre-to-centre distance across the thickness.
            if (count == 2)
            {
                spacing = ctx.T - 2 * faceCover - db;
                // spacing minus db is the clear gap between the two bars; it must reach the bar
                // diameter or 10 mm. Example: thickness 90, cover 40, db 12 gives spacing -2, so
                // one centred bar.
                if (spacing - db < Math.Max(db, 10.0))
                {
                    ctx.Note(label + ": el espesor no admite 2 barras con el recubrimiento indicado; se colocó 1 centrada.");
                    count = 1;
                    spacing = 0;
                }
                else
                {
                    // Example: thickness 150, cover 20, db 6: spacing 104, first bar at 23, second
                    // at 127.
                    first = faceCover + db / 2.0;
                }
            }
            // Any mode other than Standard or Manual gives no hook. Example: a 6 mm bar gets a 72
            // mm standard hook.
            double hook = HookMode.Mode == WallHookMode.Standard
                ? 12.0 * db                                // estándar: 12·db
                : HookMode.Mode == WallHookMode.Manual ? ManualHook : 0.0;
            // El gancho debe caber hasta la base del muro.
            double hookRoom = z - MinClearSpacing - db / 2.0;
            // hookRoom is the height from 25 mm above the base to the bar's underside. Example: z
            // = 100 with db 12 leaves 69 mm, so a 144 mm hook becomes 69 with a note.
            if (hook > hookRoom)
            {
                if (hook > 0)
                    ctx.Note(label + ": el gancho no cabe hasta la base; se limitó a " + FormatLengthWithUnit(Math.Max(0, hookRoom)) + ".");
                hook = hookRoom;
            }
            // Hooks shorter than the bar diameter, including a negative room, are dropped
            // entirely.
            if (hook < db) hook = 0;

            int skipped = 0;
            foreach (var part in parts)
            {
                // Pieces under 300 mm left by the cuts are skipped and counted into one note per
                // line.
                if (part.X1 - part.X0 < MinSegmentLength)
                {
                    skipped++;
                    continue;
                }
                ctx.Plan.BarSets.Add(new WallBarSet
                {
                    Description = label,
                    Role = role,
                    BarTypeId = bar.TypeId,
                    DiameterMm = db,
                    StartMm = part.X0,
                    EndMm = part.X1,
                    ElevationMm = z,
                    StartLegMm = hook,
                    EndLegMm = hook,
                    FirstPositionMm = first,
                    Count = count,
                    SpacingMm = spacing
                });
            }
            if (skipped > 0)
                ctx.Note($"{label}: {skipped} tramo(s) junto a vanos o extremos medían menos de " +
                         $"{FormatLengthWithUnit(MinSegmentLength)} y no se colocaron.");
        }

        private static List<(double X0, double X1)> Subtract(List<(double X0, double X1)> spans, double from, double to)
        {
            var result = new List<(double X0, double X1)>();
            foreach (var s in spans)
            {
                // A span the cut misses is kept whole; otherwise the parts on either side of the
                // cut that remain are kept.
                if (to <= s.X0 || from >= s.X1) { result.Add(s); continue; }
                // Example: spans [(0, 2550)] minus 850..2150 give [(0, 850), (2150, 2550)]; a cut
                // covering a span completely removes it.
                if (from > s.X0) result.Add((s.X0, from));
                if (to < s.X1) result.Add((to, s.X1));
            }
            return result;
        }

        private static List<(double X0, double X1)> Union(IEnumerable<(double X0, double X1)> spans)
        {
            var result = new List<(double X0, double X1)>();
            // Spans are sorted by start, and each one that starts inside or at the end of the last
            // merged span extends it.
            foreach (var s in spans.OrderBy(s => s.X0))
            {
                // Example: (1000, 2000), (1800, 3000), (3500, 4000) become (1000, 3000) and (3500,
                // 4000).
                if (result.Count > 0 && s.X0 <= result[result.Count - 1].X1)
                    result[result.Count - 1] = (result[result.Count - 1].X0, Math.Max(result[result.Count - 1].X1, s.X1));
                else
                    result.Add(s);
            }
            return result;
        }

        // --- Resultados y avisos ------------------------------------------------

        private static IEnumerable<double> Positions(WallBarSet set)
        {
            // Expands a bar set into its positions; a count of 0 or less still yields the first
            // position.
            return Enumerable.Range(0, Math.Max(1, set.Count)).Select(i => set.FirstPositionMm + i * set.SpacingMm);
        }

        /// <summary>Posiciones distintas del refuerzo vertical (la jamba repite
        /// la posición de la fila extrema cuando coinciden).</summary>
        private static List<double> VerticalXs(WallRebarPlan plan)
        {
            // Positions are rounded to 0.1 mm before Distinct, so a piece below and a piece above
            // an opening at the same X count as one position.
            return plan.BarSets.Where(s => s.IsVertical).SelectMany(Positions)
                .Select(x => Math.Round(x, 1)).Distinct().OrderBy(x => x).ToList();
        }

        private static double MaxGap(List<double> xs)
        {
            // Largest step between neighbouring sorted positions; 0 for fewer than two positions.
            double max = 0;
            for (int i = 0; i + 1 < xs.Count; i++) max = Math.Max(max, xs[i + 1] - xs[i]);
            return max;
        }

        public string VerticalResultText
        {
            get
            {
                // Built from the reference plan, so the figures describe the loaded wall only.
                var plan = BuildReferencePlan();
                var vertical = plan.BarSets.Where(s => s.IsVertical).ToList();
                if (vertical.Count == 0) return "No se colocan barras verticales con la configuración actual.";

                var xs = VerticalXs(plan);
                // Each piece of a split bar is counted, so the total exceeds the number of
                // positions when openings cut bars.
                int totalSegments = vertical.Sum(s => s.Count);
                var jambSets = vertical.Where(s => s.Role == WallBarRole.Jamb);
                // Jamb positions are counted after rounding, so one jamb split by an opening
                // counts once.
                int jamb = jambSets.SelectMany(Positions).Select(x => Math.Round(x, 1)).Distinct().Count();
                double longest = vertical.Max(s => s.BarLengthMm);

                string pieces = totalSegments > xs.Count
                    ? $" ({totalSegments} tramos de barra por los vanos)"
                    : string.Empty;
                return $"{xs.Count} posiciones verticales{pieces}" +
                       (jamb > 0 ? $", {jamb} en bordes de vanos" : string.Empty) +
                       " · separación real máx. " + FormatLengthWithUnit(MaxGap(xs)) +
                       " · barra más larga " + FormatLengthWithUnit(longest);
            }
        }

        public string HorizontalResultText
        {
            get
            {
                var lines = new List<string>();
                // Row elevations are recomputed for the loaded wall's height instead of being read
                // from a plan.
                var rows = RowElevations(Height);
                if (!HorizontalEnabled)
                    lines.Add("Sin filas horizontales.");
                else if (rows.Count == 0)
                    lines.Add("El muro es demasiado bajo para filas horizontales.");
                else
                    lines.Add($"{rows.Count} fila(s) a z = {string.Join(", ", rows.Select(FormatLength))} {UnitSymbol} · {HorizontalBarsPerRow.Count} × {HorizontalBarType?.Label} por fila");

                if (BondBeamEnabled)
                    lines.Add($"Coronación a z = {FormatLengthWithUnit(BondBeamElevation(Height))} · {BondBeamBarsPerRow.Count} × {BondBeamBarType?.Label}");

                return string.Join(Environment.NewLine, lines);
            }
        }

        public string OpeningResultText
        {
            get
            {
                if (!HasOpenings) return "El muro de referencia no tiene vanos.";
                if (!OpeningBarsEnabled) return "Sin dinteles ni alféizares.";
                var plan = BuildReferencePlan();
                int lintel = plan.BarSets.Count(s => s.Role == WallBarRole.Lintel);
                int sill = plan.BarSets.Count(s => s.Role == WallBarRole.Sill);
                string head = $"Dinteles: {lintel} tramo(s) · Alféizares: {sill} tramo(s)";
                // Notes are chosen by prefix, so they include both the notes from Add and those
                // from AddHorizontalLine whose labels start with "Dintel" or "Alféizar".
                var notes = plan.Notes.Where(n => n.StartsWith("Dintel", StringComparison.Ordinal)
                                               || n.StartsWith("Alféizar", StringComparison.Ordinal)).ToList();
                return notes.Count == 0 ? head : head + Environment.NewLine + string.Join(Environment.NewLine, notes.Select(n => "• " + n));
            }
        }

        private IEnumerable<RebarOption> UsedBarTypes()
        {
            // The vertical type is always listed; the others only when their reinforcement is
            // enabled, so a disabled part cannot block Validate.
            yield return VerticalBarType;
            if (JambBarsEnabled) yield return JambBarType;
            if (HorizontalEnabled) yield return HorizontalBarType;
            if (BondBeamEnabled) yield return BondBeamBarType;
            if (OpeningBarsEnabled) yield return OpeningBarType;
        }

        public bool Validate(out string error)
        {
            error = null;
            // With no vertical type the diameter is taken as 0, so the spacing check reduces to 25
            // mm.
            double db = VerticalBarType?.Diameter ?? 0;

            // The checks run in order and the first failure sets the error. Example with a 12 mm
            // vertical bar: spacing under 37 mm fails, and so does a wall under 42 mm thick.
            if (Length <= 0 || Thickness <= 0 || Height <= 0)
                error = "No se pudieron leer las dimensiones L, t y H del muro.";
            else if (BlockLength < 100 || CourseHeight < 50)
                error = "Revisa el módulo del bloque: largo ≥ 100 mm y altura de hilada ≥ 50 mm.";
            else if (VerticalSpacing < db + MinClearSpacing)
                error = "La separación vertical debe ser al menos db + 25 mm = " + FormatLengthWithUnit(db + MinClearSpacing) + ".";
            else if (EdgeDistance * 2 >= Length)
                error = "La distancia de la barra extrema al extremo del muro es mayor que medio muro.";
            else if (db + AssumedFaceShell > Thickness)
                error = "La barra vertical no cabe en el espesor del muro.";
            else if (IsManualHook && ManualHook <= 0)
                error = "La longitud manual del gancho debe ser mayor que 0 (o elige «Recta»).";
            else if (!BarTypesFromModel || UsedBarTypes().Any(t => t?.IsFromModel != true))
                error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en Revit antes de crear el armado.";

            // Configuration errors are reported before the plan is built, so an invalid setup
            // never reaches the placement code.
            if (error != null) return false;

            // The final check builds the reference plan and fails when no bar at all would be
            // placed.
            if (BuildReferencePlan().BarSets.Count == 0)
            {
                error = "Con la configuración actual no se coloca ninguna barra en el muro de referencia.";
                return false;
            }
            return true;
        }

        public string WarningsText
        {
            get
            {
                // Returns an empty string when there is no vertical type, before any plan is
                // built.
                if (VerticalBarType == null) return string.Empty;

                var plan = BuildReferencePlan();
                // Plan notes come first; the TMS 402 checks below are appended after them.
                var warnings = new List<string>(plan.Notes);
                double maxSpacing = MaxSpacingAbsolute;

                // Uses the real distinct positions, so a wide gap left by a skipped bar next to an
                // opening is caught too.
                double actualGap = MaxGap(VerticalXs(plan));
                if (actualGap > maxSpacing + 0.5)
                    warnings.Add($"Refuerzo vertical: separación real {FormatLengthWithUnit(actualGap)} mayor que la máxima " +
                                 $"recomendada {FormatLengthWithUnit(maxSpacing)} (TMS 402).");
                if (HorizontalEnabled && RowSpacing > maxSpacing + 0.5)
                    warnings.Add($"Refuerzo horizontal: separación entre filas {FormatLengthWithUnit(RowSpacing)} mayor que " +
                                 $"{FormatLengthWithUnit(maxSpacing)} (TMS 402).");

                // Estimated clear cell: thickness minus two assumed face shells. Example: 150 mm
                // gives 90 mm, so vertical bars over 23 mm are flagged.
                double clearCell = Thickness - 2 * AssumedFaceShell;
                foreach (var bar in new[] { VerticalBarType, JambBarsEnabled ? JambBarType : null }.Where(b => b != null).Distinct())
                {
                    // Each distinct vertical or jamb type is checked once; a zero or negative cell
                    // skips the test.
                    if (clearCell > 0 && bar.Diameter > clearCell / 4.0 + 0.5)
                        warnings.Add($"Barra vertical {bar.Label}: supera 1/4 de la celda libre estimada " +
                                     $"({FormatLengthWithUnit(clearCell)}, con paredes de {AssumedFaceShell:0} mm) (TMS 402).");
                }
                // Joint bars over half the assumed 12 mm joint plus 0.5 mm are flagged. Example: a
                // 6 mm bar passes and an 8 mm bar is flagged.
                if (HorizontalEnabled && IsJointPlacement && HorizontalBarType != null && HorizontalBarType.Diameter > AssumedJointThickness / 2.0 + 0.5)
                    warnings.Add($"Refuerzo en junta: {HorizontalBarType.Label} supera la mitad de una junta de " +
                                 $"{AssumedJointThickness:0} mm. Usa escalerilla prefabricada o coloca las filas en bloque U.");
                // Only a positive top extension is checked against 48 bar diameters. Example: a 12
                // mm bar needs 576 mm.
                if (TopExtension > 0 && TopExtension < 48 * db(VerticalBarType))
                    warnings.Add($"Traslape superior ({FormatLengthWithUnit(TopExtension)}) menor que 48·db = " +
                                 $"{FormatLengthWithUnit(48 * db(VerticalBarType))}.");
                // Flags a spacing that is not a whole number of cells. Example: 800 over 200 is 4
                // and passes; 700 gives 3.5 and is flagged.
                if (VerticalSpacing > 0 && SnapToCells && Math.Abs(VerticalSpacing / CellSpacing - Math.Round(VerticalSpacing / CellSpacing)) > 0.01)
                    warnings.Add("La separación vertical no es múltiplo de la separación entre celdas (" +
                                 FormatLengthWithUnit(CellSpacing) + "); se usa el múltiplo inferior.");

                // Local function; C# lets the checks above call it before its declaration.
                double db(RebarOption o) => o?.Diameter ?? 0;

                // Distinct removes warnings repeated between the plan notes and these checks.
                return warnings.Count == 0
                    ? "Sin avisos para el muro de referencia."
                    : string.Join(Environment.NewLine, warnings.Distinct().Select(n => "• " + n));
            }
        }

        // --- Cuantías de refuerzo -----------------------------------------------

        private static double BarArea(double diameterMm) => Math.PI * diameterMm * diameterMm / 4.0;

        /// <summary>
        /// Example: seven 12 mm positions give 7 × 113.1 ≈ 792 mm², even when some of them are
        /// split into two pieces around an opening.
        /// </summary>
        private static double VerticalArea(WallRebarPlan plan)
        {
            // Una jamba repite la fila extrema; no se cuenta dos veces el área en el mismo punto.
            return plan.BarSets.Where(s => s.IsVertical)
                .SelectMany(s => Positions(s).Select(x => (x: Math.Round(x, 1), d: s.DiameterMm)))
                .GroupBy(p => p.x).Sum(g => BarArea(g.Max(p => p.d)));
        }

        private double HorizontalArea(double heightMm)
        {
            double area = 0;
            // Every row counts fully across the wall length, regardless of cuts around openings.
            if (HorizontalEnabled && HorizontalBarType != null)
                area += RowElevations(heightMm).Count * HorizontalBarsPerRow.Count * BarArea(HorizontalBarType.Diameter);
            // The bond beam counts only under the same height condition AddBondBeam uses. Example:
            // 3 rows of 2 × 6 mm plus a bond beam of 2 × 12 mm give ≈ 396 mm².
            if (BondBeamEnabled && BondBeamBarType != null && heightMm >= 2 * CourseHeight)
                area += BondBeamBarsPerRow.Count * BarArea(BondBeamBarType.Diameter);
            return area;
        }

        public string RatioText
        {
            get
            {
                if (Thickness <= 0 || Length <= 0 || Height <= 0 || VerticalBarType == null) return string.Empty;

                var plan = BuildReferencePlan();
                // Vertical area is taken from the plan; horizontal area is computed from the
                // settings.
                double asv = VerticalArea(plan);
                double ash = HorizontalArea(Height);
                // Vertical bars are spread over the plan area t·L, horizontal ones over t·H.
                // Example: 792 over 150 × 4000 gives ρv ≈ 0.00132; 396 over 150 × 2600 gives ρh ≈
                // 0.00102; their sum 0.00234 meets 0.002.
                double rho = asv / (Thickness * Length);
                double rh = ash / (Thickness * Height);

                // The 1e-7 tolerance keeps a ratio that equals the limit within rounding from
                // failing.
                string Check(double r, double min) => r + 1e-7 >= min ? "cumple" : "NO cumple";

                var sb = new StringBuilder();
                sb.AppendLine($"Vertical: As = {FormatArea(asv)} en t·L · ρv = {Ratio(rho)} ≥ 0.0007 → {Check(rho, MinRatioPerDirection)}");
                sb.AppendLine($"Horizontal: As = {FormatArea(ash)} en t·H · ρh = {Ratio(rh)} ≥ 0.0007 → {Check(rh, MinRatioPerDirection)}");
                sb.Append($"Suma: ρv + ρh = {Ratio(rho + rh)} ≥ 0.002 → {Check(rho + rh, MinRatioSum)}");
                return sb.ToString();
            }
        }

        private static string Ratio(double r) => r.ToString("0.00000", CultureInfo.InvariantCulture);

        private string FormatArea(double mm2)
        {
            // 645.16 mm² is one square inch. Any unit other than inches or millimetres is shown in
            // cm².
            if (SelectedUnit == LengthUnitOption.Inches)
                return (mm2 / 645.16).ToString("0.###", CultureInfo.InvariantCulture) + " pulg²";
            if (SelectedUnit == LengthUnitOption.Millimeters)
                return mm2.ToString("0", CultureInfo.InvariantCulture) + " mm²";
            return (mm2 / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " cm²";
        }

        public string BuildSummary()
        {
            var sb = new StringBuilder();
            // Also lists how many more walls will be built.
            sb.AppendLine("Muro de bloques: " + WallName + (WallCount > 1 ? $" (+{WallCount - 1} muros más)" : string.Empty));
            sb.AppendLine($"Dimensiones L × t × H: {DimensionsText} · {OpeningsText}");
            sb.AppendLine($"Bloque: {FormatLength(BlockLength)} × {FormatLengthWithUnit(CourseHeight)} (largo × hilada)");
            sb.AppendLine($"Recubrimientos: junta {FormatLengthWithUnit(JointFaceCover)}, bloque U {FormatLengthWithUnit(UBlockFaceCover)}, " +
                          $"extremos {FormatLengthWithUnit(EndCover)}, coronación {FormatLengthWithUnit(TopCover)}");
            sb.AppendLine("Vertical: " + DescribeBar(VerticalBarType) +
                          ", separación máx. " + FormatLengthWithUnit(VerticalSpacing) + (SnapToCells ? " (en celdas)" : string.Empty) +
                          (JambBarsEnabled ? ", bordes de vano " + DescribeBar(JambBarType) : string.Empty));
            sb.AppendLine("  → " + VerticalResultText);
            if (BottomExtension > 0 || BottomLeg > 0 || TopExtension > 0)
                sb.AppendLine($"  Anclaje: prolongación inferior {FormatLengthWithUnit(BottomExtension)}, pata {FormatLengthWithUnit(BottomLeg)}, " +
                              $"traslape superior {FormatLengthWithUnit(TopExtension)}");
            if (HorizontalEnabled)
                sb.AppendLine($"Horizontal: {DescribeBar(HorizontalBarType)}, {HorizontalPlacement.Name.ToLowerInvariant()}, " +
                              $"cada {CoursesBetweenRows} hilada(s), {HorizontalBarsPerRow.Name.ToLowerInvariant()}, " +
                              $"extremos: {HookMode.Name.ToLowerInvariant()}");
            // The multi-line result texts are split so each line gets its own arrow prefix.
            foreach (string l in HorizontalResultText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("  → " + l);
            if (OpeningBarsEnabled)
                sb.AppendLine($"Vanos: {DescribeBar(OpeningBarType)}, {OpeningBarsPerRow.Name.ToLowerInvariant()}, " +
                              $"prolongación {FormatLengthWithUnit(OpeningAnchorage)} a cada lado" +
                              (LintelEnabled ? ", dinteles" : string.Empty) + (SillEnabled ? ", alféizares" : string.Empty));

            sb.AppendLine("Cuantías (muro de referencia):");
            foreach (string l in RatioText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("  • " + l);

            string warnings = WarningsText;
            // Relies on the exact "Sin avisos" wording from WarningsText to decide whether to add
            // the warnings block.
            if (!warnings.StartsWith("Sin avisos", StringComparison.Ordinal))
            {
                sb.AppendLine("Avisos:");
                sb.Append(warnings);
            }
            return sb.ToString().TrimEnd();
        }

        // ------------------------------------------------------------------
        // Memoria de la última configuración usada (persiste entre sesiones).
        // ------------------------------------------------------------------
        private static string LastConfigurationPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArmadoEstructural2025", "ultima-configuracion-muro-bloques.json");

        public void SaveAsLastConfiguration()
        {
            try
            {
                // Bar types are stored by Revit name and diameter, so they can be found again in
                // another model.
                var saved = new SavedWallConfiguration
                {
                    BlockLength = BlockLength,
                    CourseHeight = CourseHeight,
                    JointFaceCover = JointFaceCover,
                    UBlockFaceCover = UBlockFaceCover,
                    EndCover = EndCover,
                    TopCover = TopCover,
                    Vertical = SavedBar.From(VerticalBarType),
                    VerticalSpacing = VerticalSpacing,
                    EdgeDistance = EdgeDistance,
                    SnapToCells = SnapToCells,
                    BottomExtension = BottomExtension,
                    BottomLeg = BottomLeg,
                    TopExtension = TopExtension,
                    JambBarsEnabled = JambBarsEnabled,
                    Jamb = SavedBar.From(JambBarType),
                    HorizontalEnabled = HorizontalEnabled,
                    Horizontal = SavedBar.From(HorizontalBarType),
                    HorizontalPlacement = HorizontalPlacement.Key,
                    CoursesBetweenRows = CoursesBetweenRows,
                    HorizontalBarsPerRow = HorizontalBarsPerRow.Count,
                    HookMode = HookMode.Key,
                    ManualHook = ManualHook,
                    BondBeamEnabled = BondBeamEnabled,
                    BondBeam = SavedBar.From(BondBeamBarType),
                    BondBeamBarsPerRow = BondBeamBarsPerRow.Count,
                    LintelEnabled = LintelEnabled,
                    SillEnabled = SillEnabled,
                    Opening = SavedBar.From(OpeningBarType),
                    OpeningBarsPerRow = OpeningBarsPerRow.Count,
                    OpeningAnchorage = OpeningAnchorage
                };
                // Creates the folder under the user's application data if missing; any I/O or
                // serialization failure is swallowed by the catch below.
                Directory.CreateDirectory(Path.GetDirectoryName(LastConfigurationPath));
                File.WriteAllText(LastConfigurationPath,
                    JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
                // La memoria es sólo una comodidad: nunca debe tumbar el comando.
            }
        }

        /// <summary>Restaura la última configuración usada. Si un tipo de barra
        /// guardado ya no existe en el modelo, se conserva el que estaba activo
        /// y se informa.</summary>
        public bool TryRestoreLastConfiguration()
        {
            SavedWallConfiguration saved;
            try
            {
                // A missing, unreadable or malformed file simply returns false and leaves the
                // current settings untouched.
                if (!File.Exists(LastConfigurationPath)) return false;
                saved = JsonSerializer.Deserialize<SavedWallConfiguration>(File.ReadAllText(LastConfigurationPath));
                if (saved == null) return false;
            }
            catch (Exception)
            {
                return false;
            }

            // Collects the saved bar types that could not be matched, to be listed in the status
            // text.
            var unavailable = new List<string>();
            _suspendPreview = true;
            try
            {
                // Each saved value is applied only when it is in range, using the same
                // block-module limits as Validate; an out-of-range value keeps the current
                // setting.
                if (saved.BlockLength >= 100) BlockLength = saved.BlockLength;
                if (saved.CourseHeight >= 50) CourseHeight = saved.CourseHeight;
                if (saved.JointFaceCover > 0) JointFaceCover = saved.JointFaceCover;
                if (saved.UBlockFaceCover > 0) UBlockFaceCover = saved.UBlockFaceCover;
                if (saved.EndCover > 0) EndCover = saved.EndCover;
                if (saved.TopCover > 0) TopCover = saved.TopCover;

                // FindBarType returns null when nothing matches, and the ?? keeps the currently
                // selected type.
                VerticalBarType = FindBarType(saved.Vertical, unavailable, "vertical") ?? VerticalBarType;
                if (saved.VerticalSpacing > 0) VerticalSpacing = saved.VerticalSpacing;
                if (saved.EdgeDistance > 0) EdgeDistance = saved.EdgeDistance;
                SnapToCells = saved.SnapToCells;
                if (saved.BottomExtension >= 0) BottomExtension = saved.BottomExtension;
                if (saved.BottomLeg >= 0) BottomLeg = saved.BottomLeg;
                if (saved.TopExtension >= 0) TopExtension = saved.TopExtension;
                JambBarsEnabled = saved.JambBarsEnabled;
                JambBarType = FindBarType(saved.Jamb, unavailable, "de borde de vano") ?? JambBarType;

                HorizontalEnabled = saved.HorizontalEnabled;
                HorizontalBarType = FindBarType(saved.Horizontal, unavailable, "horizontal") ?? HorizontalBarType;
                // An unknown placement or hook key keeps the current option.
                HorizontalPlacement = WallHorizontalPlacementOption.All.FirstOrDefault(o => o.Key == saved.HorizontalPlacement) ?? HorizontalPlacement;
                // A file without this property reads as 0 and keeps the current value.
                if (saved.CoursesBetweenRows >= 1) CoursesBetweenRows = saved.CoursesBetweenRows;
                HorizontalBarsPerRow = WallBarsPerRowOption.Get(saved.HorizontalBarsPerRow);
                HookMode = WallHookOption.All.FirstOrDefault(o => o.Key == saved.HookMode) ?? HookMode;
                if (saved.ManualHook > 0) ManualHook = saved.ManualHook;

                BondBeamEnabled = saved.BondBeamEnabled;
                BondBeamBarType = FindBarType(saved.BondBeam, unavailable, "de coronación") ?? BondBeamBarType;
                BondBeamBarsPerRow = WallBarsPerRowOption.Get(saved.BondBeamBarsPerRow);

                LintelEnabled = saved.LintelEnabled;
                SillEnabled = saved.SillEnabled;
                OpeningBarType = FindBarType(saved.Opening, unavailable, "de vanos") ?? OpeningBarType;
                OpeningBarsPerRow = WallBarsPerRowOption.Get(saved.OpeningBarsPerRow);
                if (saved.OpeningAnchorage > 0) OpeningAnchorage = saved.OpeningAnchorage;
            }
            finally
            {
                _suspendPreview = false;
            }

            // Raised explicitly after the batch, then every binding is refreshed and the preview
            // rebuilt once.
            OnPropertyChanged(nameof(OpeningBarsEnabled));
            OnPropertyChanged(nameof(IsManualHook));
            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Se cargó tu última configuración de armado de muros de bloques" +
                         (unavailable.Count > 0 ? " (" + string.Join("; ", unavailable) + ")." : ".");
            return true;
        }

        private RebarOption FindBarType(SavedBar saved, List<string> notes, string role)
        {
            if (saved == null) return null;
            // An exact Revit name match wins.
            var byName = BarTypes.FirstOrDefault(t => t.RevitName == saved.Name);
            if (byName != null) return byName;
            // Otherwise the nearest type within 0.6 mm of the saved diameter is used. Example: a
            // saved 12.7 mm bar can match a 12.5 mm type but not a 12 mm one.
            var byDiameter = BarTypes.Where(t => Math.Abs(t.Diameter - saved.Diameter) <= 0.6)
                .OrderBy(t => Math.Abs(t.Diameter - saved.Diameter)).FirstOrDefault();
            // Only a failed lookup of a named type is reported; an empty name with no diameter
            // match returns null silently.
            if (byDiameter == null && !string.IsNullOrEmpty(saved.Name))
                notes.Add($"el tipo de barra {role} «{saved.Name}» no existe en este modelo");
            return byDiameter;
        }

        /// <summary>Plan en construcción y atajos a sus medidas y vanos.</summary>
        private sealed class Context
        {
            public Context(WallRebarPlan plan) { Plan = plan; }
            public WallRebarPlan Plan { get; }
            public double L => Plan.LengthMm;
            public double T => Plan.ThicknessMm;
            public double H => Plan.HeightMm;
            public List<WallOpening> Openings => Plan.Openings;
            public void Note(string text)
            {
                // Identical notes are kept once, so a message raised for every opening or every
                // gap appears only once.
                if (!Plan.Notes.Contains(text)) Plan.Notes.Add(text);
            }
        }

        /// <summary>Un reparto de barras verticales en una posición X.</summary>
        private struct VerticalPosition
        {
            /// <summary>
            /// X is the distance along the wall in millimetres; IsJamb marks positions beside
            /// openings that use the jamb bar type.
            /// </summary>
            public double X;
            public bool IsJamb;
        }

        private sealed class SavedBar
        {
            public string Name { get; set; }
            public double Diameter { get; set; }

            /// <summary>
            /// A null option saves as null, which FindBarType turns back into null.
            /// </summary>
            public static SavedBar From(RebarOption option) =>
                option == null ? null : new SavedBar { Name = option.RevitName, Diameter = option.Diameter };
        }

        /// <summary>Valores del muro de bloques guardados entre sesiones.</summary>
        private sealed class SavedWallConfiguration
        {
            /// <summary>
            /// Properties with initializers keep those values when the JSON file lacks them,
            /// because the serializer leaves absent properties untouched.
            /// </summary>
            public int Version { get; set; } = 1;
            public double BlockLength { get; set; }
            public double CourseHeight { get; set; }
            public double JointFaceCover { get; set; }
            public double UBlockFaceCover { get; set; }
            public double EndCover { get; set; }
            public double TopCover { get; set; }
            public SavedBar Vertical { get; set; }
            public double VerticalSpacing { get; set; }
            public double EdgeDistance { get; set; }
            /// <summary>
            /// Defaults to true so a file without this flag restores with cell snapping on.
            /// </summary>
            public bool SnapToCells { get; set; } = true;
            public double BottomExtension { get; set; }
            public double BottomLeg { get; set; }
            public double TopExtension { get; set; }
            public bool JambBarsEnabled { get; set; } = true;
            public SavedBar Jamb { get; set; }
            public bool HorizontalEnabled { get; set; } = true;
            public SavedBar Horizontal { get; set; }
            public string HorizontalPlacement { get; set; }
            public int CoursesBetweenRows { get; set; }
            public int HorizontalBarsPerRow { get; set; } = 2;
            public string HookMode { get; set; }
            public double ManualHook { get; set; }
            public bool BondBeamEnabled { get; set; } = true;
            public SavedBar BondBeam { get; set; }
            public int BondBeamBarsPerRow { get; set; } = 2;
            public bool LintelEnabled { get; set; } = true;
            public bool SillEnabled { get; set; } = true;
            public SavedBar Opening { get; set; }
            public int OpeningBarsPerRow { get; set; } = 2;
            public double OpeningAnchorage { get; set; }
        }
    }
}
