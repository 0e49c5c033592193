/*
 * Backs a beam reinforcement dialog. It holds the section size, the longitudinal bar layers, the
 * stirrup type and spacing criterion, the hooks, the interior stirrups and ties, the bar end
 * extensions and the material strengths, all as millimetres and MPa; the chosen units only change
 * how text is formatted and parsed. Most setters go through SetField or SetAndRefresh, and
 * RaisePreviewChanged then re-raises the derived texts and fires PreviewChanged so the section
 * drawing can redraw. Interior shapes refer to bars by their index in the GetBars order, so a
 * change in bar counts drops them. Validate gates BuildPlan, which turns the current state into a
 * BeamRebarPlan; the last setup can be saved to a JSON file and restored later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ArmadoEstructural2025.Placement;
using System.Windows;
using System.Windows.Input;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Change notification comes from the inherited SetField and OnPropertyChanged. Lengths are stored
/// in millimetres with the origin at the section centre, x to the right and y upward, so bottom
/// bars have negative y.
/// </summary>
public class BeamRebarViewModel : ObservableObject
{
    private LengthUnitOption _selectedUnit;
    private DiameterFormatOption _selectedDiameterFormat;
    private string _beamName;
    private double _width;
    private double _depth;
    private double _length;
    private double _cover;
    private RebarOption _selectedTopBarType;
    private RebarOption _selectedBottomBarType;
    private RebarOption _selectedSideBarType;
    private int _topBarCount;
    private int _bottomBarCount;
    private int _sideBarsPerFace;
    private RebarOption _selectedStirrupType;
    /// <summary>
    /// Starts at 1 and the BeamCount setter never lets it drop below 1.
    /// </summary>
    private int _beamCount = 1;
    private BeamConfinementCriterionOption _selectedCriterion;
    private double _manualConfinedLength;
    private double _manualConfinedSpacing;
    private double _manualCentralSpacing;
    private double _firstStirrupOffset;
    private PlacementMode _placementMode;
    private SketchTool _sketchTool;
    private HookOption _selectedHookType;
    private double _hookLength;
    private string _statusText;
    private StressUnitOption _selectedStressUnit;
    /// <summary>
    /// f'c default in MPa; SetMaterials and ResetBarEnds may replace it unless _concreteFromModel
    /// is set.
    /// </summary>
    private double _concreteStrength = 21.0;
    private double _steelYield = 420.0;
    /// <summary>
    /// True when f'c was read from the beam's material; SetMaterials then leaves f'c alone, and
    /// typing a value into ConcreteStrengthText clears it again.
    /// </summary>
    private bool _concreteFromModel;
    /// <summary>
    /// Both ends start in the first mode of BeamBarEndModeOption.All, the same mode ResetBarEnds
    /// restores.
    /// </summary>
    private BeamBarEndModeOption _startEndMode = BeamBarEndModeOption.All[0];
    private BeamBarEndModeOption _endEndMode = BeamBarEndModeOption.All[0];
    /// <summary>
    /// Manual extensions in mm, used only when the matching end mode is manual.
    /// </summary>
    private double _manualStartExtension = 600.0;
    private double _manualEndExtension = 600.0;
    /// <summary>Área mínima (mm²) que debe encerrar un estribo para dibujarse.</summary>
    public const double MinStirrupArea = 100.0;

    /// <summary>
    /// The steps run in a fixed order: the option lists and InteriorStirrups must exist before
    /// LoadBeam, which clears the collection, and before Reset, which picks entries from BarTypes,
    /// Criteria and HookTypes. A null modelBarTypes is treated like an empty one.
    /// </summary>
    public BeamRebarViewModel(IEnumerable<RebarOption> modelBarTypes = null)
    {
        Units = LengthUnitOption.All;
        // The unit field is written directly rather than through SelectedUnit, so that no settings
        // write or preview event fires while the object is only partly built.
        var savedUnit = UserSettings.Get("unidad");
        _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;

        DiameterFormats = DiameterFormatOption.All;
        var savedFormat = UserSettings.Get("diametro");
        // An unknown or missing saved key falls back to the first format in the list.
        _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

        // Solo se usan los tipos de barra del modelo abierto: el plugin no los crea
        // ni los modifica. Si el modelo no tiene ninguno, se proponen diámetros
        // genéricos solo para mostrar la interfaz (el plugin lo avisa y validar lo impide).
        var bars = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
            .Where(t => t.Diameter > 0)
            .OrderBy(t => t.Diameter)
            .ThenBy(t => t.RevitName)
            .ToList();
        // Only types with a positive diameter count; they are sorted by diameter and then by name,
        // so ClosestBarType resolves ties toward the smaller diameter.
        BarTypesFromModel = bars.Count > 0;
        // The generic list guarantees BarTypes is never empty, which ClosestBarType relies on;
        // Validate still refuses to build a plan from these options.
        if (!BarTypesFromModel)
            bars = new[] { 6, 8, 10, 12, 16, 20, 25, 32 }
                .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1, 0)).ToList();
        BarTypes = bars.AsReadOnly();
        // Stirrups are picked from the very same list instance, so the labels set by
        // UpdateOptionLabels appear in both pickers.
        StirrupTypes = BarTypes;

        // Reset selects index 1, the 135° hook, and TryRestoreLastConfiguration matches saved
        // hooks by angle.
        HookTypes = new[]
        {
            new HookOption("90° estándar", 90),
            new HookOption("135° sísmico", 135),
            new HookOption("180° estándar", 180),
        };

        // Needs BarTypes and the diameter format already set, because the labels are built from
        // both.
        UpdateOptionLabels();

        Criteria = BeamConfinementCriterionOption.All;

        InteriorStirrups = new ObservableCollection<StirrupShape>();
        // Every add, remove, replace or clear of the collection updates InteriorStirrupsText and
        // the preview through this handler.
        InteriorStirrups.CollectionChanged += InteriorStirrups_CollectionChanged;

        // A 300 × 500 mm section, 6000 mm long, stands in until a real beam is loaded, so the
        // dialog always has geometry to draw.
        LoadBeam("Sin viga", 300, 500, 6000);
        // Defaults are applied through the property setters, so every dependent text and the
        // preview are raised once here.
        Reset();
        // Placed after Reset because Reset overwrites StatusText with its own ready message.
        if (!BarTypesFromModel)
            StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
    }

    // --- vista previa ---
    public event EventHandler PreviewChanged;

    // --- unidades ---
    public IReadOnlyList<LengthUnitOption> Units { get; }

    public LengthUnitOption SelectedUnit
    {
        get => _selectedUnit;
        set
        {
            // A null value is ignored, and nothing else runs when SetField reports the unit did
            // not change.
            if (value == null || !SetField(ref _selectedUnit, value))
                return;
            // The unit key is saved so the next dialog opens in the same unit; the stored
            // millimetre values stay the same and only their texts need refreshing.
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
            // Null is ignored, and an unchanged format neither saves nor relabels.
            if (value == null || !SetField(ref _selectedDiameterFormat, value))
                return;
            UserSettings.Set("diametro", value.Key);
            // The bar labels depend on the diameter format, so they are rebuilt before the preview
            // is redrawn.
            UpdateOptionLabels();
            RaisePreviewChanged();
        }
    }

    public string UnitSymbol => SelectedUnit.Symbol;

    public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);

    /// <summary>
    /// For example 40 mm in millimetres shows the value formatted by the unit followed by a space
    /// and its symbol.
    /// </summary>
    public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

    // --- viga seleccionada ---
    public string BeamName
    {
        get => _beamName;
        private set => SetField(ref _beamName, value);
    }

    public int BeamCount
    {
        get => _beamCount;
        set
        {
            // Any value below 1 is stored as 1, so 0 or -3 becomes 1; the text is raised only on a
            // real change.
            if (SetField(ref _beamCount, Math.Max(1, value)))
                OnPropertyChanged(nameof(BeamCountText));
        }
    }

    /// <summary>
    /// The note for several beams reflects BuildPlan taking an optional length, so each copy is
    /// laid out on its own clear span.
    /// </summary>
    public string BeamCountText => BeamCount == 1
        ? "Se armará 1 viga."
        : $"Se armarán {BeamCount} vigas de la misma sección. La vista previa muestra la primera; " +
          $"cada viga usa su propia longitud entre caras.";

    /// <summary>
    /// Width, Depth and Length have no setters; only LoadBeam writes their fields, which is why it
    /// raises their notifications by hand.
    /// </summary>
    public double Width => _width;

    public double Depth => _depth;

    public double Length => _length;

    public string BeamSectionText => $"{FormatLength(Width)} × {FormatLength(Depth)} {UnitSymbol}";

    public string BeamLengthText => FormatLengthWithUnit(Length);

    /// <summary>
    /// Existing interior shapes are cleared because their bar indices and vertices belong to the
    /// previous section; the clear itself raises a preview update through the collection handler
    /// before the explicit one below.
    /// </summary>
    public void LoadBeam(string name, double widthMm, double depthMm, double lengthMm)
    {
        BeamName = name;
        _width = widthMm;
        _depth = depthMm;
        _length = lengthMm;
        InteriorStirrups.Clear();

        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Depth));
        OnPropertyChanged(nameof(Length));
        RefreshDisplayTexts();
        RaisePreviewChanged();
    }

    // --- recubrimiento ---
    public double Cover
    {
        get => _cover;
        // Written only through CoverText, Reset and the restore path; no range is enforced here,
        // and Validate rejects values at or below 0.
        private set => SetAndRefresh(ref _cover, value);
    }

    public string CoverText
    {
        get => FormatLength(Cover);
        // Text is parsed in the selected unit and stored in mm; text that cannot be parsed leaves
        // Cover unchanged and only sets StatusText.
        set => ParseLength(value, mm => { Cover = mm; }, "recubrimiento");
    }

    // --- barras ---
    public IReadOnlyList<RebarOption> BarTypes { get; }

    /// <summary>La lista de tipos de barra proviene del modelo; si no lo hay, son diámetros genéricos.</summary>
    public bool BarTypesFromModel { get; }

    /// <summary>
    /// The count shown is BarTypes.Count, which only reflects the model when BarTypesFromModel is
    /// true.
    /// </summary>
    public string BarTypesSourceText => BarTypesFromModel
        ? $"Se muestran los {BarTypes.Count} tipos de barra del modelo abierto. Las cantidades de las capas " +
          $"superior e inferior incluyen las barras de esquina."
        : "El modelo no tiene tipos de barra (RebarBarType): se muestran diámetros genéricos. " +
          "Carga los tipos de barra en Revit para usar los del proyecto.";

    public RebarOption SelectedTopBarType
    {
        get => _selectedTopBarType;
        set
        {
            // Changing the bar type does not renumber bars, so interior shapes are kept; only the
            // derived diameter is raised.
            if (SetAndRefresh(ref _selectedTopBarType, value))
                OnPropertyChanged(nameof(TopBarDiameter));
        }
    }

    public RebarOption SelectedBottomBarType
    {
        get => _selectedBottomBarType;
        set
        {
            if (SetAndRefresh(ref _selectedBottomBarType, value))
                OnPropertyChanged(nameof(BottomBarDiameter));
        }
    }

    public RebarOption SelectedSideBarType
    {
        get => _selectedSideBarType;
        set
        {
            if (SetAndRefresh(ref _selectedSideBarType, value))
                OnPropertyChanged(nameof(SideBarDiameter));
        }
    }

    /// <summary>
    /// Fallback diameters of 16, 16 and 12 mm apply only while no type is selected.
    /// </summary>
    public double TopBarDiameter => SelectedTopBarType?.Diameter ?? 16;

    public double BottomBarDiameter => SelectedBottomBarType?.Diameter ?? 16;

    public double SideBarDiameter => SelectedSideBarType?.Diameter ?? 12;

    /// <summary>Barras de esquina incluidas</summary>
    public int TopBarCount
    {
        get => _topBarCount;
        // Counts include both corner bars. A real change calls OnBarLayoutChanged, because bar
        // indices in the GetBars order shift and shapes defined by bars become invalid.
        set
        {
            if (SetAndRefresh(ref _topBarCount, value))
                OnBarLayoutChanged();
        }
    }

    /// <summary>Barras de esquina incluidas.</summary>
    public int BottomBarCount
    {
        get => _bottomBarCount;
        // Same rule as the top layer: the count includes the corner bars and a change drops the
        // bar-defined shapes.
        set
        {
            if (SetAndRefresh(ref _bottomBarCount, value))
                OnBarLayoutChanged();
        }
    }

    public int SideBarsPerFace
    {
        get => _sideBarsPerFace;
        set
        {
            // Side bar counts also change the bar order, so HasSideBars is raised and the
            // bar-defined shapes are dropped.
            if (SetAndRefresh(ref _sideBarsPerFace, value))
            {
                OnPropertyChanged(nameof(HasSideBars));
                OnBarLayoutChanged();
            }
        }
    }

    public bool HasSideBars => SideBarsPerFace > 0;

    /// <summary>
    /// Uses the same clamping as GetBars: top and bottom count at least 2, side bars at least 0,
    /// two faces. For example 2 top, 3 bottom and 1 per face gives 2 + 3 + 2 = 7.
    /// </summary>
    public int TotalBars =>
        Math.Max(2, TopBarCount) + Math.Max(2, BottomBarCount) + 2 * Math.Max(0, SideBarsPerFace);

    public double MaxFlexuralDiameter => Math.Max(TopBarDiameter, BottomBarDiameter);

    public double MinFlexuralDiameter => Math.Min(TopBarDiameter, BottomBarDiameter);

    /// <summary>
    /// Side bars take part only when there are any; GetStirrupOutline uses this as the fallback
    /// diameter.
    /// </summary>
    public double MaxLongitudinalDiameter =>
        HasSideBars ? Math.Max(MaxFlexuralDiameter, SideBarDiameter) : MaxFlexuralDiameter;

    /// <summary>
    /// Depends on cover, stirrup diameter and the larger flexural bar, so RaisePreviewChanged
    /// raises EffectiveDepthText on every refresh.
    /// </summary>
    public double EffectiveDepth =>
        BeamStirrupLayoutCalculator.EffectiveDepth(Depth, Cover, StirrupDiameter, MaxFlexuralDiameter);

    public string EffectiveDepthText => FormatLengthWithUnit(EffectiveDepth);

    /// <summary>
    /// For example a 500 mm deep beam shows 1000 mm.
    /// </summary>
    public string TwoHText => FormatLengthWithUnit(2 * Depth);

    // --- estribos ---
    public IReadOnlyList<RebarOption> StirrupTypes { get; }

    public RebarOption SelectedStirrupType
    {
        get => _selectedStirrupType;
        set
        {
            if (SetAndRefresh(ref _selectedStirrupType, value))
                OnPropertyChanged(nameof(StirrupDiameter));
        }
    }

    /// <summary>
    /// Fallback of 10 mm while no stirrup type is selected.
    /// </summary>
    public double StirrupDiameter => SelectedStirrupType?.Diameter ?? 10;

    /// <summary>Radio de doblez del estribo, medido al eje de la barra.</summary>
    public double TieBendRadius
    {
        // Uses the type's bend diameter when it is positive; otherwise the pin diameter is 4·d up
        // to 16 mm and 6·d above. Half the bar is then added to reach the bar's centreline. For
        // example d = 10 with no bend diameter gives 20 + 5 = 25 mm, and d = 20 gives 60 + 10 = 70
        // mm.
        get
        {
            var d = StirrupDiameter;
            var pinRadius = SelectedStirrupType != null && SelectedStirrupType.BendDiameter > 0
                ? SelectedStirrupType.BendDiameter / 2
                : (d <= 16 ? 4 : 6) * d / 2;
            return pinRadius + d / 2;
        }
    }

    public IReadOnlyList<BeamConfinementCriterionOption> Criteria { get; }

    public BeamConfinementCriterionOption SelectedCriterion
    {
        get => _selectedCriterion;
        set
        {
            // Null is ignored, so once Reset has picked a criterion there is always one;
            // GetZoneParameters relies on this on its non-ACI-manual path.
            if (value == null || !SetAndRefresh(ref _selectedCriterion, value))
                return;
            OnPropertyChanged(nameof(IsManualCriterion));
        }
    }

    public bool IsManualCriterion => SelectedCriterion?.Criterion == BeamConfinementCriterion.Manual;

    /// <summary>Longitud de la zona confinada en cada extremo (solo criterio manual).</summary>
    public double ManualConfinedLength
    {
        get => _manualConfinedLength;
        private set => SetAndRefresh(ref _manualConfinedLength, value);
    }

    public string ManualConfinedLengthText
    {
        get => FormatLength(ManualConfinedLength);
        // Negative lengths are stored as 0; the spacing setters below do not clamp, and Validate
        // checks them instead when the criterion is manual.
        set => ParseLength(value, mm => ManualConfinedLength = Math.Max(0, mm), "longitud confinada");
    }

    public double ManualConfinedSpacing
    {
        get => _manualConfinedSpacing;
        private set => SetAndRefresh(ref _manualConfinedSpacing, value);
    }

    public string ManualConfinedSpacingText
    {
        get => FormatLength(ManualConfinedSpacing);
        set => ParseLength(value, mm => ManualConfinedSpacing = mm, "separación confinada");
    }

    public double ManualCentralSpacing
    {
        get => _manualCentralSpacing;
        private set => SetAndRefresh(ref _manualCentralSpacing, value);
    }

    public string ManualCentralSpacingText
    {
        get => FormatLength(ManualCentralSpacing);
        set => ParseLength(value, mm => ManualCentralSpacing = mm, "separación central");
    }

    public double FirstStirrupOffset
    {
        get => _firstStirrupOffset;
        private set => SetAndRefresh(ref _firstStirrupOffset, value);
    }

    public string FirstStirrupOffsetText
    {
        get => FormatLength(FirstStirrupOffset);
        // A negative offset is stored as 0.
        set => ParseLength(value, mm => FirstStirrupOffset = Math.Max(0, mm), "primer estribo");
    }

    /// <summary>Parámetros de zonificación tal y como los usará el cálculo final.</summary>
    public ZoneParameters GetZoneParameters()
    {
        // Manual mode copies the entered values as they are and only takes the rounding step for
        // the unit. Every other criterion is derived by BeamStirrupLayoutCalculator.Aci from the
        // section, the diameters and the first offset.
        if (IsManualCriterion)
        {
            return new ZoneParameters
            {
                ConfinedLength = ManualConfinedLength,
                ConfinedSpacing = ManualConfinedSpacing,
                CentralSpacing = ManualCentralSpacing,
                FirstOffset = FirstStirrupOffset,
                RoundingStep = StirrupLayoutCalculator.SpacingStep(SelectedUnit == LengthUnitOption.Inches),
                Explanation = "Valores definidos manualmente.",
            };
        }

        // SelectedCriterion.Criterion is read without a null check here; Reset and the
        // null-ignoring setter keep a criterion selected.
        return BeamStirrupLayoutCalculator.Aci(
            SelectedCriterion.Criterion,
            Depth,
            Cover,
            StirrupDiameter,
            MaxFlexuralDiameter,
            MinFlexuralDiameter,
            FirstStirrupOffset,
            SelectedUnit == LengthUnitOption.Inches);
    }

    /// <summary>
    /// The length is a parameter rather than Length so BuildPlan can lay out the other beams of the
    /// same section on their own spans.
    /// </summary>
    public List<StirrupRun> GetStirrupRuns(double lengthMm)
        => BeamStirrupLayoutCalculator.Compute(lengthMm, GetZoneParameters());

    /// <summary>Zonificación aplicada sobre la longitud actual, en forma de texto.</summary>
    public string AppliedZoneText
    {
        get
        {
            // Shows a dash until a criterion exists and the beam has a positive length.
            if (SelectedCriterion == null || Length <= 0)
                return "—";
            var zone = GetZoneParameters();
            var runs = GetStirrupRuns(Length);
            // Each run reads like "count@spacing (zone)"; a run holding a single stirrup has no
            // spacing, so a dash is shown in its place.
            var runText = runs.Count == 0
                ? "sin estribos (viga demasiado corta o separaciones nulas)"
                : string.Join(" + ", runs.Select(r =>
                    $"{r.Count}@{(r.Count > 1 ? FormatLength(r.Spacing) : "—")} ({r.Zone.ToLowerInvariant()})"));
            // A confined length of 0 means the whole span uses the central spacing, so so is left
            // out.
            var zoneText = zone.ConfinedLength > 0
                ? $"Zona confinada = {FormatLengthWithUnit(zone.ConfinedLength)} · so = {FormatLengthWithUnit(zone.ConfinedSpacing)} · " +
                  $"s = {FormatLengthWithUnit(zone.CentralSpacing)}"
                : "Sin zona confinada · s = " + FormatLengthWithUnit(zone.CentralSpacing);
            return $"L = {FormatLengthWithUnit(Length)} · d = {FormatLengthWithUnit(EffectiveDepth)}{Environment.NewLine}" +
                   $"{zoneText}{Environment.NewLine}" +
                   $"Estribos: {runText} ({runs.Sum(r => r.Count)} en total)";
        }
    }

    /// <summary>
    /// Empty while no criterion is selected; otherwise it is the explanation that GetZoneParameters
    /// returns.
    /// </summary>
    public string CalculationText => SelectedCriterion == null ? string.Empty : GetZoneParameters().Explanation;

    // --- modo de edición de la sección ---
    public bool IsTwoPointsMode
    {
        get => _placementMode == PlacementMode.TwoPoints;
        // This is a radio-button pair: only setting true acts, and setting false is ignored
        // because the other button's true switches the mode.
        set { if (value) SetPlacementMode(PlacementMode.TwoPoints); }
    }

    public bool IsSketchMode
    {
        get => _placementMode == PlacementMode.Sketch;
        set { if (value) SetPlacementMode(PlacementMode.Sketch); }
    }

    public bool IsClosedStirrupTool
    {
        get => _sketchTool == SketchTool.ClosedStirrup;
        set { if (value) SetSketchTool(SketchTool.ClosedStirrup); }
    }

    public bool IsTieTool
    {
        get => _sketchTool == SketchTool.Tie;
        set { if (value) SetSketchTool(SketchTool.Tie); }
    }

    /// <summary>
    /// Two-points mode has one hint; sketch mode chooses its hint by the active tool.
    /// </summary>
    public string ModeHint => IsTwoPointsMode
        ? "Dos puntos: elige dos barras. Esquinas opuestas crean un estribo; barras alineadas, una grapa."
        : IsTieTool
            ? "Boceto · Grapa: haz clic en dos barras longitudinales para colocar una grapa. " +
              "Selecciona una grapa y arrastra un extremo a otra barra para moverla; Supr la borra; Esc cancela."
            : "Boceto · Estribo cerrado: clic para añadir vértices; clic en el primero, doble clic o Enter para " +
              "cerrar. Arrastra un vértice para moverlo, clic en un lado inserta uno, clic derecho o Supr lo borra. " +
              "Se ajusta a barras, alineaciones y rejilla; Shift = ortogonal; Esc cancela.";

    // --- ganchos ---
    public IReadOnlyList<HookOption> HookTypes { get; }

    public HookOption SelectedHookType
    {
        get => _selectedHookType;
        set
        {
            // The setter raises HookAngle too, because the angle comes from the selected hook
            // option.
            if (SetAndRefresh(ref _selectedHookType, value))
                OnPropertyChanged(nameof(HookAngle));
        }
    }

    /// <summary>
    /// Falls back to 135° while no hook type is selected.
    /// </summary>
    public int HookAngle => SelectedHookType?.Angle ?? 135;

    /// <summary>Longitud "a" del gancho.</summary>
    public double HookLength
    {
        get => _hookLength;
        private set => SetAndRefresh(ref _hookLength, value);
    }

    public string HookLengthText
    {
        get => FormatLength(HookLength);
        // No clamp here; Validate rejects a negative hook length.
        set => ParseLength(value, mm => HookLength = mm, "longitud a");
    }

    // --- estribos interiores / grapas y mensaje de estado ---
    public ObservableCollection<StirrupShape> InteriorStirrups { get; }

    public string InteriorStirrupsText => InteriorStirrups.Count == 0
        ? "Sin estribos interiores ni grapas"
        : $"{InteriorStirrups.Count} estribo(s) interior(es) / grapa(s)";

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    // --- geometría de la sección ---
    /// <summary>Barras longitudinales en cada capa, en mm y centradas en la sección.</summary>
    public List<BeamBarSlot> GetBars()
    {
        // Counts below the minimum are clamped (top and bottom to 2, side to 0), so the divisions
        // by count − 1 never divide by zero. The inset of cover plus stirrup diameter puts each
        // bar against the inside of the stirrup.
        var bars = new List<BeamBarSlot>();
        var topCount = Math.Max(2, TopBarCount);
        var bottomCount = Math.Max(2, BottomBarCount);
        var sideCount = Math.Max(0, SideBarsPerFace);
        var topDia = TopBarDiameter;
        var bottomDia = BottomBarDiameter;
        var sideDia = SideBarDiameter;
        var inset = Cover + StirrupDiameter;
        // For example a 300 × 500 mm section with 40 mm cover, a 10 mm stirrup and 16 mm bars
        // gives inset 50, xExtreme = 150 − 50 − 8 = 92 and bottomY = −192, so three bottom bars
        // sit at x = −92, 0 and 92.
        var xExtreme = Width / 2 - inset - bottomDia / 2;
        var bottomY = -Depth / 2 + inset + bottomDia / 2;
        var topY = Depth / 2 - inset - topDia / 2;
        var topX = Width / 2 - inset - topDia / 2;

        // Splits the height between the bottom and top rows into sideCount + 1 equal gaps; one bar
        // per face in the example above lands at y = −192 + 384 / 2 = 0.
        double SideY(int index) => bottomY + index * (topY - bottomY) / (sideCount + 1);

        var sideX = Width / 2 - inset - sideDia / 2;
        // An empty list means the section is too small for the bars; Validate reports it, and
        // index-based callers then treat every index as out of range.
        if (xExtreme <= 0 || topX <= 0 || topY <= bottomY || (sideCount > 0 && sideX <= 0)) return bars;

        // Orden antihorario, empezando por la barra inferior izquierda.
        for (var i = 0; i < bottomCount; i++)
            bars.Add(new BeamBarSlot($"Inferior {i + 1}", BeamBarLayer.Bottom,
                new Point(-xExtreme + i * 2 * xExtreme / (bottomCount - 1), bottomY), SelectedBottomBarType, bottomDia));
        // The order is bottom left to right, then the right face upward, the top right to left,
        // and the left face downward. Interior shapes and saved configurations store indices into
        // this order, so changing it would point them at other bars.
        for (var i = 1; i <= sideCount; i++)
            bars.Add(new BeamBarSlot($"Piel derecha {i}", BeamBarLayer.Side, new Point(sideX, SideY(i)), SelectedSideBarType, sideDia));
        for (var i = topCount - 1; i >= 0; i--)
            bars.Add(new BeamBarSlot($"Superior {i + 1}", BeamBarLayer.Top,
                new Point(-topX + i * 2 * topX / (topCount - 1), topY), SelectedTopBarType, topDia));
        for (var i = sideCount; i >= 1; i--)
            bars.Add(new BeamBarSlot($"Piel izquierda {i}", BeamBarLayer.Side, new Point(-sideX, SideY(i)), SelectedSideBarType, sideDia));

        return bars;
    }

    /// <summary>Centros de las barras longitudinales, en el orden de <see cref="GetBars"/>.</summary>
    public List<Point> GetBarPositions() => GetBars().Select(b => b.Position).ToList();

    /// <summary>Diámetros de las barras longitudinales, paralelos a <see cref="GetBarPositions"/>.</summary>
    public List<double> GetBarDiameters() => GetBars().Select(b => b.Diameter).ToList();

    /// <summary>
    /// Estribo cerrado perimetral: rectángulo por el eje del estribo, a recubrimiento más medio
    /// diámetro de estribo de cada cara. Vacío si no cabe en la sección.
    /// </summary>
    public List<Point> GetPerimeterStirrup()
    {
        // The rectangle runs along the stirrup's centreline, so the inset is the cover plus half
        // the stirrup. In the 300 × 500 mm example with cover 40 and a 10 mm stirrup, the corners
        // are at x = ±105 and y = ±205. The corners go counterclockwise from bottom left, and the
        // list is empty when the section is too small.
        var inset = Cover + StirrupDiameter / 2;
        var xMin = -Width / 2 + inset;
        var xMax = Width / 2 - inset;
        var yMin = -Depth / 2 + inset;
        var yMax = Depth / 2 - inset;
        if (xMax <= xMin || yMax <= yMin) return new List<Point>();
        return new List<Point> { new(xMin, yMin), new(xMax, yMin), new(xMax, yMax), new(xMin, yMax) };
    }

    /// <summary>
    /// Contorno de la forma por el eje del estribo: las formas libres usan sus vértices; las
    /// definidas por barras rodean esas barras; una grapa devuelve sus dos extremos.
    /// </summary>
    public List<Point> GetStirrupOutline(StirrupShape shape, IReadOnlyList<Point> bars)
    {
        // Free shapes return a copy of their vertices, so callers may change the list without
        // touching the shape.
        if (shape.IsFree)
            return new List<Point>(shape.Vertices);

        var outline = new List<Point>();
        // Any stale index (for example after the section stopped fitting its bars) yields an empty
        // outline, which BuildPlan skips.
        if (shape.BarIndices.Any(i => i < 0 || i >= bars.Count)) return outline;
        var diameters = GetBarDiameters();
        var pins = shape.BarIndices.Select(i => bars[i]).ToList();
        // Reach is the bar radius plus the stirrup radius, the distance from a bar centre to the
        // stirrup's centreline. If the bars argument is longer than the current layout,
        // MaxLongitudinalDiameter is used for the missing entries.
        var reach = shape.BarIndices.Select(index =>
            (index < diameters.Count ? diameters[index] : MaxLongitudinalDiameter) / 2 + StirrupDiameter / 2).ToList();

        if (pins.Count == 2)
        {
            var a = pins[0];
            var b = pins[1];
            var ra = reach[0];
            var rb = reach[1];
            // With two bars, IsTie selects the tie geometry; two bars that are not a tie are
            // wrapped in a rectangle.
            if (shape.IsTie)
            {
                // Grapa: sus extremos se desplazan hacia el centro de la sección, a la
                // distancia del radio de doblez.
                var axis = b - a;
                // The axis becomes a unit vector from a to b, and the normal is the axis turned
                // 90° counterclockwise.
                axis.Normalize();
                var normal = new Vector(-axis.Y, axis.X);
                var center = a + (b - a) / 2;
                // The dot product with the vector from the midpoint to the section origin is
                // negative when the normal points away from the centre, so it is flipped; when the
                // midpoint sits on the origin the product is 0 and the normal stays as computed.
                if (normal.X * -center.X + normal.Y * -center.Y < -1e-6) normal = -normal;
                // Both ends are pushed off the bars by the largest of the two reaches and the bend
                // radius, then pulled inward along the axis. For 16 mm bars at (−92, −192) and
                // (92, −192) with a 10 mm stirrup, reach is 13 and the radius is 25, giving ends
                // (−80, −167) and (80, −167).
                var radius = Math.Max(Math.Max(ra, rb), TieBendRadius);
                outline.Add(a + normal * radius + axis * (radius - ra));
                outline.Add(b + normal * radius - axis * (radius - rb));
                return outline;
            }

            // Rectángulo que envuelve las dos barras.
            var left = Math.Min(a.X - ra, b.X - rb);
            // The box encloses both bars grown by their own reach, so bars of different diameters
            // still touch the stirrup's centreline.
            var right = Math.Max(a.X + ra, b.X + rb);
            var bottom = Math.Min(a.Y - ra, b.Y - rb);
            var top = Math.Max(a.Y + ra, b.Y + rb);
            outline.Add(new Point(left, bottom));
            outline.Add(new Point(right, bottom));
            outline.Add(new Point(right, top));
            outline.Add(new Point(left, top));
            return outline;
        }

        // Más de dos barras: cada vértice se separa del centro del grupo hacia fuera.
        var center2 = new Point(pins.Average(p => p.X), pins.Average(p => p.Y));
        // Each vertex moves away from the group's centroid on each axis by its bar's reach; a bar
        // level with the centroid on an axis gets no offset there, by Sign. The vertices keep the
        // order of BarIndices, so the polygon follows the order in which the bars were picked.
        for (var i = 0; i < pins.Count; i++)
        {
            var p = pins[i];
            outline.Add(new Point(p.X + Sign(p.X - center2.X) * reach[i], p.Y + Sign(p.Y - center2.Y) * reach[i]));
        }

        return outline;
    }

    /// <summary>Rejilla de ajuste del trazado, en mm de armado.</summary>
    public double SnapGridMm => SelectedUnit == LengthUnitOption.Inches ? 6.35 : 5;

    /// <summary>Mantiene el trazado del usuario dentro de la zona útil del estribo.</summary>
    public Point ClampToStirrupZone(Point p)
    {
        // The usable half-extents match the perimeter stirrup's centreline, for example ±105 by
        // ±205 mm in the 300 × 500 example, so a point at x = 130 becomes 105. When the section is
        // too small the point comes back unchanged.
        var usableX = Width / 2 - Cover - StirrupDiameter / 2;
        var usableY = Depth / 2 - Cover - StirrupDiameter / 2;
        if (usableX <= 0 || usableY <= 0) return p;
        return new Point(Math.Clamp(p.X, -usableX, usableX), Math.Clamp(p.Y, -usableY, usableY));
    }

    /// <summary>Punto de paso de un estribo alrededor de una barra, del lado exterior de la sección.</summary>
    public Point GetBarWrapPoint(int barIndex)
    {
        // Out-of-range indices return the default point at the section centre. The offset goes
        // outward on each axis: a 16 mm bar at (−92, −192) with a 10 mm stirrup gives (−105,
        // −205), which is the perimeter stirrup's corner; a bar on x = 0 gets no x offset.
        var bars = GetBars();
        if (barIndex < 0 || barIndex >= bars.Count) return default;
        var center = bars[barIndex].Position;
        var reach = bars[barIndex].Diameter / 2 + StirrupDiameter / 2;
        return new Point(center.X + Sign(center.X) * reach, center.Y + Sign(center.Y) * reach);
    }

    /// <summary>
    /// Añade un estribo interior alrededor de las barras elegidas; dos barras alineadas forman una grapa.
    /// </summary>
    public bool TryAddStirrup(IList<int> barIndices)
    {
        // The checks run in order: at least two distinct indices, indices inside the current
        // layout, and then no existing shape over the same set of bars. The set check ignores
        // order and whether the shape is a tie.
        var bars = GetBarPositions();
        if (barIndices == null || barIndices.Count < 2 || barIndices.Distinct().Count() != barIndices.Count)
        {
            StatusText = "Elige al menos dos barras distintas.";
            return false;
        }

        if (barIndices.Any(i => i < 0 || i >= bars.Count))
        {
            StatusText = "La distribución de barras cambió. Vuelve a elegir las barras.";
            return false;
        }

        var newSet = new HashSet<int>(barIndices);
        if (InteriorStirrups.Any(s => newSet.SetEquals(s.BarIndices)))
        {
            StatusText = "Ese estribo ya existe.";
            return false;
        }

        var isTie = false;
        // Only a pair of bars can become a tie, and only when they share an x or a y within 0.5
        // mm; any other pair or group becomes a closed stirrup.
        if (barIndices.Count == 2)
            isTie = IsAligned(bars[barIndices[0]], bars[barIndices[1]]);

        InteriorStirrups.Add(new StirrupShape(barIndices, isTie));
        // Bar numbers in messages are 1-based while the stored indices are 0-based.
        StatusText = isTie
            ? $"Grapa añadida entre las barras {barIndices[0] + 1} y {barIndices[1] + 1}."
            : $"Estribo añadido alrededor de {barIndices.Count} barras.";
        return true;
    }

    // --- formas libres dibujadas ---

    /// <summary>Crea un estribo interior a partir de los vértices dibujados en la sección.</summary>
    public StirrupShape AddFreeStirrup(IList<Point> vertices)
    {
        // Each point closer than 0.5 mm to the last kept (already clamped) point is skipped, which
        // drops double clicks; kept points are clamped into the stirrup zone.
        var points = new List<Point>();
        foreach (var p in vertices)
        {
            if (points.Count > 0 && (p - points[^1]).Length <= 0.5) continue;
            points.Add(ClampToStirrupZone(p));
        }

        // Closing by clicking the first vertex adds a copy of it at the end, which is removed
        // here.
        if (points.Count > 1 && (points[0] - points[^1]).Length <= 0.5) points.RemoveAt(points.Count - 1);
        if (points.Count < 3)
        {
            StatusText = "Un estribo necesita al menos 3 vértices.";
            return null;
        }

        // The absolute area must reach MinStirrupArea (100 mm²), so a 10 × 10 mm square just
        // passes while collinear points, with area 0, fail. Failures return null and explain why
        // in StatusText.
        if (Math.Abs(PolygonArea(points)) < MinStirrupArea)
        {
            StatusText = "La forma es demasiado pequeña o sus vértices están alineados.";
            return null;
        }

        var shape = StirrupShape.FromSketch(points);
        InteriorStirrups.Add(shape);
        StatusText = $"Estribo de {points.Count} vértices añadido. Arrastra los vértices para ajustarlo.";
        return shape;
    }

    /// <summary>Mueve un vértice de una forma libre a una posición ajustada a la sección.</summary>
    public void MoveVertex(StirrupShape shape, int index, Point position)
    {
        // Bar-defined shapes and bad indices are ignored. There is no area check here, and because
        // the vertex list is edited in place no collection event fires, so the preview is raised
        // by hand.
        if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count) return;
        shape.Vertices[index] = ClampToStirrupZone(position);
        RaisePreviewChanged();
    }

    /// <summary>Inserta un vértice en un lado de la forma libre.</summary>
    public bool InsertVertex(StirrupShape shape, int index, Point position)
    {
        // An index equal to the vertex count is accepted and appends the new vertex at the end.
        if (shape == null || !shape.IsFree || index < 0 || index > shape.Vertices.Count) return false;
        shape.Vertices.Insert(index, ClampToStirrupZone(position));
        StatusText = $"Vértice insertado ({shape.Vertices.Count} vértices).";
        RaisePreviewChanged();
        return true;
    }

    /// <summary>Borra un vértice de una forma libre, si la forma resultante sigue siendo válida.</summary>
    public bool RemoveVertex(StirrupShape shape, int index)
    {
        if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count) return false;
        // At least three vertices must remain; the message tells the user that the whole shape is
        // deleted another way.
        if (shape.Vertices.Count <= 3)
        {
            StatusText = "Un estribo necesita al menos 3 vértices. Usa Supr sin vértice resaltado para borrar el estribo.";
            return false;
        }

        // The vertex is removed tentatively and put back at the same index if the remaining
        // polygon falls below MinStirrupArea, so the shape is never left degenerate.
        var removed = shape.Vertices[index];
        shape.Vertices.RemoveAt(index);
        if (Math.Abs(PolygonArea(shape.Vertices)) < MinStirrupArea)
        {
            shape.Vertices.Insert(index, removed);
            StatusText = "No se puede borrar ese vértice: la forma quedaría degenerada.";
            return false;
        }

        StatusText = $"Vértice borrado ({shape.Vertices.Count} vértices).";
        RaisePreviewChanged();
        return true;
    }

    /// <summary>Borra una forma interior, sea estribo cerrado o grapa.</summary>
    public void RemoveStirrup(StirrupShape shape)
    {
        // No message is set when the shape is null or not in the collection.
        if (shape != null && InteriorStirrups.Remove(shape))
            StatusText = shape.IsTie ? "Grapa eliminada." : "Estribo eliminado.";
    }

    // --- grapas ---

    /// <summary>Crea una grapa entre dos barras y la devuelve.</summary>
    public StirrupShape AddTie(int barA, int barB)
    {
        // Unlike TryAddStirrup, the bars need not be aligned; a diagonal tie is accepted and only
        // the message differs.
        var bars = GetBarPositions();
        if (barA == barB || barA < 0 || barB < 0 || barA >= bars.Count || barB >= bars.Count)
        {
            StatusText = "Elige dos barras distintas.";
            return null;
        }

        // Only ties are compared, and the pair matches in either order, so 3–5 and 5–3 count as
        // the same tie.
        if (InteriorStirrups.Any(s => s.IsTie && IsSamePair(s, barA, barB)))
        {
            StatusText = "Ya existe una grapa entre esas barras.";
            return null;
        }

        var shape = new StirrupShape(new[] { barA, barB }, true);
        InteriorStirrups.Add(shape);
        StatusText = IsAligned(bars[barA], bars[barB])
            ? $"Grapa añadida entre las barras {barA + 1} y {barB + 1}."
            : $"Grapa diagonal añadida entre las barras {barA + 1} y {barB + 1}.";
        return shape;
    }

    /// <summary>
    /// Mueve un extremo de una grapa a otra barra. Se rechaza si ambos extremos quedarían en la
    /// misma barra o si ya existe una grapa entre esas barras.
    /// </summary>
    public StirrupShape MoveTieEnd(StirrupShape tie, int end, int newBar)
    {
        // `end` is 0 or 1 and picks which stored bar index is replaced; the other end stays.
        var index = InteriorStirrups.IndexOf(tie);
        var bars = GetBarPositions();
        if (index < 0 || tie == null || !tie.IsTie || tie.BarIndices.Count != 2 ||
            end < 0 || end > 1 || newBar < 0 || newBar >= bars.Count) return null;

        var other = tie.BarIndices[1 - end];
        if (newBar == other)
        {
            StatusText = "Los dos extremos de la grapa no pueden estar en la misma barra.";
            return null;
        }

        if (InteriorStirrups.Any(s => s != tie && s.IsTie && IsSamePair(s, newBar, other)))
        {
            StatusText = "Ya existe una grapa entre esas barras.";
            return null;
        }

        // The tie is replaced by a new shape at the same position instead of being changed in
        // place, so the collection raises a replace event and the preview refreshes. Callers must
        // use the returned instance from now on.
        var moved = tie.BarIndices.ToArray();
        moved[end] = newBar;
        var updated = new StirrupShape(moved, true);
        InteriorStirrups[index] = updated;
        StatusText = $"Grapa movida: ahora une las barras {moved[0] + 1} y {moved[1] + 1}.";
        return updated;
    }

    /// <summary>
    /// A shape that does not hold exactly two indices never matches.
    /// </summary>
    private static bool IsSamePair(StirrupShape shape, int a, int b) =>
        shape.BarIndices.Count == 2 &&
        ((shape.BarIndices[0] == a && shape.BarIndices[1] == b) ||
         (shape.BarIndices[0] == b && shape.BarIndices[1] == a));

    /// <summary>
    /// Two bars count as aligned when they share an x or a y within 0.5 mm, so horizontal and
    /// vertical pairs qualify and diagonal ones do not.
    /// </summary>
    private static bool IsAligned(Point a, Point b) =>
        Math.Abs(a.X - b.X) < 0.5 || Math.Abs(a.Y - b.Y) < 0.5;

    /// <summary>Área con signo del polígono (fórmula del área de Gauss).</summary>
    public static double PolygonArea(IReadOnlyList<Point> points)
    {
        // Uses the shoelace sum: positive for counterclockwise vertices with y up. The square
        // (0,0), (10,0), (10,10), (0,10) gives 0 + 100 + 100 + 0 = 200, halved to 100. An empty
        // list gives 0, and callers compare the absolute value.
        double twice = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            twice += p.X * q.Y - q.X * p.Y;
        }

        return twice / 2;
    }

    /// <summary>
    /// Removes the last item in the collection; a tie moved with MoveTieEnd keeps its old position
    /// in that order.
    /// </summary>
    public void UndoLastStirrup()
    {
        if (InteriorStirrups.Count == 0)
        {
            StatusText = "No hay nada que deshacer.";
            return;
        }
        InteriorStirrups.RemoveAt(InteriorStirrups.Count - 1);
        StatusText = "Último estribo interior eliminado.";
    }

    public void ClearInteriorStirrups()
    {
        // Returns without a message when the collection is already empty.
        if (InteriorStirrups.Count == 0) return;
        InteriorStirrups.Clear();
        StatusText = "Estribos interiores eliminados.";
    }

    public void Reset()
    {
        // The bar types are chosen by nearest diameter. With model types of only 12 and 20 mm, a
        // target of 16 mm is equally far from both, and the stable ordering keeps the 12 mm type
        // because BarTypes is sorted by diameter.
        Cover = 40;
        SelectedTopBarType = ClosestBarType(16);
        SelectedBottomBarType = ClosestBarType(16);
        SelectedSideBarType = ClosestBarType(12);
        // Changing the counts already drops bar-defined shapes through OnBarLayoutChanged; the
        // Clear further down also removes the free shapes.
        TopBarCount = 2;
        BottomBarCount = 3;
        SideBarsPerFace = 0;
        SelectedStirrupType = ClosestBarType(10);
        // First requires Criteria to contain the AciSpecial entry.
        SelectedCriterion = Criteria.First(c => c.Criterion == BeamConfinementCriterion.AciSpecial);
        ManualConfinedLength = 1000;
        ManualConfinedSpacing = 100;
        ManualCentralSpacing = 200;
        FirstStirrupOffset = 50;
        // Resets the end modes, the manual extensions and the materials, keeping an f'c read from
        // the model.
        ResetBarEnds();
        // Reset selects two-points mode but leaves the sketch tool as it is.
        SetPlacementMode(PlacementMode.TwoPoints);
        // Index 1 of HookTypes is the 135° hook.
        SelectedHookType = HookTypes[1];
        HookLength = 75;
        InteriorStirrups.Clear();
        RefreshDisplayTexts();
        StatusText = "Listo. Haz clic en las barras de la sección para añadir estribos interiores o grapas.";
    }

    // --- validación y plan ---
    public bool Validate(out string error)
    {
        // Only the first failing check is reported. Later checks rely on earlier ones: the spacing
        // runs are computed only once the sizes, bars and spacings have passed. Bars that only
        // touch (a clear spacing of 0) are accepted. A plan also needs real model bar types for
        // every layer in use and for the stirrups.
        error = null;
        if (Width <= 0 || Depth <= 0)
            error = "No se pudieron leer las dimensiones b y h de la viga.";
        else if (Length <= 0)
            error = "No se pudo leer la longitud de la viga entre caras.";
        else if (Cover <= 0)
            error = "El recubrimiento debe ser mayor que 0.";
        else if (TopBarCount < 2 || BottomBarCount < 2)
            error = "Las capas superior e inferior necesitan al menos 2 barras (las esquinas).";
        else if (SideBarsPerFace < 0)
            error = "El número de barras de piel no puede ser negativo.";
        else if (GetBarPositions().Count == 0)
            error = "El recubrimiento y los diámetros no caben en la sección.";
        else if (MinClearBarSpacing() < 0)
            error = "Las barras longitudinales se solapan: reduce el número de barras o su diámetro.";
        else if (IsManualCriterion && (ManualConfinedSpacing <= 0 || ManualCentralSpacing <= 0))
            error = "Las separaciones so y s deben ser mayores que 0.";
        else if (!IsManualCriterion && EffectiveDepth <= 0)
            error = "El peralte efectivo d no es positivo: revisa el recubrimiento y los diámetros.";
        else if (HookLength < 0)
            error = "La longitud a del gancho no puede ser negativa.";
        else if (UsesAci && (ConcreteStrength <= 0 || SteelYield <= 0))
            error = "Indica f'c y fy (pestaña Longitudinal) para calcular la longitud extra según ACI.";
        else if ((IsStartManual && ManualStartExtension <= 0) || (IsEndManual && ManualEndExtension <= 0))
            error = "La longitud extra manual debe ser mayor que 0 (o elige «Sin longitud extra»).";
        else if (!BarTypesFromModel || SelectedTopBarType?.IsFromModel != true ||
                 SelectedBottomBarType?.IsFromModel != true || (HasSideBars && SelectedSideBarType?.IsFromModel != true) ||
                 SelectedStirrupType?.IsFromModel != true)
            error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en Revit antes de crear el armado.";
        else if (GetStirrupRuns(Length).Count == 0)
            error = "La viga es demasiado corta para colocar estribos con la distribución indicada.";

        return error == null;
    }

    /// <summary>
    /// Expects Validate to have passed: the stirrup type is read without a null check. Each end's
    /// extension is computed once and copied into the plan.
    /// </summary>
    public BeamRebarPlan BuildPlan(double? lengthMm = null)
    {
        var length = lengthMm ?? Length;
        var start = StartEnd;
        var end = EndEnd;
        var plan = new BeamRebarPlan
        {
            LengthMm = length,
            EndCoverMm = Cover,
            StartEnd = new BeamBarEnd { ExtensionMm = start.Extension, HookTailMm = start.HookTail },
            EndEnd = new BeamBarEnd { ExtensionMm = end.Extension, HookTailMm = end.HookTail },
            StirrupBarTypeId = SelectedStirrupType.TypeId,
            StirrupDiameterMm = StirrupDiameter,
            HookAngle = HookAngle,
            HookLengthMm = HookLength,
        };

        // Posiciones: en mm y relativas a la sección.
        var slots = GetBars();
        // Bars keep the GetBars order and description; a slot with no type gets -1 as its type id.
        foreach (var slot in slots)
            plan.LongitudinalBars.Add(new BeamBar(slot.Description, slot.Layer, slot.Position,
                slot.Type?.TypeId ?? -1, slot.Diameter));
        var bars = slots.Select(s => s.Position).ToList();

        // Estribo cerrado perimetral, empezando por su esquina de gancho.
        var perimeter = GetPerimeterStirrup();
        // The perimeter stirrup is added only when it fits in the section, and it is rotated to
        // start at its hook corner.
        if (perimeter.Count == 4)
            plan.ClosedStirrups.Add(new StirrupLoop("Estribo perimetral", StartAtHookCorner(perimeter)));

        // Only closed interior shapes advance the number in their labels; ties are named after
        // their two bars.
        var shapeIndex = 0;
        foreach (var shape in InteriorStirrups)
        {
            var outline = GetStirrupOutline(shape, bars);
            // A tie whose indices no longer match the layout gets an empty outline and is skipped.
            // Each valid tie carries its two ends, the centres of the bars it ties and their
            // diameters, with 1-based bar numbers in its name.
            if (shape.IsTie)
            {
                // Grapa: sus dos extremos, junto con las barras que ata y sus diámetros.
                if (outline.Count == 2)
                    plan.Ties.Add(new TieSegment($"Grapa barras {shape.BarIndices[0] + 1}-{shape.BarIndices[1] + 1}",
                        outline[0], outline[1], bars[shape.BarIndices[0]], bars[shape.BarIndices[1]],
                        GetBarDiameters()[shape.BarIndices[0]], GetBarDiameters()[shape.BarIndices[1]]));
            }
            else if (outline.Count >= 3)
            {
                shapeIndex++;
                var label = shape.IsFree ? "Estribo dibujado" : "Estribo interior";
                plan.ClosedStirrups.Add(new StirrupLoop($"{label} {shapeIndex}", StartAtHookCorner(outline)));
            }
        }

        // Runs use the length passed in, so each beam of the same section gets its own spacing
        // along its own span.
        plan.Runs.AddRange(GetStirrupRuns(length));
        return plan;
    }

    /// <summary>
    /// Rota la lista de vértices para que empiece en el más cercano a la esquina superior izquierda,
    /// donde va el gancho. El resto conserva el orden original.
    /// </summary>
    private static List<Point> StartAtHookCorner(IReadOnlyList<Point> vertices)
    {
        // Picks the vertex with the largest Y − X, the one furthest up and to the left. For the
        // corners (−105,−205), (105,−205), (105,205) and (−105,205) the scores are −100, −310, 100
        // and 310, so the list restarts at (−105,205). Because the comparison is strict, a tie
        // keeps the earlier vertex.
        var start = 0;
        for (var i = 1; i < vertices.Count; i++)
            if (vertices[i].Y - vertices[i].X > vertices[start].Y - vertices[start].X)
                start = i;

        var ordered = new List<Point>(vertices.Count);
        for (var i = 0; i < vertices.Count; i++)
            ordered.Add(vertices[(start + i) % vertices.Count]);
        return ordered;
    }

    public string BuildSummary()
    {
        var summary = new System.Text.StringBuilder();
        // Extra beams are reported as "+n" beams on top of the selected one.
        summary.AppendLine("Viga: " + BeamName + (BeamCount > 1 ? $" (+{BeamCount - 1} vigas iguales)" : string.Empty));
        summary.AppendLine($"Sección: {BeamSectionText}, longitud entre caras {BeamLengthText}");
        summary.AppendLine($"Recubrimiento: {FormatLengthWithUnit(Cover)} (también en los extremos sin longitud extra)");
        // The counts use the same minimum of 2 as GetBars and TotalBars.
        summary.AppendLine($"Barras superiores: {Math.Max(2, TopBarCount)} × {DescribeBar(SelectedTopBarType)}");
        summary.AppendLine($"Barras inferiores: {Math.Max(2, BottomBarCount)} × {DescribeBar(SelectedBottomBarType)}");
        summary.AppendLine(HasSideBars
            ? $"Barras de piel: {SideBarsPerFace} por cara × {DescribeBar(SelectedSideBarType)}"
            : "Barras de piel: ninguna");
        summary.AppendLine($"Total de barras longitudinales: {TotalBars}");
        summary.AppendLine(BarEndsSummary);
        // Materials are listed only when an end uses an ACI extension, since only that calculation
        // reads them.
        if (UsesAci)
            summary.AppendLine($"Materiales: f'c = {ConcreteStrengthText} {StressSymbol}, fy = {SteelYieldText} {StressSymbol}");
        summary.AppendLine($"Estribos: {DescribeBar(SelectedStirrupType)}");
        summary.AppendLine($"Distribución: {SelectedCriterion?.Name}");
        summary.AppendLine(AppliedZoneText);
        summary.AppendLine($"Ganchos: {SelectedHookType?.Name}, a = {FormatLengthWithUnit(HookLength)}");
        // The interior stirrup count includes drawn shapes, which are also given separately in
        // parentheses.
        summary.AppendLine($"Estribos interiores: {InteriorStirrups.Count(s => !s.IsTie)} " +
                           $"({InteriorStirrups.Count(s => s.IsFree)} dibujados a mano)");
        summary.Append($"Grapas: {InteriorStirrups.Count(s => s.IsTie)}");
        return summary.ToString();
    }

    // --- utilidades internas ---
    private void ParseLength(string text, Action<double> apply, string fieldName)
    {
        // Parsing uses the selected unit and hands millimetres to the callback; on failure the
        // stored value stays as it was.
        if (SelectedUnit.TryParseToMm(text, out var mm))
            apply(mm);
        else
            StatusText = "Valor no válido para " + fieldName + ".";
    }

    /// <summary>
    /// Options whose formatted text is shared by other options get their Revit name appended,
    /// unless the text already is that name. Two 12 mm types that both format to the text T become
    /// "T (name1)" and "T (name2)"; a unique text is left as it is.
    /// </summary>
    private void UpdateOptionLabels()
    {
        // Cuando el proyecto tiene varias barras con el mismo diámetro (p. ej. "Longitudinal" y "Estribo"),
        // se añade el nombre del tipo para distinguirlas en las listas.
        var formatted = BarTypes.Select(o => new { Option = o, Text = SelectedDiameterFormat.FormatDiameter(o.Diameter, o.RevitName) }).ToList();
        foreach (var group in formatted.GroupBy(x => x.Text))
        {
            var duplicated = group.Count() > 1;
            foreach (var item in group)
                item.Option.Label = duplicated && item.Text != item.Option.RevitName
                    ? item.Text + " (" + item.Option.RevitName + ")"
                    : item.Text;
        }
    }

    /// <summary>
    /// Orders by distance from the requested diameter and takes the first; BarTypes is never empty,
    /// so First cannot run out of items.
    /// </summary>
    private RebarOption ClosestBarType(double diameterMm) =>
        BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();

    /// <summary>
    /// The type name is appended only when the label does not already equal it.
    /// </summary>
    private string DescribeBar(RebarOption option)
    {
        if (option == null) return "—";
        // La etiqueta ya lleva el nombre del tipo de Revit solo cuando varios tipos comparten diámetro.
        return option.Label == option.RevitName ? option.Label : option.Label + " (tipo Revit «" + option.RevitName + "»)";
    }

    /// <summary>
    /// These texts all depend on the unit or on the beam geometry, so they are raised together
    /// after either changes.
    /// </summary>
    private void RefreshDisplayTexts()
    {
        OnPropertyChanged(nameof(UnitSymbol));
        OnPropertyChanged(nameof(CoverText));
        OnPropertyChanged(nameof(ManualConfinedLengthText));
        OnPropertyChanged(nameof(ManualConfinedSpacingText));
        OnPropertyChanged(nameof(ManualCentralSpacingText));
        OnPropertyChanged(nameof(FirstStirrupOffsetText));
        OnPropertyChanged(nameof(HookLengthText));
        OnPropertyChanged(nameof(ManualStartExtensionText));
        OnPropertyChanged(nameof(ManualEndExtensionText));
        OnPropertyChanged(nameof(BeamSectionText));
        OnPropertyChanged(nameof(BeamLengthText));
    }

    /// <summary>
    /// Ignores the tool that is already active, so no notifications or redraw happen for a repeated
    /// choice.
    /// </summary>
    private void SetSketchTool(SketchTool tool)
    {
        if (_sketchTool == tool) return;
        _sketchTool = tool;
        OnPropertyChanged(nameof(IsClosedStirrupTool));
        OnPropertyChanged(nameof(IsTieTool));
        OnPropertyChanged(nameof(ModeHint));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Ignores the mode that is already active; otherwise it raises both radio properties and the
    /// hint.
    /// </summary>
    private void SetPlacementMode(PlacementMode mode)
    {
        if (_placementMode == mode) return;
        _placementMode = mode;
        OnPropertyChanged(nameof(IsTwoPointsMode));
        OnPropertyChanged(nameof(IsSketchMode));
        OnPropertyChanged(nameof(ModeHint));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Shapes defined by bars hold indices into the GetBars order, which shifts when the counts
    /// change, so they are removed; free shapes hold coordinates and are kept. Each removal raises
    /// a collection event.
    /// </summary>
    private void OnBarLayoutChanged()
    {
        OnPropertyChanged(nameof(TotalBars));

        // Los estribos y grapas definidos por barras dejan de ser válidos; los dibujados a mano se conservan.
        var generated = InteriorStirrups.Where(s => !s.IsFree).ToList();
        if (generated.Count == 0) return;
        foreach (var shape in generated) InteriorStirrups.Remove(shape);
        StatusText = "La distribución de barras cambió: se eliminaron los estribos definidos por barras.";
    }

    // Asigna el valor y, si cambió, refresca la vista previa.
    private bool SetAndRefresh<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // CallerMemberName makes the notified name that of the calling property, so this must be
        // called from inside the setter of the property it updates.
        if (!SetField(ref field, value, propertyName)) return false;
        RaisePreviewChanged();
        return true;
    }

    private void RaisePreviewChanged()
    {
        // The zone texts are raised only once a criterion exists, which skips them during
        // construction before Reset.
        if (_selectedCriterion != null)
        {
            OnPropertyChanged(nameof(AppliedZoneText));
            OnPropertyChanged(nameof(CalculationText));
        }
        OnPropertyChanged(nameof(EffectiveDepthText));
        OnPropertyChanged(nameof(TwoHText));
        RaiseBarEndTexts();
        // The text notifications go out first and the event last, so listeners that redraw on the
        // event see fresh derived values.
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void InteriorStirrups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(InteriorStirrupsText));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Values within 1e-6 of zero count as zero, so bars on a centre line get no outward push.
    /// </summary>
    private static double Sign(double value) => Math.Abs(value) < 1e-6 ? 0 : Math.Sign(value);

    // --- longitud extra de las barras sobre las caras (esperas) ---
    public IReadOnlyList<BeamBarEndModeOption> BarEndModes => BeamBarEndModeOption.All;

    /// <summary>
    /// Stresses are always stored in MPa; the unit only affects formatting and parsing.
    /// </summary>
    public IReadOnlyList<StressUnitOption> StressUnits => StressUnitOption.All;

    public StressUnitOption SelectedStressUnit
    {
        // Loaded lazily on first read from the saved "esfuerzo" key, falling back to kgf/cm²
        // options via StressUnitOption.KgCm2.
        get => _selectedStressUnit ?? (_selectedStressUnit = LoadStressUnit());
        set
        {
            // Null or unchanged units are ignored; a new unit is saved and the two stress texts
            // are reformatted.
            if (value == null || !SetField(ref _selectedStressUnit, value))
                return;
            UserSettings.Set("esfuerzo", value.Key);
            OnPropertyChanged(nameof(StressSymbol));
            OnPropertyChanged(nameof(ConcreteStrengthText));
            OnPropertyChanged(nameof(SteelYieldText));
        }
    }

    public string StressSymbol => SelectedStressUnit.Symbol;

    /// <summary>f'c en MPa.</summary>
    public double ConcreteStrength
    {
        // Written only through ConcreteStrengthText, SetConcreteStrengthFromModel and
        // SetMaterials; Validate checks it is positive when an ACI end needs it.
        get => _concreteStrength;
        private set => SetAndRefresh(ref _concreteStrength, value);
    }

    public string ConcreteStrengthText
    {
        get => SelectedStressUnit.FormatStress(ConcreteStrength);
        set
        {
            // Any value the user types counts as entered by hand: the from-model flag is cleared
            // first, so a later SetMaterials may overwrite it.
            if (SelectedStressUnit.TryParseToMpa(value, out var mpa))
            {
                _concreteFromModel = false;
                OnPropertyChanged(nameof(ConcreteSourceText));
                ConcreteStrength = mpa;
            }
            else StatusText = "Valor no válido para f'c.";
        }
    }

    /// <summary>fy en MPa.</summary>
    public double SteelYield
    {
        // Also stored in MPa; Validate checks it is positive only when an ACI end mode is chosen.
        get => _steelYield;
        private set => SetAndRefresh(ref _steelYield, value);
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

    /// <summary>
    /// Describes where f'c came from, using _concreteFromModel.
    /// </summary>
    public string ConcreteSourceText => _concreteFromModel
        ? "f'c leído del material estructural de la viga en Revit."
        : "f'c introducido por el usuario (el material de la viga no lo define).";

    /// <summary>Fija f'c a partir del material del modelo, si lo tiene, sin marcarlo como indicado por el usuario.</summary>
    public void SetConcreteStrengthFromModel(double? mpa)
    {
        // A null or non-positive value from the model is ignored, leaving both f'c and the flag
        // unchanged.
        if (mpa == null || mpa <= 0)
            return;
        ConcreteStrength = mpa.Value;
        _concreteFromModel = true;
        OnPropertyChanged(nameof(ConcreteStrengthText));
        OnPropertyChanged(nameof(ConcreteSourceText));
    }

    /// <summary>Fija f'c y fy; no sustituye un f'c leído del modelo.</summary>
    private void SetMaterials(double fc, double fy)
    {
        // Non-positive inputs are skipped, so a 0 read from a missing JSON field changes nothing,
        // and f'c is kept while it comes from the model.
        if (fc > 0 && !_concreteFromModel)
            ConcreteStrength = fc;
        if (fy > 0)
            SteelYield = fy;
        OnPropertyChanged(nameof(ConcreteStrengthText));
        OnPropertyChanged(nameof(SteelYieldText));
    }

    public BeamBarEndModeOption StartEndMode
    {
        get => _startEndMode;
        set
        {
            // Null or an unchanged mode is ignored; a change raises IsStartManual and UsesAci,
            // which Validate and the summary depend on.
            if (value == null || !SetAndRefresh(ref _startEndMode, value))
                return;
            OnPropertyChanged(nameof(IsStartManual));
            OnPropertyChanged(nameof(UsesAci));
        }
    }

    public BeamBarEndModeOption EndEndMode
    {
        get => _endEndMode;
        set
        {
            // Same handling as the start end, for the far face.
            if (value == null || !SetAndRefresh(ref _endEndMode, value))
                return;
            OnPropertyChanged(nameof(IsEndManual));
            OnPropertyChanged(nameof(UsesAci));
        }
    }

    public bool IsStartManual => StartEndMode.IsManual;

    public bool IsEndManual => EndEndMode.IsManual;

    /// <summary>Hay alguna longitud extra calculada según ACI: hacen falta f'c y fy.</summary>
    public bool UsesAci => StartEndMode.IsAci || EndEndMode.IsAci;

    /// <summary>
    /// Written through the text setter, which stores negative input as 0; Validate rejects 0 in
    /// manual mode.
    /// </summary>
    public double ManualStartExtension
    {
        get => _manualStartExtension;
        private set => SetAndRefresh(ref _manualStartExtension, value);
    }

    public string ManualStartExtensionText
    {
        get => FormatLength(ManualStartExtension);
        set => ParseLength(value, mm => ManualStartExtension = Math.Max(0, mm), "longitud extra inicial");
    }

    public double ManualEndExtension
    {
        get => _manualEndExtension;
        private set => SetAndRefresh(ref _manualEndExtension, value);
    }

    public string ManualEndExtensionText
    {
        get => FormatLength(ManualEndExtension);
        set => ParseLength(value, mm => ManualEndExtension = Math.Max(0, mm), "longitud extra final");
    }

    /// <summary>Longitud extra de las barras longitudinales sobre la cara inicial, calculada ahora.</summary>
    public BeamBarEndResult StartEnd => ComputeBarEnd(StartEndMode, ManualStartExtension);

    /// <summary>Longitud extra de las barras longitudinales sobre la cara final, calculada ahora.</summary>
    public BeamBarEndResult EndEnd => ComputeBarEnd(EndEndMode, ManualEndExtension);

    /// <summary>Texto con la longitud extra de la cara inicial, según el modo elegido.</summary>
    public string StartExtensionText => DescribeBarEnd(StartEnd, "la cara inicial");

    /// <summary>Texto con la longitud extra de la cara final, según el modo elegido.</summary>
    public string EndExtensionText => DescribeBarEnd(EndEnd, "la cara final");

    /// <summary>Justificación del cálculo de la cara inicial, para mostrarla en la interfaz.</summary>
    public string StartExplanation => StartEndMode.IsAci ? StartEnd.Explanation : DescribeManual(StartEndMode, StartEnd);

    /// <summary>Justificación del cálculo de la cara final, para mostrarla en la interfaz.</summary>
    public string EndExplanation => EndEndMode.IsAci ? EndEnd.Explanation : DescribeManual(EndEndMode, EndEnd);

    /// <summary>Resumen de la longitud extra de ambos extremos, para el mensaje final.</summary>
    public string BarEndsSummary =>
        "Longitud extra: inicial " + ShortBarEnd(StartEndMode, StartEnd) +
        ", final " + ShortBarEnd(EndEndMode, EndEnd);

    /// <summary>Calcula la longitud extra de las barras longitudinales en un extremo con el método elegido.</summary>
    private BeamBarEndResult ComputeBarEnd(BeamBarEndModeOption mode, double manual)
    {
        // Each access runs the calculation again; BuildPlan reads StartEnd and EndEnd once and
        // copies the results.
        var topDia = TopBarDiameter;
        // Peralte medido hasta la cara interior de la barra superior.
        var d = Depth - Cover - StirrupDiameter - topDia;
        // d is measured to the inner face of the top bar, for example 500 − 40 − 10 − 16 = 434 mm.
        // The side cover goes to the face of the longitudinal bars (cover plus stirrup, 50 mm).
        // The clear spacing passed in is never negative.
        return BeamDevelopmentCalculator.Compute(
            mode.Mode,
            topDia,
            BottomBarDiameter,
            ConcreteStrength,
            SteelYield,
            // Recubrimiento lateral hasta la cara de las barras longitudinales.
            Cover + StirrupDiameter,
            ClearBarSpacing(),
            d,
            manual,
            SelectedUnit == LengthUnitOption.Inches);
    }

    /// <summary>Separación libre mínima entre caras de barras longitudinales adyacentes (mm, sin signo).</summary>
    private double ClearBarSpacing() => Math.Max(0, MinClearBarSpacing());

    /// <summary>Mínima separación libre entre caras de barras longitudinales adyacentes; negativa si se solapan.</summary>
    private double MinClearBarSpacing()
    {
        // Every pair of bars is checked: clear = centre distance − half the sum of the two
        // diameters. For 16 mm bars 92 mm apart that is 92 − 16 = 76 mm. It returns 0 when there
        // are fewer than two bars, including the empty list from a section that is too small.
        var bars = GetBars();
        if (bars.Count < 2) return 0;
        var min = double.MaxValue;
        for (var i = 0; i < bars.Count; i++)
        {
            for (var j = i + 1; j < bars.Count; j++)
            {
                var dist = (bars[i].Position - bars[j].Position).Length;
                var clear = dist - (bars[i].Diameter + bars[j].Diameter) / 2;
                if (clear < min) min = clear;
            }
        }
        return min;
    }

    private string DescribeBarEnd(BeamBarEndResult result, string face)
    {
        // A zero or negative extension means the bars stop at the face cover.
        if (result.Extension <= 0)
            return "Las barras terminan al recubrimiento de la cara.";

        var text = "Las barras penetran " + FormatLengthWithUnit(result.Extension) + " más allá de " + face;
        // A positive hook tail adds the 90° hook text and notes that side bars stay straight.
        return result.HookTail > 0
            ? text + " y terminan en gancho a 90° con cola de " + FormatLengthWithUnit(result.HookTail) +
              " (las de piel, rectas)."
            : text + ".";
    }

    private string DescribeManual(BeamBarEndModeOption mode, BeamBarEndResult result)
    {
        // Only the manual 90° hook mode shows the calculation's explanation; other manual modes
        // show the mode's own description.
        if (mode.Mode != BeamBarEndMode.ManualHook90)
            return mode.Description;
        return result.Explanation;
    }

    /// <summary>Texto abreviado de la longitud extra de un extremo, para el mensaje final.</summary>
    private string ShortBarEnd(BeamBarEndModeOption mode, BeamBarEndResult result)
    {
        // Reads "none" for no extension; otherwise the extension, an optional 90° hook tail and
        // the mode name.
        if (result.Extension <= 0)
            return "ninguna";

        var tail = result.HookTail > 0 ? " + gancho 90° de " + FormatLengthWithUnit(result.HookTail) : string.Empty;
        return $"{FormatLengthWithUnit(result.Extension)}{tail} ({mode.Name})";
    }

    private static StressUnitOption LoadStressUnit()
    {
        var key = UserSettings.Get("esfuerzo");
        // Unknown or missing keys fall back to kgf/cm².
        return StressUnitOption.All.FirstOrDefault(u => u.Key == key) ?? StressUnitOption.KgCm2;
    }

    private void ResetBarEnds()
    {
        StartEndMode = BeamBarEndModeOption.All[0];
        EndEndMode = BeamBarEndModeOption.All[0];
        ManualStartExtension = 600;
        ManualEndExtension = 600;
        // Passing 0 for f'c when it came from the model makes SetMaterials keep it, while fy
        // always returns to 420 MPa.
        SetMaterials(_concreteFromModel ? 0 : 21, 420);
    }

    private void RaiseBarEndTexts()
    {
        // These texts depend on the end modes, the diameters, the materials and the unit, so
        // RaisePreviewChanged raises them on every refresh.
        OnPropertyChanged(nameof(StartExtensionText));
        OnPropertyChanged(nameof(EndExtensionText));
        OnPropertyChanged(nameof(StartExplanation));
        OnPropertyChanged(nameof(EndExplanation));
    }

    // --- última configuración de la viga ---
    private static string LastConfigurationPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArmadoEstructural2025", "ultima-configuracion-viga.json");

    /// <summary>Guarda la configuración actual, para restaurarla con TryRestoreLastConfiguration.</summary>
    public void SaveAsLastConfiguration()
    {
        // Bar types are saved by Revit name and by diameter so a later restore can match them in
        // another model. Interior shapes are saved by kind, either as bar indices or as vertex
        // coordinates in mm.
        try
        {
            var config = new SavedBeamConfiguration
            {
                Cover = Cover,
                TopBarName = SelectedTopBarType?.RevitName,
                TopBarDiameter = TopBarDiameter,
                TopBarCount = TopBarCount,
                BottomBarName = SelectedBottomBarType?.RevitName,
                BottomBarDiameter = BottomBarDiameter,
                BottomBarCount = BottomBarCount,
                SideBarName = SelectedSideBarType?.RevitName,
                SideBarDiameter = SideBarDiameter,
                SideBarsPerFace = SideBarsPerFace,
                StirrupBarName = SelectedStirrupType?.RevitName,
                StirrupDiameter = StirrupDiameter,
                HookAngle = HookAngle,
                HookLength = HookLength,
                Criterion = SelectedCriterion?.Key,
                ManualConfinedLength = ManualConfinedLength,
                ManualConfinedSpacing = ManualConfinedSpacing,
                ManualCentralSpacing = ManualCentralSpacing,
                FirstStirrupOffset = FirstStirrupOffset,
                ConcreteStrength = ConcreteStrength,
                SteelYield = SteelYield,
                StartEndMode = StartEndMode.Key,
                EndEndMode = EndEndMode.Key,
                ManualStartExtension = ManualStartExtension,
                ManualEndExtension = ManualEndExtension,
                PlacementMode = IsSketchMode ? "sketch" : "two-points",
                SketchTool = IsTieTool ? "tie" : "closed",
                Shapes = InteriorStirrups.Select(SavedBeamShape.From).ToList(),
            };

            // The per-user application data folder may not exist yet, so it is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(LastConfigurationPath));
            File.WriteAllText(LastConfigurationPath,
                System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // La configuración es una conveniencia: si no se puede guardar, se ignora en silencio.
        }
    }

    /// <summary>Restaura la última configuración guardada, si hay alguna.</summary>
    public bool TryRestoreLastConfiguration()
    {
        // Returns false when there is no file, the file cannot be read or parsed, or the JSON is
        // null; in those cases the current state is left untouched.
        SavedBeamConfiguration config;
        try
        {
            if (!File.Exists(LastConfigurationPath)) return false;
            config = System.Text.Json.JsonSerializer.Deserialize<SavedBeamConfiguration>(File.ReadAllText(LastConfigurationPath));
            if (config == null) return false;
        }
        catch (Exception)
        {
            return false;
        }

        // Missing JSON numbers read as 0, so each field is applied only when it is in range;
        // otherwise the current value is kept.
        var notes = new List<string>();
        if (config.Cover > 0)
            Cover = config.Cover;
        // FindBarType returning null keeps the current selection, and a note is added when a named
        // type was not found.
        SelectedTopBarType = FindBarType(config.TopBarName, config.TopBarDiameter, notes, "superior") ?? SelectedTopBarType;
        SelectedBottomBarType = FindBarType(config.BottomBarName, config.BottomBarDiameter, notes, "inferior") ?? SelectedBottomBarType;
        SelectedSideBarType = FindBarType(config.SideBarName, config.SideBarDiameter, notes, "de piel") ?? SelectedSideBarType;
        SelectedStirrupType = FindBarType(config.StirrupBarName, config.StirrupDiameter, notes, "de estribo") ?? SelectedStirrupType;
        // Counts are applied after the bar types. Any bar-defined shapes dropped by
        // OnBarLayoutChanged are replaced later by RestoreShapes.
        if (config.TopBarCount >= 2) TopBarCount = config.TopBarCount;
        if (config.BottomBarCount >= 2) BottomBarCount = config.BottomBarCount;
        if (config.SideBarsPerFace >= 0) SideBarsPerFace = config.SideBarsPerFace;
        // Hooks are matched by angle, so an angle not in HookTypes keeps the current hook.
        SelectedHookType = HookTypes.FirstOrDefault(h => h.Angle == config.HookAngle) ?? SelectedHookType;
        if (config.HookLength >= 0) HookLength = config.HookLength;
        SelectedCriterion = Criteria.FirstOrDefault(c => c.Key == config.Criterion) ?? SelectedCriterion;
        if (config.ManualConfinedLength >= 0) ManualConfinedLength = config.ManualConfinedLength;
        if (config.ManualConfinedSpacing > 0) ManualConfinedSpacing = config.ManualConfinedSpacing;
        if (config.ManualCentralSpacing > 0) ManualCentralSpacing = config.ManualCentralSpacing;
        if (config.FirstStirrupOffset >= 0) FirstStirrupOffset = config.FirstStirrupOffset;
        // Non-positive saved strengths are ignored, and an f'c read from the model is kept.
        SetMaterials(config.ConcreteStrength, config.SteelYield);
        StartEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.StartEndMode) ?? StartEndMode;
        EndEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.EndEndMode) ?? EndEndMode;
        if (config.ManualStartExtension > 0) ManualStartExtension = config.ManualStartExtension;
        if (config.ManualEndExtension > 0) ManualEndExtension = config.ManualEndExtension;
        // Any placement value other than "sketch" selects two-points mode, and any tool value
        // other than "tie" selects the closed stirrup tool.
        SetPlacementMode(config.PlacementMode == "sketch" ? PlacementMode.Sketch : PlacementMode.TwoPoints);
        SetSketchTool(config.SketchTool == "tie" ? SketchTool.Tie : SketchTool.ClosedStirrup);
        // Shapes are restored last, so their bar indices are checked against the layout that was
        // just restored.
        var dropped = RestoreShapes(config.Shapes ?? new List<SavedBeamShape>());
        if (dropped > 0)
            notes.Add($"{dropped} estribo(s)/grapa(s) no encajaban en esta sección y se descartaron");

        // Display texts are raised once at the end because the section, cover and lengths may all
        // have changed.
        RefreshDisplayTexts();
        StatusText = "Se cargó tu última configuración de armado de vigas" +
                     (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")." : ".");
        return true;
    }

    /// <summary>
    /// Busca el tipo de barra guardado por su nombre y, si no existe, el de diámetro más parecido
    /// (hasta 0,6 mm de diferencia). Anota en <paramref name="notes"/> los tipos que no se encontraron.
    /// </summary>
    private RebarOption FindBarType(string name, double diameter, List<string> notes, string role)
    {
        // An exact Revit name match wins. Otherwise the closest diameter within 0.6 mm is taken,
        // so a saved 15.9 mm finds a 16 mm type but 15 mm does not.
        var byName = BarTypes.FirstOrDefault(t => t.RevitName == name);
        if (byName != null)
            return byName;

        var byDiameter = BarTypes
            .Where(t => Math.Abs(t.Diameter - diameter) <= 0.6)
            .OrderBy(t => Math.Abs(t.Diameter - diameter))
            .FirstOrDefault();
        // A note is added only when nothing matched and a name was saved.
        if (byDiameter == null && !string.IsNullOrEmpty(name))
            notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
        return byDiameter;
    }

    /// <summary>Añade las formas interiores guardadas, descartando las no válidas. Devuelve cuántas descartó.</summary>
    private int RestoreShapes(List<SavedBeamShape> shapes)
    {
        // Existing shapes are cleared first, so the collection ends up holding only the restored
        // ones.
        InteriorStirrups.Clear();
        var bars = GetBarPositions();
        var dropped = 0;
        foreach (var saved in shapes)
        {
            if (saved.Kind == SavedBeamShape.TieKind || saved.Kind == SavedBeamShape.BarsKind)
            {
                var indices = saved.Bars ?? new List<int>();
                // Bar-defined shapes need at least two distinct indices inside the current layout;
                // anything else is counted as dropped.
                if (indices.Count >= 2 && indices.All(i => i >= 0 && i < bars.Count) && indices.Distinct().Count() == indices.Count)
                    InteriorStirrups.Add(new StirrupShape(indices, saved.Kind == SavedBeamShape.TieKind));
                else dropped++;
                continue;
            }

            // Any kind other than the three known strings is dropped.
            if (saved.Kind != SavedBeamShape.FreeKind)
            {
                dropped++;
                continue;
            }

            // Forma libre: los vértices vuelven ajustados a la zona útil de esta sección.
            var vertices = (saved.Vertices ?? new List<double[]>())
                .Where(v => v != null && v.Length == 2)
                .Select(v => ClampToStirrupZone(new Point(v[0], v[1]))).ToList();
            // Free shapes keep only entries that are [x, y] pairs, clamp them into this section,
            // and then need at least three vertices with an area of at least MinStirrupArea.
            if (vertices.Count >= 3 && Math.Abs(PolygonArea(vertices)) >= MinStirrupArea)
                InteriorStirrups.Add(StirrupShape.FromSketch(vertices));
            else
                dropped++;
        }

        return dropped;
    }

    /// <summary>
    /// Shape of the JSON file; property names are the JSON keys, and missing keys read back as 0,
    /// null or false.
    /// </summary>
    private sealed class SavedBeamConfiguration
    {
        /// <summary>
        /// Written on every save but not read by TryRestoreLastConfiguration.
        /// </summary>
        public int Version { get; set; } = 1;

        public double Cover { get; set; }
        public string TopBarName { get; set; }
        public double TopBarDiameter { get; set; }
        public int TopBarCount { get; set; }
        public string BottomBarName { get; set; }
        public double BottomBarDiameter { get; set; }
        public int BottomBarCount { get; set; }
        public string SideBarName { get; set; }
        public double SideBarDiameter { get; set; }
        public int SideBarsPerFace { get; set; }
        public string StirrupBarName { get; set; }
        public double StirrupDiameter { get; set; }
        public int HookAngle { get; set; }
        public double HookLength { get; set; }
        public string Criterion { get; set; }
        public double ManualConfinedLength { get; set; }
        public double ManualConfinedSpacing { get; set; }
        public double ManualCentralSpacing { get; set; }
        public double FirstStirrupOffset { get; set; }
        public double ConcreteStrength { get; set; }
        public double SteelYield { get; set; }
        public string StartEndMode { get; set; }
        public string EndEndMode { get; set; }
        public double ManualStartExtension { get; set; }
        public double ManualEndExtension { get; set; }
        public string PlacementMode { get; set; }
        public string SketchTool { get; set; }
        public List<SavedBeamShape> Shapes { get; set; }

        /// <summary>
        /// A public parameterless constructor lets System.Text.Json create the object when reading.
        /// </summary>
        public SavedBeamConfiguration() { }
    }

    /// <summary>
    /// One saved interior shape: Kind decides whether Bars or Vertices is filled.
    /// </summary>
    private sealed class SavedBeamShape
    {
        /// <summary>
        /// These strings are written to the file and compared on restore, so changing them would
        /// make older files drop their shapes.
        /// </summary>
        public const string FreeKind = "libre";
        public const string TieKind = "grapa";
        public const string BarsKind = "barras";

        public string Kind { get; set; }

        /// <summary>Solo para grapas y estribos definidos por barras.</summary>
        public List<int> Bars { get; set; }

        /// <summary>Solo para formas libres: vértices en mm y relativos a la sección.</summary>
        public List<double[]> Vertices { get; set; }

        /// <summary>
        /// Free shapes save their vertices as [x, y] arrays; every other shape saves its bar
        /// indices with a tie or bars kind.
        /// </summary>
        public static SavedBeamShape From(StirrupShape shape)
        {
            if (shape.IsFree)
                return new SavedBeamShape
                {
                    Kind = FreeKind,
                    Vertices = shape.Vertices.Select(p => new[] { p.X, p.Y }).ToList(),
                };

            return new SavedBeamShape
            {
                Kind = shape.IsTie ? TieKind : BarsKind,
                Bars = shape.BarIndices.ToList(),
            };
        }
    }
}
