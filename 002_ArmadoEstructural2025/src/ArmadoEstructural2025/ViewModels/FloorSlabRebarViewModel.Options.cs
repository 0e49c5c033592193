using System;
using System.Collections.Generic;
using System.Linq;
using ArmadoEstructural2025.Placement;
using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.ViewModels
{
    public partial class FloorSlabRebarViewModel : ObservableObject
    {
        private struct Baston
        {
            public double Start;
            public double End;
            public bool AtStart;
            public bool AtEnd;
        }
    }

    /// <summary>
    /// Qué porción de la luz queda cubierta por un tramo de barras corridas en una fila de la
    /// parrilla superior.
    /// </summary>
    public sealed class FloorTopModeOption
    {
        /// <summary>
        /// Private, so the instances in All are the only ones that exist.
        /// </summary>
        private FloorTopModeOption(string key, string name, FloorTopMode mode)
        {
            Key   = key;
            Name  = name;
            Mode  = mode;
        }

        public string        Key   { get; }
        public string        Name  { get; }
        public FloorTopMode  Mode  { get; }

        /// <summary>
        /// First throws InvalidOperationException if the mode has no entry in All. Instances are
        /// only created in All, so they can be compared by reference.
        /// </summary>
        public static FloorTopModeOption Get(FloorTopMode mode) =>
            All.First(o => o.Mode == mode);

        public static IReadOnlyList<FloorTopModeOption> All { get; } = new[]
        {
            new FloorTopModeOption(
                "bastones",
                "Bastones sobre apoyos (acero negativo)",
                FloorTopMode.SupportBars),
            new FloorTopModeOption(
                "reparticion",
                "Repartición bajo los bastones",
                FloorTopMode.Distribution),
            new FloorTopModeOption(
                "continua",
                "Malla continua (borde a borde)",
                FloorTopMode.Continuous),
            new FloorTopModeOption(
                "ninguna",
                "Sin barras",
                FloorTopMode.None),
        };

        /// <summary>
        /// ComboBoxes display the item through ToString, which returns Name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>Cómo se dobla (si se dobla) el refuerzo de la parrilla inferior.</summary>
    public sealed class FloorBarShapeOption
    {
        private FloorBarShapeOption(string key, string name, FloorBarShape shape)
        {
            Key   = key;
            Name  = name;
            Shape = shape;
        }

        public string         Key   { get; }
        public string         Name  { get; }
        public FloorBarShape  Shape { get; }

        public static FloorBarShapeOption Get(FloorBarShape shape) =>
            All.First(o => o.Shape == shape);

        public static IReadOnlyList<FloorBarShapeOption> All { get; } = new[]
        {
            new FloorBarShapeOption(
                "camellas",
                "Camellas / bayonetas alternas",
                FloorBarShape.BentUp),
            new FloorBarShapeOption(
                "rectas",
                "Barras rectas",
                FloorBarShape.Straight),
        };

        public override string ToString() => Name;
    }

    public sealed class FloorDetailingOption
    {
        private FloorDetailingOption(string key, string name, FloorDetailingMethod method)
        {
            Key    = key;
            Name   = name;
            Method = method;
        }

        public string Key {get;}
        public string Name {get;}
        public FloorDetailingMethod Method {get;}

        public static FloorDetailingOption Get(FloorDetailingMethod method) =>
            All.First(o => o.Method == method);

        public static IReadOnlyList<FloorDetailingOption> All { get; } = new[]
        {
            new FloorDetailingOption(
                "tradicional",
                "Tradicional (camellas)",
                FloorDetailingMethod.Traditional),
            new FloorDetailingOption(
                "moderno",
                "Moderno (rectas + bastones)",
                FloorDetailingMethod.Modern),
        };

        public override string ToString() => Name;
    }

    /// <summary>Qué parrillas doblan las esquinas en una solera corrida.</summary>
    public sealed class FloorCornerModeOption
    {
        private FloorCornerModeOption(string key, string name, FloorCornerMode mode)
        {
            Key  = key;
            Name = name;
            Mode = mode;
        }

        public string           Key  { get; }
        public string           Name { get; }
        public FloorCornerMode  Mode { get; }

        public static FloorCornerModeOption Get(FloorCornerMode mode) =>
            All.First(o => o.Mode == mode);

        public static IReadOnlyList<FloorCornerModeOption> All { get; } = new[]
        {
            new FloorCornerModeOption(
                "ambas",
                "Parrilla superior e inferior",
                FloorCornerMode.TopAndBottom),
            new FloorCornerModeOption(
                "superior",
                "Solo parrilla superior",
                FloorCornerMode.TopOnly),
            new FloorCornerModeOption(
                "ninguna",
                "No colocar",
                FloorCornerMode.None),
        };

        public override string ToString() => Name;
    }

    /// <summary>Luz de referencia para la longitud de cada capa angular.</summary>
    public sealed class FloorCornerBaseOption
    {
        private FloorCornerBaseOption(string key, string name, bool longSpan)
        {
            Key           = key;
            Name          = name;
            UsesLongSpan  = longSpan;
        }

        public string Key          { get; }
        public string Name         { get; }
        public bool   UsesLongSpan { get; }

        public override string ToString() => Name;

        /// <summary>
        /// UsesLongSpan chooses between FloorCorner.LongSpanMm and FloorCorner.ShortSpanMm as the
        /// base for the corner layer length.
        /// </summary>
        public static IReadOnlyList<FloorCornerBaseOption> All { get; } = new[]
        {
            new FloorCornerBaseOption("corto", "claro corto L1", false),
            new FloorCornerBaseOption("largo", "claro largo (ACI §8.7.3.1.2)", true),
        };
    }

    public sealed class FloorExtendSideOption
    {
        private FloorExtendSideOption(string key, string name, bool atStart, bool atEnd)
        {
            Key = key; Name = name; AtStart = atStart; AtEnd = atEnd;
        }

        public string Key {get;}
        public string Name {get;}
        public bool AtStart {get;}
        public bool AtEnd {get;}

        public override string ToString() => Name;

        /// <summary>
        /// The keys repeat between AllX and AllY. The list an option comes from identifies its
        /// axis.
        /// </summary>
        public static IReadOnlyList<FloorExtendSideOption> AllX { get; } = new[]
        {
            new FloorExtendSideOption("ambos", "Ambos bordes (−X y +X)",      true,  true),
            new FloorExtendSideOption("inicio", "Solo izquierdo (−X)", true, false),
            new FloorExtendSideOption("final", "Solo derecho (+X)",  false, true),
        };

        public static IReadOnlyList<FloorExtendSideOption> AllY { get; } = new[]
        {
            new FloorExtendSideOption("ambos", "Ambos bordes (−Y y +Y)", true,  true),
            new FloorExtendSideOption("inicio", "Solo abajo en planta (−Y)",  true, false),
            new FloorExtendSideOption("final", "Solo arriba en planta (+Y)",  false, true),
        };
    }

    /// <summary>Ángulo de las camellas del patrón alterno.</summary>
    public sealed class FloorBendAngleOption
    {
        private FloorBendAngleOption(double degrees)
        {
            Degrees = degrees;
            // Formatted with the invariant culture and no decimals, so 45.0 gives the key "45" on
            // every locale.
            Key = degrees.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // The exact comparison works because the degrees only ever come from the literals in
            // All.
            Name = degrees == 45.0 ? "45° (habitual)" : Key + "°";
        }

        public string Key {get;}
        public string Name {get;}
        public double Degrees {get;}

        public override string ToString() => Name;

        /// <summary>
        /// Only these three angles can be chosen, and 45° is marked as the usual one.
        /// </summary>
        public static IReadOnlyList<FloorBendAngleOption> All { get; } = new[]
        {
            new FloorBendAngleOption(30.0),
            new FloorBendAngleOption(45.0),
            new FloorBendAngleOption(60.0),
        };
    }

    public sealed class FloorLapOption
    {
        private FloorLapOption(string key, string name, FloorLapMode mode)
        {
            Key = key;
            Name = name;
            Mode = mode;
        }

        public string           Key   { get; }
        public string           Name  { get; }
        public FloorLapMode     Mode  { get; }

        public static FloorLapOption Get(FloorLapMode mode) =>
            All.First(o => o.Mode == mode);

        public static IReadOnlyList<FloorLapOption> All { get; } = new[]
        {
            new FloorLapOption(
                "aci", 
                "ACI clase B (1,3·ℓd)",
                FloorLapMode.AciClassB),
            new FloorLapOption(
                "diameters", 
                "Nº de diámetros (n·Ø)",   
                FloorLapMode.Diameters),
            new FloorLapOption(
                "length",
                "Longitud fija",
                FloorLapMode.Length),
        };

        public override string ToString() => Name;
    }

    /// <summary>Qué rol queda en la capa exterior.</summary>
    public sealed class FloorOuterOption : ObservableObject
    {
        private string _label;

        public FloorOuterOption(FloorBarRole role) { Role = role; }

        public FloorBarRole Role {get;}

        public string Label
        {
            get => _label;
            // Filled by FloorMatConfig.UpdateLabels, and null before that first call.
            internal set => SetField(ref _label, value);
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Configuración del refuerzo de una DIRECCIÓN dentro de una parrilla de
    /// la losa (superior o inferior). Para la superior representa la fila principal o la
    /// secundaria; para la inferior, la que corre en X o la que corre en Y.
    /// </summary>
    public sealed class FloorBarConfig : ObservableObject
    {
        private readonly FloorSlabRebarViewModel _owner;
        private string _title;
        private string _shortName;
        private RebarOption _barType;
        /// <summary>
        /// Stored in mm whatever unit is shown. For example, with cm active, 200.0 is shown through
        /// FormatLength in that unit.
        /// </summary>
        private double _spacing = 200.0;      // mm
        // Las patas salen de los apoyos, y en los voladizos el rango
        // aprovechable es la propia luz: hay que poder acortarlas.
        private SlabLegOption _legMode = SlabLegOption.All[0];
        /// <summary>
        /// Stored in mm, and only used when LegMode is Manual.
        /// </summary>
        private double _manualLeg = 150.0;    // mm
        /// <summary>
        /// The first entry, SupportBars, is the default for top rows.
        /// </summary>
        private FloorTopModeOption _topMode = FloorTopModeOption.All[0];
        /// <summary>
        /// Bottom bars start straight. This uses Get, so it throws if Straight is ever removed from
        /// All.
        /// </summary>
        private FloorBarShapeOption _shape =
            FloorBarShapeOption.Get(FloorBarShape.Straight);

        internal FloorBarConfig(FloorSlabRebarViewModel owner,
                                FootingMat mat,
                                FloorBarRole role)
        {
            _owner = owner;
            Mat    = mat;
            Role   = role;
        }

        /// <summary>Parrilla a la que pertenece: <see cref="FootingMat.Top"/> o <see cref="FootingMat.Bottom"/>.</summary>
        public FootingMat     Mat  { get; }
        public FloorBarRole   Role { get; }

        /// <summary>Dirección física que lleva esta fila (lo fija la orientación de las barras).</summary>
        public FootingBarDirection Direction => _owner.DirectionOf(Role);

        /// <summary>Si es la parrilla superior.</summary>
        public bool IsTop    => Mat == FootingMat.Top;

        /// <summary>Si es la parrilla inferior.</summary>
        public bool IsBottom => Mat == FootingMat.Bottom;

        /// <summary>Opciones de composición de la parrilla inferior.</summary>
        public IReadOnlyList<FloorBarShapeOption> Shapes => FloorBarShapeOption.All;

        /// <summary>Composición actual de la parrilla inferior.</summary>
        public FloorBarShapeOption Shape
        {
            get => _shape;
            set
            {
                // A null value and an unchanged value both return early, with no notification and
                // no Changed().
                if (value == null || !SetField(ref _shape, value)) return;
                // IsBentUp and ShapeDescription are derived from Shape and have no setters of
                // their own, so they are raised here.
                OnPropertyChanged(nameof(IsBentUp));
                OnPropertyChanged(nameof(ShapeDescription));
                Changed();
                if (IsBottom) _owner.RefreshBentUpCoverage();
            }
        }

        /// <summary>Si esta parrilla es la que dobla sus barras.</summary>
        public bool IsBentUp =>
            IsBottom && Shape.Shape == FloorBarShape.BentUp;

        /// <summary>Descripción del patrón para la tarjeta.</summary>
        public string ShapeDescription =>
            IsBentUp
                ? $"Camellas a {_owner.BendAngle.Degrees:0}°: 1 de cada 2 sube en cada apoyo"
                : "Barras rectas corridas";

        // Las barras dobladas de la parrilla inferior cubren la región del
        // apoyo por la misma dirección: arriba sobran bastones o repartición.
        // Se conserva la elección, por si la dirección vuelve a la inferior.

        /// <summary>Si la dirección ya la cubren las camellas de la parrilla inferior.</summary>
        public bool IsCoveredByBentUp =>
            IsTop && _owner.BottomMat != null &&
            _owner.BottomMat.Get(Direction).IsBentUp;

        /// <summary>Si los modos de la parrilla superior son elegibles.</summary>
        public bool CanEditTop => IsTop && !IsCoveredByBentUp;

        public string Title
        {
            get => _title;
            internal set => SetField(ref _title, value);
        }
        
        public string ShortName
        {
            get => _shortName;
            internal set => SetField(ref _shortName, value);
        }

        public IReadOnlyList<RebarOption> BarTypes => _owner.BarTypes;

        public RebarOption BarType
        {
            get => _barType;
            set { if (value != null && SetField(ref _barType, value)) Changed(); }
        }

        /// <summary>
        /// Falls back to 12 mm while no bar type is chosen, so sizes computed before a selection
        /// are based on that value.
        /// </summary>
        public double Diameter => BarType?.Diameter ?? 12.0;

        public double Spacing
        {
            get => _spacing;
            set
            {
                // No range check is made here. Text input goes through the owner's ParseLength,
                // which calls this setter with a value in mm.
                if (SetField(ref _spacing, value))
                {
                    OnPropertyChanged(nameof(SpacingText));
                    Changed();
                }
            }
        }

        public string SpacingText
        {
            get => _owner.FormatLength(Spacing);
            // The string argument names the field for the owner's parse handling. Formatting and
            // parsing both use the owner's active unit.
            set => _owner.ParseLength(value, mm => Spacing = mm, "separación");
        }

        /// <summary>Opciones del modo de longitud de pata.</summary>
        public IReadOnlyList<SlabLegOption> LegModes => SlabLegOption.All;

        /// <summary>Modo actual de la pata de barra.</summary>
        public SlabLegOption LegMode
        {
            get => _legMode;
            set
            {
                if (value == null || !SetField(ref _legMode, value)) return;
                OnPropertyChanged(nameof(IsManualLeg));
                OnPropertyChanged(nameof(HasLegs));
                Changed();
            }
        }

        /// <summary>Si la pata se fija a mano.</summary>
        public bool IsManualLeg => LegMode.Mode == FootingLegMode.Manual;

        /// <summary>Si las barras llevan patas (cualquier modo distinto de recta).</summary>
        public bool HasLegs => LegMode.Mode != FootingLegMode.None && IsPlaced;

        /// <summary>Longitud de la pata, en modo manual.</summary>
        public double ManualLeg
        {
            get => _manualLeg;
            set
            {
                if (SetField(ref _manualLeg, value))
                {
                    OnPropertyChanged(nameof(ManualLegText));
                    Changed();
                }
            }
        }

        public string ManualLegText
        {
            get => _owner.FormatLength(ManualLeg);
            set => _owner.ParseLength(value, mm => ManualLeg = mm, "longitud de pata");
        }

        /// <summary>Opciones del modo superior.</summary>
        public IReadOnlyList<FloorTopModeOption> TopModes => FloorTopModeOption.All;

        /// <summary>Modo superior.</summary>
        public FloorTopModeOption TopMode
        {
            get => _topMode;
            set
            {
                if (value == null || !SetField(ref _topMode, value)) return;
                OnPropertyChanged(nameof(Mode));
                OnPropertyChanged(nameof(IsPlaced));
                // HasLegs reads IsPlaced, which reads Mode, so all three change together with
                // TopMode.
                OnPropertyChanged(nameof(HasLegs));
                Changed();
            }
        }

        /// <summary>Modo de esta fila.</summary>
        public FloorTopMode Mode
        {
            // Si las camellas ya cubren la región, estas barras no se repiten:
            // son "none". El modo elegido se conserva por si el usuario
            // vuelve a la parrilla inferior.
            get
            {
                // The bottom mat always runs full length, so its TopMode is ignored. A top row
                // whose direction is already covered by bottom bent-up bars reports None, but
                // _topMode is left untouched so the choice comes back if the bottom returns to
                // straight bars.
                if (!IsTop)              return FloorTopMode.Continuous; // la inferior es siempre a todo lo largo
                // This depends on the state of the other mat, so a change there does not raise
                // PropertyChanged here. RefreshTexts re-raises Mode, IsPlaced and HasLegs for that
                // reason.
                if (IsCoveredByBentUp)   return FloorTopMode.None;
                return TopMode.Mode;
            }
        }

        /// <summary>Si la fila produce barras.</summary>
        public bool IsPlaced => Mode != FloorTopMode.None;

        /// <summary>Símbolo de la unidad de longitud activa (mm, cm, m, in)</summary>
        public string UnitSymbol => _owner.UnitSymbol;

        /// <summary>Resumen del resultado para esta fila.</summary>
        public string ResultText => _owner.DescribeResult(this);

        /// <summary>
        /// Re-raises every property that is derived from owner state: the unit, the texts formatted
        /// in that unit, Direction, and the coverage by the other mat. None of these have setters
        /// that would notify on their own.
        /// </summary>
        internal void RefreshTexts()
        {
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(SpacingText));
            OnPropertyChanged(nameof(ManualLegText));
            OnPropertyChanged(nameof(ResultText));

            OnPropertyChanged(nameof(Direction));
            OnPropertyChanged(nameof(ShapeDescription));
            OnPropertyChanged(nameof(IsCoveredByBentUp));
            OnPropertyChanged(nameof(CanEditTop));
            OnPropertyChanged(nameof(Mode));
            OnPropertyChanged(nameof(IsPlaced));
            OnPropertyChanged(nameof(HasLegs));
        }

        /// <summary>Avisa de que el resultado calculado ha cambiado.</summary>
        internal void RefreshResult() => OnPropertyChanged(nameof(ResultText));

        /// <summary>
        /// Every effective edit goes through the owner, which recomputes the results.
        /// </summary>
        private void Changed() => _owner.OnConfigChanged();
    }


    /// <summary>
    /// Configuración del refuerzo de una parrilla entera de la losa
    /// (superior o inferior), con sus dos direcciones.
    /// </summary>
    public sealed class FloorMatConfig : ObservableObject
    {
        private readonly FloorSlabRebarViewModel _owner;
        private FloorOuterOption _outer;
        private string _layerOrderText;

        internal FloorMatConfig(FloorSlabRebarViewModel owner, FootingMat mat)
        {
            _owner  = owner;
            Mat     = mat;
            Primary   = new FloorBarConfig(owner, mat, FloorBarRole.Primary);
            Secondary = new FloorBarConfig(owner, mat, FloorBarRole.Secondary);

            OuterOptions = new[]
            {
                new FloorOuterOption(FloorBarRole.Primary),
                new FloorOuterOption(FloorBarRole.Secondary),
            };

            // The primary role starts as the outer layer. Labels stay null until UpdateLabels
            // runs.
            _outer = OuterOptions[0];
        }

        /// <summary><see cref="FootingMat.Top"/> o <see cref="FootingMat.Bottom"/>.</summary>
        public FootingMat Mat { get; }

        /// <summary>Título de la tarjeta de la parrilla.</summary>
        public string Title =>
            Mat == FootingMat.Top ? "PARRILLA SUPERIOR" : "PARRILLA INFERIOR";

        /// <summary>Dirección principal de la parrilla.</summary>
        public FloorBarConfig Primary   { get; }

        /// <summary>Dirección secundaria de la parrilla.</summary>
        public FloorBarConfig Secondary { get; }

        /// <summary>Las dos direcciones, empezando por la principal.</summary>
        public IEnumerable<FloorBarConfig> Configs =>
            new[] { Primary, Secondary };

        /// <summary>Opciones de composición de las capas.</summary>
        public IReadOnlyList<FloorOuterOption> OuterOptions { get; }

        /// <summary>Qué rol queda en la capa exterior.</summary>
        public FloorOuterOption Outer
        {
            get => _outer;
            set
            {
                // Null is ignored. Setting the same option does not trigger a recompute.
                if (value != null && SetField(ref _outer, value))
                    _owner.OnConfigChanged();
            }
        }

        /// <summary>Configuración de la capa exterior.</summary>
        public FloorBarConfig OuterConfig =>
            Outer.Role == FloorBarRole.Primary ? Primary : Secondary;

        /// <summary>Configuración de la capa interior.</summary>
        public FloorBarConfig InnerConfig =>
            Outer.Role == FloorBarRole.Primary ? Secondary : Primary;

        /// <summary>Configuración de la dirección dada.</summary>
        public FloorBarConfig Get(FootingBarDirection direction) =>
            Primary.Direction == direction ? Primary : Secondary;

        /// <summary>La dirección contraria a <paramref name="config"/> dentro de la parrilla.</summary>
        public FloorBarConfig Other(FloorBarConfig config)
            => ReferenceEquals(config, Primary) ? Secondary : Primary;

        /// <summary>Pone la capa exterior por rol.</summary>
        internal void SetOuter(FloorBarRole role)
            => Outer = OuterOptions.First(o => o.Role == role);
        
        /// <summary>Orden de las capas, leído desde cerca del fondo de la losa.</summary>
        public string LayerOrderText
        {
            get => _layerOrderText;
            private set => SetField(ref _layerOrderText, value);
        }
        
        /// <summary>
        /// Refresca las etiquetas de las opciones y el texto del orden de las capas.
        /// </summary>
        internal void UpdateLabels(string primaryName, string secondaryName)
        {
            // The wording depends on the mat: the bottom mat counts layers up from the bottom
            // face, the top mat counts down from the top face.
            string loc = Mat == FootingMat.Bottom ? "abajo" : "arriba";

            OuterOptions[0].Label =
                Capitalize(primaryName)   + " " + loc + " (capa exterior)";
            OuterOptions[1].Label =
                Capitalize(secondaryName) + " " + loc + " (capa exterior)";

            // The first layer always gets the name passed as primaryName. The caller decides which
            // name goes first.
            LayerOrderText = Mat == FootingMat.Bottom
                ? $"1.ª capa (abajo, junto al fondo): {primaryName}{Environment.NewLine}" +
                  $"2.ª capa (encima): {secondaryName}"
                : $"1.ª capa (arriba, junto a la cara superior): {primaryName}{Environment.NewLine}" +
                  $"2.ª capa (debajo): {secondaryName}";
        }
        private static string Capitalize(string text)
            => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Dónde cae una capa: la elevación de sus barras y la longitud de su
    /// pata.
    /// </summary>
    public sealed class FloorLayerLayout
    {
        public FootingMat          Mat       { get; internal set; }
        public FootingBarDirection Direction { get; internal set; }
        public FloorBarRole        Role      { get; internal set; }
        public FloorTopMode        Mode      { get; internal set; }
        public bool                Fits      { get; internal set; }

        public double DiameterMm     { get; internal set; }
        /// <summary>
        /// Elevation is measured up to the bar axis, not to its face.
        /// </summary>
        public double ElevationMm    { get; internal set; } // hasta el eje
        public double LegMm          { get; internal set; } // pata vertical (0 = recta)
        public double LapMm          { get; internal set; } // solape
        public double DevelopmentMm  { get; internal set; } // ℓd exigida

        public double SpacingMm       { get; internal set; }
        public double FirstPositionMm { get; internal set; }
        public int    PositionCount   { get; internal set; }
        public int    PositionsWithBars { get; internal set; }
        public int    SetCount        { get; internal set; }

        public int PieceCount    { get; internal set; }
        public int SplicedBars   { get; internal set; }
        public int MaxPiecesPerBar { get; internal set; }
        public int DiscardedSpans  { get; internal set; }
        public double TotalLengthMm { get; internal set; }

        public int SupportBarCount { get; internal set; }
        public int LinesWithoutSupports { get; internal set; }
        public int ZoneCount { get; internal set; }

        /// <summary>Rango de la extensión más allá del apoyo, en mm.</summary>
        public double MinExtensionMm { get; internal set; } = double.NaN;
        public double MaxExtensionMm { get; internal set; } = double.NaN;

        /// <summary>Extensión mínima en su borde exterior.</summary>
        public double MinEdgeExtensionMm { get; internal set; } = double.NaN;

        /// <summary>Líneas de barras dobladas hacia arriba.</summary>
        public int BentUpLines { get; internal set; }

        /// <summary>Si esta capa es la repartida entre barras dobladas.</summary>
        public bool BetweenBentUp { get; internal set; }

        /// <summary>Rango de la distancia del doblez al eje del apoyo, en mm.</summary>
        public double MinBendFromAxisMm { get; internal set; } = double.NaN;
        public double MaxBendFromAxisMm { get; internal set; } = double.NaN;

        /// <summary>Prolongación hasta los apoyos vecinos, en mm.</summary>
        public double NeighbourExtensionMm { get; internal set; }
        public int    NeighbourExtensionEnds { get; internal set; }

        /// <summary>
        /// NaN means nothing has been recorded yet, so the first value sets both ends of the range.
        /// For example, recording 300 and then 250 gives min 250 and max 300.
        /// </summary>
        internal void RecordBend(double fromAxis)
        {
            MinBendFromAxisMm = double.IsNaN(MinBendFromAxisMm)
                ? fromAxis : Math.Min(MinBendFromAxisMm, fromAxis);
            MaxBendFromAxisMm = double.IsNaN(MaxBendFromAxisMm)
                ? fromAxis : Math.Max(MaxBendFromAxisMm, fromAxis);
        }

        /// <summary>
        /// Every extension updates the overall range. Only edge extensions update
        /// MinEdgeExtensionMm, which stays NaN if no edge extension is ever recorded.
        /// </summary>
        internal void RecordExtension(double ext, bool edge)
        {
            MinExtensionMm = double.IsNaN(MinExtensionMm) ? ext : Math.Min(MinExtensionMm, ext);
            MaxExtensionMm = double.IsNaN(MaxExtensionMm) ? ext : Math.Max(MaxExtensionMm, ext);
            if (edge)
            {
                MinEdgeExtensionMm = double.IsNaN(MinEdgeExtensionMm)
                    ? ext : Math.Min(MinEdgeExtensionMm, ext);
            }
        }
    }

    /// <summary>Un vano por el que corren estas barras.</summary>
    public sealed class FloorSpan
    {
        /// <summary>Luz libre de este vano.</summary>
        public double Clear {get;internal set;}
        /// <summary>Luz centro con centro de este vano.</summary>
        public double CenterToCenter {get;internal set;}
        /// <summary>Si la barra sigue por el apoyo inicial.</summary>
        public bool StartContinuous {get;internal set;}
        /// <summary>Si la barra sigue por el apoyo final.</summary>
        public bool EndContinuous {get;internal set;}
        /// <summary>Si este vano es un voladizo en lugar de uno continuo.</summary>
        public bool IsCantilever {get;internal set;}
    }

    /// <summary>Una esquina exterior de la losa.</summary>
    public sealed class FloorCorner
    {
        public double X {get;internal set;}
        public double Y {get;internal set;}
        public int SignX {get;internal set;}
        public int SignY {get;internal set;}
        public double LengthMm {get;internal set;}
        public double ShortSpanMm {get;internal set;}
        public double LongSpanMm {get;internal set;}
        public int BarCount {get;internal set;}
    }

    /// <summary>Vanos que recorre una dirección de barras.</summary>
    public sealed class FloorSpanInfo
    {
        /// <summary>Vanos por los que corre esta dirección.</summary>
        public List<FloorSpan> Spans { get; } = new List<FloorSpan>();

        /// <summary>
        /// Cantilevers are left out. If no span remains, DefaultIfEmpty gives 0 instead of letting
        /// Max throw on an empty sequence.
        /// </summary>
        public double MaxClearSpan => Spans.Where(s => !s.IsCantilever)
            .Select(s => s.Clear)
            .DefaultIfEmpty(0)
            .Max();

        /// <summary>Si hay algún vano, fuera de los voladizos, con luz libre.</summary>
        public bool HasSupports => MaxClearSpan > 0;
    }

    /// <summary>
    /// Opción de longitud de la pata. Una zapata tiene siempre cerca el
    /// recubrimiento contrario; una losa no (la barra acaba en el apoyo).
    /// </summary>
    public sealed class FootingLegOption
    {
        private FootingLegOption(string key, string name, FootingLegMode mode)
        {
            Key  = key;
            Name = name;
            Mode = mode;
        }

        public string        Key  { get; }
        public string        Name { get; }
        public FootingLegMode Mode { get; }

        public static FootingLegOption Get(FootingLegMode mode) =>
            All.First(o => o.Mode == mode);

        public static IReadOnlyList<FootingLegOption> All { get; } = new[]
        {
            new FootingLegOption(
                key: "none",
                name: "Sin pata (barra recta)",
                mode: FootingLegMode.None),
            new FootingLegOption(
                key: "auto",
                name: "Hasta recubrimiento opuesto (auto)",
                mode: FootingLegMode.Auto),
            new FootingLegOption(
                key: "manual",
                name: "Longitud manual",
                mode: FootingLegMode.Manual),
        };

        public override string ToString() => Name;
    }

    /// <summary>Criterio de reparto de las barras.</summary>
    public sealed class FootingSpacingOption
    {
        private FootingSpacingOption(string key, string name, FootingSpacingMode mode)
        {
            Key  = key;
            Name = name;
            Mode = mode;
        }

        public string            Key  { get; }
        public string            Name { get; }
        public FootingSpacingMode Mode { get; }

        public static FootingSpacingOption Get(FootingSpacingMode mode) =>
            All.First(o => o.Mode == mode);

        public static IReadOnlyList<FootingSpacingOption> All { get; } = new[]
        {
            new FootingSpacingOption(
                key: "spacing",
                name: "Separación máxima",
                mode: FootingSpacingMode.MaxSpacing),
            new FootingSpacingOption(
                key: "count",
                name: "Número de barras",
                mode: FootingSpacingMode.Count),
        };

        public override string ToString() => Name;
    }

    /// <summary>Qué dirección queda en la capa exterior de una parrilla.</summary>
    public sealed class FootingOuterOption : ObservableObject
    {
        private string _label;

        public FootingOuterOption(FootingBarDirection direction) { Direction = direction; }

        public FootingBarDirection Direction {get;}

        public string Label
        {
            get => _label;
            internal set => SetField(ref _label, value);
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Configuración de las barras de una DIRECCIÓN dentro de la parrilla de
    /// una zapata (superior o inferior).
    /// </summary>
    public sealed class FootingBarDirectionConfig : ObservableObject
    {
        private readonly FootingRebarViewModel _owner;
        private string _title;
        private string _shortName;
        private RebarOption _barType;
        /// <summary>
        /// Starts in the maximum-spacing mode, so Count is only used once the user switches to
        /// Count.
        /// </summary>
        private FootingSpacingOption _spacingMode = FootingSpacingOption.All[0];
        private double _spacing = 200.0;      // mm
        private int _count = 6;
        private FootingLegOption _legMode = FootingLegOption.All[0];
        /// <summary>
        /// Stored in mm. It is only used in Manual leg mode, where it defaults to a longer leg than
        /// the slab rows use.
        /// </summary>
        private double _manualLeg = 300.0;    // mm

        internal FootingBarDirectionConfig(
            FootingRebarViewModel owner,
            FootingMat mat,
            FootingBarDirection direction)
        {
            _owner = owner;
            Mat    = mat;
            Direction = direction;
        }

        /// <summary>Parrilla a la que pertenece: superior o inferior.</summary>
        public FootingMat Mat { get; }

        /// <summary>Dirección: X o Y.</summary>
        public FootingBarDirection Direction { get; }

        public string Title
        {
            get => _title;
            internal set => SetField(ref _title, value);
        }

        public string ShortName
        {
            get => _shortName;
            internal set => SetField(ref _shortName, value);
        }

        public IReadOnlyList<RebarOption> BarTypes => _owner.BarTypes;

        public RebarOption BarType
        {
            get => _barType;
            set { if (value != null && SetField(ref _barType, value)) Changed(); }
        }

        /// <summary>
        /// Falls back to 12 mm while no bar type is chosen.
        /// </summary>
        public double Diameter => BarType?.Diameter ?? 12.0;

        public IReadOnlyList<FootingSpacingOption> SpacingModes => FootingSpacingOption.All;

        public FootingSpacingOption SpacingMode
        {
            get => _spacingMode;
            set
            {
                // Null and unchanged values return early. Otherwise IsSpacingMode and IsCountMode
                // switch together.
                if (value == null || !SetField(ref _spacingMode, value)) return;
                OnPropertyChanged(nameof(IsSpacingMode));
                OnPropertyChanged(nameof(IsCountMode));
                Changed();
            }
        }

        public bool IsSpacingMode => SpacingMode.Mode == FootingSpacingMode.MaxSpacing;
        public bool IsCountMode   => SpacingMode.Mode == FootingSpacingMode.Count;

        public double Spacing
        {
            get => _spacing;
            set
            {
                if (SetField(ref _spacing, value))
                {
                    OnPropertyChanged(nameof(SpacingText));
                    Changed();
                }
            }
        }

        public string SpacingText
        {
            get => _owner.FormatLength(Spacing);
            set => _owner.ParseLength(value, mm => Spacing = mm, "separación");
        }

        public int Count
        {
            get => _count;
            // Clamped before the comparison, so 0 or negative input is stored as 1. If the stored
            // value is already 1, nothing is raised.
            set { if (SetField(ref _count, Math.Max(1, value))) Changed(); }
        }

        public IReadOnlyList<FootingLegOption> LegModes => FootingLegOption.All;

        public FootingLegOption LegMode
        {
            get => _legMode;
            set
            {
                if (value == null || !SetField(ref _legMode, value)) return;
                OnPropertyChanged(nameof(IsManualLeg));
                OnPropertyChanged(nameof(HasLegs));
                Changed();
            }
        }

        public bool IsManualLeg => LegMode.Mode == FootingLegMode.Manual;

        /// <summary>Si las barras llevan patas (cualquier modo distinto de recta).</summary>
        public bool HasLegs => LegMode.Mode != FootingLegMode.None;

        public double ManualLeg
        {
            get => _manualLeg;
            set
            {
                if (SetField(ref _manualLeg, value))
                {
                    OnPropertyChanged(nameof(ManualLegText));
                    Changed();
                }
            }
        }

        public string ManualLegText
        {
            get => _owner.FormatLength(ManualLeg);
            set => _owner.ParseLength(value, mm => ManualLeg = mm, "longitud de pata");
        }

        /// <summary>Símbolo de la unidad de longitud activa (mm, cm, m, in)</summary>
        public string UnitSymbol => _owner.UnitSymbol;

        /// <summary>Resumen del resultado para esta dirección.</summary>
        public string ResultText => _owner.DescribeResult(this);

        /// <summary>
        /// Only the text and unit properties depend on the owner here. Direction and Mat are fixed
        /// at construction.
        /// </summary>
        internal void RefreshTexts()
        {
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(SpacingText));
            OnPropertyChanged(nameof(ManualLegText));
            OnPropertyChanged(nameof(ResultText));
        }

        /// <summary>Avisa de que el resultado calculado ha cambiado.</summary>
        internal void RefreshResult() => OnPropertyChanged(nameof(ResultText));

        /// <summary>
        /// Every effective edit goes through the owner, which recomputes the results.
        /// </summary>
        private void Changed() => _owner.OnConfigChanged();
    }
}
