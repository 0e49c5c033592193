using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Datos para armar un muro de hormigón: <b>elementos de borde</b> en los extremos
    /// (barras longitudinales, estribos cerrados y grapas, con la longitud confinada y las
    /// separaciones calculadas por el criterio elegido) y un <b>alma</b> con verticales,
    /// horizontales y grapas en una o dos mallas.
    /// </summary>
    public partial class ConcreteWallRebarViewModel : ObservableObject
    {
        /// <summary>Área mínima de un estribo, bajo la cual se indica un error en el panel.</summary>
        public const double MinStirrupArea = 100.0;

        /// <summary>
        /// Order matters here. The unit and diameter format are read first because
        /// UpdateOptionLabels needs them. InteriorStirrups exists before LoadWall, which clears it.
        /// Reset runs last because its setters refresh texts that read the wall, levels and bar
        /// types.
        /// </summary>
        public ConcreteWallRebarViewModel(IEnumerable<RebarOption>? modelBarTypes = null)
        {
            Units = LengthUnitOption.All;
            var savedUnit = UserSettings.Get("unidad");
            _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;

            DiameterFormats = DiameterFormatOption.All;
            var savedFormat = UserSettings.Get("diametro");
            _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

            // Los tipos de barra/diámetro salen de los RebarBarType del modelo abierto.
            // Si el modelo no los tiene, se ofrecen diámetros genéricos y se avisa.
            var modelTypes = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
                .Where(t => t.Diameter > 0)
                .OrderBy(t => t.Diameter).ThenBy(t => t.RevitName)
                .ToList();
            BarTypesFromModel = modelTypes.Count > 0;
            if (!BarTypesFromModel)
            {
                // These generic diameters only fill the panel and preview. Validate still refuses
                // to build while BarTypesFromModel is false.
                modelTypes = new double[] { 6, 8, 10, 12, 16, 20, 25, 32 }
                    .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d)).ToList();
            }
            BarTypes = modelTypes.AsReadOnly();
            // Stirrups choose from the same list object as the longitudinal bars, so a label
            // change applies to both.
            StirrupTypes = BarTypes;
            HookTypes = new[] { new HookOption("90° estándar", 90), new HookOption("135° sísmico", 135), new HookOption("180° estándar", 180) };
            // Labels depend on SelectedDiameterFormat, which must already be assigned above.
            UpdateOptionLabels();
            Criteria = BoundaryCriterionOption.All;

            // The collection and its handler have to exist before LoadWall and Reset, because both
            // call Clear on it.
            InteriorStirrups = new ObservableCollection<StirrupShape>();
            InteriorStirrups.CollectionChanged += InteriorStirrups_CollectionChanged;

            // This is a placeholder wall with three levels, so StoryCount is 2 and the story texts
            // have something to show before a real wall is loaded.
            LoadWall("Sin muro", 4000, 200, 6000, new List<WallOpening>(), new[]
            {
                new LevelMark("Nivel 1", 0),
                new LevelMark("Nivel 2", 3000),
                new LevelMark("Nivel 3", 6000),
            });
            Reset();

            // This is set after Reset because Reset overwrites StatusText with its own ready
            // message.
            if (!BarTypesFromModel)
                StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
        }

        /// <summary>Se eleva cuando cambia cualquier parámetro; la vista redibuja.</summary>
        public event EventHandler? PreviewChanged;

        #region Unidades

        /// <summary>Unidades de longitud disponibles.</summary>
        public IReadOnlyList<LengthUnitOption> Units { get; }

        private LengthUnitOption _selectedUnit;

        /// <summary>Unidad de visualización (los cálculos siempre son en mm internamente).</summary>
        public LengthUnitOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // A null value is ignored. The unit is saved and texts are refreshed only when the
                // value actually changes.
                if (value == null || !SetField(ref _selectedUnit, value)) return;
                UserSettings.Set("unidad", value.Key);
                RefreshDisplayTexts();
                RaisePreviewChanged();
            }
        }

        /// <summary>Formatos para mostrar diámetros.</summary>
        public IReadOnlyList<DiameterFormatOption> DiameterFormats { get; }

        private DiameterFormatOption _selectedDiameterFormat;

        /// <summary>Formato de visualización de los diámetros.</summary>
        public DiameterFormatOption SelectedDiameterFormat
        {
            get => _selectedDiameterFormat;
            set
            {
                // A null value is ignored. Labels are rebuilt only on a real change, because
                // duplicate detection depends on the formatted text.
                if (value == null || !SetField(ref _selectedDiameterFormat, value)) return;
                UserSettings.Set("diametro", value.Key);
                UpdateOptionLabels();
                RaisePreviewChanged();
            }
        }

        /// <summary>Símbolo de la unidad de longitud seleccionada.</summary>
        public string UnitSymbol => SelectedUnit.Symbol!;

        /// <summary>Formatos de texto según la unidad elegida.</summary>
        public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);
        /// <summary>
        /// For example, 3000 mm shown in the selected unit followed by its symbol.
        /// </summary>
        public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

        /// <summary>Cota con signo y unidad, p. ej. «+ 3.000 mm» o «- 1,5 m».</summary>
        public string FormatElevation(double mm)
            => (mm > 1e-6 ? "+" : (mm < -1e-6 ? "-" : "±")) + SelectedUnit.FormatLength(Math.Abs(mm)) + " " + SelectedUnit.Symbol;
        #endregion

        #region Muro

        private string _wallName = string.Empty;
        /// <summary>Nombre del muro.</summary>
        public string WallName { get => _wallName; private set => SetField(ref _wallName, value); }

        private int _wallCount = 1;
        /// <summary>Número de muros que se armarán (los seleccionados en Revit).</summary>
        public int WallCount
        {
            get => _wallCount;
            // The count is clamped to at least 1. The notice text is refreshed only when the
            // stored value changes.
            set { if (SetField(ref _wallCount, Math.Max(1, value))) OnPropertyChanged(nameof(WallCountText)); }
        }

        /// <summary>Texto del aviso de cuántos muros se armarán.</summary>
        public string WallCountText => WallCount == 1
            ? "Se armará 1 muro."
            : $"Se armarán {WallCount} muros del mismo espesor. La vista previa muestra el primero; " +
              "cada muro usa su propio largo, altura, vanos y niveles.";

        private double _wallLength;
        /// <summary>Largo del muro (eje X) en mm.</summary>
        public double WallLength => _wallLength;

        private double _thickness;
        /// <summary>Espesor del muro (eje Y) en mm.</summary>
        public double Thickness => _thickness;

        private double _wallHeight;
        /// <summary>Altura del muro (Z) en mm.</summary>
        public double WallHeight => _wallHeight;

        private IReadOnlyList<WallOpening> _openings = new List<WallOpening>();
        /// <summary>Vanos del muro del que se leyeron los datos (coordenadas del hueco en mm).</summary>
        public IReadOnlyList<WallOpening> Openings => _openings;

        private IReadOnlyList<LevelMark> _levels = new List<LevelMark>();
        /// <summary>Niveles del muro (cotas en mm, ordenadas de abajo arriba).</summary>
        public IReadOnlyList<LevelMark> Levels => _levels;

        /// <summary>Número de tramos = niveles − 1.</summary>
        public int StoryCount => Math.Max(0, _levels.Count - 1);

        /// <summary>Altura total del muro en mm (desde el primer al último nivel).</summary>
        public double TotalHeight => _levels.Count >= 2
            ? _levels[_levels.Count - 1].Elevation - _levels[0].Elevation : 0;

        /// <summary>Medidas del muro en un solo texto, p. ej. «4.000 × 200 × 6.000 mm».</summary>
        public string WallSizeText
            => $"{FormatLength(WallLength)} × {FormatLength(Thickness)} × {FormatLength(WallHeight)} {UnitSymbol}";

        /// <summary>Resumen de los vanos leídos.</summary>
        public string OpeningsText => _openings.Count == 0
            ? "Sin vanos"
            : $"{_openings.Count} vano(s): las barras de alma se cortan en ellos.";

        /// <summary>Niveles del muro como filas (nombre + altura del tramo), de abajo arriba.</summary>
        public IReadOnlyList<StoryRow> StoryRows => Enumerable.Range(0, StoryCount)
            .Select(i => new StoryRow(_levels[i].Name, FormatLengthWithUnit(GetStoryHeight(i))))
            .ToList();

        /// <summary>Altura del tramo <paramref name="index"/> (entre su nivel y el de arriba).</summary>
        public double GetStoryHeight(int index) => _levels[index + 1].Elevation - _levels[index].Elevation;

        private int _selectedStoryIndex;
        /// <summary>Índice del tramo cuyos parámetros de la pestaña Tramo se están editando.</summary>
        public int SelectedStoryIndex
        {
            get => _selectedStoryIndex;
            // No clamping happens here. AppliedZoneText and CalculationText clamp the index
            // themselves, and SelectedStoryName shows "—" when it is out of range.
            set { if (SetAndRefresh(ref _selectedStoryIndex, value)) OnPropertyChanged(nameof(SelectedStoryName)); }
        }

        /// <summary>Nombre del tramo seleccionado.</summary>
        public string SelectedStoryName =>
            SelectedStoryIndex < 0 || SelectedStoryIndex >= StoryCount ? "—" : _levels[SelectedStoryIndex].Name;

        /// <summary>Carga un muro leído del modelo. <paramref name="lengthMm"/>/<paramref name="heightMm"/> son el
        /// largo y la altura del muro (mm) y <paramref name="levels"/> sus niveles.</summary>
        public void LoadWall(string name, double lengthMm, double thicknessMm, double heightMm,
            IEnumerable<WallOpening> openings, IEnumerable<LevelMark> levels)
        {
            WallName = name;
            _wallLength = lengthMm;
            _thickness = thicknessMm;
            _wallHeight = heightMm;
            // A null collection becomes an empty read-only list.
            _openings = (openings ?? Enumerable.Empty<WallOpening>()).ToList().AsReadOnly();
            // Levels are sorted by Elevation so that story i always lies between level i and level
            // i + 1.
            _levels = (levels ?? Enumerable.Empty<LevelMark>()).OrderBy(l => l.Elevation).ToList().AsReadOnly();
            // The field is written directly, with no refresh, because the preview refresh happens
            // once at the end of this method.
            _selectedStoryIndex = 0;

            // Interior stirrups refer to the previous wall's bar layout, so they are dropped.
            InteriorStirrups.Clear();
            OnPropertyChanged(nameof(WallLength));
            OnPropertyChanged(nameof(Thickness));
            // Depth is derived from Thickness, so it must be notified together with it.
            OnPropertyChanged(nameof(Depth));
            OnPropertyChanged(nameof(WallHeight));
            OnPropertyChanged(nameof(Openings));
            OnPropertyChanged(nameof(OpeningsText));
            OnPropertyChanged(nameof(Levels));
            OnPropertyChanged(nameof(StoryCount));
            OnPropertyChanged(nameof(SelectedStoryIndex));
            OnPropertyChanged(nameof(SelectedStoryName));
            // Unit-formatted texts such as WallSizeText and StoryRows depend on the new
            // dimensions.
            RefreshDisplayTexts();
            RaisePreviewChanged();
        }

        #endregion

        #region Armadura del elemento de borde

        private double _cover;
        /// <summary>Recubrimiento libre, medido al paño.</summary>
        public double Cover
        {
            get => _cover;
            private set => SetAndRefresh(ref _cover, value);
        }

        /// <summary>Recubrimiento con unidad, p. ej. «25 mm»; también se puede escribir un valor.</summary>
        public string CoverText
        {
            get => FormatLength(Cover);
            set => ParseLength(value, mm => Cover = mm, "recubrimiento");
        }

        private bool _hasStartBoundary = true;
        /// <summary>Se arma el elemento de borde del extremo inicial (x = 0).</summary>
        public bool HasStartBoundary
        {
            get => _hasStartBoundary;
            set { if (SetAndRefresh(ref _hasStartBoundary, value)) OnBoundaryToggled(); }
        }

        private bool _hasEndBoundary = true;
        /// <summary>Se arma el elemento de borde del extremo final.</summary>
        public bool HasEndBoundary
        {
            get => _hasEndBoundary;
            set { if (SetAndRefresh(ref _hasEndBoundary, value)) OnBoundaryToggled(); }
        }

        /// <summary>True si se arma al menos un elemento de borde.</summary>
        public bool HasAnyBoundary => HasStartBoundary || HasEndBoundary;

        private double _boundaryLength;
        /// <summary>Largo del elemento de borde (sección X) en mm.</summary>
        public double BoundaryLength
        {
            get => _boundaryLength;
            // Width is an alias that the preview reads, and BoundarySectionText shows it, so both
            // are notified together with BoundaryLength.
            private set { if (SetAndRefresh(ref _boundaryLength, value)) { OnPropertyChanged(nameof(Width)); OnPropertyChanged(nameof(BoundarySectionText)); } }
        }

        /// <summary>Largo del elemento de borde con unidad; también se puede escribir un valor.</summary>
        public string BoundaryLengthText
        {
            get => FormatLength(BoundaryLength);
            set => ParseLength(value, mm => BoundaryLength = Math.Max(0, mm), "largo del elemento de borde");
        }

        /// <summary>Largo del elemento de borde (sección X); es la propiedad que dibuja la vista previa.</summary>
        public double Width => BoundaryLength;

        /// <summary>El elemento de borde ocupa todo el espesor del muro (sección Y = <see cref="Thickness"/>).</summary>
        public double Depth => Thickness;

        /// <summary>Sección del elemento de borde. Ocupa todo el espesor del muro; el
        /// largo lo indica el usuario. El "elemento de borde" es la zona de la sección donde se
        /// colocan las barras y los estribos.</summary>
        public string BoundarySectionText => $"{FormatLength(Width)} × {FormatLength(Depth)} {UnitSymbol}";

        /// <summary>Tipos de barra.</summary>
        public IReadOnlyList<RebarOption> BarTypes { get; }

        /// <summary>True si los tipos de barra salen del modelo abierto (RebarBarType); false si se usan
        /// diámetros genéricos porque el modelo no tiene tipos de armadura.</summary>
        public bool BarTypesFromModel { get; }

        /// <summary>Texto de origen de los tipos de barra, para el panel.</summary>
        public string BarTypesSourceText => BarTypesFromModel
            ? $"Se muestran los {BarTypes.Count} tipos de barra del modelo abierto."
            : "El modelo no tiene tipos de barra (RebarBarType): se muestran diámetros genéricos. " +
              "Carga los tipos de barra en Revit para usar los del proyecto.";

        private RebarOption _selectedBarType = null!;
        /// <summary>Tipo de las barras longitudinales.</summary>
        public RebarOption SelectedBarType
        {
            get => _selectedBarType;
            set { if (SetAndRefresh(ref _selectedBarType, value)) OnPropertyChanged(nameof(LongitudinalDiameter)); }
        }

        /// <summary>Diámetro de las barras longitudinales.</summary>
        public double LongitudinalDiameter => SelectedBarType?.Diameter ?? 16;

        private int _barsAlongX;
        /// <summary>Barras repartidas a lo largo del muro, por cada cara del elemento de borde.</summary>
        public int BarsAlongX
        {
            get => _barsAlongX;
            set { if (SetAndRefresh(ref _barsAlongX, value)) OnBarLayoutChanged(); }
        }

        private int _barsAlongY;
        /// <summary>Barras repartidas a lo largo del espesor del muro, por cada cara del elemento de borde.</summary>
        public int BarsAlongY
        {
            get => _barsAlongY;
            set { if (SetAndRefresh(ref _barsAlongY, value)) OnBarLayoutChanged(); }
        }

        /// <summary>Total de barras longitudinales del elemento de borde (recorrido perimetral compartiendo esquinas):
        /// 2·nx + 2·ny − 4.</summary>
        public int TotalBars => 2 * Math.Max(2, BarsAlongX) + 2 * Math.Max(2, BarsAlongY) - 4;

        /// <summary>Tipos para los estribos.</summary>
        public IReadOnlyList<RebarOption> StirrupTypes { get; }

        private RebarOption _selectedStirrupType = null!;
        /// <summary>Tipo de los estribos de la grilla repetida.</summary>
        public RebarOption SelectedStirrupType
        {
            get => _selectedStirrupType;
            set { if (SetAndRefresh(ref _selectedStirrupType, value)) OnPropertyChanged(nameof(StirrupDiameter)); }
        }

        /// <summary>Diámetro de los estribos.</summary>
        public double StirrupDiameter => SelectedStirrupType?.Diameter ?? 8;

        /// <summary>Radio de doblez de los estribos medido al eje de la barra, mm.</summary>
        public double TieBendRadius => BendRadius(SelectedStirrupType, StirrupDiameter);

        /// <summary>
        /// Criterios de confinamiento del elemento de borde.
        /// </summary>
        public IReadOnlyList<BoundaryCriterionOption> Criteria { get; }

        private BoundaryCriterionOption _selectedCriterion = null!;
        /// <summary>Criterio elegido.</summary>
        public BoundaryCriterionOption SelectedCriterion
        {
            get => _selectedCriterion;
            // A null value is ignored, so the combo box cannot leave the criterion empty.
            set { if (value != null && SetAndRefresh(ref _selectedCriterion, value)) OnPropertyChanged(nameof(IsManualCriterion)); }
        }

        /// <summary>True si se calcula a mano; false si se elige un criterio automático.</summary>
        public bool IsManualCriterion => SelectedCriterion?.Criterion == BoundaryCriterion.Manual;

        private double _manualConfinedLength;
        /// <summary>Longitud confinada cuando el criterio es manual.</summary>
        public double ManualConfinedLength
        {
            get => _manualConfinedLength;
            private set => SetAndRefresh(ref _manualConfinedLength, value);
        }

        /// <summary>Longitud confinada manual con unidad; también se puede escribir un valor.</summary>
        public string ManualConfinedLengthText
        {
            get => FormatLength(ManualConfinedLength);
            set => ParseLength(value, mm => ManualConfinedLength = Math.Max(0, mm), "longitud confinada");
        }

        private double _manualConfinedSpacing;
        /// <summary>Separación de los estribos dentro de la longitud confinada, cuando el criterio es manual.</summary>
        public double ManualConfinedSpacing
        {
            get => _manualConfinedSpacing;
            private set => SetAndRefresh(ref _manualConfinedSpacing, value);
        }

        /// <summary>Separación confinada manual con unidad; también se puede escribir un valor.</summary>
        public string ManualConfinedSpacingText
        {
            get => FormatLength(ManualConfinedSpacing);
            set => ParseLength(value, mm => ManualConfinedSpacing = mm, "separación confinada");
        }

        private double _manualCentralSpacing;
        /// <summary>Separación de los estribos en el tramo central, cuando el criterio es manual.</summary>
        public double ManualCentralSpacing
        {
            get => _manualCentralSpacing;
            private set => SetAndRefresh(ref _manualCentralSpacing, value);
        }

        /// <summary>Separación central manual con unidad; también se puede escribir un valor.</summary>
        public string ManualCentralSpacingText
        {
            get => FormatLength(ManualCentralSpacing);
            set => ParseLength(value, mm => ManualCentralSpacing = mm, "separación central");
        }

        private double _jointDepth;
        /// <summary>Espesor de la losa/viga donde termina el muro (0 si no hay losas).</summary>
        public double JointDepth
        {
            get => _jointDepth;
            private set => SetAndRefresh(ref _jointDepth, value);
        }

        /// <summary>Espesor de la losa con unidad; también se puede escribir un valor.</summary>
        public string JointDepthText
        {
            get => FormatLength(JointDepth);
            set => ParseLength(value, mm => JointDepth = Math.Max(0, mm), "espesor de losa");
        }

        private double _firstStirrupOffset;
        /// <summary>Distancia del primer estribo desde el primer nivel.</summary>
        public double FirstStirrupOffset
        {
            get => _firstStirrupOffset;
            private set => SetAndRefresh(ref _firstStirrupOffset, value);
        }

        /// <summary>Distancia del primer estribo con unidad; también se puede escribir un valor.</summary>
        public string FirstStirrupOffsetText
        {
            get => FormatLength(FirstStirrupOffset);
            set => ParseLength(value, mm => FirstStirrupOffset = Math.Max(0, mm), "primer estribo");
        }

        private bool _stirrupsInJoint = true;
        /// <summary>True para agregar estribos en la losa</summary>
        public bool StirrupsInJoint
        {
            get => _stirrupsInJoint;
            set => SetAndRefresh(ref _stirrupsInJoint, value);
        }

        /// <summary>Altura libre del muro descontada la losa de conexión (mm).</summary>
        public double GetClearHeight(double storyHeight) => storyHeight - JointDepth;

        /// <summary>Zonas de estribos con el criterio activo aplicado a una altura libre dada.</summary>
        public ZoneParameters GetZoneParameters(double clearHeight)
        {
            // The rounding step depends on the display unit, so spacings snap to round millimetre
            // values or round inch values.
            bool inches = SelectedUnit == LengthUnitOption.Inches;
            double step = StirrupLayoutCalculator.SpacingStep(inches);

            if (IsManualCriterion)
            {
                return new ZoneParameters
                {
                    ConfinedLength = ManualConfinedLength,
                    ConfinedSpacing = ManualConfinedSpacing,
                    CentralSpacing = ManualCentralSpacing,
                    FirstOffset = FirstStirrupOffset,
                    RoundingStep = step,
                    Explanation = "Valores definidos manualmente."
                };
            }

            // Automatic criteria apply one spacing over the whole clear height. Only the manual
            // branch uses separate confined and central spacings.
            double db = LongitudinalDiameter;
            // b is the smaller side of the boundary section. For example, a 400 × 200 section
            // gives b = 200.
            double depth = Math.Min(Width, Depth);
            var sb = new StringBuilder();
            double so;
            if (SelectedCriterion?.Criterion == BoundaryCriterion.AciSpecial)
            {
                // hx depends on the stirrups and ties drawn, so adding a tie can raise the
                // spacing.
                double hx = ComputeHx();
                // so is clamped to the range 100–150. For example, hx = 200 gives 150, and hx ≥
                // 350 gives 100.
                double soTop = Math.Min(150, Math.Max(100, 100 + (350 - hx) / 3.0));
                // For example, with b = 200, db = 16 and so = 150, the result is s = min(66.7, 96,
                // 150) = 66.7.
                so = Math.Min(Math.Min(depth / 3.0, 6 * db), soTop);
                sb.AppendLine($"s = mín(b/3 = {F(depth / 3.0)}, 6db = {F(6 * db)}, so = {F(soTop)}) = {F(so)} mm");
                sb.AppendLine($"   so = 100 + (350 − hx)/3, con hx = {F(hx)} mm, entre 100 y 150");
                // hx is only reported against this limit; it does not change s.
                double hxMax = Math.Min(350, 2.0 * depth / 3.0);
                if (hx > hxMax + 1e-6)
                    sb.AppendLine($"⚠ hx = {F(hx)} mm supera mín(350, 2b/3) = {F(hxMax)} mm (§18.10.6.4(f)): "
                                  + "añade grapas o estribos interiores.");
            }
            else
            {
                // For example, db = 16 gives min(128, 200) = 128 mm.
                so = Math.Min(8 * db, 200);
                sb.AppendLine($"s = mín(8db = {F(8 * db)}, 200) = {F(so)} mm");
            }

            // The spacing is floored to a multiple of the step, never rounded up, and never drops
            // below one step. The 1e-6 keeps an exact multiple from falling a step because of
            // floating-point error.
            double spacing = Math.Max(step, Math.Floor(so / step + 1e-6) * step);
            // The first stirrup is capped at s/2 even if the user asked for a larger offset.
            double first = Math.Min(FirstStirrupOffset, spacing / 2.0);
            sb.Append($"Valor redondeado: s = {F(spacing)} mm en toda la altura; primer estribo a {F(first)} mm (≤ s/2).");

            return new ZoneParameters
            {
                ConfinedLength = Math.Max(clearHeight, 1),
                ConfinedSpacing = spacing,
                CentralSpacing = spacing,
                FirstOffset = first,
                RoundingStep = step,
                Explanation = sb.ToString()
            };
        }

        /// <summary>Estribos a lo largo de un tramo, calculados sobre su altura libre descontada la losa.</summary>
        public List<StirrupRun> GetStirrupRuns(double storyHeight)
        {
            double clear = GetClearHeight(storyHeight);
            // JointDepth and StirrupsInJoint are passed on so the calculator can add stirrups
            // inside the slab above the clear height.
            return StirrupLayoutCalculator.Compute(clear, GetZoneParameters(clear), JointDepth, StirrupsInJoint);
        }

        /// <summary>Estribos del tramo <paramref name="storyIndex"/>.</summary>
        public List<StirrupRun> GetStirrupRunsForStory(int storyIndex)
            => storyIndex < 0 || storyIndex >= StoryCount ? new List<StirrupRun>() : GetStirrupRuns(GetStoryHeight(storyIndex));

        /// <summary>Texto con las zonas resultantes del tramo seleccionado y las dimensiones usadas en los cálculos.</summary>
        public string AppliedZoneText
        {
            get
            {
                if (!HasAnyBoundary) return "Sin elementos de borde.";
                // The index is clamped before the StoryCount check. GetStoryHeight is only reached
                // after that check passes.
                int i = Math.Max(0, Math.Min(SelectedStoryIndex, StoryCount - 1));
                if (StoryCount == 0 || SelectedCriterion == null) return "—";
                double clear = GetClearHeight(GetStoryHeight(i));
                var runs = GetStirrupRuns(GetStoryHeight(i));
                string desc = runs.Count == 0
                    ? "sin estribos (tramo demasiado bajo)"
                    : string.Join(" + ", runs.Select(r => $"{r.Count}@{(r.Count > 1 ? FormatLength(r.Spacing) : "—")} ({r.Zone.ToLowerInvariant()})"));
                return $"Tramo {_levels[i].Name}: altura libre = {FormatLengthWithUnit(clear)}{Environment.NewLine}" +
                       $"Estribos: {desc} ({runs.Sum(r => r.Count)} en total)";
            }
        }

        /// <summary>Texto con el cálculo seguido para cada zona.</summary>
        public string CalculationText
        {
            get
            {
                if (StoryCount == 0 || SelectedCriterion == null || !HasAnyBoundary) return string.Empty;
                int i = Math.Max(0, Math.Min(SelectedStoryIndex, StoryCount - 1));
                return GetZoneParameters(GetClearHeight(GetStoryHeight(i))).Explanation;
            }
        }

        /// <summary>
        /// hx: luz horizontal máxima entre barras longitudinales arriostradas consecutivas. Una barra
        /// queda arriostrada si un vértice del estribo perimetral o de un estribo interior está a su
        /// alcance, o si una grapa la ata. Se calcula sobre la planta del elemento de borde.
        /// </summary>
        public double ComputeHx()
        {
            var bars = GetBarPositions();
            // Fewer than 4 positions means the section is too small to hold bars, and hx is
            // reported as 0.
            if (bars.Count < 4) return 0;
            double radius = LongitudinalDiameter / 2 + StirrupDiameter / 2;
            // The bar centre sits diagonally from the stirrup corner at radius·√2. With db = 16
            // and a 10 mm stirrup, radius = 13 and reach ≈ 20.4 mm; the extra 2 mm absorbs
            // rounding.
            double reach = radius * Math.Sqrt(2) + 2; // el doblez del estribo abraza la barra por una diagonal

            var supported = new HashSet<int>();
            void AddOutline(IReadOnlyList<Point> outline)
            {
                for (int t = 0; t < bars.Count; t++)
                    if (outline.Any(v => (v - bars[t]).Length <= reach)) supported.Add(t);
            }

            AddOutline(GetPerimeterStirrup());
            foreach (var shape in InteriorStirrups)
            {
                if (shape.IsTie)
                {
                    // A tie supports its two bars directly, without a reach test. Out-of-range
                    // indices are filtered out below.
                    foreach (int b in shape.BarIndices) supported.Add(b);
                    continue;
                }

                AddOutline(GetStirrupOutline(shape, bars));
            }

            // Supported bars are taken in perimeter order. The modulo closes the loop, so the last
            // bar is paired with the first, and each gap is measured as a straight chord.
            var ordered = supported.Where(b => b < bars.Count).OrderBy(b => b).ToList();
            if (ordered.Count < 2) return 0;
            double hx = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                Point a = bars[ordered[i]], b = bars[ordered[(i + 1) % ordered.Count]];
                hx = Math.Max(hx, (b - a).Length);
            }

            return hx;
        }

        #endregion

        #region Estribos interiores y grapas

        private PlacementMode _placementMode;

        /// <summary>Añadir estribos interiores: marcando dos barras por su esquina opuesta.</summary>
        public bool IsTwoPointsMode
        {
            get => _placementMode == PlacementMode.TwoPoints;
            set { if (value) SetPlacementMode(PlacementMode.TwoPoints); }
        }

        /// <summary>Añadir estribos interiores: dibujando la forma a mano.</summary>
        public bool IsSketchMode
        {
            get => _placementMode == PlacementMode.Sketch;
            set { if (value) SetPlacementMode(PlacementMode.Sketch); }
        }

        private SketchTool _sketchTool;

        /// <summary>Herramienta de boceto: estribo cerrado.</summary>
        public bool IsClosedStirrupTool
        {
            get => _sketchTool == SketchTool.ClosedStirrup;
            set { if (value) SetSketchTool(SketchTool.ClosedStirrup); }
        }

        /// <summary>Herramienta de boceto: grapa.</summary>
        public bool IsTieTool
        {
            get => _sketchTool == SketchTool.Tie;
            set { if (value) SetSketchTool(SketchTool.Tie); }
        }

        /// <summary>Texto que explica cómo usar el modo activo.</summary>
        public string ModeHint
        {
            get
            {
                if (!HasAnyBoundary) return "Activa un elemento de borde (pestaña Elemento de borde) para editar sus estribos y grapas.";
                if (IsTwoPointsMode) return "Dos puntos: elige dos barras del elemento de borde. Esquinas opuestas crean un estribo; barras alineadas, una grapa.";
                return IsTieTool
                    ? "Boceto · Grapa: haz clic en dos barras longitudinales para colocar una grapa. " +
                      "Selecciona una grapa y arrastra un extremo a otra barra para moverla; Supr la borra; Esc cancela."
                    : "Boceto · Estribo cerrado: clic para añadir vértices; clic en el primero, doble clic o Enter " +
                      "para cerrar. Arrastra un vértice para moverlo, clic en un lado inserta uno, clic derecho o " +
                      "Supr lo borra. Se ajusta a barras, alineaciones y rejilla; Shift = ortogonal; Esc cancela.";
            }
        }

        /// <summary>Ángulos de gancho posibles.</summary>
        public IReadOnlyList<HookOption> HookTypes { get; }

        private HookOption _selectedHookType = null!;
        /// <summary>Ángulo de los ganchos de las grapas.</summary>
        public HookOption SelectedHookType
        {
            get => _selectedHookType;
            set { if (SetAndRefresh(ref _selectedHookType, value)) OnPropertyChanged(nameof(HookAngle)); }
        }

        /// <summary>Ángulo de los ganchos de las grapas, en grados.</summary>
        public int HookAngle => SelectedHookType?.Angle ?? 135;

        private double _hookLength;
        /// <summary>Longitud a del gancho.</summary>
        public double HookLength
        {
            get => _hookLength;
            private set => SetAndRefresh(ref _hookLength, value);
        }

        /// <summary>Longitud a del gancho con unidad; también se puede escribir un valor.</summary>
        public string HookLengthText
        {
            get => FormatLength(HookLength);
            set => ParseLength(value, mm => HookLength = mm, "longitud a");
        }

        /// <summary>Estribos interiores y grapas en edición, en el orden en que se dibujaron.</summary>
        public ObservableCollection<StirrupShape> InteriorStirrups { get; }

        /// <summary>Resumen de los estribos interiores y grapas.</summary>
        public string InteriorStirrupsText =>
            InteriorStirrups.Count == 0
                ? "Sin estribos interiores ni grapas"
                : $"{InteriorStirrups.Count} estribo(s) interior(es) / grapa(s)";

        private string _statusText = string.Empty;
        /// <summary>Mensaje del panel lateral.</summary>
        public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

        /// <summary>Posiciones (sección X;Z) de las barras longitudinales del elemento de borde, en el
        /// orden perimetral.</summary>
        public List<Point> GetBarPositions()
        {
            var positions = new List<Point>();
            // Each side is clamped to at least 2 bars, the corners. Bar centres sit one cover plus
            // the stirrup diameter plus half a bar diameter in from the face.
            int nx = Math.Max(2, BarsAlongX), ny = Math.Max(2, BarsAlongY);
            double offset = Cover + StirrupDiameter + LongitudinalDiameter / 2;
            double x0 = -Width / 2 + offset, x1 = Width / 2 - offset;
            double z0 = -Depth / 2 + offset, z1 = Depth / 2 - offset;
            // The result is empty when the cover and diameters do not fit in the section. Callers
            // treat that as "no bars".
            if (x1 <= x0 || z1 <= z0) return positions;

            // Bars run bottom side left to right, right side upward, top side right to left, then
            // left side downward, with each corner listed once. Interior stirrups and saved shapes
            // store indices into this order. For example, nx = 3 and ny = 2 give indices 0–2 along
            // the bottom and 3–5 along the top.
            double dx = (x1 - x0) / (nx - 1), dz = (z1 - z0) / (ny - 1);
            for (int i = 0; i < nx; i++) positions.Add(new Point(x0 + i * dx, z0));
            for (int j = 1; j < ny; j++) positions.Add(new Point(x1, z0 + j * dz));
            for (int i = nx - 2; i >= 0; i--) positions.Add(new Point(x0 + i * dx, z1));
            for (int j = ny - 2; j >= 1; j--) positions.Add(new Point(x0, z0 + j * dz));
            return positions;
        }

        /// <summary>Estribo perimetral, por el eje del estribo (recubrimiento más medio diámetro desde el paño).</summary>
        public List<Point> GetPerimeterStirrup()
        {
            // Stirrup corners lie on the stirrup axis, half a stirrup diameter inside the cover.
            double offset = Cover + StirrupDiameter / 2;
            double x0 = -Width / 2 + offset, x1 = Width / 2 - offset;
            double z0 = -Depth / 2 + offset, z1 = Depth / 2 - offset;
            return x1 <= x0 || z1 <= z0
                ? new List<Point>()
                : new List<Point> { new(x0, z0), new(x1, z0), new(x1, z1), new(x0, z1) };
        }

        /// <summary>Contorno (sección X;Z) de un estribo o grapa en edición. Las formas libres usan
        /// sus propios vértices; una grapa queda tangente a sus dos barras y un estribo definido por
        /// barras las rodea a la distancia de abrazado (medio diámetro de barra más medio de estribo).</summary>
        public List<Point> GetStirrupOutline(StirrupShape shape, IReadOnlyList<Point> bars)
        {
            // Free shapes are copied so callers cannot change the stored vertices through the
            // returned list.
            if (shape.IsFree) return new List<Point>(shape.Vertices);

            var outline = new List<Point>();
            // Any stale index, for example after the bar count changed, yields an empty outline,
            // and callers skip it.
            if (shape.BarIndices.Any(i => i < 0 || i >= bars.Count)) return outline;

            double radius = LongitudinalDiameter / 2 + StirrupDiameter / 2; // centro del estribo a la barra
            var points = shape.BarIndices.Select(i => bars[i]).ToList();

            if (points.Count == 2)
            {
                var p0 = points[0];
                var p1 = points[1];
                if (shape.IsTie)
                {
                    // Grapa: recta entre las dos barras, desplazada hacia el centro de la sección y
                    // separada de cada barra por el radio de doblez.
                    var span = p1 - p0;
                    span.Normalize();
                    var wrap = new Vector(-span.Y, span.X);
                    var mid = p0 + (p1 - p0) / 2;
                    // The tie is offset toward the section centre, which is the origin, rather
                    // than outward past the face.
                    if (wrap.X * -mid.X + wrap.Y * -mid.Y < -1e-6) wrap = -wrap;
                    // When the bend radius is not larger than the wrap distance, legTangent is 0
                    // and the ends sit opposite the bars.
                    var centerDistance = Math.Max(radius, TieBendRadius);
                    var legTangent = centerDistance - radius;
                    outline.Add(p0 + wrap * centerDistance + span * legTangent);
                    outline.Add(p1 + wrap * centerDistance - span * legTangent);
                    return outline;
                }

                // Dos barras en esquinas opuestas: rectángulo que las rodea.
                outline.Add(new Point(Math.Min(p0.X, p1.X) - radius, Math.Min(p0.Y, p1.Y) - radius));
                outline.Add(new Point(Math.Max(p0.X, p1.X) + radius, Math.Min(p0.Y, p1.Y) - radius));
                outline.Add(new Point(Math.Max(p0.X, p1.X) + radius, Math.Max(p0.Y, p1.Y) + radius));
                outline.Add(new Point(Math.Min(p0.X, p1.X) - radius, Math.Max(p0.Y, p1.Y) + radius));
                return outline;
            }

            // Each vertex is pushed away from the centroid. A bar lying on the centroid line in an
            // axis gets no offset in that axis because Sign returns 0.
            var center = new Point(points.Average(p => p.X), points.Average(p => p.Y));
            foreach (var p in points)
                outline.Add(new Point(p.X + Sign(p.X - center.X) * radius, p.Y + Sign(p.Y - center.Y) * radius));
            return outline;
        }

        /// <summary>Convierte un punto de la sección del elemento de borde (X a lo largo del muro
        /// desde su extremo, Y a lo largo del espesor desde su cara exterior) a coordenadas del muro.</summary>
        public static Point SectionToWall(Point section, bool atEnd, double wallLength,
            double boundaryLength, double thickness)
        {
            // The section Y is measured from the section centre, so half the thickness is added to
            // measure it from the outer face. At the end, X is mirrored around the boundary
            // centre.
            double y = thickness / 2 + section.Y;
            return atEnd
                ? new Point(wallLength - boundaryLength / 2 - section.X, y)
                : new Point(boundaryLength / 2 + section.X, y);
        }

        /// <summary>Paso de la rejilla de referencias para trazar estribos: 5 mm o 1/4 de pulgada.</summary>
        public double SnapGridMm => SelectedUnit == LengthUnitOption.Inches ? 6.35 : 5;

        /// <summary>Acota un punto al área donde va el estribo en su posición actual. Si el área no
        /// existe (barras más grandes que la zona útil) devuelve el punto sin tocar.</summary>
        public Point ClampToStirrupZone(Point p)
        {
            // These limits apply to the stirrup axis: half the section minus the cover and half a
            // stirrup diameter.
            double xMax = Width / 2 - Cover - StirrupDiameter / 2;
            double yMax = Depth / 2 - Cover - StirrupDiameter / 2;
            return xMax <= 0 || yMax <= 0
                ? p
                : new Point(Math.Clamp(p.X, -xMax, xMax), Math.Clamp(p.Y, -yMax, yMax));
        }

        /// <summary>Punto en el que viaja el estribo alrededor de una barra.</summary>
        public Point GetBarWrapPoint(Point barCenter)
        {
            double radius = LongitudinalDiameter / 2 + StirrupDiameter / 2;
            return new Point(barCenter.X + Sign(barCenter.X) * radius, barCenter.Y + Sign(barCenter.Y) * radius);
        }

        /// <summary>Estribo cerrado trazado a mano. Los vértices se acotan a la zona útil y se
        /// descartan los repetidos. Devuelve null si quedan menos de 3 vértices o la forma es degenerada.</summary>
        public StirrupShape? AddFreeStirrup(IList<Point> vertices)
        {
            var points = new List<Point>();
            foreach (var p in vertices)
            {
                // Clicks within 0.5 mm of the previous kept point are treated as repeats.
                if (points.Count > 0 && (p - points[points.Count - 1]).Length <= 0.5) continue;
                points.Add(ClampToStirrupZone(p));
            }

            // A closing click on the first vertex would duplicate it, so it is removed.
            if (points.Count > 1 && (points[0] - points[points.Count - 1]).Length <= 0.5)
                points.RemoveAt(points.Count - 1);

            if (points.Count < 3)
            {
                StatusText = "Un estribo necesita al menos 3 vértices.";
                return null;
            }

            // The 100 mm² minimum rejects both tiny shapes and collinear vertices, whose area is
            // about 0.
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

        /// <summary>Mueve un vértice de un estribo en edición, acotado a la zona útil.</summary>
        public void MoveVertex(StirrupShape shape, int index, Point position)
        {
            // Only free shapes have editable vertices. Shapes defined by bars follow the bars.
            if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count) return;
            shape.Vertices[index] = ClampToStirrupZone(position);
            RaisePreviewChanged();
        }

        /// <summary>Inserta un vértice en la arista que une <paramref name="index"/> con el anterior.</summary>
        public bool InsertVertex(StirrupShape shape, int index, Point position)
        {
            // index == Count is allowed, which inserts on the edge that closes back to the first
            // vertex.
            if (shape == null || !shape.IsFree || index < 0 || index > shape.Vertices.Count) return false;
            shape.Vertices.Insert(index, ClampToStirrupZone(position));
            StatusText = $"Vértice insertado ({shape.Vertices.Count} vértices).";
            RaisePreviewChanged();
            return true;
        }

        /// <summary>Elimina un vértice de un estribo en edición. Conserva un mínimo de 3 vértices
        /// y no tiene efecto si la forma resultante quedara degenerada.</summary>
        public bool RemoveVertex(StirrupShape shape, int index)
        {
            if (shape == null || !shape.IsFree || index < 0 || index >= shape.Vertices.Count) return false;
            if (shape.Vertices.Count <= 3)
            {
                StatusText = "Un estribo necesita al menos 3 vértices. Usa Supr sin vértice resaltado para borrar el estribo.";
                return false;
            }

            var removed = shape.Vertices[index];
            shape.Vertices.RemoveAt(index);
            // The vertex is put back at the same index so the shape is left exactly as it was.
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

        /// <summary>Elimina un estribo interior o grapa.</summary>
        public void RemoveStirrup(StirrupShape shape)
        {
            if (shape != null && InteriorStirrups.Remove(shape)) StatusText = shape.IsTie ? "Grapa eliminada." : "Estribo eliminado.";
        }

        /// <summary>Añade una grapa entre dos barras longitudinales distintas; si no están alineadas,
        /// la grapa queda en diagonal.</summary>
        public StirrupShape? AddTie(int barA, int barB)
        {
            var bars = GetBarPositions();
            if (barA == barB || barA < 0 || barB < 0 || barA >= bars.Count || barB >= bars.Count)
            {
                StatusText = "Elige dos barras distintas.";
                return null;
            }

            // The duplicate test ignores which end is which.
            if (InteriorStirrups.Any(s => s.IsTie && IsSamePair(s, barA, barB)))
            {
                StatusText = "Ya existe una grapa entre esas barras.";
                return null;
            }

            var tie = new StirrupShape(new[] { barA, barB }, true);
            InteriorStirrups.Add(tie);
            StatusText = (IsAligned(bars[barA], bars[barB]) ? "Grapa añadida" : "Grapa diagonal añadida")
                + $" entre las barras {barA + 1} y {barB + 1}.";
            return tie;
        }

        /// <summary>Cambia la barra a la que se ata un extremo (0 o 1) de una grapa en edición.</summary>
        public StirrupShape? MoveTieEnd(StirrupShape tie, int end, int newBar)
        {
            // A tie is replaced by a new object at the same index rather than mutated, so
            // CollectionChanged fires and the preview redraws.
            int index = InteriorStirrups.IndexOf(tie);
            var bars = GetBarPositions();
            if (index < 0 || !tie.IsTie || tie.BarIndices.Count != 2 || end < 0 || end > 1 || newBar < 0 || newBar >= bars.Count)
                return null;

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

            var updated = tie.BarIndices.ToArray();
            updated[end] = newBar;
            var shape = new StirrupShape(updated, true);
            InteriorStirrups[index] = shape;
            StatusText = $"Grapa movida: ahora une las barras {updated[0] + 1} y {updated[1] + 1}.";
            return shape;
        }

        private static bool IsSamePair(StirrupShape shape, int a, int b) =>
            shape.BarIndices.Count == 2 &&
            ((shape.BarIndices[0] == a && shape.BarIndices[1] == b) ||
             (shape.BarIndices[0] == b && shape.BarIndices[1] == a));

        private static bool IsAligned(Point a, Point b) => Math.Abs(a.X - b.X) < 0.5 || Math.Abs(a.Y - b.Y) < 0.5;

        /// <summary>Superficie con signo (fórmula del zapatero) de un polígono; positiva si los
        /// vértices van en sentido antihorario.</summary>
        public static double PolygonArea(IReadOnlyList<Point> points)
        {
            double area = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // This is the shoelace term. A clockwise order gives a negative area, so callers
                // compare Math.Abs.
                area += a.X * b.Y - b.X * a.Y;
            }

            return area / 2;
        }

        /// <summary>Añade un estribo interior alrededor de las barras elegidas; dos barras alineadas
        /// forman una grapa.</summary>
        public bool TryAddStirrup(IList<int> barIndices)
        {
            var bars = GetBarPositions();
            // This rejects fewer than 2 bars and repeated indices.
            if (barIndices == null || barIndices.Count < 2 || barIndices.Distinct().Count() != barIndices.Count)
            {
                StatusText = "Elige al menos dos barras distintas.";
                return false;
            }

            // Indices can become stale if the bar layout changes between the clicks and this call.
            if (barIndices.Any(i => i < 0 || i >= bars.Count))
            {
                StatusText = "La distribución de barras cambió. Vuelve a elegir las barras.";
                return false;
            }

            var newSet = new HashSet<int>(barIndices);
            // The same set of bars counts as a duplicate regardless of order, and regardless of
            // whether the existing shape is a tie.
            if (InteriorStirrups.Any(s => newSet.SetEquals(s.BarIndices)))
            {
                StatusText = "Ese estribo ya existe.";
                return false;
            }

            // Two aligned bars make a tie. Two bars that are not aligned make a rectangle around
            // opposite corners.
            bool isTie = barIndices.Count == 2 && IsAligned(bars[barIndices[0]], bars[barIndices[1]]);
            InteriorStirrups.Add(new StirrupShape(barIndices, isTie));
            StatusText = isTie
                ? $"Grapa añadida entre las barras {barIndices[0] + 1} y {barIndices[1] + 1}."
                : $"Estribo añadido alrededor de {barIndices.Count} barras.";
            return true;
        }

        /// <summary>Deshace el último estribo interior añadido.</summary>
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

        /// <summary>Borra todos los estribos interiores.</summary>
        public void ClearInteriorStirrups()
        {
            if (InteriorStirrups.Count == 0) return;
            InteriorStirrups.Clear();
            StatusText = "Estribos interiores eliminados.";
        }

        #endregion

        #region Valores iniciales, validación y construcción

        /// <summary>Vuelve a los valores iniciales (sin leer el modelo de nuevo).</summary>
        public void Reset()
        {
            // Each setter refreshes the preview. BarsAlongX and BarsAlongY may remove shapes
            // defined by bars, and Clear below removes the rest.
            Cover = 25;
            HasStartBoundary = true;
            HasEndBoundary = true;
            BoundaryLength = 400;
            SelectedBarType = ClosestBarType(16);
            BarsAlongX = 3;
            BarsAlongY = 2;
            SelectedStirrupType = ClosestBarType(10);
            // This throws if Criteria has no ACI special option.
            SelectedCriterion = Criteria.First(c => c.Criterion == BoundaryCriterion.AciSpecial);
            ManualConfinedLength = 600;
            ManualConfinedSpacing = 100;
            ManualCentralSpacing = 150;
            JointDepth = 200;
            FirstStirrupOffset = 50;
            StirrupsInJoint = true;
            // SetPlacementMode returns early when the mode is unchanged, so no extra refresh
            // happens.
            SetPlacementMode(PlacementMode.TwoPoints);
            SelectedHookType = HookTypes[1];
            HookLength = 75;
            SelectedStoryIndex = 0;

            InteriorStirrups.Clear();
            ResetWeb();
            ResetBarEnds();
            RefreshDisplayTexts();
            StatusText = "Listo. Haz clic en las barras del elemento de borde para añadir estribos interiores o grapas.";
        }

        private void ParseLength(string text, Action<double> apply, string fieldName)
        {
            // When parsing fails the value is left unchanged and only the status shows the error.
            if (SelectedUnit.TryParseToMm(text, out double mm))
            {
                apply(mm);
                return;
            }

            StatusText = $"Valor no válido para {fieldName}.";
        }

        /// <summary>Etiquetas de los tipos de barra según el formato de diámetro elegido; si dos
        /// tipos dan el mismo texto, se añade el nombre del tipo Revit para poder distinguirlos.</summary>
        private void UpdateOptionLabels()
        {
            var format = SelectedDiameterFormat;
            foreach (var group in BarTypes.Select(o => new { Option = o, Text = format.FormatDiameter(o.Diameter, o.RevitName) })
                         .GroupBy(x => x.Text))
            {
                // The Revit name is added only to labels that collide, and only when it differs
                // from the text already shown.
                bool duplicated = group.Count() > 1;
                foreach (var item in group)
                    item.Option.Label = duplicated && item.Text != item.Option.RevitName
                        ? $"{item.Text} ({item.Option.RevitName})" : item.Text;
            }
        }

        /// <summary>Tipo de barra de diámetro más cercano al indicado.</summary>
        private RebarOption ClosestBarType(double diameterMm) =>
            BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();

        /// <summary>Descripción legible de un tipo de barra para el resumen; añade el nombre del
        /// tipo Revit si difiere de la etiqueta.</summary>
        private string DescribeBar(RebarOption? option)
        {
            if (option == null) return "—";
            return option.Label == option.RevitName
                ? option.Label
                : $"{option.Label} (tipo Revit «{option.RevitName}»)";
        }

        /// <summary>Radio de doblez de una barra medido a su eje: la mitad del diámetro de doblez
        /// del tipo del modelo si lo trae (si no, 4db hasta 16 mm y 6db por encima) más medio diámetro.</summary>
        private static double BendRadius(RebarOption? type, double diameter) =>
            (type != null && type.BendDiameter > 0
                ? type.BendDiameter
                : (diameter <= 16 ? 4 : 6) * diameter) / 2 + diameter / 2;

        private void RefreshDisplayTexts()
        {
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(CoverText));
            OnPropertyChanged(nameof(BoundaryLengthText));
            OnPropertyChanged(nameof(ManualConfinedLengthText));
            OnPropertyChanged(nameof(ManualConfinedSpacingText));
            OnPropertyChanged(nameof(ManualCentralSpacingText));
            OnPropertyChanged(nameof(JointDepthText));
            OnPropertyChanged(nameof(FirstStirrupOffsetText));
            OnPropertyChanged(nameof(HookLengthText));
            OnPropertyChanged(nameof(ManualBottomExtensionText));
            OnPropertyChanged(nameof(ManualTopExtensionText));
            OnPropertyChanged(nameof(WallSizeText));
            OnPropertyChanged(nameof(BoundarySectionText));
            OnPropertyChanged(nameof(StoryRows));
            // The web texts depend on the unit too, so they are refreshed here as well.
            RefreshWebTexts();
        }

        private void SetSketchTool(SketchTool tool)
        {
            if (_sketchTool == tool) return;
            _sketchTool = tool;
            OnPropertyChanged(nameof(IsClosedStirrupTool));
            OnPropertyChanged(nameof(IsTieTool));
            OnPropertyChanged(nameof(ModeHint));
            RaisePreviewChanged();
        }

        private void SetPlacementMode(PlacementMode mode)
        {
            if (_placementMode == mode) return;
            _placementMode = mode;
            OnPropertyChanged(nameof(IsTwoPointsMode));
            OnPropertyChanged(nameof(IsSketchMode));
            OnPropertyChanged(nameof(ModeHint));
            RaisePreviewChanged();
        }

        private void OnBoundaryToggled()
        {
            OnPropertyChanged(nameof(HasAnyBoundary));
            OnPropertyChanged(nameof(ModeHint));
        }

        /// <summary>
        /// La distribución de barras cambió: los estribos definidos por barras se borran y los
        /// estribos dibujados a mano se conservan.
        /// </summary>
        private void OnBarLayoutChanged()
        {
            OnPropertyChanged(nameof(TotalBars));

            // Free shapes keep their own coordinates, so they survive a layout change. Bar indices
            // would point at different bars.
            var byBarSelection = InteriorStirrups.Where(s => !s.IsFree).ToList();
            if (byBarSelection.Count == 0) return;

            foreach (var shape in byBarSelection) InteriorStirrups.Remove(shape);
            StatusText = "La distribución de barras cambió: se eliminaron los estribos definidos por barras.";
        }

        private bool SetAndRefresh<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // SetField returns false for an equal value, so no preview refresh happens.
            if (!SetField(ref field, value, propertyName)) return false;
            RaisePreviewChanged();
            return true;
        }

        private void RaisePreviewChanged()
        {
            // During construction the criterion is still null, and these texts would fail to
            // compute.
            if (_selectedCriterion != null && _levels != null)
            {
                OnPropertyChanged(nameof(AppliedZoneText));
                OnPropertyChanged(nameof(CalculationText));
            }

            RaiseBarEndTexts();
            RefreshWebTexts();
            PreviewChanged?.Invoke(this, EventArgs.Empty);
        }

        private void InteriorStirrups_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(InteriorStirrupsText));
            RaisePreviewChanged();
        }

        /// <summary>
        /// Values within 1e-6 count as 0, so bars on a section axis are not pushed sideways.
        /// </summary>
        private static double Sign(double value) => Math.Abs(value) < 1e-6 ? 0 : Math.Sign(value);

        /// <summary>
        /// Calculation texts always use a dot and one decimal, whatever the UI culture.
        /// </summary>
        private static string F(double mm) => mm.ToString("0.#", CultureInfo.InvariantCulture);

        #endregion

        #region Última configuración

        /// <summary>Carpeta y archivo de la última configuración de armado de muros de hormigón que usó el usuario.</summary>
        private static string LastConfigurationPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ArmadoEstructural2025", "ultimo_armado_muro_hormigon.json");

        /// <summary>Guarda los valores ya validados del armado para reutilizarlos en el próximo cuadro.</summary>
        public void SaveAsLastConfiguration()
        {
            try
            {
                var config = new SavedWallConfiguration
                {
                    Cover = Cover,
                    HasStartBoundary = HasStartBoundary,
                    HasEndBoundary = HasEndBoundary,
                    BoundaryLength = BoundaryLength,
                    LongitudinalBarName = SelectedBarType?.RevitName,
                    LongitudinalDiameter = LongitudinalDiameter,
                    BarsAlongX = BarsAlongX,
                    BarsAlongY = BarsAlongY,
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
                    PlacementMode = IsSketchMode ? "sketch" : "two-points",
                    SketchTool = IsTieTool ? "tie" : "closed",
                    Shapes = InteriorStirrups.Select(SavedShape.From).ToList(),
                    DoubleCurtain = IsDoubleCurtain,
                    VerticalBarName = SelectedVerticalType?.RevitName,
                    VerticalDiameter = VerticalDiameter,
                    VerticalSpacing = VerticalSpacing,
                    HorizontalBarName = SelectedHorizontalType?.RevitName,
                    HorizontalDiameter = HorizontalDiameter,
                    HorizontalSpacing = HorizontalSpacing,
                    HorizontalZoned = HorizontalZoned,
                    HorizontalConfinedLength = HorizontalConfinedLength,
                    HorizontalConfinedSpacing = HorizontalConfinedSpacing,
                    HorizontalOutside = HorizontalOutside,
                    HorizontalLegs = HorizontalLegs,
                    HorizontalLegLength = HorizontalLegLength,
                    WebTiesEnabled = WebTiesEnabled,
                    WebTieBarName = SelectedWebTieType?.RevitName,
                    WebTieDiameter = WebTieDiameter,
                    WebTieEveryVertical = WebTieEveryVertical,
                    WebTieEveryHorizontal = WebTieEveryHorizontal,
                    ConcreteStrength = ConcreteStrength,
                    SteelYield = SteelYield,
                    BottomEndMode = BottomEndMode.Key,
                    TopEndMode = TopEndMode.Key,
                    ManualBottomExtension = ManualBottomExtension,
                    ManualTopExtension = ManualTopExtension,
                };
                // The folder is created on first save. Any I/O or serialisation error is swallowed
                // below.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LastConfigurationPath)!);
                System.IO.File.WriteAllText(LastConfigurationPath,
                    JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
                // Recordar la última configuración no puede impedir construir el armado.
            }
        }

        /// <summary>Carga la última configuración usada y la deja de vista previa, sin crear nada.
        /// Devuelve false si no existe o no se puede leer; el panel se queda con los valores actuales.
        /// Los tipos de barra se buscan por nombre de tipo Revit y, si no existen, por el diámetro
        /// más próximo, con aviso.</summary>
        public bool TryRestoreLastConfiguration()
        {
            SavedWallConfiguration? config;
            try
            {
                if (!File.Exists(LastConfigurationPath)) return false;
                config = JsonSerializer.Deserialize<SavedWallConfiguration>(File.ReadAllText(LastConfigurationPath));
                if (config == null) return false;
            }
            catch (Exception)
            {
                // The file is read before any field changes, so a failure leaves the panel
                // untouched.
                return false; // corrupta: el panel se queda con los valores iniciales
            }

            var restoreNotes = new List<string>();

            // Each saved value is applied only when it is in a valid range. Otherwise the current
            // value stays.
            if (config.Cover > 0) Cover = config.Cover;
            if (config.HasStartBoundary.HasValue) HasStartBoundary = config.HasStartBoundary.Value;
            if (config.HasEndBoundary.HasValue) HasEndBoundary = config.HasEndBoundary.Value;
            if (config.BoundaryLength > 0) BoundaryLength = config.BoundaryLength;

            SelectedBarType = FindBarType(config.LongitudinalBarName, config.LongitudinalDiameter, restoreNotes, "longitudinal") ?? SelectedBarType;
            SelectedStirrupType = FindBarType(config.StirrupBarName, config.StirrupDiameter, restoreNotes, "de estribo") ?? SelectedStirrupType;
            // Bar counts are restored before RestoreShapes because shapes defined by bars are
            // checked against the resulting layout.
            if (config.BarsAlongX >= 2) BarsAlongX = config.BarsAlongX;
            if (config.BarsAlongY >= 2) BarsAlongY = config.BarsAlongY;

            SelectedHookType = HookTypes.FirstOrDefault(h => h.Angle == config.HookAngle) ?? SelectedHookType;
            if (config.HookLength >= 0) HookLength = config.HookLength;

            SelectedCriterion = Criteria.FirstOrDefault(c => c.Key == config.Criterion) ?? SelectedCriterion;
            if (config.ManualConfinedLength >= 0) ManualConfinedLength = config.ManualConfinedLength;
            if (config.ManualConfinedSpacing > 0) ManualConfinedSpacing = config.ManualConfinedSpacing;
            if (config.ManualCentralSpacing > 0) ManualCentralSpacing = config.ManualCentralSpacing;
            if (config.JointDepth >= 0) JointDepth = config.JointDepth;
            if (config.FirstStirrupOffset >= 0) FirstStirrupOffset = config.FirstStirrupOffset;
            if (config.StirrupsInJoint.HasValue) StirrupsInJoint = config.StirrupsInJoint.Value;

            if (config.DoubleCurtain.HasValue) IsDoubleCurtain = config.DoubleCurtain.Value;
            SelectedVerticalType = FindBarType(config.VerticalBarName, config.VerticalDiameter, restoreNotes, "vertical de alma") ?? SelectedVerticalType;
            if (config.VerticalSpacing > 0) VerticalSpacing = config.VerticalSpacing;
            SelectedHorizontalType = FindBarType(config.HorizontalBarName, config.HorizontalDiameter, restoreNotes, "horizontal") ?? SelectedHorizontalType;
            if (config.HorizontalSpacing > 0) HorizontalSpacing = config.HorizontalSpacing;
            if (config.HorizontalZoned.HasValue) HorizontalZoned = config.HorizontalZoned.Value;
            if (config.HorizontalConfinedLength >= 0) HorizontalConfinedLength = config.HorizontalConfinedLength;
            if (config.HorizontalConfinedSpacing > 0) HorizontalConfinedSpacing = config.HorizontalConfinedSpacing;
            if (config.HorizontalOutside.HasValue) HorizontalOutside = config.HorizontalOutside.Value;
            if (config.HorizontalLegs.HasValue) HorizontalLegs = config.HorizontalLegs.Value;
            if (config.HorizontalLegLength >= 0) HorizontalLegLength = config.HorizontalLegLength;
            if (config.WebTiesEnabled.HasValue) WebTiesEnabled = config.WebTiesEnabled.Value;
            SelectedWebTieType = FindBarType(config.WebTieBarName, config.WebTieDiameter, restoreNotes, "de grapas de alma") ?? SelectedWebTieType;
            if (config.WebTieEveryVertical >= 1) WebTieEveryVertical = config.WebTieEveryVertical;
            if (config.WebTieEveryHorizontal >= 1) WebTieEveryHorizontal = config.WebTieEveryHorizontal;

            // A model-read f'c takes precedence over the saved one.
            SetMaterials(config.ConcreteStrength, config.SteelYield);
            BottomEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.BottomEndMode) ?? BottomEndMode;
            TopEndMode = BarEndModes.FirstOrDefault(m => m.Key == config.TopEndMode) ?? TopEndMode;
            if (config.ManualBottomExtension > 0) ManualBottomExtension = config.ManualBottomExtension;
            if (config.ManualTopExtension > 0) ManualTopExtension = config.ManualTopExtension;

            // These call the private setters directly. Unknown strings fall back to two points and
            // a closed stirrup.
            SetPlacementMode(config.PlacementMode == "sketch" ? PlacementMode.Sketch : PlacementMode.TwoPoints);
            SetSketchTool(config.SketchTool == "tie" ? SketchTool.Tie : SketchTool.ClosedStirrup);
            int discarded = RestoreShapes(config.Shapes ?? new List<SavedShape>());

            if (discarded > 0)
                restoreNotes.Add($"{discarded} estribo(s)/grapa(s) no encajaban en este elemento de borde y se descartaron");

            RefreshDisplayTexts();
            StatusText = "Se cargó tu última configuración de armado de muros"
                + (restoreNotes.Count > 0 ? $" ({string.Join("; ", restoreNotes)})." : ".");
            return true;
        }

        /// <summary>Tipo de barra con ese nombre en el modelo o, si ya no existe, el de diámetro
        /// más próximo (hasta 0,6 mm de diferencia).</summary>
        private RebarOption? FindBarType(string? name, double diameter, List<string> notes, string role)
        {
            // A null name matches only a type whose RevitName is also null.
            var byName = BarTypes.FirstOrDefault(t => t.RevitName == name);
            if (byName != null) return byName;
            // A type is matched by diameter only within 0.6 mm, picking the nearest.
            var byDiameter = BarTypes.Where(t => Math.Abs(t.Diameter - diameter) <= 0.6)
                .OrderBy(t => Math.Abs(t.Diameter - diameter)).FirstOrDefault();
            // A note is added only when a name was saved. With no match the caller keeps its
            // current type.
            if (byDiameter == null && !string.IsNullOrEmpty(name))
                notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
            return byDiameter;
        }

        /// <summary>
        /// Recrea estribos y grapas sobre las barras de la distribución actual. Una forma libre con
        /// menos de 3 vértices o degenerada, o un estribo por barras con índices fuera de la
        /// distribución o repetidos, se descarta. Devuelve cuántos se descartaron.
        /// </summary>
        private int RestoreShapes(List<SavedShape> shapes)
        {
            // Existing shapes are replaced, not merged.
            InteriorStirrups.Clear();
            var bars = GetBarPositions();
            int discarded = 0;
            foreach (var shape in shapes)
            {
                switch (shape.Kind)
                {
                    case SavedShape.FreeKind:
                        // Vertex pairs that are malformed are skipped, and the rest are clamped to
                        // the current section.
                        var vertices = (shape.Vertices ?? new List<double[]>())
                            .Where(v => v != null && v.Length == 2)
                            .Select(v => ClampToStirrupZone(new Point(v[0], v[1])))
                            .ToList();
                        if (vertices.Count >= 3 && Math.Abs(PolygonArea(vertices)) >= MinStirrupArea)
                            InteriorStirrups.Add(StirrupShape.FromSketch(vertices));
                        else
                            discarded++;
                        break;

                    case SavedShape.TieKind:
                    case SavedShape.BarsKind:
                        var indices = shape.Bars ?? new List<int>();
                        if (indices.Count >= 2
                            && indices.All(i => i >= 0 && i < bars.Count)
                            && indices.Distinct().Count() == indices.Count)
                        {
                            InteriorStirrups.Add(new StirrupShape(indices, shape.Kind == SavedShape.TieKind));
                        }
                        else
                        {
                            discarded++;
                        }
                        break;

                    default:
                        discarded++; // tipo de estribo desconocido
                        break;
                }
            }

            return discarded;
        }

        #endregion
    }
}
