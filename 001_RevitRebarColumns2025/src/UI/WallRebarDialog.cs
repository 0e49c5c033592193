/*
 * Collects and validates wall rebar options for vertical bars and horizontal bars, hands them to
 * the caller as a WallRebarSettings with Revit types, and persists a copy keyed by type names
 * through SettingsStore. The constructor fills the combos from the passed bar and hook types,
 * restores saved preferences, syncs enabled states, and only then subscribes the unit and format
 * handlers. Every length text box holds a number in the current display unit, and all reads and
 * writes go through _unit's millimetre factor. OnOptionChanged keeps control enablement consistent
 * with the check boxes. OnAccept validates in a fixed order, fills defaults for unused values,
 * then sets Settings and DialogResult together.
 */
using System.Collections.Generic;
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
    /// Diálogo para armar muros de blocks: bastones (verticales) y serpentinas
    /// (horizontales), con recubrimiento, separación, barras y ganchos separados
    /// por dirección. Las preferencias se recuerdan entre sesiones.
    /// </summary>
    public partial class WallRebarDialog : Window
    {
        /// <summary>
        /// Caption used for every warning box shown by Warn.
        /// </summary>
        private const string Title_ = "Armado de muros de blocks";
        /// <summary>
        /// Diameter used to pick the initial bar for a direction when no saved bar name matches a
        /// passed bar type.
        /// </summary>
        private const double DefaultBarMm = 12.0;
        private const double MmPerInch = 25.4;

        /// <summary>
        /// Stays null until OnAccept passes every check, and it is assigned just before
        /// DialogResult becomes true.
        /// </summary>
        public WallRebarSettings Settings { get; private set; }

        /// <summary>
        /// The single list that feeds both bar combos, so item order in each combo follows this
        /// list's order.
        /// </summary>
        private readonly IList<RebarBarType> _barTypes;
        /// <summary>
        /// When false, hook panels are disabled and OnAccept forces every hook end flag to false,
        /// whatever the check boxes show.
        /// </summary>
        private readonly bool _hasHookTypes;
        /// <summary>
        /// Unit in which every length text box is read and written; it must change only after the
        /// box contents have been converted from the old unit.
        /// </summary>
        private LengthUnit _unit = LengthUnits[0];

        /// <summary>
        /// ToString returns Name so the unit combo shows "mm", "cm" and so on.
        /// </summary>
        private class LengthUnit
        {
            public string Name { get; private set; }
            public double MmPerUnit { get; private set; }
            public LengthUnit(string name, double mmPerUnit)
            {
                Name = name;
                MmPerUnit = mmPerUnit;
            }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Wraps a bar type with its label in the chosen format; RefreshBarItems creates new
        /// instances each time, so selection is restored by element id rather than by reference.
        /// </summary>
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

        /// <summary>
        /// MmPerUnit converts a typed value to millimetres by multiplication, for example 2.5 cm
        /// times 10 gives 25 mm; index 0 (mm) is the fallback unit.
        /// </summary>
        private static readonly LengthUnit[] LengthUnits = new LengthUnit[]
        {
            new LengthUnit("mm", 1.0),
            new LengthUnit("cm", 10.0),
            new LengthUnit("m", 1000.0),
            new LengthUnit("in", MmPerInch),
        };

        /// <summary>
        /// Each position matches a case in BarLabel's switch, and the position is persisted as
        /// BarFormatIndex, so reordering this array changes what saved preferences mean.
        /// </summary>
        private static readonly string[] BarFormats = new string[]
        {
            "Nombre en Revit",
            "Número (#6)",
            "Pulgadas (3/4\")",
            "Milímetros (19 mm)"
        };

        public WallRebarDialog(int wallCount, IList<RebarBarType> barTypes,
            IList<RebarHookType> hookTypes)
        {
            InitializeComponent();
            _barTypes = barTypes;
            _hasHookTypes = hookTypes.Count > 0;

            // Singular wording for exactly one wall, plural wording otherwise, including zero.
            SummaryText.Text = wallCount == 1
                ? "Se armará: 1 muro."
                : "Se armarán: " + wallCount + " muros.";

            VerticalHookCombo.ItemsSource = hookTypes;
            HorizontalHookCombo.ItemsSource = hookTypes;
            LengthUnitCombo.ItemsSource = LengthUnits;
            BarFormatCombo.ItemsSource = BarFormats;

            // A null result means no stored preferences; every read of saved below is guarded for
            // that case.
            WallRebarSettingsData saved = SettingsStore.LoadWalls();
            // Looks the saved unit up by name and falls back to millimetres when nothing is saved
            // or the name is unknown.
            _unit = saved == null ? null :
                LengthUnits.FirstOrDefault(u => u.Name == saved.LengthUnitName);
            if (_unit == null)
            {
                _unit = LengthUnits[0];
            }
            LengthUnitCombo.SelectedItem = _unit;
            // A saved index outside 0 to 3 is reset to the Revit-name format instead of leaving
            // the combo without a selection.
            int format = saved == null ? 0 : saved.BarFormatIndex;
            if (format < 0 || format >= BarFormats.Length)
            {
                format = 0;
            }
            BarFormatCombo.SelectedIndex = format;

            // A saved bar is matched by exact name; a missing or renamed type falls back to the
            // bar nearest 12 mm, and with an empty bar list nothing is selected.
            RebarBarType v = saved == null ? null : FindBarType(saved.VerticalBarTypeName);
            RebarBarType h = saved == null ? null : FindBarType(saved.HorizontalBarTypeName);
            RefreshBarItems(v ?? ClosestToDiameter(DefaultBarMm),
                h ?? ClosestToDiameter(DefaultBarMm));

            // The default hook is the first whose name contains "90", else the first hook, else
            // null when no hook types were passed.
            RebarHookType def = hookTypes.FirstOrDefault(x => x.Name.Contains("90")) ??
                hookTypes.FirstOrDefault();
            VerticalHookCombo.SelectedItem = (saved == null ? null :
                hookTypes.FirstOrDefault(x => x.Name == saved.VerticalHookTypeName)) ?? def;
            HorizontalHookCombo.SelectedItem = (saved == null ? null :
                hookTypes.FirstOrDefault(x => x.Name == saved.HorizontalHookTypeName)) ?? def;

            // Labels are refreshed after _unit is restored so their unit suffix matches the values
            // ApplySavedValues writes in that unit.
            RefreshLabels();
            ApplySavedValues(saved);
            // Runs once by hand so panel enablement reflects the restored check states, since
            // those states were set before this sync.
            OnOptionChanged(null, null);
            // Subscribed last so the SelectedItem and SelectedIndex assignments above do not
            // trigger unit conversion or bar relabelling during setup.
            LengthUnitCombo.SelectionChanged += OnLengthUnitChanged;
            BarFormatCombo.SelectionChanged += OnBarFormatChanged;
        }

        /// <summary>
        /// Exact, case-sensitive name match; a null or empty name returns null without scanning.
        /// </summary>
        private RebarBarType FindBarType(string name)
        {
            return string.IsNullOrEmpty(name) ? null :
                _barTypes.FirstOrDefault(b => b.Name == name);
        }

        /// <summary>
        /// The target is converted to Revit's internal length unit (feet) so it compares with
        /// BarModelDiameter directly; ties keep list order, and an empty list yields null.
        /// </summary>
        private RebarBarType ClosestToDiameter(double diameterMm)
        {
            double target = UnitUtils.ConvertToInternalUnits(diameterMm, UnitTypeId.Millimeters);
            return _barTypes.OrderBy(b => System.Math.Abs(b.BarModelDiameter - target)).FirstOrDefault();
        }

        /// <summary>
        /// Values that are zero, negative or absent keep whatever the window already shows; lengths
        /// are stored in millimetres and written in the current unit, so a 25 mm cover reads "2.5"
        /// when cm is active.
        /// </summary>
        private void ApplySavedValues(WallRebarSettingsData saved)
        {
            if (saved == null)
            {
                return;
            }
            CoverBox.Text = FormatInUnit(saved.CoverMm);
            VerticalCheck.IsChecked = saved.VerticalEnabled;
            if (saved.VerticalSpacingMm > 0.0)
            {
                VerticalSpacingBox.Text = FormatInUnit(saved.VerticalSpacingMm);
            }
            VerticalHookBottomCheck.IsChecked = saved.VerticalHookBottom;
            VerticalHookTopCheck.IsChecked = saved.VerticalHookTop;
            HorizontalCheck.IsChecked = saved.HorizontalEnabled;
            if (saved.HorizontalSpacingMm > 0.0)
            {
                HorizontalSpacingBox.Text = FormatInUnit(saved.HorizontalSpacingMm);
            }
            HorizontalHookStartCheck.IsChecked = saved.HorizontalHookStart;
            HorizontalHookEndCheck.IsChecked = saved.HorizontalHookEnd;
            FlipHooksCheck.IsChecked = saved.FlipHooks;
            VerticalExtendCheck.IsChecked = saved.VerticalExtendEnabled;
            if (saved.VerticalExtendBottom.HasValue)
            {
                VerticalExtendBottomCheck.IsChecked = saved.VerticalExtendBottom.Value;
            }
            if (saved.VerticalExtendTop.HasValue)
            {
                VerticalExtendTopCheck.IsChecked = saved.VerticalExtendTop.Value;
            }
            if (saved.VerticalExtendAutomatic.HasValue)
            {
                VerticalExtendAutoRadio.IsChecked = saved.VerticalExtendAutomatic.Value;
                VerticalExtendManualRadio.IsChecked = !saved.VerticalExtendAutomatic.Value;
            }
            if (saved.VerticalExtendLengthMm > 0.0)
            {
                VerticalExtendLengthBox.Text = FormatInUnit(saved.VerticalExtendLengthMm);
            }
            HorizontalExtendCheck.IsChecked = saved.HorizontalExtendEnabled;
            if (saved.HorizontalExtendStart.HasValue)
            {
                HorizontalExtendStartCheck.IsChecked = saved.HorizontalExtendStart.Value;
            }
            if (saved.HorizontalExtendEnd.HasValue)
            {
                HorizontalExtendEndCheck.IsChecked = saved.HorizontalExtendEnd.Value;
            }
            if (saved.HorizontalExtendAutomatic.HasValue)
            {
                HorizontalExtendAutoRadio.IsChecked = saved.HorizontalExtendAutomatic.Value;
                HorizontalExtendManualRadio.IsChecked = !saved.HorizontalExtendAutomatic.Value;
            }
            if (saved.HorizontalExtendLengthMm > 0.0)
            {
                HorizontalExtendLengthBox.Text = FormatInUnit(saved.HorizontalExtendLengthMm);
            }
            // fy and f'm are stresses in MPa, so they are formatted without the length unit
            // conversion.
            if (saved.FyMpa > 0.0)
            {
                FyBox.Text = Format(saved.FyMpa);
            }
            if (saved.FmMpa > 0.0)
            {
                FmBox.Text = Format(saved.FmMpa);
            }
        }

        /// <summary>
        /// Recomputes which controls are enabled from the current check and radio states; it reads
        /// state only and never changes a check box.
        /// </summary>
        private void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            // Los eventos Checked pueden dispararse mientras la ventana aún se está
            // construyendo, antes de que existan los controles.
            if (VerticalPanel == null || HorizontalPanel == null ||
                HorizontalExtendLengthBox == null || FlipHooksCheck == null || FmBox == null)
            {
                return;
            }
            bool verticalOn = VerticalCheck.IsChecked == true;
            VerticalPanel.IsEnabled = verticalOn;
            // Hook panels depend only on hook types existing, while the hook type combo
            // additionally needs this direction on and at least one hooked end.
            VerticalHookPanel.IsEnabled = _hasHookTypes;
            bool verticalHook = verticalOn && (VerticalHookBottomCheck.IsChecked == true ||
                VerticalHookTopCheck.IsChecked == true);
            VerticalHookCombo.IsEnabled = verticalHook && _hasHookTypes;
            bool verticalExtend = VerticalExtendCheck.IsChecked == true;
            VerticalExtendEndsPanel.IsEnabled = verticalExtend;
            VerticalExtendModePanel.IsEnabled = verticalExtend;
            // The manual length box is usable only with extension on and the manual radio chosen;
            // the extension panels themselves depend only on the extension check.
            VerticalExtendLengthBox.IsEnabled = verticalExtend &&
                VerticalExtendManualRadio.IsChecked == true;
            // Automatic extension counts only when the direction itself is on, which is what gates
            // the fy and f'm boxes below.
            bool verticalExtendAuto = verticalOn && verticalExtend &&
                VerticalExtendAutoRadio.IsChecked == true;

            bool horizontalOn = HorizontalCheck.IsChecked == true;
            HorizontalPanel.IsEnabled = horizontalOn;
            HorizontalHookPanel.IsEnabled = _hasHookTypes;
            bool horizontalHook = horizontalOn && (HorizontalHookStartCheck.IsChecked == true ||
                HorizontalHookEndCheck.IsChecked == true);
            HorizontalHookCombo.IsEnabled = horizontalHook && _hasHookTypes;
            bool horizontalExtend = HorizontalExtendCheck.IsChecked == true;
            HorizontalExtendEndsPanel.IsEnabled = horizontalExtend;
            HorizontalExtendModePanel.IsEnabled = horizontalExtend;
            HorizontalExtendLengthBox.IsEnabled = horizontalExtend &&
                HorizontalExtendManualRadio.IsChecked == true;
            bool horizontalExtendAuto = horizontalOn && horizontalExtend &&
                HorizontalExtendAutoRadio.IsChecked == true;

            // fy y f'm solo se usan para la prolongación automática.
            FyBox.IsEnabled = verticalExtendAuto || horizontalExtendAuto;
            FmBox.IsEnabled = verticalExtendAuto || horizontalExtendAuto;
            // Flipping is offered only when some enabled direction has a hooked end and hook types
            // exist.
            FlipHooksCheck.IsEnabled = (verticalHook || horizontalHook) && _hasHookTypes;
        }

        /// <summary>
        /// Rewrites each parsable length box from the old unit to the new one, for example "25" in
        /// mm becomes 25 × 1 / 10 = "2.5" in cm; unparsable text is left untouched.
        /// </summary>
        private void OnLengthUnitChanged(object sender, SelectionChangedEventArgs e)
        {
            LengthUnit newUnit = (LengthUnit)LengthUnitCombo.SelectedItem;
            TextBox[] boxes = new TextBox[]
            {
                CoverBox, VerticalSpacingBox, HorizontalSpacingBox,
                VerticalExtendLengthBox, HorizontalExtendLengthBox
            };
            foreach (TextBox box in boxes)
            {
                double value;
                if (TryDouble(box.Text, out value))
                {
                    box.Text = Format(value * _unit.MmPerUnit / newUnit.MmPerUnit);
                }
            }
            // Updated only after the loop, because each conversion needs the old unit's factor.
            _unit = newUnit;
            RefreshLabels();
        }

        /// <summary>
        /// Rebuilds the bar items so labels follow the new format while both current selections are
        /// carried over.
        /// </summary>
        private void OnBarFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshBarItems(SelectedType(VerticalBarCombo), SelectedType(HorizontalBarCombo));
        }

        /// <summary>
        /// Returns null when the combo has no selection or holds something other than a BarItem.
        /// </summary>
        private static RebarBarType SelectedType(ComboBox combo)
        {
            BarItem item = combo.SelectedItem as BarItem;
            return item == null ? null : item.Type;
        }

        /// <summary>
        /// Each combo gets its own item list so the two selections stay independent; the previous
        /// types are reselected by ElementId because the BarItem objects are new.
        /// </summary>
        private void RefreshBarItems(RebarBarType vertical, RebarBarType horizontal)
        {
            int format = BarFormatCombo.SelectedIndex;
            var vertItems = _barTypes.Select(t => new BarItem(t, BarLabel(t, format))).ToList();
            var horItems = _barTypes.Select(t => new BarItem(t, BarLabel(t, format))).ToList();
            VerticalBarCombo.ItemsSource = vertItems;
            HorizontalBarCombo.ItemsSource = horItems;
            VerticalBarCombo.SelectedItem =
                vertItems.FirstOrDefault(i => i.Type.Id == (vertical == null ? null : vertical.Id));
            HorizontalBarCombo.SelectedItem =
                horItems.FirstOrDefault(i => i.Type.Id == (horizontal == null ? null : horizontal.Id));
        }

        /// <summary>
        /// Works from the nominal diameter converted to millimetres and then to inches; an index
        /// outside 1 to 3 falls through to the Revit type name.
        /// </summary>
        private static string BarLabel(RebarBarType type, int format)
        {
            double mm = UnitUtils.ConvertFromInternalUnits(type.BarNominalDiameter,
                UnitTypeId.Millimeters);
            double inches = mm / MmPerInch;
            switch (format)
            {
                case 1:
                    // Bar number is the diameter in eighths of an inch, rounded and at least 1:
                    // 19.05 mm is 0.75 in, which gives 6 and the label "#6".
                    int number = System.Math.Max(1, (int)System.Math.Round(inches * 8.0));
                    return "#" + number;
                case 2:
                    return InchFraction(inches);
                case 3:
                    // Millimetres rounded to one decimal, so 12.7 stays "12.7 mm" and 12.0 prints
                    // as "12 mm".
                    return Format(System.Math.Round(mm, 1)) + " mm";
                default:
                    return type.Name;
            }
        }

        /// <summary>
        /// Rounds to the nearest sixteenth (at least 1), splits off whole inches, then halves
        /// numerator and denominator while the numerator is even.
        /// </summary>
        private static string InchFraction(double inches)
        {
            int sixteenths = System.Math.Max(1, (int)System.Math.Round(inches * 16.0));
            int whole = sixteenths / 16;
            int num = sixteenths % 16;
            int den = 16;
            // Example: 0.75 in is 12/16, reduced to 6/8 and then 3/4; 1.25 in is 20 sixteenths,
            // giving whole 1 and 4/16, which reduces to 1 1/4.
            while (num > 0 && num % 2 == 0)
            {
                num /= 2;
                den /= 2;
            }
            // An exact whole number of inches, such as 16 sixteenths, prints with no fraction, for
            // example 1 inch; the minimum of one sixteenth keeps the result from being 0 inches.
            if (num == 0)
            {
                return whole + "\"";
            }
            string fraction = num + "/" + den;
            return (whole > 0 ? whole + " " : "") + fraction + "\"";
        }

        /// <summary>
        /// Appends the current unit name to every label next to a length box, so labels must be
        /// refreshed whenever _unit changes.
        /// </summary>
        private void RefreshLabels()
        {
            string unit = " (" + _unit.Name + ")";
            CoverLabel.Text = "Recubrimiento en bordes, base y remate" + unit;
            VerticalSpacingLabel.Text = "Separación máxima" + unit;
            HorizontalSpacingLabel.Text = "Separación máxima" + unit;
            VerticalExtendLengthLabel.Text = "Longitud manual" + unit;
            HorizontalExtendLengthLabel.Text = "Longitud manual" + unit;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure warns and returns, which leaves the
        /// dialog open and Settings unchanged.
        /// </summary>
        private void OnAccept(object sender, RoutedEventArgs e)
        {
            bool verticalOn = VerticalCheck.IsChecked == true;
            bool horizontalOn = HorizontalCheck.IsChecked == true;
            if (!verticalOn && !horizontalOn)
            {
                Warn("Marca al menos bastones o serpentinas.");
                return;
            }

            double cover;
            if (!TryLengthMm(CoverBox.Text, out cover) || cover < 0.0)
            {
                Warn("Revisa el recubrimiento: debe ser un número mayor o igual que cero.");
                return;
            }
            double verticalSpacing, horizontalSpacing;
            bool verticalCustom = TryLengthMm(VerticalSpacingBox.Text, out verticalSpacing) && verticalSpacing > 0.0;
            bool horizontalCustom = TryLengthMm(HorizontalSpacingBox.Text, out horizontalSpacing) && horizontalSpacing > 0.0;
            // Spacing is required only for enabled directions; a disabled direction gets 600 mm
            // (vertical) or 400 mm (horizontal), so both spacings are always positive.
            if ((verticalOn && !verticalCustom) || (horizontalOn && !horizontalCustom))
            {
                Warn("Revisa las separaciones: deben ser números mayores que cero.");
                return;
            }
            if (!verticalCustom)
            {
                verticalSpacing = 600.0;
            }
            if (!horizontalCustom)
            {
                horizontalSpacing = 400.0;
            }

            RebarBarType verticalType = SelectedType(VerticalBarCombo);
            RebarBarType horizontalType = SelectedType(HorizontalBarCombo);
            if ((verticalOn && verticalType == null) || (horizontalOn && horizontalType == null))
            {
                Warn("Selecciona la barra de bastones y de serpentinas.");
                return;
            }

            // Hook end flags are forced false without hook types, even if a check box is ticked.
            bool verticalHookBottom = _hasHookTypes && VerticalHookBottomCheck.IsChecked == true;
            bool verticalHookTop = _hasHookTypes && VerticalHookTopCheck.IsChecked == true;
            bool horizontalHookStart = _hasHookTypes && HorizontalHookStartCheck.IsChecked == true;
            bool horizontalHookEnd = _hasHookTypes && HorizontalHookEndCheck.IsChecked == true;
            RebarHookType verticalHook = VerticalHookCombo.SelectedItem as RebarHookType;
            RebarHookType horizontalHook = HorizontalHookCombo.SelectedItem as RebarHookType;
            // A hook type is required only when that direction is on and at least one of its ends
            // is hooked.
            if ((verticalOn && (verticalHookBottom || verticalHookTop) && verticalHook == null) ||
                (horizontalOn && (horizontalHookStart || horizontalHookEnd) && horizontalHook == null))
            {
                Warn("Selecciona el tipo de gancho.");
                return;
            }
            bool flipHooks = FlipHooksCheck.IsChecked == true;

            bool verticalExtend = VerticalExtendCheck.IsChecked == true;
            bool verticalExtendBottom = VerticalExtendBottomCheck.IsChecked == true;
            bool verticalExtendTop = VerticalExtendTopCheck.IsChecked == true;
            bool verticalExtendAuto = VerticalExtendAutoRadio.IsChecked == true;
            bool horizontalExtend = HorizontalExtendCheck.IsChecked == true;
            bool horizontalExtendStart = HorizontalExtendStartCheck.IsChecked == true;
            bool horizontalExtendEnd = HorizontalExtendEndCheck.IsChecked == true;
            bool horizontalExtendAuto = HorizontalExtendAutoRadio.IsChecked == true;
            // The active flags go into Settings, while the saved data below keeps the raw
            // extension check boxes so the preference survives with the direction turned off.
            bool verticalExtendActive = verticalOn && verticalExtend;
            bool horizontalExtendActive = horizontalOn && horizontalExtend;
            if ((verticalExtendActive && !verticalExtendBottom && !verticalExtendTop) ||
                (horizontalExtendActive && !horizontalExtendStart && !horizontalExtendEnd))
            {
                Warn("Marca en qué extremos se prolongan las barras, o desactiva la prolongación.");
                return;
            }
            double verticalExtendLength, horizontalExtendLength;
            bool verticalHasLength = TryLengthMm(VerticalExtendLengthBox.Text, out verticalExtendLength) &&
                verticalExtendLength > 0.0;
            bool horizontalHasLength = TryLengthMm(HorizontalExtendLengthBox.Text, out horizontalExtendLength) &&
                horizontalExtendLength > 0.0;
            // A manual length is required only for an active extension in manual mode; otherwise a
            // missing or non-positive value becomes 600 mm.
            if ((verticalExtendActive && !verticalExtendAuto && !verticalHasLength) ||
                (horizontalExtendActive && !horizontalExtendAuto && !horizontalHasLength))
            {
                Warn("Revisa la longitud manual de prolongación: debe ser un número mayor que cero.");
                return;
            }
            if (!verticalHasLength)
            {
                verticalExtendLength = 600.0;
            }
            if (!horizontalHasLength)
            {
                horizontalExtendLength = 600.0;
            }
            // fy and f'm are read as plain numbers without unit conversion; they are required only
            // for an active automatic extension, and otherwise default to 420 and 10.
            double fy, fm;
            bool hasFy = TryDouble(FyBox.Text, out fy) && fy > 0.0;
            bool hasFm = TryDouble(FmBox.Text, out fm) && fm > 0.0;
            if ((verticalExtendActive && verticalExtendAuto) ||
                (horizontalExtendActive && horizontalExtendAuto))
            {
                if (!hasFy || !hasFm)
                {
                    Warn("Revisa fy y f'm: deben ser números mayores que cero para la longitud automática.");
                    return;
                }
            }
            if (!hasFy)
            {
                fy = 420.0;
            }
            if (!hasFm)
            {
                fm = 10.0;
            }

            // Settings carries live Revit type objects, while the saved data carries only names,
            // which the constructor resolves back by name.
            Settings = new WallRebarSettings
            {
                CoverMm = cover,
                VerticalEnabled = verticalOn,
                VerticalBarType = verticalType,
                VerticalSpacingMm = verticalSpacing,
                VerticalHookType = verticalHook,
                VerticalHookBottom = verticalHookBottom,
                VerticalHookTop = verticalHookTop,
                HorizontalEnabled = horizontalOn,
                HorizontalBarType = horizontalType,
                HorizontalSpacingMm = horizontalSpacing,
                HorizontalHookType = horizontalHook,
                HorizontalHookStart = horizontalHookStart,
                HorizontalHookEnd = horizontalHookEnd,
                VerticalExtendEnabled = verticalExtendActive,
                VerticalExtendBottom = verticalExtendBottom,
                VerticalExtendTop = verticalExtendTop,
                VerticalExtendAutomatic = verticalExtendAuto,
                VerticalExtendLengthMm = verticalExtendLength,
                HorizontalExtendEnabled = horizontalExtendActive,
                HorizontalExtendStart = horizontalExtendStart,
                HorizontalExtendEnd = horizontalExtendEnd,
                HorizontalExtendAutomatic = horizontalExtendAuto,
                HorizontalExtendLengthMm = horizontalExtendLength,
                FyMpa = fy,
                FmMpa = fm,
                FlipHooks = flipHooks
            };
            // Saving also records the display unit and bar label format, which the constructor
            // restores before converting any saved lengths.
            SettingsStore.Save(new WallRebarSettingsData
            {
                CoverMm = cover,
                VerticalEnabled = verticalOn,
                VerticalBarTypeName = verticalType == null ? null : verticalType.Name,
                VerticalSpacingMm = verticalSpacing,
                VerticalHookTypeName = verticalHook == null ? null : verticalHook.Name,
                VerticalHookBottom = verticalHookBottom,
                VerticalHookTop = verticalHookTop,
                HorizontalEnabled = horizontalOn,
                HorizontalBarTypeName = horizontalType == null ? null : horizontalType.Name,
                HorizontalSpacingMm = horizontalSpacing,
                HorizontalHookTypeName = horizontalHook == null ? null : horizontalHook.Name,
                HorizontalHookStart = horizontalHookStart,
                HorizontalHookEnd = horizontalHookEnd,
                VerticalExtendEnabled = verticalExtend,
                VerticalExtendBottom = verticalExtendBottom,
                VerticalExtendTop = verticalExtendTop,
                VerticalExtendAutomatic = verticalExtendAuto,
                VerticalExtendLengthMm = verticalExtendLength,
                HorizontalExtendEnabled = horizontalExtend,
                HorizontalExtendStart = horizontalExtendStart,
                HorizontalExtendEnd = horizontalExtendEnd,
                HorizontalExtendAutomatic = horizontalExtendAuto,
                HorizontalExtendLengthMm = horizontalExtendLength,
                FyMpa = fy,
                FmMpa = fm,
                FlipHooks = flipHooks,
                LengthUnitName = _unit.Name,
                BarFormatIndex = BarFormatCombo.SelectedIndex
            });
            // Setting DialogResult to true closes a window shown as a modal dialog and reports
            // acceptance to the caller.
            DialogResult = true;
        }

        private void Warn(string text)
        {
            System.Windows.MessageBox.Show(this, text, Title_, MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Converts the typed value to millimetres with the current unit's factor, so 2.5 with cm
        /// active gives 25; on a parse failure mm is 0 and callers rely on the return value.
        /// </summary>
        private bool TryLengthMm(string text, out double mm)
        {
            double value;
            bool ok = TryDouble(text, out value);
            mm = value * _unit.MmPerUnit;
            return ok;
        }

        /// <summary>
        /// Inverse of TryLengthMm: 25 mm with cm active prints "2.5".
        /// </summary>
        private string FormatInUnit(double mm)
        {
            return Format(mm / _unit.MmPerUnit);
        }

        /// <summary>
        /// Rounds to three decimals and drops trailing zeros using the invariant culture: 2.50
        /// prints "2.5" and 1/3 prints "0.333".
        /// </summary>
        private static string Format(double value)
        {
            return System.Math.Round(value, 3).ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Commas are turned into dots so "2,5" parses as 2.5 in the invariant culture; text that
        /// contains both a comma and a dot, such as "1,000.5", then fails to parse.
        /// </summary>
        private static bool TryDouble(string text, out double value)
        {
            return double.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
