/*
 * Holds the editable state of a column reinforcement design behind a WPF dialog. That state covers
 * the section size and levels, the longitudinal bar types per group and per bar, the stirrup
 * zoning, the hooks, interior stirrups and ties, and the extra length at the bar ends. Geometry is
 * computed on demand in millimetres, with the origin at the section centre, and bars are numbered
 * counter-clockwise; because of this, per-bar diameter overrides and bar-based shapes only make
 * sense for the current bar layout and are dropped when it changes. Most setters go through
 * SetAndRefresh or OnBarTypesChanged, which raise property notifications and the PreviewChanged
 * event so that the preview and the derived texts recompute. BuildPlan reads SelectedStirrupType
 * and every bar type without null checks, so it relies on the checks in Validate. The last
 * configuration is written to, and read back from, a JSON file chosen by section shape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// View model for one column section; a count of identical columns only changes texts here, and the
/// plan is built per call from the levels passed to BuildPlan.
/// </summary>
public class ColumnRebarViewModel : ObservableObject
{
    /// <summary>
    /// Smallest polygon area in mm² accepted for a sketched stirrup by AddFreeStirrup, RemoveVertex
    /// and RestoreShapes; SteelAreaText also divides by this value of 100 to turn mm² into cm².
    /// </summary>
    public const double MinStirrupArea = 100; // mm², área mínima de un estribo dibujado

    private LengthUnitOption _selectedUnit;
    private DiameterFormatOption _selectedDiameterFormat;
    private string _columnName;
    private double _width;
    private double _depth;
    private IReadOnlyList<LevelMark> _levels;
    private double _cover;
    private RebarOption _selectedBarType;
    private RebarOption _faceXBarType;
    private RebarOption _faceYBarType;
    private RebarOption _diameterToApply;
    private int _barsAlongX;
    private int _barsAlongY;
    private bool _isCircular;
    private RebarOption _selectedStirrupType;
    private ConfinementCriterionOption _selectedCriterion;
    private double _manualConfinedLength;
    private double _manualConfinedSpacing;
    private double _manualCentralSpacing;
    private double _jointDepth;
    private double _firstStirrupOffset;
    private PlacementMode _placementMode;
    private SketchTool _sketchTool;
    private HookOption _selectedHookType;
    private double _hookLength;
    /// <summary>
    /// Index of a story span, from level i to level i+1; it is not clamped when set, so readers
    /// either range-check it or clamp it to the available stories.
    /// </summary>
    private int _selectedStoryIndex;
    private string _statusText;

    // Número de barras de las columnas circulares
    private int _barsCircular = 8;
    /// <summary>
    /// Status message used by AddFreeStirrup and AddTie when they refuse to add shapes to a
    /// circular column.
    /// </summary>
    private const string CircularOnlyHoopText =
        "En columnas circulares solo se coloca el aro circular (sin estribos interiores ni grapas).";
    /// <summary>
    /// Loaded lazily from user settings by the SelectedStressUnit getter, so it stays null until
    /// that property is first read.
    /// </summary>
    private StressUnitOption _selectedStressUnit;
    // Si f'c proviene del material estructural de la columna en el modelo.
    private bool _concreteFromModel;
    // Diámetro por orden anti-horario empezando por la esquina inferior izquierda. Si falta
    // el índice, la barra usa el diámetro de su grupo (esquina o cara).
    private readonly Dictionary<int, RebarOption> _barOverrides = new();

    /// <summary>
    /// Order matters here: unit and diameter format come from saved settings, the bar list is built
    /// and labelled, and InteriorStirrups is created before LoadColumn clears it. Only after that
    /// does Reset assign defaults that need BarTypes, Criteria and HookTypes. A null or empty
    /// modelBarTypes falls back to generic diameters.
    /// </summary>
    public ColumnRebarViewModel(IEnumerable<RebarOption> modelBarTypes = null)
    {
        Units = LengthUnitOption.All;
        string savedUnit = UserSettings.Get("unidad");
        // If no saved key matches an available unit (first run or unknown key), millimetres are
        // used.
        _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;

        DiameterFormats = DiameterFormatOption.All;
        string savedFormat = UserSettings.Get("diametro");
        _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

        // Types with a non-positive diameter are dropped; the rest are sorted by diameter and then
        // by Revit name, and this order decides ties in ClosestBarType and the order of the option
        // lists.
        List<RebarOption> fromModel = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
            .Where(t => t.Diameter > 0)
            .OrderBy(t => t.Diameter)
            .ThenBy(t => t.RevitName)
            .ToList();
        BarTypesFromModel = fromModel.Count > 0;
        // Without model types, eight generic diameters in mm are offered so the dialog can still
        // be edited; Validate still refuses to build a plan while BarTypesFromModel is false.
        if (!BarTypesFromModel)
        {
            // El aviso visible se da al final del constructor, después de Reset().
            fromModel = new[] { 6, 8, 10, 12, 16, 20, 25, 32 }
                .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1L, 0))
                .ToList();
        }
        BarTypes = fromModel.AsReadOnly();
        // Stirrups choose from the very same list object, so relabelling in UpdateOptionLabels
        // affects both pickers at once.
        StirrupTypes = BarTypes;
        HookTypes = new[]
        {
            new HookOption("90° estándar", 90),
            new HookOption("135° sísmico", 135),
            new HookOption("180° estándar", 180)
        };
        // Labels must exist before anything displays an option; this relies on
        // _selectedDiameterFormat having been set above.
        UpdateOptionLabels();
        Criteria = ConfinementCriterionOption.All;
        InteriorStirrups = new ObservableCollection<StirrupShape>();
        // Every add, remove, replace or clear on the collection then refreshes
        // InteriorStirrupsText and raises the preview, so the shape methods below don't have to.
        InteriorStirrups.CollectionChanged += InteriorStirrups_CollectionChanged;
        // Default 400 × 400 mm section with four levels 3000 mm apart, which gives three stories
        // of 3000 mm, so the dialog can preview something before a real column is loaded.
        LoadColumn("Sin columna", 400, 400, new[]
        {
            new LevelMark("Nivel 1", 0),
            new LevelMark("Nivel 2", 3000),
            new LevelMark("Nivel 3", 6000),
            new LevelMark("Nivel 4", 9000)
        });
        // Reset sets its own status text, so the warning about generic types has to be written
        // after it to stay visible.
        Reset();
        if (!BarTypesFromModel)
        {
            StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
        }
    }

    /// <summary>Se dispara cuando cambia algo que afecta a la vista previa o a la estimación.</summary>
    public event EventHandler PreviewChanged;

    // ---- Unidades y formato del diámetro ----
    public IReadOnlyList<LengthUnitOption> Units { get; }

    /// <summary>
    /// Lengths are always stored in mm; changing the unit only changes how they are shown and
    /// parsed, so all length texts are re-notified. The unit also affects the stirrup rounding
    /// step, the snap grid and bar end calculations through the inch flag.
    /// </summary>
    public LengthUnitOption SelectedUnit
    {
        get => _selectedUnit;
        set
        {
            // A null value is ignored, and nothing is saved or refreshed when SetField reports the
            // same unit.
            if (value == null || !SetField(ref _selectedUnit, value))
            {
                return;
            }
            // Persisted under a settings key so the next session opens with the same unit.
            UserSettings.Set("unidad", value.Key);
            RefreshDisplayTexts();
            RaisePreviewChanged();
        }
    }

    public IReadOnlyList<DiameterFormatOption> DiameterFormats { get; }

    /// <summary>
    /// Changing the format rewrites the Label of every shared RebarOption in place and then
    /// notifies every text that shows bar labels.
    /// </summary>
    public DiameterFormatOption SelectedDiameterFormat
    {
        get => _selectedDiameterFormat;
        set
        {
            if (value == null || !SetField(ref _selectedDiameterFormat, value))
            {
                return;
            }
            UserSettings.Set("diametro", value.Key);
            UpdateOptionLabels();
            OnBarTypesChanged();
        }
    }

    public string UnitSymbol => SelectedUnit.Symbol;

    /// <summary>Valor de una medida (en mm) en la unidad elegida.</summary>
    public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);

    public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

    /// <summary>
    /// The sign is chosen with a 1e-6 mm tolerance and the magnitude is formatted separately; for
    /// example, -3000 becomes "-" followed by the formatted 3000 and the unit symbol, while 0 gets
    /// "±".
    /// </summary>
    public string FormatElevation(double mm) =>
        (mm > 1e-6 ? "+" : mm < -1e-6 ? "-" : "±") + SelectedUnit.FormatLength(Math.Abs(mm)) + " " + SelectedUnit.Symbol;

    // ---- Columna y niveles ----
    public string ColumnName
    {
        get => _columnName;
        private set => SetField(ref _columnName, value);
    }

    private int _columnCount = 1;
    /// <summary>
    /// Number of identical columns to reinforce; here it only feeds ColumnCountText and
    /// BuildSummary.
    /// </summary>
    public int ColumnCount
    {
        get => _columnCount;
        set
        {
            // The value is clamped before comparing, so setting 0 or a negative number when the
            // count is already 1 raises nothing.
            if (SetField(ref _columnCount, Math.Max(1, value)))
            {
                OnPropertyChanged(nameof(ColumnCountText));
            }
        }
    }

    public string ColumnCountText => ColumnCount == 1
        ? "Se armará 1 columna."
        : $"Se armarán {ColumnCount} columnas de la misma sección. La vista previa muestra la primera; "
          + "cada columna usa sus propios niveles.";

    /// <summary>
    /// Section width in mm; for a circular column it is the diameter.
    /// </summary>
    public double Width => _width;

    public double Depth => _depth;

    /// <summary>
    /// El aro perimetral, la distribución de barras y los estribos interiores solo aplican a
    /// columnas rectangulares: las circulares se definen por su diámetro y su número de barras
    /// y se arman con aros circulares.
    /// </summary>
    public bool IsCircular => _isCircular;

    public bool IsRectangular => !_isCircular;

    public IReadOnlyList<LevelMark> Levels => _levels;

    /// <summary>
    /// Number of spans between consecutive sorted levels: four levels give 3 stories, and zero or
    /// one level gives 0.
    /// </summary>
    public int StoryCount => Math.Max(0, _levels.Count - 1);

    /// <summary>
    /// Top level minus bottom level; with the default levels at 0 and 9000 this is 9000 mm, and it
    /// is 0 with fewer than two levels.
    /// </summary>
    public double TotalHeight => _levels.Count >= 2 ? _levels[^1].Elevation - _levels[0].Elevation : 0;

    public string ColumnSectionText => IsCircular
        ? $"Ø {FormatLength(Width)} {UnitSymbol} (circular)"
        : $"{FormatLength(Width)} × {FormatLength(Depth)} {UnitSymbol}";

    public string ColumnHeightText => FormatLengthWithUnit(TotalHeight);

    /// <summary>
    /// Builds a new list on each read; each row is named after the lower level of the span.
    /// </summary>
    public IReadOnlyList<StoryRow> StoryRows => Enumerable.Range(0, StoryCount)
        .Select(i => new StoryRow(_levels[i].Name, FormatLengthWithUnit(GetStoryHeight(i)))).ToList();

    /// <summary>
    /// No range check: index must be between 0 and StoryCount − 1; for example, index 0 with levels
    /// at 0 and 3000 gives 3000.
    /// </summary>
    public double GetStoryHeight(int index) => _levels[index + 1].Elevation - _levels[index].Elevation;

    /// <summary>
    /// Not clamped; SelectedStoryName shows a dash when out of range, and AppliedZoneText and
    /// CalculationText clamp it.
    /// </summary>
    public int SelectedStoryIndex
    {
        get => _selectedStoryIndex;
        set
        {
            if (SetAndRefresh(ref _selectedStoryIndex, value))
            {
                OnPropertyChanged(nameof(SelectedStoryName));
            }
        }
    }

    public string SelectedStoryName
    {
        get
        {
            if (SelectedStoryIndex < 0 || SelectedStoryIndex >= StoryCount)
            {
                return "—";
            }
            return _levels[SelectedStoryIndex].Name;
        }
    }

    /// <summary>Sustituye la columna y los niveles (seleccionada en Revit o el diálogo de prueba).</summary>
    public void LoadColumn(
        string name,
        double widthMm,
        double depthMm,
        IEnumerable<LevelMark> levels,
        bool circular = false)
    {
        // Levels are sorted by Elevation so that story i always runs upward; a null sequence
        // leaves no levels, which makes StoryCount 0 and makes Validate fail.
        var levelList = (levels ?? Enumerable.Empty<LevelMark>()).OrderBy(l => l.Elevation).ToList();
        ColumnName = name;
        _width = widthMm;
        // For a circular column the depth is set equal to the diameter, so rectangle-based code
        // (ClampToStirrupZone, the ACI zoning inputs) sees a square whose side is the diameter.
        _depth = circular ? widthMm : depthMm; // Ø del círculo = lado de la sección
        _isCircular = circular;
        _levels = levelList.AsReadOnly();
        // Written directly rather than through the property so that no intermediate preview runs
        // with a stale index; the notification is sent below.
        _selectedStoryIndex = 0;
        // Los estribos y distribuciones dependen de la sección: se descartan al cargar.
        InteriorStirrups.Clear();
        _barOverrides.Clear();
        // Sketch mode makes no sense without interior shapes, so a circular column forces the
        // two-point mode.
        if (circular)
        {
            // El aro circular es automático por cada estribo: se vuelve al modo de dos puntos.
            SetPlacementMode(PlacementMode.TwoPoints);
        }
        OnPropertyChanged(nameof(IsCircular));
        OnPropertyChanged(nameof(IsRectangular));
        OnPropertyChanged(nameof(TotalBars));
        OnPropertyChanged(nameof(ModeHint));
        // TotalBars and bar grouping differ between shapes, so every text that depends on bar
        // types is refreshed.
        OnBarTypesChanged();
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Depth));
        OnPropertyChanged(nameof(Levels));
        OnPropertyChanged(nameof(StoryCount));
        OnPropertyChanged(nameof(SelectedStoryIndex));
        OnPropertyChanged(nameof(SelectedStoryName));
        RefreshDisplayTexts();
        RaisePreviewChanged();
    }

    // ---- Parámetros del armado ----
    public double Cover
    {
        get => _cover;
        // Private setter; the UI writes CoverText, which parses in the selected unit.
        private set => SetAndRefresh(ref _cover, value);
    }

    public string CoverText
    {
        get => FormatLength(Cover);
        // Invalid text leaves Cover unchanged and only sets a status message; no lower bound is
        // applied here, because Validate rejects a cover of 0 or less.
        set => ParseLength(value, mm => Cover = mm, "recubrimiento");
    }

    public IReadOnlyList<RebarOption> BarTypes { get; }

    /// <summary>Indica si los tipos de barra provienen de RebarBarType del modelo (y no de la lista genérica).</summary>
    public bool BarTypesFromModel { get; }

    public string BarTypesSourceText => BarTypesFromModel
        ? $"Se muestran los {BarTypes.Count} tipos de barra del modelo abierto. "
          + "Las cantidades incluyen las barras de esquina."
        : "El modelo no tiene tipos de barra (RebarBarType): se muestran diámetros genéricos. "
          + "Carga los tipos de barra en Revit para usar los del proyecto.";

    /// <summary>
    /// Type used by every corner bar, and by all bars of a circular column; a null value is
    /// ignored.
    /// </summary>
    public RebarOption SelectedBarType
    {
        get => _selectedBarType;
        set
        {
            if (value != null && SetField(ref _selectedBarType, value))
            {
                OnBarTypesChanged();
            }
        }
    }

    /// <summary>Barras de la cara paralela al eje X (arriba y abajo).</summary>
    public RebarOption FaceXBarType
    {
        get => _faceXBarType;
        set
        {
            // Changing a face type does not clear per-bar overrides; only bars without an override
            // follow it.
            if (value != null && SetField(ref _faceXBarType, value))
            {
                OnBarTypesChanged();
            }
        }
    }

    /// <summary>Barras de la cara paralela al eje Y (izquierda y derecha).</summary>
    public RebarOption FaceYBarType
    {
        get => _faceYBarType;
        set
        {
            if (value != null && SetField(ref _faceYBarType, value))
            {
                OnBarTypesChanged();
            }
        }
    }

    /// <summary>
    /// With exactly two bars per face, both are corners and the face type is not used by any bar.
    /// </summary>
    public bool HasFaceXIntermediates => BarsAlongX > 2;

    public bool HasFaceYIntermediates => BarsAlongY > 2;

    /// <summary>Tipo de barra que se aplica al hacer clic en una barra de la sección.</summary>
    public RebarOption DiameterToApply
    {
        get => _diameterToApply;
        set
        {
            if (value != null)
            {
                // Only stored: nothing changes until ApplyDiameter is called on a bar, so no
                // preview is raised.
                SetField(ref _diameterToApply, value);
            }
        }
    }

    public int OverrideCount => _barOverrides.Count;

    public string OverridesShortText => _barOverrides.Count == 0
        ? "Ninguna barra con diámetro individual."
        : $"{_barOverrides.Count} barra(s) con diámetro individual.";

    /// <summary>
    /// Overrides are listed by index and numbered from 1 for display; for example, keys {3, 0} read
    /// "#1 …, #4 …".
    /// </summary>
    public string OverridesText => _barOverrides.Count == 0
        ? "Ninguna barra con diámetro individual."
        : $"{_barOverrides.Count} barra(s) con diámetro individual: " +
          string.Join(", ", _barOverrides.Keys.OrderBy(i => i).Select(i => $"#{i + 1} {_barOverrides[i].Label}"));

    /// <summary>Grupo estructural de la barra (índice en el ciclo anti-horario).</summary>
    public BarGroup GroupOf(int index)
    {
        // Circular bars all fall in the Corner group, so they take SelectedBarType unless
        // overridden.
        if (IsCircular)
        {
            return BarGroup.Corner; // todas las barras de una columna circular son «de esquina»
        }
        // Counts are clamped to 2, the same as in TotalBars and GetBarPositions, so the indices
        // stay consistent with the positions.
        int nx = Math.Max(2, BarsAlongX);
        int ny = Math.Max(2, BarsAlongY);
        // Corner indices in the counter-clockwise numbering are bottom-left 0, bottom-right nx−1,
        // top-right nx+ny−2 and top-left 2nx+ny−3; with nx = ny = 3 that is 0, 2, 4 and 6 of the 8
        // bars.
        if (index == 0 || index == nx - 1 || index == nx + ny - 2 || index == 2 * nx + ny - 3)
        {
            return BarGroup.Corner;
        }
        // With nx = ny = 3, bar 1 is on the bottom face and bar 5 on the top face (FaceX), while
        // bars 3 and 7 are on the sides (FaceY). The index is not checked against TotalBars.
        bool front = index < nx;                              // ~bottom face (y ≈ −h/2)
        bool back = index > nx + ny - 2 && index < 2 * nx + ny - 3; // ~top face (y ≈ +h/2)
        return front || back ? BarGroup.FaceX : BarGroup.FaceY;
    }

    /// <summary>
    /// FaceX bars are on the faces parallel to X (bottom and top), corners use the corner type, and
    /// everything else is FaceY.
    /// </summary>
    public RebarOption GroupBarType(BarGroup group) => group switch
    {
        BarGroup.FaceX => FaceXBarType,
        BarGroup.Corner => SelectedBarType,
        _ => FaceYBarType,
    };

    /// <summary>Tipo de barra asignado <b>de verdad</b> (individual o, si no, el de su grupo).</summary>
    public RebarOption BarTypeAt(int index) => _barOverrides.TryGetValue(index, out RebarOption option)
        ? option
        : GroupBarType(GroupOf(index));

    /// <summary>
    /// If the resolved type is null, 16 mm is assumed, so the geometry can still be computed.
    /// </summary>
    public double BarDiameterAt(int index) => BarTypeAt(index)?.Diameter ?? 16;

    public bool HasOverride(int index) => _barOverrides.ContainsKey(index);

    /// <summary>
    /// One entry per bar in index order; used for validation, for the plan and for the per-type
    /// summaries.
    /// </summary>
    public List<RebarOption> GetBarTypesInOrder() =>
        Enumerable.Range(0, TotalBars).Select(BarTypeAt).ToList();

    /// <summary>Menor diámetro de la sección.</summary>
    public double MinLongitudinalDiameter => Enumerable.Range(0, TotalBars).Select(BarDiameterAt).DefaultIfEmpty(16).Min();

    /// <summary>Mayor diámetro de la sección (manda sobre la distancia libre).</summary>
    public double MaxLongitudinalDiameter => Enumerable.Range(0, TotalBars).Select(BarDiameterAt).DefaultIfEmpty(16).Max();

    /// <summary>Tipos distintos, de mayor a menor diámetro (para el texto descriptivo).</summary>
    public List<RebarOption> DistinctBarTypes() => GetBarTypesInOrder()
        .Where(t => t != null).Distinct().OrderByDescending(t => t.Diameter).ToList();

    /// <summary>
    /// Grouped by option reference and listed from largest diameter down, for example "4 Ø16 + 4
    /// Ø12", using whatever Label the options currently carry.
    /// </summary>
    public string BarMixText =>
        string.Join(" + ", GetBarTypesInOrder().Where(t => t != null).GroupBy(t => t)
            .OrderByDescending(g => g.Key.Diameter).Select(g => $"{g.Count()} {g.Key.Label}"));

    public string SteelAreaText
    {
        get
        {
            // Sum of the circle areas of all bars, each with its own diameter.
            double steel = Enumerable.Range(0, TotalBars)
                .Sum(i => Math.PI * Math.Pow(BarDiameterAt(i), 2.0) / 4.0);
            // Gross area: a circle for circular columns, width × depth otherwise; the ratio is
            // left out when this is 0.
            double gross = IsCircular ? Math.PI * Width * Width / 4.0 : Width * Depth;
            string rho = gross > 0
                ? $" · ρ = {steel / gross * 100:0.00} %"
                : string.Empty;
            // Dividing by 100 turns mm² into cm²; for example, eight Ø16 bars give 1608.5 mm²,
            // shown as 16.08 cm², and on a 400 × 400 section ρ = 1.01 %.
            return $"As = {steel / MinStirrupArea:0.00} cm²{rho}";
        }
    }

    /// <summary>
    /// Applies the chosen type to one bar. Choosing the exact option object of the bar's group
    /// removes the override instead of storing it; a different option with the same diameter is
    /// still stored as an override.
    /// </summary>
    public void ApplyDiameter(int index)
    {
        if (index < 0 || index >= TotalBars || DiameterToApply == null)
        {
            return;
        }
        if (ReferenceEquals(DiameterToApply, GroupBarType(GroupOf(index))))
        {
            _barOverrides.Remove(index); // vuelve al diámetro de su grupo
        }
        else
        {
            _barOverrides[index] = DiameterToApply;
        }
        StatusText = $"Barra #{index + 1}: {DiameterToApply.Label}.";
        OnBarTypesChanged();
    }

    /// <summary>
    /// Does nothing, and sets no status, when the bar has no override.
    /// </summary>
    public void ClearDiameterOverride(int index)
    {
        if (!_barOverrides.Remove(index))
        {
            return;
        }
        StatusText = $"Barra #{index + 1}: vuelve al diámetro de su grupo ({GroupBarType(GroupOf(index))?.Label}).";
        OnBarTypesChanged();
    }

    public void ClearAllDiameterOverrides()
    {
        if (_barOverrides.Count == 0)
        {
            return;
        }
        _barOverrides.Clear();
        StatusText = "Todas las barras vuelven al diámetro de su grupo.";
        OnBarTypesChanged();
    }

    // Setter silencioso para restaurar la última configuración (no marca texto de estado).
    private void SetOverride(int index, RebarOption option)
    {
        // Silently ignores indices outside the current layout and null types (FindBarType returns
        // null when nothing matches), so restored overrides must be applied after the bar counts.
        if (index >= 0 && index < TotalBars && option != null)
        {
            _barOverrides[index] = option;
        }
    }

    /// <summary>
    /// Bar positions depend on each bar's diameter, so besides the texts the preview must also be
    /// redrawn.
    /// </summary>
    private void OnBarTypesChanged()
    {
        OnPropertyChanged(nameof(BarMixText));
        OnPropertyChanged(nameof(SteelAreaText));
        OnPropertyChanged(nameof(OverrideCount));
        OnPropertyChanged(nameof(OverridesText));
        OnPropertyChanged(nameof(OverridesShortText));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Not clamped here: readers treat values below 2 as 2, and Validate rejects them. Any real
    /// change clears the per-bar overrides and the bar-based shapes through OnBarLayoutChanged.
    /// </summary>
    public int BarsAlongX
    {
        get => _barsAlongX;
        set
        {
            if (SetAndRefresh(ref _barsAlongX, value))
            {
                OnBarLayoutChanged();
            }
        }
    }

    public int BarsAlongY
    {
        get => _barsAlongY;
        set
        {
            if (SetAndRefresh(ref _barsAlongY, value))
            {
                OnBarLayoutChanged();
            }
        }
    }

    /// <summary>Número de barras longitudinales de una columna circular (mínimo 4, ACI 318 §10.7.3.1).</summary>
    public int BarsCircular
    {
        get => _barsCircular;
        set
        {
            // Values below 4 are accepted here; TotalBars treats them as 4 and Validate rejects
            // them.
            if (SetAndRefresh(ref _barsCircular, value))
            {
                OnBarLayoutChanged();
            }
        }
    }

    /// <summary>
    /// Rectangular: four corners plus the intermediate bars of each face; 3 × 3 gives 2·3 + 2·3 − 4
    /// = 8, and 4 × 2 gives 8 + 4 − 4 = 8. Circular: at least 4.
    /// </summary>
    public int TotalBars => IsCircular
        ? Math.Max(4, BarsCircular)
        : 2 * Math.Max(2, BarsAlongX) + 2 * Math.Max(2, BarsAlongY) - 4;

    /// <summary>
    /// Circular: half the bars plus one, at least 2, so 8 bars give 5. Rectangular: the number of
    /// bars along X, at least 2.
    /// </summary>
    public int ElevationBarCount => IsCircular
        ? Math.Max(2, TotalBars / 2 + 1)
        : Math.Max(2, BarsAlongX);

    public IReadOnlyList<RebarOption> StirrupTypes { get; }

    public RebarOption SelectedStirrupType
    {
        get => _selectedStirrupType;
        set
        {
            if (SetAndRefresh(ref _selectedStirrupType, value))
            {
                OnPropertyChanged(nameof(StirrupDiameter));
            }
        }
    }

    /// <summary>
    /// 8 mm is assumed when no stirrup type is selected.
    /// </summary>
    public double StirrupDiameter => SelectedStirrupType?.Diameter ?? 8;

    /// <summary>Radio de doblado de la grapa medido al eje de la barra: radio interior de doblado + radio de la barra.</summary>
    public double TieBendRadius
    {
        // Diámetro de doblado: el del tipo de barra o, si no lo define, 4·db (db ≤ 16 mm) o 6·db.
        get
        {
            // Uses the type's own bend diameter when it defines one; otherwise 4·db up to 16 mm or
            // 6·db above. For db = 8 with no bend diameter this is 32/2 + 4 = 20 mm; for db = 20
            // it is 120/2 + 10 = 70 mm.
            double db = StirrupDiameter;
            return (SelectedStirrupType != null && SelectedStirrupType.BendDiameter > 0
                ? SelectedStirrupType.BendDiameter
                : (db <= 16 ? 4 : 6) * db) / 2 + db / 2;
        }
    }

    public IReadOnlyList<ConfinementCriterionOption> Criteria { get; }

    /// <summary>
    /// A null value is ignored; switching to or from Manual changes which inputs GetZoneParameters
    /// uses.
    /// </summary>
    public ConfinementCriterionOption SelectedCriterion
    {
        get => _selectedCriterion;
        set
        {
            if (value != null && SetAndRefresh(ref _selectedCriterion, value))
            {
                OnPropertyChanged(nameof(IsManualCriterion));
            }
        }
    }

    /// <summary>
    /// False when no criterion is selected, thanks to the property pattern.
    /// </summary>
    public bool IsManualCriterion => SelectedCriterion is
    {
        Criterion: ConfinementCriterion.Manual
    };

    public double ManualConfinedLength
    {
        get => _manualConfinedLength;
        private set => SetAndRefresh(ref _manualConfinedLength, value);
    }

    public string ManualConfinedLengthText
    {
        get => FormatLength(ManualConfinedLength);
        // Negative lengths are clamped to 0; the spacings below are not clamped, because Validate
        // rejects non-positive spacings in manual mode.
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

    public double JointDepth
    {
        get => _jointDepth;
        private set => SetAndRefresh(ref _jointDepth, value);
    }

    public string JointDepthText
    {
        get => FormatLength(JointDepth);
        // Clamped to 0 or more; it is subtracted from each story height to get the clear height.
        set => ParseLength(value, mm => JointDepth = Math.Max(0, mm), "peralte del nudo");
    }

    public double FirstStirrupOffset
    {
        get => _firstStirrupOffset;
        private set => SetAndRefresh(ref _firstStirrupOffset, value);
    }

    public string FirstStirrupOffsetText
    {
        get => FormatLength(FirstStirrupOffset);
        set => ParseLength(value, mm => FirstStirrupOffset = Math.Max(0, mm), "primer estribo");
    }

    /// <summary>
    /// Defaults to true; it is passed to StirrupLayoutCalculator.Compute for every story.
    /// </summary>
    private bool _stirrupsInJoint = true;

    public bool StirrupsInJoint
    {
        get => _stirrupsInJoint;
        set => SetAndRefresh(ref _stirrupsInJoint, value);
    }

    /// <summary>Altura libre de un tramo: de una cara de nudo a la otra.</summary>
    public double GetClearHeight(double storyHeight) => storyHeight - JointDepth;

    /// <summary>
    /// In manual mode the entered values are returned as they are, with a rounding step that
    /// depends on the unit. Otherwise the calculation is delegated to the ACI routine using the
    /// section, clear height, smallest longitudinal diameter, stirrup diameter and hx. Because hx
    /// comes from ComputeHx, adding interior stirrups or ties can change the zone spacing.
    /// </summary>
    public ZoneParameters GetZoneParameters(double clearHeight)
    {
        if (IsManualCriterion)
        {
            return new ZoneParameters
            {
                ConfinedLength = ManualConfinedLength,
                ConfinedSpacing = ManualConfinedSpacing,
                CentralSpacing = ManualCentralSpacing,
                FirstOffset = FirstStirrupOffset,
                RoundingStep = StirrupLayoutCalculator.SpacingStep(SelectedUnit == LengthUnitOption.Inches),
                Explanation = "Valores definidos manualmente."
            };
        }
        return StirrupLayoutCalculator.Aci(
            SelectedCriterion.Criterion,
            Width,
            Depth,
            clearHeight,
            MinLongitudinalDiameter,
            StirrupDiameter,
            ComputeHx(),
            FirstStirrupOffset,
            SelectedUnit == LengthUnitOption.Inches);
    }

    public List<StirrupRun> GetStirrupRuns(double storyHeight)
    {
        // With a 3000 mm story and a 200 mm joint depth, the clear height is 2800 mm.
        double clearHeight = GetClearHeight(storyHeight);
        return StirrupLayoutCalculator.Compute(
            clearHeight, GetZoneParameters(clearHeight), JointDepth, StirrupsInJoint);
    }

    public List<StirrupRun> GetStirrupRunsForStory(int storyIndex)
    {
        // Out-of-range stories yield no runs; Validate treats an empty run list for any story as
        // an error.
        if (storyIndex < 0 || storyIndex >= StoryCount)
        {
            return new List<StirrupRun>();
        }
        return GetStirrupRuns(GetStoryHeight(storyIndex));
    }

    public string AppliedZoneText
    {
        get
        {
            // Clamping is done before the check below; with no stories the index ends up 0 but is
            // never used.
            int index = Math.Max(0, Math.Min(SelectedStoryIndex, StoryCount - 1));
            if (StoryCount == 0 || SelectedCriterion == null)
            {
                return "—";
            }
            double clearHeight = GetClearHeight(GetStoryHeight(index));
            ZoneParameters parameters = GetZoneParameters(clearHeight);
            // GetStirrupRuns recomputes the clear height and zone parameters internally, so they
            // match the values shown above.
            List<StirrupRun> runs = GetStirrupRuns(GetStoryHeight(index));
            // A run with a single stirrup has no spacing, so a dash is shown in its place.
            string runsText = runs.Count == 0
                ? "sin estribos (tramo demasiado bajo)"
                : string.Join(" + ", runs.Select(r =>
                    $"{r.Count}@{(r.Count > 1 ? FormatLength(r.Spacing) : "—")} ({r.Zone.ToLowerInvariant()})"));
            return $"Tramo {_levels[index].Name}: ln = {FormatLengthWithUnit(clearHeight)}{Environment.NewLine}"
                   + $"lo = {FormatLengthWithUnit(parameters.ConfinedLength)} · so = {FormatLengthWithUnit(parameters.ConfinedSpacing)} · "
                   + $"s = {FormatLengthWithUnit(parameters.CentralSpacing)}{Environment.NewLine}"
                   + $"Estribos: {runsText} ({runs.Sum(r => r.Count)} en total)";
        }
    }

    public string CalculationText
    {
        get
        {
            // Returns the explanation produced for the selected story, clamped the same way as
            // AppliedZoneText.
            if (StoryCount == 0 || SelectedCriterion == null)
            {
                return string.Empty;
            }
            int storyIndex = Math.Max(0, Math.Min(SelectedStoryIndex, StoryCount - 1));
            return GetZoneParameters(GetClearHeight(GetStoryHeight(storyIndex))).Explanation;
        }
    }

    /// <summary>
    /// hx: separación máxima entre barras longitudinales consecutivas soportadas con esquina
    /// de estribo (NSR-10 C.7.10.5.3).
    /// </summary>
    public double ComputeHx()
    {
        // Fewer than four positions, including the empty list returned when bars don't fit, give
        // hx = 0.
        List<Point> bars = GetBarPositions();
        if (bars.Count < 4)
        {
            return 0;
        }

        // Columna circular: hx = separación máxima entre barras longitudinales consecutivas
        // del círculo.
        if (IsCircular)
        {
            // Largest distance between neighbouring bars around the circle, including the pair
            // from the last bar back to the first; for 8 bars at radius r this is about 0.765·r.
            double maxCircular = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                maxCircular = Math.Max(maxCircular, (bars[(i + 1) % bars.Count] - bars[i]).Length);
            }
            return maxCircular;
        }

        // Barras sostenidas por algún vértice del estribo perimetral o de un estribo interior,
        // o por una grapa.
        var supported = new HashSet<int>();

        // A bar counts as held when some vertex of the outline lies within its wrap radius × √2 +
        // 2 mm. A corner bar sits exactly one wrap radius from the stirrup corner along each axis,
        // so their distance is wrap radius × √2; with Ø16 bars and an 8 mm stirrup that is 12 ×
        // 1.414 ≈ 16.97 mm, and 2 mm is added as margin.
        void Sustain(IReadOnlyList<Point> outline)
        {
            for (int i = 0; i < bars.Count; i++)
            {
                double reach = WrapRadius(i) * Math.Sqrt(2) + 2;
                if (outline.Any(v => (v - bars[i]).Length <= reach))
                {
                    supported.Add(i);
                }
            }
        }

        // The perimeter stirrup only has four vertices, so by itself it holds the four corner
        // bars; intermediate face bars need interior stirrups or ties.
        Sustain(GetPerimeterStirrup());
        foreach (StirrupShape shape in InteriorStirrups)
        {
            // Ties have only two outline points, so the bars they join are marked directly instead
            // of being checked by distance.
            if (shape.IsTie)
            {
                foreach (int index in shape.BarIndices)
                {
                    supported.Add(index);
                }
                continue;
            }
            Sustain(GetStirrupOutline(shape, bars));
        }

        // Indices are filtered against the current layout and sorted, so consecutive entries
        // follow the perimeter counter-clockwise.
        var sorted = supported.Where(b => b < bars.Count).OrderBy(b => b).ToList();
        if (sorted.Count < 2)
        {
            return 0;
        }
        double max = 0;
        // Includes the pair from the last held bar back to the first. With a 400 mm square, 40 mm
        // cover, an 8 mm stirrup and 3 × 3 Ø16 bars, only the corners are held and hx = 144 −
        // (−144) = 288 mm.
        for (int i = 0; i < sorted.Count; i++)
        {
            Point a = bars[sorted[i]];
            Point b = bars[sorted[(i + 1) % sorted.Count]];
            max = Math.Max(max, (b - a).Length);
        }
        return max;
    }

    // ---- Modo de colocación ----
    public bool IsTwoPointsMode
    {
        get => _placementMode == PlacementMode.TwoPoints;
        // Setting false is ignored, as with radio buttons; another mode's setter turns this one
        // off.
        set { if (value) SetPlacementMode(PlacementMode.TwoPoints); }
    }

    public bool IsSketchMode
    {
        get => _placementMode == PlacementMode.Sketch;
        set { if (value) SetPlacementMode(PlacementMode.Sketch); }
    }

    public bool IsDiameterMode
    {
        get => _placementMode == PlacementMode.Diameters;
        // Unlike the other modes, clearing this one returns to two-point mode, so a checkbox can
        // toggle it.
        set => SetPlacementMode(value ? PlacementMode.Diameters : PlacementMode.TwoPoints);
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

    public string ModeHint
    {
        get
        {
            // The hint is chosen in priority order: diameter mode, then circular column, then
            // two-point mode, then the active sketch tool.
            if (IsDiameterMode)
            {
                return "Diámetros: haz clic en una barra para darle el diámetro elegido en la pestaña Longitudinal; "
                       + "clic derecho la devuelve al diámetro de su grupo (esquina o cara).";
            }
            if (IsCircular)
            {
                return "Columna circular: el aro circular se coloca automáticamente en cada posición de estribo. "
                       + "Activa «Editar en la sección» (pestaña Longitudinal) para cambiar el diámetro de una barra.";
            }
            if (IsTwoPointsMode)
            {
                return "Dos puntos: elige dos barras. Esquinas opuestas crean un estribo; barras alineadas, una grapa.";
            }
            return !IsTieTool
                ? "Boceto · Estribo cerrado: clic para añadir vértices; clic en el primero, doble clic o Enter para cerrar. "
                  + "Arrastra un vértice para moverlo, clic en un lado inserta uno, clic derecho o Supr lo borra. "
                  + "Se ajusta a barras, alineaciones y rejilla; Shift = ortogonal; Esc cancela."
                : "Boceto · Grapa: haz clic en dos barras longitudinales para colocar una grapa. "
                  + "Selecciona una grapa y arrastra un extremo a otra barra para moverla; Supr la borra; Esc cancela.";
        }
    }

    public IReadOnlyList<HookOption> HookTypes { get; }

    public HookOption SelectedHookType
    {
        get => _selectedHookType;
        set
        {
            if (SetAndRefresh(ref _selectedHookType, value))
            {
                OnPropertyChanged(nameof(HookAngle));
            }
        }
    }

    /// <summary>
    /// 135° is assumed when no hook type is selected.
    /// </summary>
    public int HookAngle => SelectedHookType?.Angle ?? 135;

    public double HookLength
    {
        get => _hookLength;
        private set => SetAndRefresh(ref _hookLength, value);
    }

    public string HookLengthText
    {
        get => FormatLength(HookLength);
        set => ParseLength(value, mm => HookLength = mm, "longitud a");
    }

    /// <summary>
    /// Holds free sketches, bar-based stirrups and ties together; list order decides what
    /// UndoLastStirrup removes and how BuildPlan numbers the stirrups.
    /// </summary>
    public ObservableCollection<StirrupShape> InteriorStirrups { get; }

    public string InteriorStirrupsText
    {
        get
        {
            if (InteriorStirrups.Count == 0)
            {
                return "Sin estribos interiores ni grapas";
            }
            return $"{InteriorStirrups.Count} estribo(s) interior(es) / grapa(s)";
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    /// <summary>Posiciones de las barras en sentido anti-horario desde la esquina inferior izquierda.</summary>
    public List<Point> GetBarPositions()
    {
        // Circular columns use their own ring layout with the same index-based diameter lookup.
        if (IsCircular)
        {
            return GetCircularBarPositions();
        }

        var result = new List<Point>();
        int nx = Math.Max(2, BarsAlongX);
        int ny = Math.Max(2, BarsAlongY);
        // Inside face of the perimeter stirrup, measured from the concrete face.
        double inner = Cover + StirrupDiameter; // recubrimiento + aro perimetral
        // Distancia al paño interior de la barra, según su diámetro (una cara de 25 mm no
        // puede pegarse a una de 12 mm como si midieran lo mismo desde el centro).
        double Off(int x) => inner + BarDiameterAt(x) / 2;
        // Each end of each row or column is set by the corner bar at that end, so corner bars of
        // different sizes each sit against the stirrup: the bottom row uses bars 0 and nx−1, the
        // right column nx−1 and the top-right corner, the top row the two top corners, and the
        // left column bar 0 and the top-left corner.
        double halfW = Width / 2;
        double halfD = Depth / 2;
        int bottomLeft = 0;
        int bottomRight = nx - 1;
        int topRight = nx + ny - 2;
        int topEnd = 2 * nx + ny - 3;
        double left = -halfW + Off(bottomLeft);
        double right = halfW - Off(bottomRight);
        double topL = -halfW + Off(topEnd);
        double topR = halfW - Off(topRight);
        double bottom = -halfD + Off(bottomLeft);
        double topB = halfD - Off(topEnd);
        double endL = -halfD + Off(bottomRight);
        double endR = halfD - Off(topRight);
        // If any side ends up with a non-positive length, the bars don't fit; the empty list makes
        // Validate fail and most geometry treat the section as having no bars.
        if (right <= left || topR <= topL || topB <= bottom || endR <= endL)
        {
            return result; // la sección no cabe con el recubrimiento y los diámetros indicados
        }
        int n = 0;
        // Bottom row, left to right; x is evenly spaced and y depends on each bar's own diameter.
        // With a 400 mm square, 40 mm cover, an 8 mm stirrup and Ø16 bars, nx = 3 gives x = −144,
        // 0, 144 at y = −144.
        for (int i = 0; i < nx; i++)
        {
            result.Add(new Point(left + i * (right - left) / (nx - 1), -halfD + Off(n)));
            n++;
        }
        // Right column, upward from i = 1, because the bottom-right corner was already added; it
        // ends at the top-right corner.
        for (int i = 1; i < ny; i++)
        {
            result.Add(new Point(halfW - Off(n), endL + i * (endR - endL) / (ny - 1)));
            n++;
        }
        // Top row, right to left from nx−2, because the top-right corner was already added; i = 0
        // adds the top-left corner.
        for (int i = nx - 2; i >= 0; i--)
        {
            result.Add(new Point(topL + i * (topR - topL) / (nx - 1), halfD - Off(n)));
            n++;
        }
        // Left column, downward, excluding both left corners, which closes the counter-clockwise
        // cycle.
        for (int i = ny - 2; i >= 1; i--)
        {
            result.Add(new Point(-halfW + Off(n), bottom + i * (topB - bottom) / (ny - 1)));
            n++;
        }
        return result;
    }

    /// <summary>Posiciones de las barras de una columna circular (anti-horario desde la barra en +Y).</summary>
    private List<Point> GetCircularBarPositions()
    {
        var result = new List<Point>();
        int total = TotalBars;
        // Radius of the hoop's inner face; each bar centre sits half its own diameter inside it.
        double maxRadius = Width / 2 - Cover - StirrupDiameter;

        for (int i = 0; i < total; i++)
        {
            // For a 500 mm column with 40 mm cover and an 8 mm hoop, the limit is 202 mm, so a Ø16
            // bar centre lies at 194 mm.
            double radius = maxRadius - BarDiameterAt(i) / 2;
            if (radius <= 0)
            {
                // If a single bar doesn't fit, no positions are returned at all, so Validate
                // reports that the section doesn't fit.
                return new List<Point>(); // no caben las barras con ese diámetro y recubrimiento
            }
            // The first bar is at +Y (π/2) and angles grow counter-clockwise toward −X; 8 bars are
            // 45° apart.
            double angle = Math.PI / 2 + 2 * Math.PI * i / total; // empieza arriba y va hacia la izquierda
            result.Add(new Point(radius * Math.Cos(angle), radius * Math.Sin(angle)));
        }
        return result;
    }

    /// <summary>Radio del aro circular perimetral.</summary>
    public double CircularHoopRadius =>
        _isCircular ? Math.Max(0, Width / 2 - Cover - StirrupDiameter / 2) : 0;

    /// <summary>Distancia del eje de una barra al eje del estribo que la abraza.</summary>
    public double WrapRadius(int barIndex) => BarDiameterAt(barIndex) / 2 + StirrupDiameter / 2;

    /// <summary>
    /// Returns the stirrup axis as four corners, or nothing for circular or too-small sections. The
    /// corner bar offsets in GetBarPositions put each corner bar one wrap radius inside these
    /// corners on both axes.
    /// </summary>
    public List<Point> GetPerimeterStirrup()
    {
        // En una columna circular el «aro perimetral» es el aro circular de radio CircularHoopRadius.
        if (IsCircular)
        {
            // The circular hoop is described by CircularHoopRadius, so no polygon is returned.
            return new List<Point>(); // sin envolvente rectangular
        }

        // El eje del aro perimetral queda a Cover + d/2 de la cara, independientemente del
        // diámetro de cada barra (cada una se envuelve con su propio radio).
        double t = Cover + StirrupDiameter / 2;
        double left = -Width / 2 + t;
        double right = Width / 2 - t;
        double top = -Depth / 2 + t;
        double bottom = Depth / 2 - t;
        // The variable named top holds the smaller Y; the vertices run from the low-Y left corner
        // counter-clockwise in a Y-up system. For a 400 mm square with t = 44 the corners are at
        // ±156.
        if (right <= left || bottom <= top)
        {
            // With no polygon, BuildPlan adds no perimeter stirrup and ComputeHx finds no corner
            // support from it.
            return new List<Point>();
        }

        return new List<Point>
        {
            new(left, top),
            new(right, top),
            new(right, bottom),
            new(left, bottom)
        };
    }

    /// <summary>
    /// Contorno en mm (eje del estribo) de una forma: las libres son sus vértices; las
    /// grapas/estribos de barras se abrazan a cada barra con su radio y envuelven al resto.
    /// </summary>
    public List<Point> GetStirrupOutline(StirrupShape shape, IReadOnlyList<Point> bars)
    {
        // Free shapes return a new list of their vertices, so callers can modify the result
        // without touching the shape.
        if (shape.IsFree)
        {
            return new List<Point>(shape.Vertices);
        }

        var result = new List<Point>();
        // Indices left over from another layout make the outline empty; callers skip outlines with
        // too few points.
        if (shape.BarIndices.Any(i => i < 0 || i >= bars.Count))
        {
            return result;
        }

        List<int> indices = shape.BarIndices.ToList();
        var corners = indices.Select(i => bars[i]).ToList();

        if (corners.Count == 2)
        {
            Point p1 = corners[0];
            Point p2 = corners[1];
            double ra = WrapRadius(indices[0]); // cada barra se abraza con su propio radio
            double rb = WrapRadius(indices[1]);
            // A two-bar tie becomes a two-point segment; a two-bar closed stirrup becomes a box
            // around both bars.
            if (shape.IsTie)
            {
                // Grapa: dos puntos desplazados hacia un lado de la línea entre las dos barras.
                Vector axis = p2 - p1;
                axis.Normalize();
                // Perpendicular obtained by rotating the axis 90° counter-clockwise.
                Vector perp = new(-axis.Y, axis.X);
                Point mid = p1 + (p2 - p1) / 2;
                // Dot product of the perpendicular with the vector from the midpoint to the
                // section centre; a negative value means it points outward, so it is flipped
                // toward the inside.
                if (perp.X * -mid.X + perp.Y * -mid.Y < -1e-6)
                {
                    perp = -perp; // gancho hacia el interior de la sección
                }
                // Cada extremo se separa de su barra al menos el radio de doblado de la grapa.
                double ra2 = Math.Max(ra, TieBendRadius);
                double rb2 = Math.Max(rb, TieBendRadius);
                result.Add(p1 + perp * ra2 + axis * (ra2 - ra));
                result.Add(p2 + perp * rb2 - axis * (rb2 - rb));
                return result;
            }
            // Axis-aligned box grown by each bar's own wrap radius; bars at (−144, −144) and (144,
            // 144) with a wrap radius of 12 give a box from −156 to 156.
            double left = Math.Min(p1.X - ra, p2.X - rb);
            double right = Math.Max(p1.X + ra, p2.X + rb);
            double top = Math.Min(p1.Y - ra, p2.Y - rb);
            double bottom = Math.Max(p1.Y + ra, p2.Y + rb);
            result.Add(new Point(left, top));
            result.Add(new Point(right, top));
            result.Add(new Point(right, bottom));
            result.Add(new Point(left, bottom));
            return result;
        }

        // Estribo de 3+ barras: cada vértice se aleja del centroide el radio de su barra en
        // cada eje.
        var centroid = new Point(
            corners.Average(p => p.X),
            corners.Average(p => p.Y));
        // Each vertex moves away from the centroid by its bar's wrap radius on each axis; on an
        // axis where a bar lines up with the centroid (within 1e-6) it doesn't move. Vertices
        // follow the order in which the bars were picked.
        for (int i = 0; i < corners.Count; i++)
        {
            Point c = corners[i];
            double r = WrapRadius(indices[i]);
            result.Add(new Point(c.X + Sign(c.X - centroid.X) * r, c.Y + Sign(c.Y - centroid.Y) * r));
        }
        return result;
    }

    /// <summary>Rejilla de dibujo de los estribos, en mm (5 mm, o 1/4″ en pulgadas).</summary>
    public double SnapGridMm => SelectedUnit == LengthUnitOption.Inches ? 6.35 : 5.0;

    /// <summary>
    /// Coloca un punto dentro del área de estribo: su eje no puede quedar fuera de la sección
    /// menos el recubrimiento (se aproxima con la sección rectangular inscrita).
    /// </summary>
    public Point ClampToStirrupZone(Point p)
    {
        // Half-extents of the stirrup axis zone; a circular column is approximated by the square
        // of its diameter because Depth equals Width.
        double limitX = Width / 2 - Cover - StirrupDiameter / 2;
        double limitY = Depth / 2 - Cover - StirrupDiameter / 2;
        // If the section is too small for any zone, the point is returned unchanged. With a 400 mm
        // section, 40 mm cover and an 8 mm stirrup the limit is 156, so (200, −10) becomes (156,
        // −10).
        if (limitX <= 0 || limitY <= 0)
        {
            return p;
        }
        return new Point(Math.Clamp(p.X, -limitX, limitX), Math.Clamp(p.Y, -limitY, limitY));
    }

    /// <summary>
    /// Punto donde el estribo abraza la barra por su lado exterior, desplazado su radio de
    /// abrazado en cada eje.
    /// </summary>
    public Point GetBarWrapPoint(Point barCenter, int barIndex)
    {
        // The point moves away from the section centre on each axis; a bar lying on an axis gets
        // no offset along that axis.
        double r = WrapRadius(barIndex);
        return new Point(
            barCenter.X + Sign(barCenter.X) * r,
            barCenter.Y + Sign(barCenter.Y) * r);
    }

    /// <summary>Crea un estribo interior (abierto o cerrado) a partir de vértices de boceto ajustados.</summary>
    public StirrupShape AddFreeStirrup(IList<Point> vertices)
    {
        // Circular columns only take the automatic hoop, so free shapes are refused with a status
        // message.
        if (IsCircular)
        {
            StatusText = CircularOnlyHoopText;
            return null;
        }
        var cleaned = new List<Point>();
        foreach (Point vertex in vertices)
        {
            // Points closer than 0.5 mm to the last kept point are dropped; the kept points are
            // clamped into the stirrup zone.
            if (cleaned.Count == 0 || (vertex - cleaned[^1]).Length > 0.5)
            {
                cleaned.Add(ClampToStirrupZone(vertex));
            }
        }
        // A final click on the first vertex repeats it; that duplicate is removed because the loop
        // is closed implicitly.
        if (cleaned.Count > 1 && (cleaned[0] - cleaned[^1]).Length <= 0.5)
        {
            cleaned.RemoveAt(cleaned.Count - 1); // el cerrado se materializa al dibujar
        }
        if (cleaned.Count < 3)
        {
            StatusText = "Un estribo necesita al menos 3 vértices.";
            return null;
        }
        // The absolute shoelace area accepts either winding; collinear or tiny shapes fall below
        // 100 mm² and are rejected.
        if (Math.Abs(PolygonArea(cleaned)) < MinStirrupArea)
        {
            StatusText = "La forma es demasiado pequeña o sus vértices están alineados.";
            return null;
        }

        StirrupShape shape = StirrupShape.FromSketch(cleaned);
        // Adding to the collection triggers the preview through its CollectionChanged handler.
        InteriorStirrups.Add(shape);
        StatusText = $"Estribo de {cleaned.Count} vértices añadido. Arrastra los vértices para ajustarlo.";
        return shape;
    }

    public void MoveVertex(StirrupShape shape, int index, Point position)
    {
        // Only free shapes have editable vertices; invalid shapes or indices are ignored.
        if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count)
        {
            return;
        }
        shape.Vertices[index] = ClampToStirrupZone(position);
        // Editing vertices doesn't change the InteriorStirrups collection, so its handler doesn't
        // run and the preview has to be raised here.
        RaisePreviewChanged();
    }

    public bool InsertVertex(StirrupShape shape, int index, Point position)
    {
        // An index equal to the vertex count is accepted and appends after the last vertex.
        if (shape == null || !shape.IsFree || index < 0 || index > shape.Vertices.Count)
        {
            return false;
        }
        shape.Vertices.Insert(index, ClampToStirrupZone(position));
        StatusText = $"Vértice insertado ({shape.Vertices.Count} vértices).";
        RaisePreviewChanged();
        return true;
    }

    public bool RemoveVertex(StirrupShape shape, int index)
    {
        if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count)
        {
            return false;
        }
        // A shape keeps at least three vertices; deleting the whole stirrup goes through
        // RemoveStirrup.
        if (shape.Vertices.Count <= 3)
        {
            StatusText = "Un estribo necesita al menos 3 vértices. Usa Supr sin vértice resaltado para borrar el estribo.";
            return false;
        }
        Point removed = shape.Vertices[index];
        // The vertex is removed tentatively and put back at the same index if the remaining
        // polygon would be under the minimum area.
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

    public void RemoveStirrup(StirrupShape shape)
    {
        // Removing from the collection triggers the preview; an unknown or null shape changes
        // nothing.
        if (shape != null && InteriorStirrups.Remove(shape))
        {
            StatusText = shape.IsTie ? "Grapa eliminada." : "Estribo eliminado.";
        }
    }

    /// <summary>Añade una grapa entre dos barras.</summary>
    public StirrupShape AddTie(int barA, int barB)
    {
        // Circular columns refuse ties, with the same message as free stirrups.
        if (IsCircular)
        {
            StatusText = CircularOnlyHoopText;
            return null;
        }
        List<Point> bars = GetBarPositions();
        // Both indices must be distinct and valid for the current layout.
        if (barA == barB || barA < 0 || barB < 0 || barA >= bars.Count || barB >= bars.Count)
        {
            StatusText = "Elige dos barras distintas.";
            return null;
        }
        // Pairs are compared regardless of order, so a tie a–b blocks b–a.
        if (InteriorStirrups.Any(s => s.IsTie && IsSamePair(s, barA, barB)))
        {
            StatusText = "Ya existe una grapa entre esas barras.";
            return null;
        }
        var tie = new StirrupShape(new[] { barA, barB }, isTie: true);
        InteriorStirrups.Add(tie);
        // A tie whose ends share neither X nor Y within 0.5 mm is reported as diagonal but still
        // added.
        StatusText = (IsAligned(bars[barA], bars[barB]) ? "Grapa añadida" : "Grapa diagonal añadida")
                     + $" entre las barras {barA + 1} y {barB + 1}.";
        return tie;
    }

    /// <summary>Cambia el extremo <paramref name="end"/> de una grapa a otra barra (arrastre).</summary>
    public StirrupShape MoveTieEnd(StirrupShape tie, int end, int newBar)
    {
        int tieIndex = InteriorStirrups.IndexOf(tie);
        List<Point> bars = GetBarPositions();
        // The tie must belong to this collection and have two ends; end is 0 or 1 and picks which
        // end moves.
        if (tieIndex < 0 || !tie.IsTie || tie.BarIndices.Count != 2 || end < 0 || end > 1
            || newBar < 0 || newBar >= bars.Count)
        {
            return null;
        }
        // The end that stays in place.
        int other = tie.BarIndices[1 - end];
        if (newBar == other)
        {
            StatusText = "Los dos extremos de la grapa no pueden estar en la misma barra.";
            return null;
        }
        // The tie being moved is excluded from the duplicate check, so moving an end back onto its
        // own pair doesn't count as a clash.
        if (InteriorStirrups.Any(s => !ReferenceEquals(s, tie) && s.IsTie && IsSamePair(s, newBar, other)))
        {
            StatusText = "Ya existe una grapa entre esas barras.";
            return null;
        }
        int[] indices = tie.BarIndices.ToArray();
        indices[end] = newBar;
        // A new shape replaces the old one at the same position, which raises a replace
        // notification and keeps the list order intact.
        var moved = new StirrupShape(indices, isTie: true);
        InteriorStirrups[tieIndex] = moved;
        StatusText = $"Grapa movida: ahora une las barras {indices[0] + 1} y {indices[1] + 1}.";
        return moved;
    }

    /// <summary>
    /// Order-insensitive pair test; shapes that don't have exactly two bars never match.
    /// </summary>
    private static bool IsSamePair(StirrupShape shape, int a, int b) =>
        shape.BarIndices.Count == 2
        && ((shape.BarIndices[0] == a && shape.BarIndices[1] == b)
            || (shape.BarIndices[0] == b && shape.BarIndices[1] == a));

    private static bool IsAligned(Point a, Point b) =>
        Math.Abs(a.X - b.X) < 0.5 || Math.Abs(a.Y - b.Y) < 0.5;

    /// <summary>
    /// Shoelace formula, positive for counter-clockwise points in a Y-up system; (0,0), (10,0),
    /// (10,10), (0,10) give 100, and an empty list gives 0.
    /// </summary>
    public static double PolygonArea(IReadOnlyList<Point> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point p = points[i];
            Point q = points[(i + 1) % points.Count];
            area += p.X * q.Y - q.X * p.Y;
        }
        return area / 2;
    }

    /// <summary>
    /// Two-point mode entry: bars picked in order become a tie or a closed stirrup. Returns false
    /// with a status message when the selection is rejected.
    /// </summary>
    public bool TryAddStirrup(IList<int> barIndices)
    {
        if (IsCircular)
        {
            StatusText = "En columnas circulares solo se coloca el aro circular (sin estribos "
                         + "interiores ni grapas). Para cambiar el diámetro de una barra activa "
                         + "«Editar en la sección».";
            return false;
        }
        List<Point> bars = GetBarPositions();
        // Fewer than two bars or a repeated bar is rejected.
        if (barIndices == null || barIndices.Count < 2 || barIndices.Distinct().Count() != barIndices.Count)
        {
            StatusText = "Elige al menos dos barras distintas.";
            return false;
        }
        // Indices picked before a layout change may no longer exist.
        if (barIndices.Any(i => i < 0 || i >= bars.Count))
        {
            StatusText = "La distribución de barras cambió. Vuelve a elegir las barras.";
            return false;
        }
        var newSet = new HashSet<int>(barIndices);
        // Set equality ignores order and kind, so an existing tie between two bars also blocks a
        // two-bar stirrup on the same bars.
        if (InteriorStirrups.Any(s => newSet.SetEquals(s.BarIndices)))
        {
            StatusText = "Ese estribo ya existe.";
            return false;
        }

        // Only two bars sharing X or Y within 0.5 mm become a tie; two bars that share neither
        // form a box stirrup across them, and three or more always form a closed stirrup.
        bool isTie = false;
        if (barIndices.Count == 2)
        {
            Point a = bars[barIndices[0]];
            Point b = bars[barIndices[1]];
            isTie = Math.Abs(a.X - b.X) < 0.5 || Math.Abs(a.Y - b.Y) < 0.5;
        }

        InteriorStirrups.Add(new StirrupShape(barIndices, isTie));
        StatusText = isTie
            ? $"Grapa añadida entre las barras {barIndices[0] + 1} y {barIndices[1] + 1}."
            : $"Estribo añadido alrededor de {barIndices.Count} barras.";
        return true;
    }

    public void UndoLastStirrup()
    {
        if (InteriorStirrups.Count == 0)
        {
            StatusText = "No hay nada que deshacer.";
            return;
        }
        // Removes the most recently added shape, whatever its kind.
        InteriorStirrups.RemoveAt(InteriorStirrups.Count - 1);
        StatusText = "Último estribo interior eliminado.";
    }

    public void ClearInteriorStirrups()
    {
        if (InteriorStirrups.Count == 0)
        {
            return;
        }
        InteriorStirrups.Clear();
        StatusText = "Estribos interiores eliminados.";
    }

    /// <summary>
    /// Restores defaults in dependency order: bar types before bar counts, because changing a count
    /// clears overrides and bar-based shapes. Free sketches survive that and are cleared at the
    /// end. ClosestBarType picks the nearest diameter, and ties go to the earlier type, so a model
    /// with only 12 and 20 mm gets 12 mm for corners.
    /// </summary>
    public void Reset()
    {
        Cover = 40;
        SelectedBarType = ClosestBarType(16);
        FaceXBarType = SelectedBarType;
        FaceYBarType = SelectedBarType;
        DiameterToApply = SelectedBarType;
        BarsAlongX = 3;
        BarsAlongY = 3;
        BarsCircular = 8;
        ClearAllDiameterOverrides();
        SelectedStirrupType = ClosestBarType(8);
        SelectedCriterion = Criteria.First(c => c.Criterion == ConfinementCriterion.AciSpecial);
        ManualConfinedLength = 500;
        ManualConfinedSpacing = 100;
        ManualCentralSpacing = 200;
        JointDepth = 200;
        FirstStirrupOffset = 50;
        StirrupsInJoint = true;
        // Resets bar end modes and lengths while keeping an f'c that was read from the model.
        ResetBarEnds();
        SetPlacementMode(PlacementMode.TwoPoints);
        SelectedHookType = HookTypes[1]; // 135° sísmico
        HookLength = 75;
        SelectedStoryIndex = 0;
        InteriorStirrups.Clear();
        RefreshDisplayTexts();
        StatusText = IsCircular
            ? "Listo. Columna circular: elige el número de barras en la pestaña Longitudinal."
            : "Listo. Haz clic en las barras de la sección para añadir estribos interiores o grapas.";
    }

    public bool Validate(out string error)
    {
        error = null;
        // Checks run in order and the first failure wins; the order puts geometry problems before
        // material and type problems.
        if (Width <= 0 || Depth <= 0)
        {
            error = IsCircular
                ? "No se pudo leer el diámetro de la columna."
                : "No se pudieron leer las dimensiones b y h de la columna.";
        }
        else if (StoryCount < 1)
        {
            error = "No se pudieron leer los niveles de la columna.";
        }
        else if (Cover <= 0)
        {
            error = "El recubrimiento debe ser mayor que 0.";
        }
        else if (IsCircular && BarsCircular < 4)
        {
            error = "Una columna circular necesita al menos 4 barras longitudinales (ACI 318 §10.7.3.1).";
        }
        else if (!IsCircular && (BarsAlongX < 2 || BarsAlongY < 2))
        {
            error = "Cada cara necesita al menos 2 barras (las esquinas).";
        }
        else if (GetBarPositions().Count == 0)
        {
            // GetBarPositions returns an empty list whenever the cover, stirrup and bar diameters
            // don't fit inside the section.
            error = "El recubrimiento y los diámetros no caben en la sección.";
        }
        else if (IsManualCriterion && (ManualConfinedSpacing <= 0 || ManualCentralSpacing <= 0))
        {
            error = "Las separaciones so y s deben ser mayores que 0.";
        }
        else if (HookLength < 0)
        {
            error = "La longitud a del gancho no puede ser negativa.";
        }
        else if (UsesAci && (ConcreteStrength <= 0 || SteelYield <= 0))
        {
            // f'c and fy are only needed when the top or bottom end mode uses the ACI calculation.
            error = "Indica f'c y fy (pestaña Longitudinal) para calcular la longitud extra según ACI.";
        }
        else if ((IsBottomManual && ManualBottomExtension <= 0) || (IsTopManual && ManualTopExtension <= 0))
        {
            error = "La longitud extra manual debe ser mayor que 0 (o elige «Sin longitud extra»).";
        }
        else if (!BarTypesFromModel || SelectedStirrupType?.IsFromModel != true || GetBarTypesInOrder().Any(t => t?.IsFromModel != true))
        {
            // Building requires every bar type and the stirrup type to come from the model;
            // generic options never qualify.
            error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en "
                    + "Revit antes de crear el armado.";
        }
        else if (Enumerable.Range(0, StoryCount).Any(i => GetStirrupRunsForStory(i).Count == 0))
        {
            // Every story must get at least one stirrup run; a story whose clear height leaves no
            // room has none.
            error = "Hay tramos demasiado bajos para colocar estribos con el peralte de nudo indicado.";
        }
        return error == null;
    }

    /// <summary>
    /// Levels can be passed per column so that several columns of the same section each use their
    /// own levels; without them, the loaded levels are used.
    /// </summary>
    public ColumnRebarPlan BuildPlan(IReadOnlyList<LevelMark> levels = null)
    {
        levels ??= _levels;
        var plan = new ColumnRebarPlan
        {
            TopCoverMm = Cover,
            StirrupBarTypeId = SelectedStirrupType.TypeId,
            StirrupDiameterMm = StirrupDiameter,
            HookAngle = HookAngle,
            HookLengthMm = HookLength,
            CircularHoopRadiusMm = CircularHoopRadius
        };

        List<Point> bars = GetBarPositions();
        for (int i = 0; i < bars.Count; i++)
        {
            // Cada barra lleva el tipo de su grupo (cara X/Y o esquina) o su diámetro individual.
            RebarOption type = BarTypeAt(i);
            // Each bar gets its own type and bar end lengths, computed for its diameter.
            plan.LongitudinalBars.Add(new ColumnBar(
                bars[i], type.TypeId, type.Diameter,
                BottomEndFor(type.Diameter).Length, TopEndFor(type.Diameter).Length));
        }

        List<Point> perimeter = GetPerimeterStirrup();
        // The perimeter stirrup is added only when its polygon fits; it starts at the hook corner.
        if (perimeter.Count == 4)
        {
            plan.ClosedStirrups.Add(new StirrupLoop("Estribo perimetral", StartAtHookCorner(perimeter)));
        }

        // Counts only closed interior stirrups actually added, so ties and skipped shapes don't
        // leave gaps in the numbering.
        int interiorNumber = 0;
        foreach (StirrupShape shape in InteriorStirrups)
        {
            List<Point> outline = GetStirrupOutline(shape, bars);
            if (shape.IsTie)
            {
                // A tie whose outline is not two points, for example because its indices became
                // invalid, is skipped.
                if (outline.Count == 2)
                {
                    plan.Ties.Add(new TieSegment(
                        $"Grapa barras {shape.BarIndices[0] + 1}-{shape.BarIndices[1] + 1}",
                        outline[0], outline[1], bars[shape.BarIndices[0]], bars[shape.BarIndices[1]],
                        BarDiameterAt(shape.BarIndices[0]), BarDiameterAt(shape.BarIndices[1])));
                }
                continue;
            }
            if (outline.Count >= 3)
            {
                interiorNumber++;
                string name = shape.IsFree ? "Estribo dibujado" : "Estribo interior";
                plan.ClosedStirrups.Add(new StirrupLoop(
                    $"{name} {interiorNumber}", StartAtHookCorner(outline)));
            }
        }

        // De abajo hacia arriba, como los selecciona el usuario.
        var ordered = levels.OrderBy(l => l.ModelElevation).ToList();
        for (int i = 0; i + 1 < ordered.Count; i++)
        {
            // Each span joins consecutive levels by model elevation, and its runs come from the
            // span height.
            var span = new StorySpan(ordered[i].Name, ordered[i].ModelElevation, ordered[i + 1].ModelElevation);
            span.Runs.AddRange(GetStirrupRuns(span.HeightMm));
            plan.Stories.Add(span);
        }
        return plan;
    }

    /// <summary>
    /// Empieza el recorrido por la esquina del gancho (la de menor X y mayor Y) y continúa
    /// en el mismo sentido.
    /// </summary>
    private static List<Point> StartAtHookCorner(IReadOnlyList<Point> vertices)
    {
        // Picks the vertex with the largest Y − X, that is, the top-left one in a Y-up system;
        // ties keep the earliest vertex. For the ±156 perimeter the scores are 0, −312, 0 and 312,
        // so vertex 3 is chosen.
        int start = 0;
        for (int i = 1; i < vertices.Count; i++)
        {
            if (vertices[i].Y - vertices[i].X > vertices[start].Y - vertices[start].X)
            {
                start = i;
            }
        }
        var result = new List<Point>(vertices.Count);
        // Rotates the list without reversing it, so the winding direction is preserved.
        for (int i = 0; i < vertices.Count; i++)
        {
            result.Add(vertices[(start + i) % vertices.Count]);
        }
        return result;
    }

    public string BuildSummary()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Columna: " + ColumnName
                           + (ColumnCount > 1 ? $" (+{ColumnCount - 1} columnas iguales)" : string.Empty));
        builder.AppendLine($"Sección: {ColumnSectionText}, altura {ColumnHeightText}");
        builder.AppendLine($"Recubrimiento: {FormatLengthWithUnit(Cover)}");
        // Bar types are grouped by option reference and listed from largest diameter down, each
        // described with its Revit name when the label differs.
        string bars = string.Join(" + ", GetBarTypesInOrder().GroupBy(t => t).OrderByDescending(g => g.Key.Diameter)
            .Select(g => $"{g.Count()} × {DescribeBar(g.Key)}"));
        builder.AppendLine(IsCircular
            ? $"Longitudinal: {TotalBars} barras en círculo = {bars} ({SteelAreaText})"
            : $"Longitudinal: {TotalBars} barras = {bars} ({BarsAlongX} en cara b, {BarsAlongY} en cara h; {SteelAreaText})");
        if (_barOverrides.Count > 0)
        {
            builder.AppendLine(OverridesText);
        }
        builder.AppendLine(BarEndsSummary);
        if (UsesAci)
        {
            builder.AppendLine($"Materiales: f'c = {ConcreteStrengthText} {StressSymbol}, fy = {SteelYieldText} {StressSymbol}");
        }
        builder.AppendLine((IsCircular ? "Aros circulares: " : "Estribos: ") + DescribeBar(SelectedStirrupType));
        builder.AppendLine("Distribución: " + SelectedCriterion?.Name);
        builder.AppendLine(AppliedZoneText);
        builder.AppendLine($"Ganchos: {SelectedHookType?.Name}, a = {FormatLengthWithUnit(HookLength)}");
        if (!IsCircular)
        {
            builder.AppendLine($"Estribos interiores: {InteriorStirrups.Count(s => !s.IsTie)} "
                               + $"({InteriorStirrups.Count(s => s.IsFree)} dibujados a mano)");
            builder.AppendLine($"Grapas: {InteriorStirrups.Count(s => s.IsTie)}");
        }
        builder.Append("Tramos: " + string.Join(", ", StoryRows.Select(r => r.Name + " (" + r.HeightText + ")")));
        return builder.ToString();
    }

    /// <summary>
    /// Parses in the current unit and passes the result in mm to apply; on failure only the status
    /// text changes and the previous value stays.
    /// </summary>
    private void ParseLength(string text, Action<double> apply, string fieldName)
    {
        if (SelectedUnit.TryParseToMm(text, out double mm))
        {
            apply(mm);
        }
        else
        {
            StatusText = "Valor no válido para " + fieldName + ".";
        }
    }

    /// <summary>Texto de cada diámetro en el formato elegido («16» o «5/8″»).</summary>
    private void UpdateOptionLabels()
    {
        // Rewrites Label on the option objects shared by every list and by the current selections.
        DiameterFormatOption format = SelectedDiameterFormat;
        var items = BarTypes.Select(o => new { Option = o, Text = format.FormatDiameter(o.Diameter, o.RevitName) }).ToList();
        // El nombre de tipo de Revit se añade solo cuando dos diámetros se leerían igual.
        foreach (var group in items.GroupBy(x => x.Text))
        {
            // When two options format to the same text, the Revit name is added in parentheses,
            // unless the text already equals that name; two 16 mm types thus read "16 (name A)"
            // and "16 (name B)".
            bool duplicated = group.Count() > 1;
            foreach (var item in group)
            {
                item.Option.Label = duplicated && item.Text != item.Option.RevitName
                    ? item.Text + " (" + item.Option.RevitName + ")"
                    : item.Text;
            }
        }
    }

    /// <summary>
    /// BarTypes always holds at least the generic diameters; ties in distance go to the earlier
    /// type in BarTypes order.
    /// </summary>
    private RebarOption ClosestBarType(double diameterMm) =>
        BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();

    private string DescribeBar(RebarOption option)
    {
        if (option == null)
        {
            return "—";
        }
        // The Revit type name is only repeated when it differs from the displayed label.
        return option.Label == option.RevitName
            ? option.Label
            : option.Label + " (tipo Revit «" + option.RevitName + "»)";
    }

    /// <summary>Refresca los textos que dependen de la unidad.</summary>
    private void RefreshDisplayTexts()
    {
        // Re-notifies every text formatted with the length unit, including the section and story
        // rows.
        OnPropertyChanged(nameof(UnitSymbol));
        OnPropertyChanged(nameof(CoverText));
        OnPropertyChanged(nameof(ManualConfinedLengthText));
        OnPropertyChanged(nameof(ManualConfinedSpacingText));
        OnPropertyChanged(nameof(ManualCentralSpacingText));
        OnPropertyChanged(nameof(JointDepthText));
        OnPropertyChanged(nameof(FirstStirrupOffsetText));
        OnPropertyChanged(nameof(HookLengthText));
        OnPropertyChanged(nameof(ManualBottomExtensionText));
        OnPropertyChanged(nameof(ManualTopExtensionText));
        OnPropertyChanged(nameof(ColumnSectionText));
        OnPropertyChanged(nameof(ColumnHeightText));
        OnPropertyChanged(nameof(StoryRows));
    }

    private void SetSketchTool(SketchTool tool)
    {
        // Returns early when nothing changes, so no notifications or preview are raised.
        if (_sketchTool == tool)
        {
            return;
        }
        _sketchTool = tool;
        OnPropertyChanged(nameof(IsClosedStirrupTool));
        OnPropertyChanged(nameof(IsTieTool));
        OnPropertyChanged(nameof(ModeHint));
        RaisePreviewChanged();
    }

    private void SetPlacementMode(PlacementMode mode)
    {
        // Returns early when nothing changes; circular loading and Reset rely on this to be cheap.
        if (_placementMode == mode)
        {
            return;
        }
        _placementMode = mode;
        OnPropertyChanged(nameof(IsTwoPointsMode));
        OnPropertyChanged(nameof(IsSketchMode));
        OnPropertyChanged(nameof(IsDiameterMode));
        OnPropertyChanged(nameof(ModeHint));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Runs after any change to the bar counts. Overrides are keyed by bar index, so they no longer
    /// refer to the same bars; shapes that reference bar indices are removed for the same reason,
    /// while free sketches, stored in mm coordinates, are kept. If both kinds are removed, the
    /// second status message replaces the first.
    /// </summary>
    private void OnBarLayoutChanged()
    {
        OnPropertyChanged(nameof(TotalBars));
        OnPropertyChanged(nameof(ElevationBarCount));
        OnPropertyChanged(nameof(HasFaceXIntermediates));
        OnPropertyChanged(nameof(HasFaceYIntermediates));
        bool hadOverrides = _barOverrides.Count > 0;
        _barOverrides.Clear(); // cambió la distribución de barras: los diámetros por posición no valen
        OnBarTypesChanged();
        if (hadOverrides)
        {
            StatusText = "La distribución de barras cambió: se quitaron los diámetros individuales.";
        }
        // Los estribos interiores dependen de las barras existentes: se descartan los que
        // referencian barras concretas y se preservan los estribos libres dibujados a mano.
        List<StirrupShape> barBased = InteriorStirrups.Where(s => !s.IsFree).ToList();
        if (barBased.Count == 0)
        {
            return;
        }
        foreach (StirrupShape shape in barBased)
        {
            InteriorStirrups.Remove(shape);
        }
        StatusText = "La distribución de barras cambió: se eliminaron los estribos definidos por barras.";
    }

    /// <summary>
    /// Like SetField, but also raises the preview when the value really changes; CallerMemberName
    /// supplies the property name for the notification.
    /// </summary>
    private bool SetAndRefresh<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (!SetField(ref field, value, propertyName))
        {
            return false;
        }
        RaisePreviewChanged();
        return true;
    }

    private void RaisePreviewChanged()
    {
        // Zone texts need a criterion and levels, which don't exist yet during the early steps of
        // the constructor.
        if (_selectedCriterion != null && _levels != null)
        {
            OnPropertyChanged(nameof(AppliedZoneText));
            OnPropertyChanged(nameof(CalculationText));
        }
        RaiseBarEndTexts();
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    private void InteriorStirrups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(InteriorStirrupsText));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Treats magnitudes under 1e-6 as zero, so bars on an axis or at the centroid get no offset on
    /// that axis.
    /// </summary>
    private static double Sign(double value) => Math.Abs(value) < 1e-6 ? 0 : Math.Sign(value);

    // ---------- longitud extra de barras ----------

    public IReadOnlyList<BarEndModeOption> BarEndModes => BarEndModeOption.All;

    public IReadOnlyList<StressUnitOption> StressUnits => StressUnitOption.All;

    public StressUnitOption SelectedStressUnit
    {
        // Loaded from settings on first read; KgCm2 is used when no saved key matches.
        get => _selectedStressUnit ??= LoadStressUnit();
        set
        {
            if (value == null || !SetField(ref _selectedStressUnit, value))
            {
                return;
            }
            UserSettings.Set("esfuerzo", value.Key);
            OnPropertyChanged(nameof(StressSymbol));
            OnPropertyChanged(nameof(ConcreteStrengthText));
            OnPropertyChanged(nameof(SteelYieldText));
        }
    }

    public string StressSymbol => SelectedStressUnit.Symbol;

    /// <summary>
    /// Stress values are stored in MPa (f'c 21, fy 420) and only formatted in the selected stress
    /// unit.
    /// </summary>
    private double _concreteStrength = 21;
    private double _steelYield = 420;

    public double ConcreteStrength
    {
        get => _concreteStrength;
        private set => SetAndRefresh(ref _concreteStrength, value);
    }

    public string ConcreteStrengthText
    {
        get => SelectedStressUnit.FormatStress(ConcreteStrength);
        set
        {
            if (SelectedStressUnit.TryParseToMpa(value, out double mpa))
            {
                // Once the user types f'c, it is treated as user input, so SetMaterials and
                // ResetBarEnds no longer replace it.
                _concreteFromModel = false; // el usuario decide: no se vuelve a pisar desde el modelo
                OnPropertyChanged(nameof(ConcreteSourceText));
                ConcreteStrength = mpa;
            }
            else
            {
                StatusText = "Valor no válido para f'c.";
            }
        }
    }

    public double SteelYield
    {
        get => _steelYield;
        private set => SetAndRefresh(ref _steelYield, value);
    }

    public string SteelYieldText
    {
        get => SelectedStressUnit.FormatStress(SteelYield);
        set
        {
            if (SelectedStressUnit.TryParseToMpa(value, out double mpa))
            {
                SteelYield = mpa;
            }
            else
            {
                StatusText = "Valor no válido para fy.";
            }
        }
    }

    public string ConcreteSourceText => _concreteFromModel
        ? "f'c leído del material estructural de la columna en Revit."
        : "f'c introducido por el usuario (el material de la columna no lo define).";

    /// <summary>Prellena f'c con el del material de la columna (en MPa). null = no se pudo leer.</summary>
    public void SetConcreteStrengthFromModel(double? mpa)
    {
        // Null, zero or negative values are ignored, which keeps both the current f'c and its
        // source flag.
        if (mpa is null or <= 0)
        {
            return;
        }
        ConcreteStrength = mpa.Value;
        _concreteFromModel = true;
        OnPropertyChanged(nameof(ConcreteStrengthText));
        OnPropertyChanged(nameof(ConcreteSourceText));
    }

    private void SetMaterials(double fc, double fy)
    {
        // A non-positive argument means keep the current value; f'c taken from the model is never
        // replaced here.
        if (fc > 0 && !_concreteFromModel)
        {
            ConcreteStrength = fc; // el ajuste de siempre no pisa un f'c ya leído del modelo
        }
        if (fy > 0)
        {
            SteelYield = fy;
        }
        OnPropertyChanged(nameof(ConcreteStrengthText));
        OnPropertyChanged(nameof(SteelYieldText));
    }

    /// <summary>
    /// The first mode is the default for both ends and is what ResetBarEnds restores.
    /// </summary>
    private BarEndModeOption _bottomEndMode = BarEndModeOption.All[0];

    public BarEndModeOption BottomEndMode
    {
        get => _bottomEndMode;
        set
        {
            if (value != null && SetAndRefresh(ref _bottomEndMode, value))
            {
                OnPropertyChanged(nameof(IsBottomManual));
                OnPropertyChanged(nameof(UsesAci));
            }
        }
    }

    private BarEndModeOption _topEndMode = BarEndModeOption.All[0];

    public BarEndModeOption TopEndMode
    {
        get => _topEndMode;
        set
        {
            if (value != null && SetAndRefresh(ref _topEndMode, value))
            {
                OnPropertyChanged(nameof(IsTopManual));
                OnPropertyChanged(nameof(UsesAci));
            }
        }
    }

    public bool IsBottomManual => BottomEndMode.Mode == BarEndMode.Manual;

    public bool IsTopManual => TopEndMode.Mode == BarEndMode.Manual;

    /// <summary>
    /// True when either end uses the ACI calculation; Validate and BuildSummary then require or
    /// show f'c and fy.
    /// </summary>
    public bool UsesAci => BottomEndMode.IsAci || TopEndMode.IsAci;

    private double _manualBottomExtension = 600;
    private double _manualTopExtension = 600;

    public double ManualBottomExtension
    {
        get => _manualBottomExtension;
        private set => SetAndRefresh(ref _manualBottomExtension, value);
    }

    public string ManualBottomExtensionText
    {
        get => FormatLength(ManualBottomExtension);
        set => ParseLength(value, mm => ManualBottomExtension = Math.Max(0, mm), "longitud extra inferior");
    }

    public double ManualTopExtension
    {
        get => _manualTopExtension;
        private set => SetAndRefresh(ref _manualTopExtension, value);
    }

    public string ManualTopExtensionText
    {
        get => FormatLength(ManualTopExtension);
        set => ParseLength(value, mm => ManualTopExtension = Math.Max(0, mm), "longitud extra superior");
    }

    /// <summary>Longitud extra superior/inferior para una barra de diámetro db (mm).</summary>
    public BarEndResult BottomEndFor(double db) => ComputeBarEnd(BottomEndMode, ManualBottomExtension, db);

    /// <summary>
    /// Computes the top extra length for one bar diameter with the current mode, materials and
    /// manual length.
    /// </summary>
    public BarEndResult TopEndFor(double db) => ComputeBarEnd(TopEndMode, ManualTopExtension, db);

    /// <summary>Longitud extra de la barra mayor (la más larga, normalmente la de esquina).</summary>
    public BarEndResult BottomEnd => BottomEndFor(MaxLongitudinalDiameter);

    public BarEndResult TopEnd => TopEndFor(MaxLongitudinalDiameter);

    /// <summary>
    /// Lengths for the largest bar in the section, which is also what BottomExplanation and
    /// TopExplanation describe.
    /// </summary>
    public double BottomExtension => BottomEnd.Length;

    public double TopExtension => TopEnd.Length;

    public string BottomExtensionText => DescribeBarEnds(BottomEndFor, "por debajo de la base");

    public string TopExtensionText => DescribeBarEnds(TopEndFor, "por encima del tope");

    public string BottomExtensionShort => ShortLengths(BottomEndFor);

    public string TopExtensionShort => ShortLengths(TopEndFor);

    public string BottomExplanation => BottomEndMode.IsAci
        ? ForLargestBar(BottomEnd.Explanation)
        : BottomEndMode.Description;

    public string TopExplanation => TopEndMode.IsAci
        ? ForLargestBar(TopEnd.Explanation)
        : TopEndMode.Description;

    public string BarEndsSummary =>
        "Longitud extra: inferior " + ShortBarEnds(BottomEndMode, BottomEndFor)
        + ", superior " + ShortBarEnds(TopEndMode, TopEndFor);

    /// <summary>
    /// Passes cover plus stirrup diameter, the distance from the concrete face to the bar surface,
    /// together with the minimum clear spacing between bars, the manual length and the inch flag.
    /// </summary>
    private BarEndResult ComputeBarEnd(BarEndModeOption mode, double manual, double db) =>
        DevelopmentLengthCalculator.Compute(
            mode.Mode, db, ConcreteStrength, SteelYield,
            Cover + StirrupDiameter, ClearBarSpacing(),
            manual, SelectedUnit == LengthUnitOption.Inches);

    /// <summary>Distancia libre mínima entre caras de barras (mm).</summary>
    private double ClearBarSpacing()
    {
        // Checks every pair of bars: centre distance minus both radii, clamped to 0; with fewer
        // than two bars it returns 0. Two Ø16 bars 144 mm apart leave 128 mm.
        List<Point> bars = GetBarPositions();
        if (bars.Count < 2)
        {
            return 0;
        }
        // Distancia libre entre paños de barras, descontado el radio de cada una.
        double minFree = double.MaxValue;
        for (int i = 0; i < bars.Count; i++)
        {
            for (int j = i + 1; j < bars.Count; j++)
            {
                minFree = Math.Min(minFree, (bars[i] - bars[j]).Length
                                            - (BarDiameterAt(i) + BarDiameterAt(j)) / 2);
            }
        }
        return Math.Max(0, minFree);
    }

    private string DescribeBarEnds(Func<double, BarEndResult> endFor, string where)
    {
        List<RebarOption> types = DistinctBarTypes();
        // Types are sorted by descending diameter, so only the largest bar is checked to decide
        // that no extension applies.
        if (types.Count == 0 || endFor(types[0].Diameter).Length <= 0)
        {
            return "Las barras terminan al recubrimiento de la cara.";
        }
        if (types.Count == 1)
        {
            return $"Las barras sobresalen {FormatLengthWithUnit(endFor(types[0].Diameter).Length)} {where}.";
        }
        // Varios diámetros: cada uno con su longitud.
        return "Las barras sobresalen " + where + ": "
               + string.Join(" · ", types.Select(
                   t => FormatLengthWithUnit(endFor(t.Diameter).Length) + " (" + t.Label + ")")) + ".";
    }

    /// <summary>Valor corto (para el resumen): la longitud extra de cada diámetro.</summary>
    private string ShortLengths(Func<double, BarEndResult> endFor)
    {
        List<RebarOption> types = DistinctBarTypes();
        if (types.Count == 0 || endFor(types[0].Diameter).Length <= 0)
        {
            return "Al recubrimiento";
        }
        var lengths = types.Select(t => endFor(t.Diameter).Length).ToList();
        // Diameters whose lengths agree within 0.5 mm are reported as one value.
        if (lengths.All(l => Math.Abs(l - lengths[0]) < 0.5))
        {
            return "Sobresalen " + FormatLengthWithUnit(lengths[0]);
        }
        return string.Join(" · ", types.Select(
            (t, k) => t.Label + " " + FormatLengthWithUnit(lengths[k])));
    }

    private string ShortBarEnds(BarEndModeOption mode, Func<double, BarEndResult> endFor)
    {
        List<RebarOption> types = DistinctBarTypes();
        // Returns "ninguna" when the largest bar gets no extension; otherwise lists the length per
        // type and names the mode.
        if (types.Count == 0 || endFor(types[0].Diameter).Length <= 0)
        {
            return "ninguna";
        }
        string amounts = types.Count == 1
            ? FormatLengthWithUnit(endFor(types[0].Diameter).Length)
            : string.Join(" / ", types.Select(
                t => FormatLengthWithUnit(endFor(t.Diameter).Length) + " " + t.Label));
        return amounts + " (" + mode.Name + ")";
    }

    /// <summary>
    /// With several diameters, a note tells which bar the detailed explanation was calculated for.
    /// </summary>
    private string ForLargestBar(string explanation) =>
        DistinctBarTypes().Count <= 1
            ? explanation
            : "Cálculo para la barra mayor (" + DistinctBarTypes()[0].Label + "); las demás usan su propio db."
              + Environment.NewLine + explanation;

    private void ResetBarEnds()
    {
        BottomEndMode = BarEndModeOption.All[0];
        TopEndMode = BarEndModeOption.All[0];
        ManualBottomExtension = 600;
        ManualTopExtension = 600;
        // Passing 0 for f'c when it came from the model leaves that value untouched.
        SetMaterials(_concreteFromModel ? 0 : 21, 420);
    }

    private void RaiseBarEndTexts()
    {
        OnPropertyChanged(nameof(BottomExtensionText));
        OnPropertyChanged(nameof(TopExtensionText));
        OnPropertyChanged(nameof(BottomExtensionShort));
        OnPropertyChanged(nameof(TopExtensionShort));
        OnPropertyChanged(nameof(BottomExplanation));
        OnPropertyChanged(nameof(TopExplanation));
    }

    // ---------- última configuración ----------

    private static StressUnitOption LoadStressUnit()
    {
        string key = UserSettings.Get("esfuerzo");
        return StressUnitOption.All.FirstOrDefault(u => u.Key == key) ?? StressUnitOption.KgCm2;
    }

    /// <summary>
    /// Separate files for circular and rectangular columns, so restoring one kind never applies the
    /// other's bar layout or shapes.
    /// </summary>
    private string LastConfigurationPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ArmadoEstructural2025",
        IsCircular ? "ultimo_armado_circular.json" : "ultimo_armado.json");

    /// <summary>
    /// Bar types are saved by Revit name and diameter so they can be matched again in another
    /// model. Diameter mode is saved as two-points.
    /// </summary>
    public void SaveAsLastConfiguration()
    {
        try
        {
            var config = new SavedRebarConfiguration
            {
                Cover = Cover,
                LongitudinalBarName = SelectedBarType?.RevitName,
                LongitudinalDiameter = SelectedBarType?.Diameter ?? 0,
                FaceXBarName = FaceXBarType?.RevitName,
                FaceXDiameter = FaceXBarType?.Diameter ?? 0,
                FaceYBarName = FaceYBarType?.RevitName,
                FaceYDiameter = FaceYBarType?.Diameter ?? 0,
                BarOverrides = _barOverrides.OrderBy(o => o.Key)
                    .Select(o => new SavedBarOverride { Index = o.Key, BarName = o.Value.RevitName, Diameter = o.Value.Diameter })
                    .ToList(),
                BarsAlongX = BarsAlongX,
                BarsAlongY = BarsAlongY,
                BarsCircular = BarsCircular,
                StirrupBarName = SelectedStirrupType?.RevitName,
                StirrupDiameter = StirrupDiameter,
                HookAngle = HookAngle,
                HookLength = HookLength,
                Criterion = SelectedCriterion?.Key,
                ManualConfinedLength = ManualConfinedLength,
                ManualConfinedSpacing = ManualConfinedSpacing,
                ManualCentralSpacing = ManualCentralSpacing,
                JointDepth = JointDepth,
                FirstStirrupOffset = FirstStirrupOffset,
                StirrupsInJoint = StirrupsInJoint,
                ConcreteStrength = ConcreteStrength,
                SteelYield = SteelYield,
                BottomEndMode = BottomEndMode.Key,
                TopEndMode = TopEndMode.Key,
                ManualBottomExtension = ManualBottomExtension,
                ManualTopExtension = ManualTopExtension,
                PlacementMode = IsSketchMode ? "sketch" : "two-points",
                SketchTool = IsTieTool ? "tie" : "closed",
                Shapes = InteriorStirrups.Select(SavedShape.From).ToList()
            };
            // The folder is created first because WriteAllText does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(LastConfigurationPath));
            File.WriteAllText(LastConfigurationPath,
                JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // Guardar la última configuración es opcional: un fallo no interrumpe el armado.
        }
    }

    /// <summary>
    /// Returns false without changing any state if the file is missing, unreadable or empty of
    /// content. Otherwise it applies values in order: bar types and counts first, then overrides
    /// (which SetOverride checks against the new layout), then settings, and shapes last against
    /// the final bar positions.
    /// </summary>
    public bool TryRestoreLastConfiguration()
    {
        SavedRebarConfiguration config;
        try
        {
            if (!File.Exists(LastConfigurationPath))
            {
                return false;
            }
            config = JsonSerializer.Deserialize<SavedRebarConfiguration>(File.ReadAllText(LastConfigurationPath));
            if (config == null)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        var notes = new List<string>();
        // Fields missing from the file deserialize to 0, so non-positive values keep the current
        // setting; the same rule applies to the checks that follow.
        if (config.Cover > 0)
        {
            Cover = config.Cover;
        }
        SelectedBarType = FindBarType(config.LongitudinalBarName, config.LongitudinalDiameter, notes, "de esquina") ?? SelectedBarType;
        // A face diameter of 0 means the file has no face type, so the corner type is used.
        FaceXBarType = config.FaceXDiameter > 0
            ? FindBarType(config.FaceXBarName, config.FaceXDiameter, notes, "de cara b") ?? SelectedBarType
            : SelectedBarType;
        FaceYBarType = config.FaceYDiameter > 0
            ? FindBarType(config.FaceYBarName, config.FaceYDiameter, notes, "de cara h") ?? SelectedBarType
            : SelectedBarType;
        DiameterToApply = SelectedBarType;
        SelectedStirrupType = FindBarType(config.StirrupBarName, config.StirrupDiameter, notes, "de estribo") ?? SelectedStirrupType;
        if (config.BarsAlongX >= 2)
        {
            BarsAlongX = config.BarsAlongX;
        }
        if (config.BarsAlongY >= 2)
        {
            BarsAlongY = config.BarsAlongY;
        }
        if (config.BarsCircular >= 4)
        {
            BarsCircular = config.BarsCircular;
        }
        // Overrides are restored silently and followed by a single notification, instead of one
        // status message per bar.
        _barOverrides.Clear();
        foreach (SavedBarOverride saved in config.BarOverrides ?? new List<SavedBarOverride>())
        {
            SetOverride(saved.Index, FindBarType(saved.BarName, saved.Diameter, notes, $"de la barra #{saved.Index + 1}"));
        }
        OnBarTypesChanged();
        SelectedHookType = HookTypes.FirstOrDefault(h => h.Angle == config.HookAngle) ?? SelectedHookType;
        if (config.HookLength >= 0)
        {
            HookLength = config.HookLength;
        }
        SelectedCriterion = Criteria.FirstOrDefault(c => c.Key == config.Criterion) ?? SelectedCriterion;
        if (config.ManualConfinedLength >= 0)
        {
            ManualConfinedLength = config.ManualConfinedLength;
        }
        if (config.ManualConfinedSpacing > 0)
        {
            ManualConfinedSpacing = config.ManualConfinedSpacing;
        }
        if (config.ManualCentralSpacing > 0)
        {
            ManualCentralSpacing = config.ManualCentralSpacing;
        }
        if (config.JointDepth >= 0)
        {
            JointDepth = config.JointDepth;
        }
        if (config.FirstStirrupOffset >= 0)
        {
            FirstStirrupOffset = config.FirstStirrupOffset;
        }
        if (config.StirrupsInJoint.HasValue)
        {
            StirrupsInJoint = config.StirrupsInJoint.Value;
        }
        // Zero values leave the current materials alone, and an f'c read from the model is kept.
        SetMaterials(config.ConcreteStrength, config.SteelYield);
        BottomEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.BottomEndMode) ?? BottomEndMode;
        TopEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.TopEndMode) ?? TopEndMode;
        if (config.ManualBottomExtension > 0)
        {
            ManualBottomExtension = config.ManualBottomExtension;
        }
        if (config.ManualTopExtension > 0)
        {
            ManualTopExtension = config.ManualTopExtension;
        }
        // Sketch mode is not restored for circular columns, and diameter mode is never restored.
        SetPlacementMode(config.PlacementMode == "sketch" && !IsCircular ? PlacementMode.Sketch : PlacementMode.TwoPoints);
        SetSketchTool(config.SketchTool == "tie" ? SketchTool.Tie : SketchTool.ClosedStirrup);
        // Circular columns have no interior shapes, so saved shapes are ignored and none are
        // reported as discarded.
        int discarded = IsCircular ? 0 : RestoreShapes(config.Shapes ?? new List<SavedShape>());
        if (discarded > 0)
        {
            notes.Add($"{discarded} estribo(s)/grapa(s) no encajaban en esta sección y se descartaron");
        }
        RefreshDisplayTexts();
        StatusText = "Se cargó tu última configuración de armado"
                     + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")." : ".");
        return true;
    }

    private RebarOption FindBarType(string name, double diameter, List<string> notes, string role)
    {
        // An exact Revit name match wins; otherwise the closest diameter within 0.6 mm is used, so
        // a saved 15.9 mm matches a 16 mm type.
        RebarOption byName = BarTypes.FirstOrDefault(t => t.RevitName == name);
        if (byName != null)
        {
            return byName;
        }
        RebarOption byDiameter = BarTypes
            .Where(t => Math.Abs(t.Diameter - diameter) <= 0.6)
            .OrderBy(t => Math.Abs(t.Diameter - diameter))
            .FirstOrDefault();
        // A note is added only when nothing matched and a name was saved.
        if (byDiameter == null && !string.IsNullOrEmpty(name))
        {
            notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
        }
        return byDiameter;
    }

    /// <summary>
    /// Replaces all interior shapes and returns how many saved ones could not be used. Free
    /// vertices are clamped to the current section and must enclose at least the minimum area;
    /// bar-based shapes need at least two distinct indices valid for the current layout. An unknown
    /// Kind also counts as discarded.
    /// </summary>
    private int RestoreShapes(List<SavedShape> shapes)
    {
        InteriorStirrups.Clear();
        List<Point> bars = GetBarPositions();
        int discarded = 0;
        foreach (SavedShape saved in shapes)
        {
            switch (saved.Kind)
            {
                case SavedShape.FreeKind:
                {
                    List<Point> vertices = (saved.Vertices ?? new List<double[]>())
                        .Where(v => v != null && v.Length == 2)
                        .Select(v => ClampToStirrupZone(new Point(v[0], v[1])))
                        .ToList();
                    if (vertices.Count >= 3 && Math.Abs(PolygonArea(vertices)) >= MinStirrupArea)
                    {
                        InteriorStirrups.Add(StirrupShape.FromSketch(vertices));
                        continue;
                    }
                    break;
                }
                case SavedShape.TieKind:
                case SavedShape.BarsKind:
                {
                    List<int> indices = saved.Bars ?? new List<int>();
                    if (indices.Count >= 2
                        && indices.All(i => i >= 0 && i < bars.Count)
                        && indices.Distinct().Count() == indices.Count)
                    {
                        InteriorStirrups.Add(new StirrupShape(indices, saved.Kind == SavedShape.TieKind));
                        continue;
                    }
                    break;
                }
            }
            discarded++;
        }
        return discarded;
    }

    /// <summary>
    /// JSON model of the last configuration; property names become the JSON keys, so renaming one
    /// stops existing files from filling it.
    /// </summary>
    private sealed class SavedRebarConfiguration
    {
        /// <summary>
        /// Always written as 1; nothing in this class reads it back.
        /// </summary>
        public int Version { get; set; } = 1;
        public double Cover { get; set; }
        public string LongitudinalBarName { get; set; }
        public double LongitudinalDiameter { get; set; }
        // Cara X/Y (también guarda los diámetros individuales por orden anti-horario).
        public string FaceXBarName { get; set; }
        public double FaceXDiameter { get; set; }
        public string FaceYBarName { get; set; }
        public double FaceYDiameter { get; set; }
        public List<SavedBarOverride> BarOverrides { get; set; }
        public int BarsAlongX { get; set; }
        public int BarsAlongY { get; set; }
        public int BarsCircular { get; set; }
        public string StirrupBarName { get; set; }
        public double StirrupDiameter { get; set; }
        public int HookAngle { get; set; }
        public double HookLength { get; set; }
        public string Criterion { get; set; }
        public double ManualConfinedLength { get; set; }
        public double ManualConfinedSpacing { get; set; }
        public double ManualCentralSpacing { get; set; }
        public double JointDepth { get; set; }
        public double FirstStirrupOffset { get; set; }
        /// <summary>
        /// Nullable so that a file without this field keeps the current setting instead of turning
        /// it off.
        /// </summary>
        public bool? StirrupsInJoint { get; set; }
        public double ConcreteStrength { get; set; }
        public double SteelYield { get; set; }
        public string BottomEndMode { get; set; }
        public string TopEndMode { get; set; }
        public double ManualBottomExtension { get; set; }
        public double ManualTopExtension { get; set; }
        public string PlacementMode { get; set; }
        public string SketchTool { get; set; }
        public List<SavedShape> Shapes { get; set; }
    }

    /// <summary>
    /// One per-bar override, saved by type name and diameter so FindBarType can match it in another
    /// model.
    /// </summary>
    private sealed class SavedBarOverride
    {
        public int Index { get; set; }       // orden anti-horario de la barra
        public string BarName { get; set; }
        public double Diameter { get; set; }
    }

    private sealed class SavedShape
    {
        /// <summary>
        /// These strings are stored in the file and compared in RestoreShapes, so changing them
        /// makes saved shapes unreadable.
        /// </summary>
        public const string FreeKind = "libre";
        public const string TieKind = "grapa";
        public const string BarsKind = "barras";

        public string Kind { get; set; }
        public List<int> Bars { get; set; }
        public List<double[]> Vertices { get; set; }

        /// <summary>
        /// Free shapes save their vertex coordinates in mm as pairs; tie and bar-based shapes save
        /// only the bar indices.
        /// </summary>
        public static SavedShape From(StirrupShape shape)
        {
            if (shape.IsFree)
            {
                return new SavedShape
                {
                    Kind = FreeKind,
                    Vertices = shape.Vertices.Select(p => new[] { p.X, p.Y }).ToList()
                };
            }
            return new SavedShape
            {
                Kind = shape.IsTie ? TieKind : BarsKind,
                Bars = shape.BarIndices.ToList()
            };
        }
    }
}
