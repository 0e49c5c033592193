/*
 * Runs a WPF dialog that gathers beam rebar settings, converts every length between the display
 * unit and millimetres, and validates the input on accept. The constructor restores the last saved
 * values from SettingsStore, falling back to defaults, before it subscribes the unit and format
 * handlers, so those first selections run neither handler. All length text boxes hold numbers in
 * the current `_unit`: TryLengthMm, FormatInUnit and OnLengthUnitChanged each rely on that.
 * OnAccept fills `Settings` with Revit type objects and saves a copy that holds type names, which
 * the next constructor resolves back to types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;

namespace RevitRebarColumns2025.UI
{
    /// <summary>
    /// Input layer for custom beam rebars. The user enters lengths in a chosen
    /// unit (exact conversion to mm) and picks loaded rebar/hook types; nothing
    /// is hardcoded to a column or beam size.
    /// </summary>
    public partial class BeamRebarDialog : Window
    {
        /// <summary>
        /// Default bar diameters in mm, used through ClosestToDiameter only when no saved type name
        /// matches a loaded bar type.
        /// </summary>
        private const double DefaultLongitudinalMm = 19.0; // #6
        private const double DefaultStirrupMm = 10.0;      // #3
        private const double DefaultSideMm = 12.0;         // #4
        private const double MmPerInch = 25.4;

        private const string DialogTitle = "Armado de vigas";

        /// <summary>
        /// Each unit stores how many millimetres one unit is, so mm = typed value × MmPerUnit; for
        /// example 2.5 cm gives 25 mm.
        /// </summary>
        private static readonly LengthUnit[] LengthUnits = new[]
        {
            new LengthUnit("mm", 1.0),
            new LengthUnit("cm", 10.0),
            new LengthUnit("m", 1000.0),
            new LengthUnit("in", MmPerInch)
        };

        /// <summary>
        /// The index order here must match the cases in BarLabel: 0 is the Revit name, 1 the #
        /// number, 2 the inch fraction and 3 millimetres. The saved BarFormatIndex is an index into
        /// this array.
        /// </summary>
        private static readonly string[] BarFormats =
        {
            "Nombre en Revit",
            "Número (#6)",
            "Pulgadas (3/4\")",
            "Milímetros (19 mm)"
        };

        /// <summary>
        /// Shared source list for all four bar combos; each rebuild in RefreshBarItems creates
        /// fresh BarItem wrappers from it.
        /// </summary>
        private readonly IList<RebarBarType> _barTypes;
        /// <summary>
        /// Unit that the length text boxes currently show. Conversions read it, so it must change
        /// only after the boxes are converted.
        /// </summary>
        private LengthUnit _unit = LengthUnits[0];

        /// <summary>
        /// Stays null until OnAccept passes every check; callers should read it only after a true
        /// DialogResult.
        /// </summary>
        public BeamRebarSettings Settings { get; private set; }

        public BeamRebarDialog(int beamCount, IList<RebarBarType> barTypes, IList<RebarHookType> hookTypes)
        {
            // Must run before any named control is touched below.
            InitializeComponent();
            _barTypes = barTypes;
            SummaryText.Text = beamCount == 1
                ? "Se armará: 1 viga."
                : "Se armarán: " + beamCount + " vigas.";

            HookCombo.ItemsSource = hookTypes;
            LengthUnitCombo.ItemsSource = LengthUnits;
            BarFormatCombo.ItemsSource = BarFormats;

            // `saved` may be null, and every use below checks it; each field then falls back to a
            // default.
            BeamRebarSettingsData saved = SettingsStore.LoadBeams();

            // An unknown or missing unit name falls back to millimetres.
            _unit = saved == null
                ? LengthUnits[0]
                : LengthUnits.FirstOrDefault(u => u.Name == saved.LengthUnitName) ?? LengthUnits[0];
            LengthUnitCombo.SelectedItem = _unit;

            // A saved index outside the BarFormats range is reset to 0, the Revit name.
            int format = saved == null ? 0 : saved.BarFormatIndex;
            if (format < 0 || format >= BarFormats.Length) format = 0;
            // Set before RefreshBarItems, which reads SelectedIndex to build the labels.
            BarFormatCombo.SelectedIndex = format;

            // Each bar combo first tries the saved type name, then the loaded type nearest to that
            // role's default diameter.
            RebarBarType bottomType = (saved == null ? null : FindBarType(saved.BottomBarTypeName))
                                      ?? ClosestToDiameter(DefaultLongitudinalMm);
            RebarBarType topType = (saved == null ? null : FindBarType(saved.TopBarTypeName))
                                   ?? ClosestToDiameter(DefaultLongitudinalMm);
            RebarBarType stirrupType = (saved == null ? null : FindBarType(saved.StirrupBarTypeName))
                                       ?? ClosestToDiameter(DefaultStirrupMm);
            RebarBarType sideType = (saved == null ? null : FindBarType(saved.SideBarTypeName))
                                    ?? ClosestToDiameter(DefaultSideMm);
            RefreshBarItems(bottomType, topType, stirrupType, sideType);

            RebarHookType hookType = saved == null
                ? null
                : hookTypes.FirstOrDefault(h => h.Name == saved.StirrupHookTypeName);
            // Hook fallback order: the saved name, then the first type whose name contains "135",
            // then the first hook type; an empty list leaves no selection.
            HookCombo.SelectedItem = hookType
                                     ?? hookTypes.FirstOrDefault(h => h.Name.Contains("135"))
                                     ?? hookTypes.FirstOrDefault();

            // Labels and the saved values are both written in the final `_unit`, so it has to be
            // settled before this point.
            RefreshLabels();
            ApplySavedNumericValues(saved);

            // Subscribed last so the selections made above do not trigger a conversion or a
            // rebuild.
            LengthUnitCombo.SelectionChanged += OnLengthUnitChanged;
            BarFormatCombo.SelectionChanged += OnBarFormatChanged;
        }

        private RebarBarType FindBarType(string name)
        {
            // Exact, case-sensitive name match; a null or empty name returns null without
            // searching.
            return string.IsNullOrEmpty(name) ? null : _barTypes.FirstOrDefault(b => b.Name == name);
        }

        private RebarBarType ClosestToDiameter(double diameterMm)
        {
            // BarModelDiameter is in Revit internal units (feet), so the target is converted
            // before comparing. BarLabel uses BarNominalDiameter instead.
            double target = UnitUtils.ConvertToInternalUnits(diameterMm, UnitTypeId.Millimeters); // mm to feet, Revit API unit
            // OrderBy is stable, so on a tie the earlier type in the list wins; an empty list
            // returns null.
            return _barTypes.OrderBy(b => Math.Abs(b.BarModelDiameter - target)).FirstOrDefault();
        }

        private void ApplySavedNumericValues(BeamRebarSettingsData saved)
        {
            // With nothing saved, every box keeps its XAML default.
            if (saved == null) return;
            CoverBox.Text = FormatInUnit(saved.CoverMm);
            SpacingConfinedBox.Text = FormatInUnit(saved.StirrupSpacingConfinedMm);
            SpacingMiddleBox.Text = FormatInUnit(saved.StirrupSpacingMiddleMm);
            // Counts and the manual confined length are written only when the saved value is in
            // its valid range; otherwise the XAML default stays.
            if (saved.ConfinedLengthMm > 0)
                ConfinedLengthBox.Text = FormatInUnit(saved.ConfinedLengthMm);
            ConfinedAutoRadio.IsChecked = saved.ConfinedAutomatic;
            ConfinedManualRadio.IsChecked = !saved.ConfinedAutomatic;
            if (saved.BottomBars >= 2)
                BottomCountBox.Text = saved.BottomBars.ToString(CultureInfo.InvariantCulture);
            if (saved.TopBars >= 2)
                TopCountBox.Text = saved.TopBars.ToString(CultureInfo.InvariantCulture);
            // Each end takes its own saved extension if positive, else the shared ExtensionMm,
            // else 300 mm.
            MainExtABox.Text = FormatInUnit(FirstPositive(saved.MainExtensionAMm, saved.ExtensionMm, 300.0));
            MainExtBBox.Text = FormatInUnit(FirstPositive(saved.MainExtensionBMm, saved.ExtensionMm, 300.0));
            SideExtABox.Text = FormatInUnit(FirstPositive(saved.SideExtensionAMm, saved.ExtensionMm, 300.0));
            SideExtBBox.Text = FormatInUnit(FirstPositive(saved.SideExtensionBMm, saved.ExtensionMm, 300.0));
            if (saved.SideBarsPerFace >= 1)
                SideCountBox.Text = saved.SideBarsPerFace.ToString(CultureInfo.InvariantCulture);
            ExtendMainCheck.IsChecked = saved.ExtendMainBars;
            SideBarsCheck.IsChecked = saved.SideBarsEnabled;
            ExtendSideCheck.IsChecked = saved.ExtendSideBars;
            FlipHooksCheck.IsChecked = saved.FlipHooks;
            // Called directly so the enabled states match the check boxes set above. Side first,
            // because it also re-runs the extension handler.
            OnSideBarsOptionChanged(null, null);
            OnExtensionOptionChanged(null, null);
        }

        private void OnLengthUnitChanged(object sender, SelectionChangedEventArgs e)
        {
            var newUnit = (LengthUnit)LengthUnitCombo.SelectedItem;
            // Count boxes are left out because they hold bar counts, not lengths.
            foreach (var box in new[]
            {
                CoverBox, SpacingConfinedBox, SpacingMiddleBox, ConfinedLengthBox,
                MainExtABox, MainExtBBox, SideExtABox, SideExtBBox
            })
            {
                // Converts using the old and new factors: 25 mm to cm is 25 × 1 / 10 = 2.5. Text
                // that does not parse is left unchanged.
                if (TryDouble(box.Text, out double value))
                    box.Text = Format(value * _unit.MmPerUnit / newUnit.MmPerUnit);
            }
            // Updated only after the loop, because the loop needs the old factor.
            _unit = newUnit;
            RefreshLabels();
        }

        private void OnBarFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the labels in the new format and keeps each combo's current bar type
            // selected.
            RefreshBarItems(SelectedType(BottomBarCombo), SelectedType(TopBarCombo),
                            SelectedType(StirrupBarCombo), SelectedType(SideBarCombo));
        }

        private static RebarBarType SelectedType(ComboBox combo)
        {
            // Returns null when nothing is selected.
            return combo.SelectedItem is BarItem item ? item.Type : null;
        }

        private void RefreshBarItems(RebarBarType bottom, RebarBarType top,
                                     RebarBarType stirrup, RebarBarType side)
        {
            int format = BarFormatCombo.SelectedIndex;
            // Builds a new list on each call, so every combo gets its own list of BarItem objects.
            Func<List<BarItem>> build = () => _barTypes
                .Select(t => new BarItem(t, BarLabel(t, format))).ToList();
            Fill(BottomBarCombo, build(), bottom);
            Fill(TopBarCombo, build(), top);
            Fill(StirrupBarCombo, build(), stirrup);
            Fill(SideBarCombo, build(), side);
        }

        private static void Fill(ComboBox combo, List<BarItem> items, RebarBarType selected)
        {
            combo.ItemsSource = items;
            // Items are matched by element Id because the BarItem objects are new on every
            // rebuild.
            combo.SelectedItem = items.FirstOrDefault(i => i.Type.Id == selected?.Id);
        }

        private static string BarLabel(RebarBarType type, int format)
        {
            // The nominal diameter goes from internal units to mm, then to inches, for the numeric
            // formats.
            double mm = UnitUtils.ConvertFromInternalUnits(type.BarNominalDiameter, UnitTypeId.Millimeters);
            double inches = mm / MmPerInch;
            switch (format)
            {
                case 1:
                    // Bar number is the diameter in eighths of an inch, rounded, with a minimum of
                    // 1: 19.05 mm is 0.75 in, giving 6 and "#6".
                    return "#" + Math.Max(1, (int)Math.Round(inches * 8)).ToString();
                case 2:
                    return InchFraction(inches);
                case 3:
                    // Rounded to 0.1 mm, then formatted without trailing zeros.
                    return Format(Math.Round(mm, 1)) + " mm";
                default:
                    return type.Name;
            }
        }

        private static string InchFraction(double inches)
        {
            // Rounds to the nearest sixteenth (at least 1), splits off whole inches, then halves
            // numerator and denominator while the numerator is even. Examples: 0.75 in gives
            // 12/16, reduced to "3/4\"". 1.125 in gives 18, which is 1 and 2/16, shown as "1
            // 1/8\"". 1.0 in gives "1\"".
            int sixteenths = Math.Max(1, (int)Math.Round(inches * 16));
            int whole = sixteenths / 16;
            int numerator = sixteenths % 16;
            int denominator = 16;
            while (numerator > 0 && numerator % 2 == 0)
            {
                numerator /= 2;
                denominator /= 2;
            }
            if (numerator == 0) return whole + "\"";
            string fraction = numerator + "/" + denominator;
            return (whole > 0 ? whole + " " : "") + fraction + "\"";
        }

        private void RefreshLabels()
        {
            // Appends the current unit name to every length label.
            string suffix = " (" + _unit.Name + ")";
            CoverLabel.Text = "Recubrimiento" + suffix;
            ConfinedLabel.Text = "Separación zona confinada" + suffix;
            MiddleLabel.Text = "Separación zona central" + suffix;
            ConfinedLengthLabel.Text = "Zona confinada manual, por extremo" + suffix;
            MainExtALabel.Text = "Extensión extremo A (inicio)" + suffix;
            MainExtBLabel.Text = "Extensión extremo B (fin)" + suffix;
            SideExtALabel.Text = "Extensión lateral extremo A (inicio)" + suffix;
            SideExtBLabel.Text = "Extensión lateral extremo B (fin)" + suffix;
        }

        private void OnExtensionOptionChanged(object sender, RoutedEventArgs e)
        {
            // The guards are needed because XAML-wired check events can fire during
            // InitializeComponent, before later controls exist.
            if (SideExtBBox == null || ExtendMainCheck == null ||
                ExtendSideCheck == null || SideBarsCheck == null) return;

            bool mainEnabled = ExtendMainCheck.IsChecked == true;
            MainExtABox.IsEnabled = mainEnabled;
            MainExtBBox.IsEnabled = mainEnabled;

            // Side extensions are editable only when side bars are on and extending them is
            // checked.
            bool sideEnabled = SideBarsCheck.IsChecked == true && ExtendSideCheck.IsChecked == true;
            SideExtABox.IsEnabled = sideEnabled;
            SideExtBBox.IsEnabled = sideEnabled;
        }

        private void OnSideBarsOptionChanged(object sender, RoutedEventArgs e)
        {
            if (SideBarCombo == null || SideCountBox == null || ExtendSideCheck == null) return;
            bool enabled = SideBarsCheck.IsChecked == true;
            SideBarCombo.IsEnabled = enabled;
            SideCountBox.IsEnabled = enabled;
            ExtendSideCheck.IsEnabled = enabled;
            // Re-runs the extension logic because side extension boxes depend on the side-bars
            // check.
            OnExtensionOptionChanged(null, null);
        }

        private void OnConfinedOptionChanged(object sender, RoutedEventArgs e)
        {
            if (ConfinedLengthBox == null) return;
            // The confined length box is editable only in manual mode.
            ConfinedLengthBox.IsEnabled = ConfinedManualRadio.IsChecked == true;
        }

        /// <summary>
        /// Checks run in order; the first failure shows a warning and returns, leaving the dialog
        /// open and `Settings` unchanged.
        /// </summary>
        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // 600 mm is the value stored when automatic mode is selected; manual mode replaces it
            // with the parsed length.
            double confinedMm = 600.0;
            if (ConfinedAutoRadio.IsChecked != true)
            {
                if (!TryLengthMm(ConfinedLengthBox.Text, out confinedMm) || confinedMm <= 0)
                {
                    MessageBox.Show(this, "Revisa la longitud de la zona confinada: debe ser un número mayor que cero.",
                        DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // Cover may be zero, spacings must be positive and each face needs at least 2 bars.
            // Short-circuiting stops at the first bad field.
            if (!TryLengthMm(CoverBox.Text, out double coverMm) || coverMm < 0 ||
                !TryLengthMm(SpacingConfinedBox.Text, out double confinedSpacing) || confinedSpacing <= 0 ||
                !TryLengthMm(SpacingMiddleBox.Text, out double middleSpacing) || middleSpacing <= 0 ||
                !int.TryParse(BottomCountBox.Text, out int bottomCount) || bottomCount < 2 ||
                !int.TryParse(TopCountBox.Text, out int topCount) || topCount < 2)
            {
                MessageBox.Show(this,
                    "Revisa los valores: debe haber al menos 2 barras arriba y 2 abajo, y las separaciones/recubrimiento deben ser números válidos.",
                    DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool sideEnabled = SideBarsCheck.IsChecked == true;
            bool extendMain = ExtendMainCheck.IsChecked == true;
            bool extendSide = sideEnabled && ExtendSideCheck.IsChecked == true;
            // A disabled extension with bad text does not block acceptance; ReadExtension stores
            // 300 mm for it.
            if (!ReadExtension(MainExtABox, extendMain, out double mainA) ||
                !ReadExtension(MainExtBBox, extendMain, out double mainB) ||
                !ReadExtension(SideExtABox, extendSide, out double sideA) ||
                !ReadExtension(SideExtBBox, extendSide, out double sideB))
            {
                MessageBox.Show(this, "Revisa las longitudes de extensión: deben ser números mayores o iguales a cero.",
                    DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int sidePerFace = 2;
            if (sideEnabled)
            {
                if (!int.TryParse(SideCountBox.Text, out sidePerFace) || sidePerFace < 1)
                {
                    MessageBox.Show(this, "Las barras laterales por cara deben ser al menos 1.",
                        DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // With side bars off, the count is not validated: any integer is kept, otherwise
                // 2.
                sidePerFace = ParseIntOr(SideCountBox.Text, 2);
            }

            RebarBarType bottomType = SelectedType(BottomBarCombo);
            RebarBarType topType = SelectedType(TopBarCombo);
            RebarBarType stirrupType = SelectedType(StirrupBarCombo);
            RebarBarType sideType = SelectedType(SideBarCombo);
            RebarHookType hookType = HookCombo.SelectedItem as RebarHookType;
            // A side bar type is required only when side bars are enabled.
            if (bottomType == null || topType == null || stirrupType == null || hookType == null ||
                (sideEnabled && sideType == null))
            {
                MessageBox.Show(this, "Selecciona barra inferior, barra superior, estribo, gancho y, si aplica, barra lateral.",
                    DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool flipHooks = FlipHooksCheck.IsChecked == true;

            Settings = new BeamRebarSettings
            {
                BottomBarType = bottomType,
                TopBarType = topType,
                StirrupBarType = stirrupType,
                StirrupHookType = hookType,
                CoverMm = coverMm,
                BottomBars = bottomCount,
                TopBars = topCount,
                StirrupSpacingConfinedMm = confinedSpacing,
                StirrupSpacingMiddleMm = middleSpacing,
                ConfinedAutomatic = ConfinedAutoRadio.IsChecked == true,
                ConfinedLengthMm = confinedMm,
                ExtendMainBars = extendMain,
                MainExtensionAMm = mainA,
                MainExtensionBMm = mainB,
                SideBarsEnabled = sideEnabled,
                SideBarType = sideType,
                SideBarsPerFace = sidePerFace,
                ExtendSideBars = extendSide,
                SideExtensionAMm = sideA,
                SideExtensionBMm = sideB,
                FlipHooks = flipHooks
            };

            // Types are saved by name, to be resolved again by FindBarType and the hook name
            // lookup on the next open. The unit and format are saved so the dialog reopens the
            // same way.
            SettingsStore.Save(new BeamRebarSettingsData
            {
                BottomBarTypeName = bottomType.Name,
                TopBarTypeName = topType.Name,
                StirrupBarTypeName = stirrupType.Name,
                StirrupHookTypeName = hookType.Name,
                CoverMm = coverMm,
                BottomBars = bottomCount,
                TopBars = topCount,
                StirrupSpacingConfinedMm = confinedSpacing,
                StirrupSpacingMiddleMm = middleSpacing,
                ConfinedAutomatic = ConfinedAutoRadio.IsChecked == true,
                ConfinedLengthMm = confinedMm,
                ExtendMainBars = extendMain,
                MainExtensionAMm = mainA,
                MainExtensionBMm = mainB,
                SideBarsEnabled = sideEnabled,
                SideBarTypeName = sideType == null ? null : sideType.Name,
                SideBarsPerFace = sidePerFace,
                ExtendSideBars = extendSide,
                SideExtensionAMm = sideA,
                SideExtensionBMm = sideB,
                FlipHooks = flipHooks,
                LengthUnitName = _unit.Name,
                BarFormatIndex = BarFormatCombo.SelectedIndex
            });

            // Setting DialogResult closes a dialog shown with ShowDialog and makes it return true.
            DialogResult = true;
        }

        private bool ReadExtension(TextBox box, bool required, out double mm)
        {
            // Succeeds for any parsed length of zero or more.
            if (TryLengthMm(box.Text, out mm) && mm >= 0) return true;
            // On failure, the value becomes 300 mm and the result is a failure only if the
            // extension is required.
            mm = 300.0;
            return !required;
        }

        private static double FirstPositive(params double[] values)
        {
            // Returns the first positive value; if none is positive, it returns 0, the default for
            // double.
            return values.FirstOrDefault(v => v > 0);
        }

        private bool TryLengthMm(string text, out double mm)
        {
            // On a parse failure, value is 0, so mm is 0 and false is returned. Example: "2,5"
            // with cm gives 25 mm.
            bool ok = TryDouble(text, out double value);
            mm = value * _unit.MmPerUnit;
            return ok;
        }

        private static int ParseIntOr(string text, int fallback)
        {
            return int.TryParse(text, out int value) ? value : fallback;
        }

        private string FormatInUnit(double mm)
        {
            // The inverse of TryLengthMm: 300 mm shown in m becomes "0.3".
            return Format(mm / _unit.MmPerUnit);
        }

        private static string Format(double value)
        {
            // Rounded to 3 decimals with trailing zeros dropped and a dot as separator, so the
            // text parses back through TryDouble.
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool TryDouble(string text, out double value)
        {
            // Commas become dots before an invariant parse, so "1,5" and "1.5" both read as 1.5.
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out value);
        }

        private class LengthUnit
        {
            public string Name { get; }
            public double MmPerUnit { get; }
            public LengthUnit(string name, double mmPerUnit) { Name = name; MmPerUnit = mmPerUnit; }
            /// <summary>
            /// ToString supplies the text the unit combo shows.
            /// </summary>
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Pairs a bar type with the label BarLabel built for the current format; selection is
        /// recovered through Type.
        /// </summary>
        private class BarItem
        {
            public RebarBarType Type { get; }
            public string Text { get; }
            public BarItem(RebarBarType type, string text) { Type = type; Text = text; }
        }
    }
}
