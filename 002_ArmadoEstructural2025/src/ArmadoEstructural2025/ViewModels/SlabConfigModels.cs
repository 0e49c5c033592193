using System.Linq;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Opción de componente en planta / extremo de la losa. Reutilizamos los componentes de
    /// zapata (<see cref="FootingLegMode"/>): el extremo de cada barra es recto, tiene una pata
    /// que llega hasta la otra parrilla, o una pata de longitud manual.
    /// </summary>
    public sealed class SlabLegOption
    {
        private SlabLegOption(string key, string name, FootingLegMode mode)
        { Key = key; Name = name; Mode = mode; }

        public string Key { get; }
        public string Name { get; }
        public FootingLegMode Mode { get; }

        /// <summary>
        /// Throws if no option has this mode; every FootingLegMode used by the form must have an
        /// entry in All.
        /// </summary>
        public static SlabLegOption Get(FootingLegMode mode) =>
            All.First(o => o.Mode == mode);

        public override string ToString() => Name;

        /// <summary>Opciones del formulario de losa.</summary>
        public static System.Collections.Generic.IReadOnlyList<SlabLegOption> All { get; } =
            new[]
            {
                new SlabLegOption("none", "Sin pata (barra recta)", FootingLegMode.None),
                new SlabLegOption("auto", "Hasta la otra parrilla (auto)", FootingLegMode.Auto),
                new SlabLegOption("manual", "Longitud manual", FootingLegMode.Manual),
            };
    }

    /// <summary>
    /// Cómo se monta un empalme: por número de diámetros de solape (n·Ø) o por longitud fija.
    /// </summary>
    public sealed class SlabLapOption
    {
        private SlabLapOption(string key, string name, SlabLapMode mode)
        { Key = key; Name = name; Mode = mode; }

        public string Key { get; }
        public string Name { get; }
        public SlabLapMode Mode { get; }

        /// <summary>
        /// Throws if no option has this mode; each SlabLapMode value needs an entry in All.
        /// </summary>
        public static SlabLapOption Get(SlabLapMode mode) =>
            All.First(o => o.Mode == mode);

        public override string ToString() => Name;

        public static System.Collections.Generic.IReadOnlyList<SlabLapOption> All { get; } =
            new[]
            {
                new SlabLapOption("diameters", "Nº de diámetros (n·Ø)", SlabLapMode.Diameters),
                new SlabLapOption("length", "Longitud fija", SlabLapMode.Length),
            };
    }

    /// <summary>
    /// Configuración de armado de losa para una dirección de barras: diámetro, separación o
    /// número de barras y componente en planta del extremo.
    /// </summary>
    public sealed class SlabBarDirectionConfig : ObservableObject
    {
        private readonly SlabRebarViewModel _owner;
        private string _title;
        private string _shortName;
        private RebarOption _barType;
        /// <summary>
        /// Defaults to the first spacing option and the first leg option (straight bar), so a new
        /// direction never starts with a null mode.
        /// </summary>
        private FootingSpacingOption _spacingMode = FootingSpacingOption.All[0];
        private double _spacing = 200.0;
        private int _count = 20;
        private SlabLegOption _legMode = SlabLegOption.All[0];
        private double _manualLeg = 300.0;

        /// <summary>
        /// Only the owning view model creates these; it supplies the bar list, unit formatting and
        /// the change notification.
        /// </summary>
        internal SlabBarDirectionConfig(SlabRebarViewModel owner, FootingMat mat, FootingBarDirection direction)
        {
            _owner = owner;
            Mat = mat;
            Direction = direction;
        }

        /// <summary>Parrilla (superior o inferior) a la que pertenece esta configuración.</summary>
        public FootingMat Mat { get; }

        /// <summary>Dirección de las barras de esta configuración.</summary>
        public FootingBarDirection Direction { get; }

        /// <summary>Título del grupo.</summary>
        public string Title
        {
            get => _title;
            internal set => SetField(ref _title, value);
        }

        /// <summary>Nombre corto de la dirección.</summary>
        public string ShortName
        {
            get => _shortName;
            internal set => SetField(ref _shortName, value);
        }

        /// <summary>Armaduras disponibles para elegir.</summary>
        public System.Collections.Generic.IReadOnlyList<RebarOption> BarTypes => _owner.BarTypes;

        public RebarOption BarType
        {
            get => _barType;
            // A null selection is ignored, so BarType keeps its previous value. The owner is
            // notified only when the bar actually changes.
            set { if (value != null && SetField(ref _barType, value)) Changed(); }
        }

        /// <summary>Diámetro de la barra en milímetros (para mostrarlo en los campos).</summary>
        public double Diameter => BarType?.Diameter ?? 12.0;

        /// <summary>Las dos formas de escalonar: separación máxima o número de barras.</summary>
        public System.Collections.Generic.IReadOnlyList<FootingSpacingOption> SpacingModes =>
            FootingSpacingOption.All;

        public FootingSpacingOption SpacingMode
        {
            get => _spacingMode;
            set
            {
                // Null or an unchanged mode returns early, so the visibility flags and the owner
                // are not notified for nothing.
                if (value == null || !SetField(ref _spacingMode, value))
                    return;

                // Both flags derive from SpacingMode and must be raised together, or the UI would
                // show both fields or neither.
                OnPropertyChanged(nameof(IsSpacingMode));
                OnPropertyChanged(nameof(IsCountMode));
                Changed();
            }
        }

        /// <summary>Separación máxima entre barras (mm). Solo cuando el escalonado es por separación.</summary>
        public bool IsSpacingMode => SpacingMode.Mode == FootingSpacingMode.MaxSpacing;

        /// <summary>Número de barras. Solo cuando el escalonado es por número de barras.</summary>
        public bool IsCountMode => SpacingMode.Mode == FootingSpacingMode.Count;

        public double Spacing
        {
            get => _spacing;
            set
            {
                // SpacingText is derived from Spacing, so it is raised here as well. Otherwise the
                // field would keep the old text after a change made in code.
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
            // Parsing and conversion to millimetres happen in the owner. The callback runs with
            // the value in mm.
            set => _owner.ParseLength(value, mm => Spacing = mm, "separación");
        }

        public int Count
        {
            get => _count;
            set
            {
                // Values below 1 are clamped to 1. For example, 0 or -5 is stored as 1, so the
                // mesh always has at least one bar.
                if (SetField(ref _count, System.Math.Max(1, value)))
                    Changed();
            }
        }

        public System.Collections.Generic.IReadOnlyList<SlabLegOption> LegModes => SlabLegOption.All;

        public SlabLegOption LegMode
        {
            get => _legMode;
            set
            {
                // Null is ignored. IsManualLeg and HasLegs are raised only when the mode actually
                // changes.
                if (value == null || !SetField(ref _legMode, value))
                    return;

                OnPropertyChanged(nameof(IsManualLeg));
                OnPropertyChanged(nameof(HasLegs));
                Changed();
            }
        }

        public bool IsManualLeg => LegMode.Mode == FootingLegMode.Manual;

        /// <summary>True si el extremo lleva pata, ya sea automática o manual.</summary>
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
            // Same path as SpacingText: the text is read in the active unit, and ManualLeg
            // receives millimetres.
            set => _owner.ParseLength(value, mm => ManualLeg = mm, "longitud de pata");
        }

        /// <summary>Símbolo de la unidad activa, para mostrarlo junto a los campos numéricos.</summary>
        public string UnitSymbol => _owner.UnitSymbol;

        /// <summary>Resumen de lo que calcula el motor para esta dirección, o el aviso si ajusta algo.</summary>
        public string ResultText => _owner.DescribeResult(this);

        /// <summary>
        /// Called when the unit changes. The stored millimetres stay the same, but every text built
        /// from them has to be rebuilt.
        /// </summary>
        internal void RefreshTexts()
        {
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(SpacingText));
            OnPropertyChanged(nameof(ManualLegText));
            OnPropertyChanged(nameof(ResultText));
        }

        /// <summary>
        /// Lets the owner refresh the summary alone when another setting affects the result.
        /// </summary>
        internal void RefreshResult() => OnPropertyChanged(nameof(ResultText));

        private void Changed() => _owner.OnConfigChanged();
    }

    /// <summary>
    /// Configuración completa de una parrilla de la losa: las dos direcciones de barras y la
    /// dirección que ocupa la capa exterior. Cada dirección es independiente: lleva su propio
    /// diámetro, separación y extremo.
    /// </summary>
    public sealed class SlabMatConfig : ObservableObject
    {
        private readonly SlabRebarViewModel _owner;
        private FootingOuterOption _outer;
        private bool _isEnabled = true;

        internal SlabMatConfig(SlabRebarViewModel owner, FootingMat mat)
        {
            _owner = owner;
            Mat = mat;

            X = new SlabBarDirectionConfig(owner, mat, FootingBarDirection.AlongX);
            Y = new SlabBarDirectionConfig(owner, mat, FootingBarDirection.AlongY);

            // There are exactly two options, X then Y. UpdateLabels depends on this order through
            // indexes 0 and 1.
            OuterOptions = new[]
            {
                new FootingOuterOption(FootingBarDirection.AlongX),
                new FootingOuterOption(FootingBarDirection.AlongY),
            };
            _outer = OuterOptions[0];
        }

        public FootingMat Mat { get; }

        /// <summary>Título del grupo ("PARRILLA INFERIOR" / "PARRILLA SUPERIOR").</summary>
        public string Title => Mat == FootingMat.Bottom ? "PARRILLA INFERIOR" : "PARRILLA SUPERIOR";

        /// <summary>Se puede apagar una parrilla del todo; la inferior siempre lleva armado.</summary>
        public bool CanToggle => Mat == FootingMat.Top;

        /// <summary>
        /// Si la parrilla se arma o no.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // La parrilla inferior es la que siempre lleva el armado (la losa no vale sin él),
                // así que no se deja apagar.
                if (Mat == FootingMat.Bottom)
                    value = true;

                if (SetField(ref _isEnabled, value))
                    _owner.OnConfigChanged();
            }
        }

        /// <summary>Configuración de las barras cuya dirección es el eje X.</summary>
        public SlabBarDirectionConfig X { get; }

        /// <summary>Configuración de las barras cuya dirección es el eje Y.</summary>
        public SlabBarDirectionConfig Y { get; }

        /// <summary>
        /// Las dos únicas opciones: la cara exterior de la parrilla la ocupa una de las dos
        /// direcciones, y esta lista responde a cuál.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FootingOuterOption> OuterOptions { get; }

        public FootingOuterOption Outer
        {
            get => _outer;
            // Null is ignored. Only a real change notifies the owner.
            set { if (value != null && SetField(ref _outer, value)) _owner.OnConfigChanged(); }
        }

        /// <summary>Configuración cuyas barras quedan en la cara exterior de la parrilla.</summary>
        public SlabBarDirectionConfig OuterConfig =>
            Outer.Direction == FootingBarDirection.AlongX ? X : Y;

        /// <summary>Configuración cuyas barras quedan en la cara interior de la parrilla.</summary>
        public SlabBarDirectionConfig InnerConfig =>
            Outer.Direction == FootingBarDirection.AlongX ? Y : X;

        /// <summary>Configuración de la dirección indicada.</summary>
        public SlabBarDirectionConfig Get(FootingBarDirection direction) =>
            direction == FootingBarDirection.AlongX ? X : Y;

        /// <summary>La otra dirección de la misma parrilla.</summary>
        public SlabBarDirectionConfig Other(SlabBarDirectionConfig config) =>
            ReferenceEquals(config, X) ? Y : X;

        /// <summary>
        /// Throws if no option matches the direction; with both directions present, that cannot
        /// happen.
        /// </summary>
        internal void SetOuter(FootingBarDirection direction) =>
            Outer = OuterOptions.First(o => o.Direction == direction);

        /// <summary>Ponerle a la selección "X/Y" el nombre de los ejes del edificio.</summary>
        internal void UpdateLabels(string xName, string yName)
        {
            var layer = Mat == FootingMat.Bottom ? "abajo" : "arriba";
            OuterOptions[0].Label = $"{Capitalize(xName)} {layer} (capa exterior)";
            OuterOptions[1].Label = $"{Capitalize(yName)} {layer} (capa exterior)";
        }

        /// <summary>
        /// Only the first character is upper-cased. Null or empty text is returned unchanged.
        /// </summary>
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
