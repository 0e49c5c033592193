/*
 * Collects the reinforcement settings for one or more footings in a WPF dialog and restores the
 * previous choices from SettingsStore when they exist. The constructor fills the combos, picks
 * saved bar types by name or else the one nearest a default diameter, and only then subscribes the
 * unit and format handlers, so restoring does not trigger them. Every length box is read and
 * written in the unit held by _unit, while all stored and returned values are in millimetres.
 * OnAccept validates the boxes, builds FootingRebarSettings with Revit objects, saves a name-based
 * copy and closes the dialog with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;

using System.Windows;
using System.Windows.Controls;

namespace RevitRebarColumns2025.UI
{
    public partial class FootingRebarDialog : Window
    {
        /// <summary>
        /// These are the bar diameters in millimetres tried by ClosestToDiameter when no saved bar
        /// type name matches.
        /// </summary>
        const double DefaultBottomMm = 16;
        const double DefaultTopMm = 12;
        const double MmPerInch = 25.4;

        /// <summary>
        /// Each factor is the number of millimetres in one unit, so a value moves between units as
        /// value × old factor ÷ new factor (5 cm → 50 mm → 0.05 m). Entry 0 (mm) is the fallback
        /// everywhere.
        /// </summary>
        static readonly LengthUnit[] LengthUnits =
        {
            new("mm", 1),
            new("cm", 10),
            new("m", 1000),
            new("in", MmPerInch),
        };

        /// <summary>
        /// The index order matches the cases in BarLabel and the saved BarFormatIndex, so
        /// reordering these entries changes both the labels and the restored choice.
        /// </summary>
        static readonly string[] BarFormats =
        {
            "Nombre en Revit",
            "Número (#6)",
            "Pulgadas (3/4\")",
            "Milímetros (19 mm)",
        };

        const string DialogTitle = "Armado de zapatas";
        const string PreferredShapeName = "M_02";

        /// <summary>
        /// Both bar combos, the name lookup and the nearest-diameter search all draw on this list.
        /// </summary>
        readonly IList<RebarBarType> _barTypes;

        /// <summary>
        /// This stays null unless OnAccept gets through every check, so read it only after
        /// DialogResult is true.
        /// </summary>
        public FootingRebarSettings Settings { get; private set; }

        /// <summary>
        /// This is the unit that the length boxes' text is currently written in; conversions in
        /// both directions depend on it.
        /// </summary>
        LengthUnit _unit = LengthUnits[0];

        public FootingRebarDialog(int footingCount, IList<RebarBarType> barTypes,
            IList<RebarShape> legShapes)
        {
            InitializeComponent();
            _barTypes = barTypes;

            SummaryText.Text = footingCount == 1
                ? "Se armará: 1 cimentación."
                : $"Se armarán: {footingCount} cimentaciones.";

            LengthUnitCombo.ItemsSource = LengthUnits;
            BarFormatCombo.ItemsSource = BarFormats;

            // The leading entry has a null shape, meaning automatic, and serves as the fallback
            // selection.
            var shapes = new List<ShapeItem> { new(null, "Automática (Revit la deduce)") };
            shapes.AddRange(legShapes
                .OrderBy(s => s.Name)
                .Select(s => new ShapeItem(s, s.Name)));
            ShapeCombo.ItemsSource = shapes;

            var saved = SettingsStore.LoadFootings();
            // An unknown saved unit name gives null here, which the next line turns into
            // millimetres.
            _unit = saved == null ? null
                : LengthUnits.FirstOrDefault(u => u.Name == saved.LengthUnitName);
            _unit ??= LengthUnits[0];
            LengthUnitCombo.SelectedItem = _unit;
            // An out-of-range saved index, for example 7 with four formats, falls back to format
            // 0.
            var savedFormat = saved == null ? 0 : saved.BarFormatIndex;
            BarFormatCombo.SelectedIndex =
                savedFormat < 0 || savedFormat >= BarFormats.Length ? 0 : savedFormat;

            // If a saved name is no longer among the bar types, the bar type closest to 16 mm is
            // used instead.
            RebarBarType bottom = (saved == null ? null : FindBarType(saved.BottomBarTypeName))
                ?? ClosestToDiameter(DefaultBottomMm);
            RebarBarType top = (saved == null ? null : FindBarType(saved.TopBarTypeName))
                ?? ClosestToDiameter(DefaultTopMm);
            RefreshBarItems(bottom, top);

            // Without saved data the shape named M_02 is preferred. With saved data an empty saved
            // name matches the automatic entry, because its null name becomes "". Any name that is
            // not found falls back to entry 0.
            var shape = saved == null
                ? shapes.FirstOrDefault(i => i.Shape?.Name == PreferredShapeName)
                : shapes.FirstOrDefault(i => (i.Shape?.Name ?? "") == (saved.LegShapeName ?? ""));
            ShapeCombo.SelectedItem = shape ?? shapes[0];

            RefreshLabels();
            // _unit is already set at this point, so FormatInUnit shows the stored millimetres in
            // the restored unit.
            ApplySavedNumericValues(saved);

            // Attaching the handlers here keeps the SelectedItem and SelectedIndex assignments
            // above from rescaling text or rebuilding the lists.
            LengthUnitCombo.SelectionChanged += OnLengthUnitChanged;
            BarFormatCombo.SelectionChanged += OnBarFormatChanged;
        }

        RebarBarType FindBarType(string name) => string.IsNullOrEmpty(name) ? null
            : _barTypes.FirstOrDefault(b => b.Name == name);

        /// <summary>
        /// The millimetre target is converted to Revit internal units to match BarModelDiameter.
        /// The bar with the smallest absolute difference wins, ties go to the earlier bar because
        /// OrderBy is stable, and an empty list gives null.
        /// </summary>
        RebarBarType ClosestToDiameter(double diameterMm)
        {
            double target = UnitUtils.ConvertToInternalUnits(diameterMm,
                UnitTypeId.Millimeters);
            return _barTypes.OrderBy(b => Math.Abs(b.BarModelDiameter - target)).FirstOrDefault();
        }

        void ApplySavedNumericValues(FootingRebarSettingsData saved)
        {
            // Without saved data the boxes keep whatever text they already have.
            if (saved == null) return;

            CoverBottomBox.Text = FormatInUnit(saved.CoverBottomMm);
            CoverSideBox.Text = FormatInUnit(saved.CoverSideMm);
            BottomSpacingLongBox.Text = FormatInUnit(saved.BottomSpacingLongMm);
            BottomSpacingShortBox.Text = FormatInUnit(saved.BottomSpacingShortMm);
            BottomLegBox.Text = FormatInUnit(saved.BottomLegMm);
            TopSpacingLongBox.Text = FormatInUnit(saved.TopSpacingLongMm);
            TopSpacingShortBox.Text = FormatInUnit(saved.TopSpacingShortMm);
            TopLegBox.Text = FormatInUnit(saved.TopLegMm);
            BottomHooksCheck.IsChecked = saved.BottomHooks;
            TopEnabledCheck.IsChecked = saved.TopEnabled;
            TopHooksCheck.IsChecked = saved.TopHooks;
            // This call brings the enabled state into line with the check values just restored.
            OnOptionChanged(null, null);
        }

        /// <summary>
        /// Each parseable box is rescaled from the old unit to the new one: 50 in mm becomes 50 × 1
        /// ÷ 10 = 5 in cm. Text that does not parse is left as typed. _unit changes only after the
        /// loop because the conversion needs the old factor.
        /// </summary>
        void OnLengthUnitChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var unit = (LengthUnit)LengthUnitCombo.SelectedItem;
            foreach (var box in LengthBoxes())
            {
                if (TryDouble(box.Text, out double value))
                    box.Text = Format(value * _unit.MmPerUnit / unit.MmPerUnit);
            }
            _unit = unit;
            RefreshLabels();
        }

        /// <summary>
        /// Any new length box must be added here, or a unit change will leave its text unscaled.
        /// </summary>
        TextBox[] LengthBoxes() => new[]
        {
            CoverBottomBox, CoverSideBox, BottomSpacingLongBox, BottomSpacingShortBox,
            BottomLegBox, TopSpacingLongBox, TopSpacingShortBox, TopLegBox,
        };

        /// <summary>
        /// Both lists are rebuilt with the new labels while the current selections are kept.
        /// </summary>
        void OnBarFormatChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => RefreshBarItems(SelectedType(BottomBarCombo), SelectedType(TopBarCombo));

        static RebarBarType SelectedType(ComboBox combo)
            => (combo.SelectedItem as BarItem)?.Type;

        void RefreshBarItems(RebarBarType bottom, RebarBarType top)
        {
            int format = BarFormatCombo.SelectedIndex;
            // Build runs once per combo so that each combo gets its own list instance.
            List<BarItem> Build() => _barTypes.Select(t => new BarItem(t,
                BarLabel(t, format))).ToList();
            Fill(BottomBarCombo, Build(), bottom);
            Fill(TopBarCombo, Build(), top);
        }

        static void Fill(ComboBox combo, List<BarItem> items, RebarBarType selected)
        {
            combo.ItemsSource = items;
            // The new BarItem objects differ from the old ones, so the selection is found again by
            // element Id.
            combo.SelectedItem = items.FirstOrDefault(i => i.Type.Id == selected?.Id);
        }

        static string BarLabel(RebarBarType type, int format)
        {
            // Format 1 counts eighths of an inch with a minimum of #1: 19.05 mm → 0.75 in → #6.
            // Format 3 rounds to 0.1 mm.
            double mm = UnitUtils.ConvertFromInternalUnits(type.BarNominalDiameter,
                UnitTypeId.Millimeters);
            double inches = mm / MmPerInch;
            switch (format)
            {
                case 1:
                    return "#" + Math.Max(1, (int)Math.Round(inches * 8));
                case 2:
                    return InchFraction(inches);
                case 3:
                    return Format(Math.Round(mm, 1)) + " mm";
                default:
                    return type.Name;
            }
        }

        static string InchFraction(double inches)
        {
            // The diameter is rounded to the nearest sixteenth, at least 1/16, and the fraction is
            // reduced by halving. For 0.75 in: 12 sixteenths gives 12/16 → 6/8 → 3/4, shown as
            // 3/4". For 1.5 in: 24 gives 1 and 8/16, shown as 1 1/2". For 2 in: 32 leaves
            // numerator 0, shown as 2".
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

        void RefreshLabels()
        {
            // Every length label gets the current unit name, for example " (cm)".
            string p = $" ({_unit.Name})";
            CoverBottomLabel.Text = "Recubrimiento inferior (suelo)" + p;
            CoverSideLabel.Text = "Recubrimiento lateral y superior" + p;
            BottomSpacingLongLabel.Text = "Separación, barras ∥ lado largo" + p;
            BottomSpacingShortLabel.Text = "Separación, barras ∥ lado corto" + p;
            BottomLegLabel.Text = "Longitud de las patas" + p;
            TopSpacingLongLabel.Text = "Separación, barras ∥ lado largo" + p;
            TopSpacingShortLabel.Text = "Separación, barras ∥ lado corto" + p;
            TopLegLabel.Text = "Longitud de las patas" + p;
        }

        void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            // The method returns early while any of these controls is still null, so a call made
            // before they exist does nothing.
            if (TopLegBox == null || BottomLegBox == null || TopEnabledCheck == null
                || TopHooksCheck == null || BottomHooksCheck == null) return;
            // A leg length is editable only with hooks. The top leg also needs the top layer to be
            // enabled.
            BottomLegBox.IsEnabled = BottomHooksCheck.IsChecked == true;
            bool topEnabled = TopEnabledCheck.IsChecked == true;
            TopBarCombo.IsEnabled = topEnabled;
            TopSpacingLongBox.IsEnabled = topEnabled;
            TopSpacingShortBox.IsEnabled = topEnabled;
            TopHooksCheck.IsEnabled = topEnabled;
            TopLegBox.IsEnabled = topEnabled && TopHooksCheck.IsChecked == true;
        }

        void OnAccept(object sender, RoutedEventArgs e)
        {
            bool topEnabled = TopEnabledCheck.IsChecked == true;
            bool bottomHooks = BottomHooksCheck.IsChecked == true;
            bool topHooks = TopHooksCheck.IsChecked == true;

            // Covers may be zero but bottom spacings must be greater than zero. The first failed
            // check warns and returns, leaving the dialog open and Settings unchanged.
            if (!TryLengthMm(CoverBottomBox.Text, out double coverBottom) || coverBottom < 0
                || !TryLengthMm(CoverSideBox.Text, out double coverSide) || coverSide < 0
                || !TryLengthMm(BottomSpacingLongBox.Text, out double bottomLong) || bottomLong <= 0
                || !TryLengthMm(BottomSpacingShortBox.Text, out double bottomShort) || bottomShort <= 0)
            {
                Warn("Revisa los recubrimientos y las separaciones del armado inferior: deben " +
                    "ser números válidos (separaciones mayores que cero).");
                return;
            }
            // With bottom hooks off, an invalid leg box falls back to 300 mm and passes.
            if (!ReadPositive(BottomLegBox, bottomHooks, 300, out double bottomLegMm))
            {
                Warn("La longitud de las patas inferiores debe ser un número mayor que cero.");
                return;
            }

            // With the top layer off, both top spacings fall back to 200 mm, so their text never
            // blocks acceptance.
            if (!ReadPositive(TopSpacingLongBox, topEnabled, 200, out double topLong)
                || !ReadPositive(TopSpacingShortBox, topEnabled, 200, out double topShort))
            {
                Warn("Revisa las separaciones del armado superior: deben ser números mayores " +
                    "que cero.");
                return;
            }
            if (!ReadPositive(TopLegBox, topEnabled && topHooks, 300, out double topLegMm))
            {
                Warn("La longitud de las patas superiores debe ser un número mayor que cero.");
                return;
            }

            var bottomType = SelectedType(BottomBarCombo);
            var topType = SelectedType(TopBarCombo);
            // A top bar is required only when the top layer is enabled, so TopBarType can be null
            // otherwise.
            if (bottomType == null || (topEnabled && topType == null))
            {
                Warn("Selecciona la barra inferior y, si armas la cara de arriba, la barra superior.");
                return;
            }

            var shape = (ShapeCombo.SelectedItem as ShapeItem)?.Shape;
            Settings = new FootingRebarSettings
            {
                CoverBottomMm = coverBottom,
                CoverSideMm = coverSide,
                BottomBarType = bottomType,
                BottomSpacingLongMm = bottomLong,
                BottomSpacingShortMm = bottomShort,
                BottomHooks = bottomHooks,
                BottomLegMm = bottomLegMm,
                TopEnabled = topEnabled,
                TopBarType = topType,
                TopSpacingLongMm = topLong,
                TopSpacingShortMm = topShort,
                TopHooks = topHooks,
                TopLegMm = topLegMm,
                LegShape = shape,
            };

            // The saved copy keeps names instead of Revit objects because the constructor looks
            // them up again by name. An empty LegShapeName restores the automatic shape. Lengths
            // are kept in millimetres and the unit is stored separately.
            SettingsStore.Save(new FootingRebarSettingsData
            {
                CoverBottomMm = coverBottom,
                CoverSideMm = coverSide,
                BottomBarTypeName = bottomType?.Name,
                BottomSpacingLongMm = bottomLong,
                BottomSpacingShortMm = bottomShort,
                BottomHooks = bottomHooks,
                BottomLegMm = bottomLegMm,
                TopEnabled = topEnabled,
                TopBarTypeName = topType?.Name,
                TopSpacingLongMm = topLong,
                TopSpacingShortMm = topShort,
                TopHooks = topHooks,
                TopLegMm = topLegMm,
                LegShapeName = shape?.Name ?? "",
                LengthUnitName = _unit.Name,
                BarFormatIndex = BarFormatCombo.SelectedIndex,
            });

            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        void Warn(string text)
            => MessageBox.Show(this, text, DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>Reads a length box in mm; an invalid optional box falls back to the
        /// given default so disabled options never fail the accept step.</summary>
        bool ReadPositive(TextBox box, bool required, double fallbackMm, out double mm)
        {
            // A parsed value that is not positive is also replaced. In an optional box, "-5"
            // yields 300 and true; in a required box it yields the fallback and false.
            if (TryLengthMm(box.Text, out mm) && mm > 0) return true;
            mm = fallbackMm;
            return !required;
        }

        bool TryLengthMm(string text, out double mm)
        {
            // The conversion runs even when parsing fails, and then it gives 0. For a valid entry,
            // 2.5 in cm gives 25 mm.
            bool ok = TryDouble(text, out double value);
            mm = value * _unit.MmPerUnit;
            return ok;
        }

        string FormatInUnit(double mm) => Format(mm / _unit.MmPerUnit);

        /// <summary>
        /// Values are rounded to three decimals and written with a dot, so 12.34567 is shown as
        /// "12.346".
        /// </summary>
        static string Format(double value) => Math.Round(value, 3).ToString("0.###",
            CultureInfo.InvariantCulture);
        /// <summary>
        /// The comma is replaced first so that "2,5" parses as 2.5 under the invariant culture.
        /// </summary>
        static bool TryDouble(string text, out double value) => double.TryParse(text.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        class LengthUnit
        {
            public string Name { get; }
            public double MmPerUnit { get; }
            public LengthUnit(string name, double mmPerUnit)
            {
                Name = name;
                MmPerUnit = mmPerUnit;
            }
            /// <summary>
            /// The unit combo displays the unit name through this override.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// This pairs a bar type with the label made by BarLabel; selections are matched on
        /// Type.Id.
        /// </summary>
        class BarItem
        {
            public RebarBarType Type { get; }
            public string Text { get; }
            public BarItem(RebarBarType type, string text)
            {
                Type = type;
                Text = text;
            }
        }

        /// <summary>
        /// A null Shape stands for automatic shape selection.
        /// </summary>
        class ShapeItem
        {
            public RebarShape Shape { get; }
            public string Text { get; }
            public ShapeItem(RebarShape shape, string text)
            {
                Shape = shape;
                Text = text;
            }
        }
    }
}
