/*
 * A WPF dialog that collects column reinforcement settings, with bar types, stirrup hook, cover,
 * stirrup spacings, confined zone, optional splice and bar counts, and returns them in Settings.
 * The constructor fills the combos and restores the last saved choices from SettingsStore before
 * it attaches the unit and format change handlers, so the initial selections do not trigger
 * conversions. Length boxes always hold values in the current unit _unit; TryLengthMm and
 * FormatInUnit convert through it to and from millimetres. OnAccept validates the inputs, builds
 * Settings, saves a name-based copy and sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using DB = Autodesk.Revit.DB;

namespace RevitRebarColumns2025.UI
{
    public partial class ColumnRebarDialog : Window
    {
        /// <summary>
        /// Nominal diameters used to preselect the nearest bar types when no saved type is found.
        /// </summary>
        private const double DefaultLongitudinalMm = 19;
        private const double DefaultStirrupMm = 10;
        private const double MmPerInch = 25.4;

        // Unidades seleccionables para las entradas de longitud (todo se convierte a mm internamente).
        private static readonly LengthUnit[] LengthUnits =
        {
            new LengthUnit("mm", 1),
            new LengthUnit("cm", 10),
            new LengthUnit("m", 1000),
            new LengthUnit("in", MmPerInch)
        };

        /// <summary>
        /// The order matters: the selected index is passed to BarLabel, whose switch cases 0 to 3
        /// follow this list, and it is persisted as BarFormatIndex.
        /// </summary>
        private static readonly string[] BarFormats =
        {
            "Nombre en Revit",
            "Número (#6)",
            "Pulgadas (3/4\")",
            "Milímetros (19 mm)"
        };

        /// <summary>
        /// Stays null unless OnAccept passes every check.
        /// </summary>
        public ColumnRebarSettings Settings { get; private set; }

        private readonly IList<RebarBarType> _barTypes;
        private readonly bool _hasRectangular;
        private readonly bool _hasCircular;
        /// <summary>
        /// Unit in which every length box currently shows its value; it must be set before
        /// ApplySavedNumericValues formats the saved millimetre values.
        /// </summary>
        private LengthUnit _unit = LengthUnits[0];

        public ColumnRebarDialog(
            int rectangularCount,
            int circularCount,
            IList<RebarBarType> barTypes,
            IList<RebarHookType> hookTypes)
        {
            InitializeComponent();

            _barTypes = barTypes;
            _hasRectangular = rectangularCount > 0;
            _hasCircular = circularCount > 0;

            SummaryText.Text = DescribeSelection(rectangularCount, circularCount);
            ShowOnlyApplicableFields();

            HookCombo.ItemsSource = hookTypes;
            LengthUnitCombo.ItemsSource = LengthUnits;
            BarFormatCombo.ItemsSource = BarFormats;

            // Restaurar la última configuración usada (se omite si guardó tipos que ya no existen).
            ColumnRebarSettingsData saved = SettingsStore.Load();

            // An unknown or missing saved unit name falls back to mm.
            _unit = saved == null
                ? LengthUnits[0]
                : LengthUnits.FirstOrDefault(u => u.Name == saved.LengthUnitName) ?? LengthUnits[0];
            LengthUnitCombo.SelectedItem = _unit;

            // A saved index outside the list, for example from a corrupted store, is reset to the
            // first format.
            int formatIndex = saved == null ? 0 : saved.BarFormatIndex;
            if (formatIndex < 0 || formatIndex >= BarFormats.Length)
            {
                formatIndex = 0;
            }
            BarFormatCombo.SelectedIndex = formatIndex;

            RebarBarType savedLong = saved == null ? null : FindBarType(saved.LongitudinalBarTypeName);
            RebarBarType savedStirrup = saved == null ? null : FindBarType(saved.StirrupBarTypeName);
            // Bar types are saved by name, so a renamed or deleted type yields null here and the
            // nearest diameter is chosen instead.
            RefreshBarItems(savedLong ?? ClosestToDiameter(DefaultLongitudinalMm),
                savedStirrup ?? ClosestToDiameter(DefaultStirrupMm));

            RebarHookType savedHook = saved == null ? null :
                hookTypes.FirstOrDefault(h => h.Name == saved.StirrupHookTypeName);
            // Hook fallback order: saved name, then the first type whose name contains "135", then
            // the first in the list, or null if the list is empty.
            HookCombo.SelectedItem = savedHook ?? hookTypes.FirstOrDefault(h => h.Name.Contains("135"))
                                     ?? hookTypes.FirstOrDefault();

            RefreshLabels();
            ApplySavedNumericValues(saved);

            // Attached last, so the SelectedItem and SelectedIndex assignments above do not
            // rescale empty or restored boxes.
            LengthUnitCombo.SelectionChanged += OnLengthUnitChanged;
            BarFormatCombo.SelectionChanged += OnBarFormatChanged;
        }

        /// <summary>
        /// Picks the singular or plural text per shape; circular is checked first, so 0 and 0 reads
        /// "Se armará: 0 columnas rectangulares.".
        /// </summary>
        private static string DescribeSelection(int rectangular, int circular)
        {
            string r = rectangular == 1 ? "1 columna rectangular" : $"{rectangular} columnas rectangulares";
            string c = circular == 1 ? "1 columna circular" : $"{circular} columnas circulares";
            if (circular == 0) return $"Se armará: {r}.";
            if (rectangular == 0) return $"Se armará: {c}.";
            return $"Se armarán: {r} y {c}.";
        }

        /// <summary>
        /// Collapses the bar-count inputs for shapes absent from the selection.
        /// </summary>
        private void ShowOnlyApplicableFields()
        {
            SetVisible(_hasRectangular, BarsWidthLabel, BarsWidthBox, BarsDepthLabel, BarsDepthBox);
            SetVisible(_hasCircular, BarsCircularLabel, BarsCircularBox);
        }

        private static void SetVisible(bool visible, params UIElement[] elements)
        {
            foreach (UIElement element in elements)
            {
                element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private RebarBarType FindBarType(string name)
        {
            return string.IsNullOrEmpty(name) ? null : _barTypes.FirstOrDefault(b => b.Name == name);
        }

        /// <summary>
        /// Revit stores BarModelDiameter in internal units (feet), so the target is converted
        /// before comparing; with 19 mm the bar whose model diameter is nearest 19 mm wins, and an
        /// empty list gives null.
        /// </summary>
        private RebarBarType ClosestToDiameter(double diameterMm)
        {
            double target = DB.UnitUtils.ConvertToInternalUnits(diameterMm, DB.UnitTypeId.Millimeters);
            return _barTypes.OrderBy(b => Math.Abs(b.BarModelDiameter - target)).FirstOrDefault();
        }

        /// <summary>
        /// Restores values only when something was saved; otherwise the XAML defaults remain.
        /// </summary>
        private void ApplySavedNumericValues(ColumnRebarSettingsData saved)
        {
            if (saved == null)
            {
                return;
            }

            CoverBox.Text = FormatInUnit(saved.CoverMm);
            SpacingConfinedBox.Text = FormatInUnit(saved.StirrupSpacingConfinedMm);
            SpacingMiddleBox.Text = FormatInUnit(saved.StirrupSpacingMiddleMm);
            SpliceLengthBox.Text = FormatInUnit(saved.SpliceLengthMm);

            // Radio buttons are only touched when the stored value exists, and a non-positive
            // stored length keeps the box's existing text.
            if (saved.ConfinedAutomatic.HasValue)
            {
                ConfinedAutoRadio.IsChecked = saved.ConfinedAutomatic.Value;
                ConfinedManualRadio.IsChecked = !saved.ConfinedAutomatic.Value;
                if (saved.ConfinedLengthMm > 0)
                {
                    ConfinedLengthBox.Text = FormatInUnit(saved.ConfinedLengthMm);
                }
            }

            BarsWidthBox.Text = saved.BarsAlongWidth.ToString(CultureInfo.InvariantCulture);
            BarsDepthBox.Text = saved.BarsAlongDepth.ToString(CultureInfo.InvariantCulture);
            // Fewer than 4 would fail validation for circular columns, so such a value is not
            // restored.
            if (saved.BarsCircular >= 4)
            {
                BarsCircularBox.Text = saved.BarsCircular.ToString(CultureInfo.InvariantCulture);
            }

            FyBox.Text = Format(saved.FyMpa);
            FlipHooksCheck.IsChecked = saved.FlipHooks;
            SpliceCheck.IsChecked = saved.SpliceEnabled;
            SpliceAutoRadio.IsChecked = saved.SpliceAutomatic;
            SpliceManualRadio.IsChecked = !saved.SpliceAutomatic;
            // Syncs the enabled state of the splice inputs with the checks just restored.
            OnSpliceOptionChanged(null, null);
        }

        private void OnLengthUnitChanged(object sender, SelectionChangedEventArgs e)
        {
            LengthUnit newUnit = (LengthUnit)LengthUnitCombo.SelectedItem;

            TextBox[] numericBoxes =
            {
                CoverBox, SpacingConfinedBox, SpacingMiddleBox, ConfinedLengthBox, SpliceLengthBox
            };
            foreach (TextBox box in numericBoxes)
            {
                double mm;
                if (TryDouble(box.Text, out mm))
                {
                    // The parsed value is in the old unit; switching from cm to mm turns "2.5"
                    // into 2.5 × 10 / 1 = 25. Text that does not parse is left unchanged.
                    box.Text = Format(mm * _unit.MmPerUnit / newUnit.MmPerUnit);
                }
            }

            _unit = newUnit;
            RefreshLabels();
        }

        private void OnBarFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the items with new labels while keeping the bar types currently chosen.
            RefreshBarItems(SelectedType(LongBarCombo), SelectedType(StirrupBarCombo));
        }

        private static RebarBarType SelectedType(ComboBox combo)
        {
            return (combo.SelectedItem as BarItem)?.Type;
        }

        /// <summary>
        /// Builds two separate item lists so each combo owns its items, then reselects by ElementId
        /// because the new BarItem instances differ from the previous ones.
        /// </summary>
        private void RefreshBarItems(RebarBarType longitudinal, RebarBarType stirrup)
        {
            int format = BarFormatCombo.SelectedIndex;
            Func<IEnumerable<BarItem>> build = () =>
                _barTypes.Select(t => new BarItem(t, BarLabel(t, format))).ToList();

            List<BarItem> longItems = build().ToList();
            List<BarItem> stirrupItems = build().ToList();

            LongBarCombo.ItemsSource = longItems;
            StirrupBarCombo.ItemsSource = stirrupItems;

            LongBarCombo.SelectedItem = longItems.FirstOrDefault(i => i.Type.Id == longitudinal?.Id);
            StirrupBarCombo.SelectedItem = stirrupItems.FirstOrDefault(i => i.Type.Id == stirrup?.Id);
        }

        private static string BarLabel(RebarBarType type, int format)
        {
            // Converts the nominal diameter from internal units to millimetres, and then to inches
            // for the imperial formats.
            double mm = DB.UnitUtils.ConvertFromInternalUnits(type.BarNominalDiameter, DB.UnitTypeId.Millimeters);
            double inches = mm / MmPerInch;

            switch (format)
            {
                case 1: // Número: #6 para ⌀19 mm
                    // Bar number is the diameter in eighths of an inch: 19 mm is 0.748 in, × 8 =
                    // 5.98, rounds to 6, giving "#6"; the result is never below #1.
                    int number = Math.Max(1, (int)Math.Round(inches * 8.0));
                    return "#" + number;
                case 2: // Pulgadas fraccionarias: 3/4"
                    return InchFraction(inches);
                case 3: // Milímetros
                    return Format(Math.Round(mm, 1)) + " mm";
                default: // Nombre en Revit
                    return type.Name;
            }
        }

        private static string InchFraction(double inches)
        {
            // Rounds to the nearest sixteenth and then reduces the fraction: 0.748 in gives 11.97,
            // rounded to 12, so whole 0 and 12/16, halved twice to "3/4\"". Exactly 1 in gives 16
            // sixteenths, whole 1, remainder 0, so "1\"".
            int sixteenths = Math.Max(1, (int)Math.Round(inches * 16.0));
            int whole = sixteenths / 16;
            int num = sixteenths % 16;
            int den = 16;
            while (num > 0 && num % 2 == 0)
            {
                num /= 2;
                den /= 2;
            }

            if (num == 0)
            {
                return whole + "\"";
            }

            string fraction = num + "/" + den;
            return (whole > 0 ? whole + " " : "") + fraction + "\"";
        }

        /// <summary>
        /// Appends the current unit to each length label, e.g. "Recubrimiento (cm)".
        /// </summary>
        private void RefreshLabels()
        {
            string suffix = " (" + _unit.Name + ")";
            CoverLabel.Text = "Recubrimiento" + suffix;
            ConfinedLabel.Text = "Separación zona confinada" + suffix;
            MiddleLabel.Text = "Separación zona central" + suffix;
            ConfinedLengthLabel.Text = "Zona confinada manual, por extremo" + suffix;
            SpliceLengthLabel.Text = "Longitud de empalme manual" + suffix;
        }

        /// <summary>
        /// Returns early while any referenced control is still null, for example if the handler
        /// runs before InitializeComponent has assigned them.
        /// </summary>
        private void OnSpliceOptionChanged(object sender, RoutedEventArgs e)
        {
            if (SpliceLengthBox == null || FyBox == null || SpliceModePanel == null)
            {
                return;
            }

            bool insertar = SpliceCheck.IsChecked == true;
            bool auto = SpliceAutoRadio.IsChecked == true;
            SpliceModePanel.IsEnabled = insertar;
            // fy is only editable for an automatic splice length and the length box only for a
            // manual one, both only when splicing is on.
            FyBox.IsEnabled = insertar && auto;
            SpliceLengthBox.IsEnabled = insertar && !auto;
        }

        private void OnConfinedOptionChanged(object sender, RoutedEventArgs e)
        {
            if (ConfinedLengthBox == null)
            {
                return;
            }

            ConfinedLengthBox.IsEnabled = ConfinedManualRadio.IsChecked == true;
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // Cantidades de barras.
            int barsWidth = 3, barsDepth = 3, barsCircular = 8;
            // When the selection has no rectangular columns these boxes are hidden and are read
            // with a fallback of 3; when it has them, the strict check below parses them and
            // requires at least 2.
            if (!_hasRectangular)
            {
                barsWidth = ParseIntOr(BarsWidthBox.Text, 3);
                barsDepth = ParseIntOr(BarsDepthBox.Text, 3);
            }
            if (!_hasCircular)
            {
                barsCircular = ParseIntOr(BarsCircularBox.Text, 8);
            }

            // Zona confinada, en mm internas.
            bool confinedAuto = ConfinedAutoRadio.IsChecked == true;
            // 500 mm is kept only when the confined zone is automatic; a manual value must parse
            // and be greater than zero.
            double confinedLengthMm = 500;
            if (!confinedAuto)
            {
                if (!TryLengthMm(ConfinedLengthBox.Text, out confinedLengthMm) || confinedLengthMm <= 0)
                {
                    MessageBox.Show(this, "Revisa la longitud de la zona confinada: debe ser un número mayor que cero.",
                        "Armado de columnas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Empalme (opcional), con fy en MPa o la longitud manual, en mm internas.
            bool spliceEnabled = SpliceCheck.IsChecked == true;
            bool spliceAuto = SpliceAutoRadio.IsChecked == true;
            // Defaults of 420 MPa and 600 mm are kept, and saved, when splicing is off or when the
            // other splice mode is used.
            double fy = 420;
            double spliceLengthMm = 600;
            if (spliceEnabled)
            {
                bool ok = spliceAuto
                    ? TryDouble(FyBox.Text, out fy) && fy > 0
                    : TryLengthMm(SpliceLengthBox.Text, out spliceLengthMm) && spliceLengthMm > 0;
                if (!ok)
                {
                    MessageBox.Show(this, "Revisa fy o la longitud de empalme: deben ser números mayores que cero.",
                        "Armado de columnas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            double coverMm;
            double spacingConfinedMm;
            double spacingMiddleMm;
            // Cover may be zero but not negative, and both spacings must be positive; bar counts
            // are checked only for shapes present, with at least 2 per face for rectangles and 4
            // in total for circles.
            if (!TryLengthMm(CoverBox.Text, out coverMm) || coverMm < 0
                || !TryLengthMm(SpacingConfinedBox.Text, out spacingConfinedMm) || spacingConfinedMm <= 0
                || !TryLengthMm(SpacingMiddleBox.Text, out spacingMiddleMm) || spacingMiddleMm <= 0
                || (_hasRectangular && (!int.TryParse(BarsWidthBox.Text, out barsWidth) || barsWidth < 2
                    || !int.TryParse(BarsDepthBox.Text, out barsDepth) || barsDepth < 2))
                || (_hasCircular && (!int.TryParse(BarsCircularBox.Text, out barsCircular) || barsCircular < 4)))
            {
                MessageBox.Show(this, "Revisa los valores: las barras por cara deben ser al menos 2 (4 en total para circulares) y las separaciones/recubrimiento números válidos.",
                    "Armado de columnas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RebarBarType longitudinal = SelectedType(LongBarCombo);
            RebarBarType stirrup = SelectedType(StirrupBarCombo);
            RebarHookType hook = HookCombo.SelectedItem as RebarHookType;
            if (longitudinal == null || stirrup == null || hook == null)
            {
                MessageBox.Show(this, "Selecciona barra longitudinal, estribo y gancho.",
                    "Armado de columnas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool flipHooks = FlipHooksCheck.IsChecked == true;
            Settings = new ColumnRebarSettings
            {
                LongitudinalBarType = longitudinal,
                StirrupBarType = stirrup,
                StirrupHookType = hook,
                CoverMm = coverMm,
                BarsAlongWidth = barsWidth,
                BarsAlongDepth = barsDepth,
                BarsCircular = barsCircular,
                StirrupSpacingConfinedMm = spacingConfinedMm,
                StirrupSpacingMiddleMm = spacingMiddleMm,
                ConfinedAutomatic = confinedAuto,
                ConfinedLengthMm = confinedLengthMm,
                SpliceEnabled = spliceEnabled,
                SpliceAutomatic = spliceAuto,
                FyMpa = fy,
                SpliceLengthMm = spliceLengthMm,
                FlipHooks = flipHooks
            };

            // Stores names rather than Revit objects, so the next dialog can look the types up
            // again by name, along with the unit and format index.
            SettingsStore.Save(new ColumnRebarSettingsData
            {
                LongitudinalBarTypeName = longitudinal.Name,
                StirrupBarTypeName = stirrup.Name,
                StirrupHookTypeName = hook?.Name,
                CoverMm = coverMm,
                BarsAlongWidth = barsWidth,
                BarsAlongDepth = barsDepth,
                BarsCircular = barsCircular,
                StirrupSpacingConfinedMm = spacingConfinedMm,
                StirrupSpacingMiddleMm = spacingMiddleMm,
                ConfinedAutomatic = confinedAuto,
                ConfinedLengthMm = confinedLengthMm,
                SpliceEnabled = spliceEnabled,
                SpliceAutomatic = spliceAuto,
                FyMpa = fy,
                SpliceLengthMm = spliceLengthMm,
                FlipHooks = flipHooks,
                LengthUnitName = _unit.Name,
                BarFormatIndex = BarFormatCombo.SelectedIndex
            });

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        /// <summary>
        /// Scales the typed value into millimetres, so "2,5" in cm gives 25; on parse failure the
        /// value is 0, mm is 0, and false is returned.
        /// </summary>
        private bool TryLengthMm(string text, out double mm)
        {
            double value;
            bool ok = TryDouble(text, out value);
            mm = value * _unit.MmPerUnit;
            return ok;
        }

        private static int ParseIntOr(string text, int fallback)
        {
            int value;
            return int.TryParse(text, out value) ? value : fallback;
        }

        private string FormatInUnit(double mm)
        {
            // Inverse of TryLengthMm: 25 mm shown in cm gives "2.5".
            return Format(mm / _unit.MmPerUnit);
        }

        private static string Format(double value)
        {
            // Rounds to three decimals, and "0.###" drops trailing zeros, so 12.5000 prints as
            // "12.5" and 25.0 as "25".
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool TryDouble(string text, out double value)
        {
            // Commas become dots before parsing with the invariant culture, so "2,5" and "2.5"
            // both read as 2.5.
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Unidad de longitud seleccionable; <see cref="MmPerUnit"/> es su factor respecto del mm.</summary>
        private class LengthUnit
        {
            public string Name { get; private set; }
            public double MmPerUnit { get; private set; }

            public LengthUnit(string name, double mmPerUnit)
            {
                Name = name;
                MmPerUnit = mmPerUnit;
            }

            /// <summary>
            /// Gives the unit name as the string form of an item, for any display that relies on
            /// ToString.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>Entrada de la lista de barras para mostrar el diámetro en el formato elegido.</summary>
        private class BarItem
        {
            public RebarBarType Type { get; private set; }
            public string Text { get; private set; }

            public BarItem(RebarBarType type, string text)
            {
                Type = type;
                Text = text;
            }
        }
    }
}
