using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// ViewModel del formulario de armado de zapatas (aisladas y corridas): dos juegos de
    /// parrillas (inferior y superior), y en cada uno las barras en el largo (X) y en el ancho
    /// (Y), cada barra con su separación o número de barras, su tipo y sus patas en los dos
    /// extremos.
    /// </summary>
    public class FootingRebarViewModel : ObservableObject
    {
        private LengthUnitOption _selectedUnit;
        private DiameterFormatOption _selectedDiameterFormat;

        private FootingKind _kind;
        private string _footingName;
        private double _length, _width, _thickness;
        private double _bottomCover, _sideCover, _topCover;
        private string _statusText;

        // Mientras el diálogo se está configurando no se recalcula la vista previa.
        private bool _suspendPreview;

        /// <summary>Acero mínimo en zapatas: As,mín = 0.0018·B·h (ACI 318).</summary>
        public const double MinSteelRatio = 0.0018;

        /// <summary>Separación libre mínima entre barras: máx(25 mm, db) (ACI 318).</summary>
        public const double MinClearSpacing = 25.0;

        /// <summary>Separación máxima razonable para hipótesis de borde.</summary>
        public const double MaxSpacingAbsolute = 450.0;

        public FootingRebarViewModel(IEnumerable<RebarOption> modelBarTypes = null)
        {
            Units = LengthUnitOption.All;
            // La unidad y el formato de diámetro recordados en la configuración del usuario; si es la
            // primera vez (o el valor guardado ya no existe), se usan milímetros y el primer formato.
            string savedUnit = UserSettings.Get("unidad");
            _selectedUnit = Units.FirstOrDefault(u => u.Key == savedUnit) ?? LengthUnitOption.Millimeters;
            DiameterFormats = DiameterFormatOption.All;
            string savedFormat = UserSettings.Get("diametro");
            _selectedDiameterFormat = DiameterFormats.FirstOrDefault(f => f.Key == savedFormat) ?? DiameterFormats[0];

            // Types with no diameter are removed. Sorting by diameter and then by name makes the
            // list order and ClosestBarType's choice repeatable.
            var fromModel = (modelBarTypes ?? Enumerable.Empty<RebarOption>())
                .Where(t => t.Diameter > 0)
                .OrderBy(t => t.Diameter).ThenBy(t => t.RevitName)
                .ToList();
            BarTypesFromModel = fromModel.Count > 0;

            // Generic options use a negative type id and are not from the model. Validate refuses
            // to create rebar while these are in use.
            if (!BarTypesFromModel)
                fromModel = new double[] { 8, 10, 12, 16, 20, 25, 32 }
                    .Select(d => new RebarOption($"Ø{d:0} mm (genérico)", d, -1, 0.0)).ToList();

            BarTypes = fromModel.AsReadOnly();
            // Labels must exist before Reset, because Configure picks bar types and the combo
            // boxes show Label.
            UpdateOptionLabels();

            // The mats are created after BarTypes and before LoadFooting, because Reset configures
            // them through ClosestBarType.
            BottomMat = new FootingMatConfig(this, FootingMat.Bottom);
            TopMat = new FootingMatConfig(this, FootingMat.Top);

            // Antes de seleccionar nada, las parrillas muestran la configuración genérica
            // (zapata de referencia 1500 × 1500 × 500).
            LoadFooting(FootingKind.Isolated, "Sin zapata", 1500, 1500, 500);

            // This is set after LoadFooting, because Reset overwrites StatusText with its ready
            // message.
            if (!BarTypesFromModel)
                StatusText = "El modelo no tiene tipos de barra (RebarBarType). Se muestran diámetros genéricos.";
        }

        /// <summary>Se dispara cuando cambia cualquier dato que afecta la vista previa.</summary>
        public event EventHandler PreviewChanged;

        /// <summary>Unidades de longitud disponibles.</summary>
        public IReadOnlyList<LengthUnitOption> Units { get; }

        public LengthUnitOption SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // SetField returns false when nothing changed, so an unchanged choice is neither
                // saved to settings nor redrawn.
                if (value == null || !SetField(ref _selectedUnit, value)) return;
                UserSettings.Set("unidad", value.Key);
                RefreshDisplayTexts();
                RaisePreviewChanged();
            }
        }

        /// <summary>Formatos de diámetro de armadura disponibles.</summary>
        public IReadOnlyList<DiameterFormatOption> DiameterFormats { get; }

        public DiameterFormatOption SelectedDiameterFormat
        {
            get => _selectedDiameterFormat;
            set
            {
                if (value == null || !SetField(ref _selectedDiameterFormat, value)) return;
                UserSettings.Set("diametro", value.Key);
                UpdateOptionLabels();
                RaisePreviewChanged();
            }
        }

        public string UnitSymbol => SelectedUnit.Symbol;

        public string FormatLength(double mm) => SelectedUnit.FormatLength(mm);

        public string FormatLengthWithUnit(double mm) => SelectedUnit.FormatLength(mm) + " " + SelectedUnit.Symbol;

        /// <summary>Tipo de zapata que se está armando (aislada o corrida).</summary>
        public FootingKind Kind => _kind;

        /// <summary>Verdadero cuando la zapata es corrida (bajo muro).</summary>
        public bool IsWall => Kind == FootingKind.Wall;

        /// <summary>Verdadero cuando la zapata es aislada.</summary>
        public bool IsIsolated => Kind == FootingKind.Isolated;

        /// <summary>Nombre en pantalla del tipo de zapata.</summary>
        public string KindText => IsWall ? "Zapata corrida (bajo muro)" : "Zapata aislada";

        /// <summary>Título de la ventana, específico del tipo de zapata.</summary>
        public string WindowTitle => IsWall
            ? "Armado Estructural · Armado de zapata corrida"
            : "Armado Estructural · Armado de zapata aislada";

        /// <summary>Nombre de la zapata seleccionada (p. ej. «Zapata 1 [tipo]»); solo se muestra.</summary>
        public string FootingName
        {
            get => _footingName;
            private set => SetField(ref _footingName, value);
        }

        private int _footingCount = 1;

        /// <summary>
        /// Número de zapatas que se armarán. Cada una se arma con sus propias dimensiones, de
        /// modo que el número de barras se recalcula según la separación escogida.
        /// </summary>
        public int FootingCount
        {
            get => _footingCount;
            set
            {
                // Values below 1 are stored as 1.
                if (SetField(ref _footingCount, Math.Max(1, value))) OnPropertyChanged(nameof(FootingCountText));
            }
        }

        /// <summary>Aviso sobre cuántas zapatas se arman (cada armado por separado).</summary>
        public string FootingCountText => FootingCount == 1
            ? "Se armará 1 zapata."
            : $"Se armarán {FootingCount} zapatas. La vista previa muestra la primera; cada zapata usa sus " +
              "propias dimensiones (el número de barras se recalcula con la separación indicada).";

        // Dimensiones de la zapata seleccionada (solo se muestran, nunca se editan).
        public double Length => _length;
        public double Width => _width;
        public double Thickness => _thickness;

        /// <summary>Texto breve para la leyenda «simulación del elemento soportado».</summary>
        public string SupportLegendText => IsWall ? "Muro (orientativo)" : "Pedestal / columna (orientativo)";
        public string TransverseHint   => IsWall ? "Perpendicular al muro (plano Y–Z, ancho B)" : "Plano Y–Z (a lo ancho B)";
        public string LongitudinalHint => IsWall ? "A lo largo del muro (plano X–Z, largo L)" : "Plano X–Z (a lo largo L)";

        public string LengthLabel => IsWall ? "Largo L (a lo largo del muro)" : "Largo L (eje X)";
        public string WidthLabel  => IsWall ? "Ancho B (transversal al muro)" : "Ancho B (eje Y)";

        public string LengthText    => FormatLengthWithUnit(Length);

        public string WidthText     => FormatLengthWithUnit(Width);

        public string ThicknessText => FormatLengthWithUnit(Thickness);

        public string DimensionsText => $"{FormatLength(Length)} × {FormatLength(Width)} × {FormatLength(Thickness)} {UnitSymbol}";

        /// <summary>
        /// Dimensions are in mm. Loading a footing always calls Reset, which brings back the
        /// defaults for its kind and discards earlier edits until TryRestoreLastConfiguration is
        /// called.
        /// </summary>
        public void LoadFooting(FootingKind kind, string name, double lengthMm, double widthMm, double thicknessMm)
        {
            _kind = kind;
            FootingName = name;
            _length = lengthMm;
            _width = widthMm;
            _thickness = thicknessMm;
            // Labels must be updated before Reset, which uses ShortName through its callers.
            UpdateDirectionLabels();
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(IsWall));
            OnPropertyChanged(nameof(IsIsolated));
            OnPropertyChanged(nameof(KindText));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(SupportLegendText));
            OnPropertyChanged(nameof(TransverseHint));
            OnPropertyChanged(nameof(LongitudinalHint));
            OnPropertyChanged(nameof(LengthLabel));
            OnPropertyChanged(nameof(WidthLabel));
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Thickness));
            Reset();
        }

        /// <summary>Recubrimiento de la cara inferior (mm). Editado como texto en la unidad elegida.</summary>
        public double BottomCover
        {
            get => _bottomCover;
            private set => SetAndRefresh(ref _bottomCover, value);
        }

        public string BottomCoverText
        {
            get => FormatLength(BottomCover);
            set => ParseLength(value, mm => BottomCover = mm, "recubrimiento inferior");
        }

        /// <summary>Recubrimiento de las caras laterales (mm), común a las parrillas inferior y superior.</summary>
        public double SideCover
        {
            get => _sideCover;
            private set => SetAndRefresh(ref _sideCover, value);
        }

        public string SideCoverText
        {
            get => FormatLength(SideCover);
            set => ParseLength(value, mm => SideCover = mm, "recubrimiento lateral");
        }

        /// <summary>Recubrimiento de la cara superior (mm).</summary>
        public double TopCover
        {
            get => _topCover;
            private set => SetAndRefresh(ref _topCover, value);
        }

        public string TopCoverText
        {
            get => FormatLength(TopCover);
            set => ParseLength(value, mm => TopCover = mm, "recubrimiento superior");
        }

        public IReadOnlyList<RebarOption> BarTypes { get; }
        public bool BarTypesFromModel { get; }

        /// <summary>Parrilla inferior (empieza habilitada).</summary>
        public FootingMatConfig BottomMat { get; }

        /// <summary>Parrilla superior (se habilita con el interruptor).</summary>
        public FootingMatConfig TopMat { get; }

        /// <summary>Parrillas que se arman con el botón «Crear armado».</summary>
        public IEnumerable<FootingMatConfig> ActiveMats =>
            TopMat.IsEnabled ? new[] { BottomMat, TopMat } : new[] { BottomMat };

        /// <summary>Mensajes de estado o de validación.</summary>
        public string StatusText
        {
            get => _statusText;
            set => SetField(ref _statusText, value);
        }

        /// <summary>Valores por defecto: 75/75/50 mm de recubrimiento y parrilla inferior con barras Ø16 (y Ø12 en muros); la superior queda apagada.</summary>
        public void Reset()
        {
            // While suspended, each Configure call does not fire a recalculation. One refresh runs
            // after the finally block, even if a step throws.
            _suspendPreview = true;
            try
            {
                BottomCover = 75; SideCover = 75; TopCover = 50;

                if (IsWall)
                {
                    // Y (transversales, las de afuera): 16 mm @ 200 mm con patas; X (longitudinales): 12 mm @ 150 mm, sin patas.
                    Configure(BottomMat.Y, 16, 200, FootingLegMode.Auto);
                    Configure(BottomMat.X, 12, 150, FootingLegMode.None);
                    BottomMat.SetOuter(FootingBarDirection.AlongY);
                    // Parrilla superior apagada: valores de respaldo.
                    Configure(TopMat.Y, 12, 250, FootingLegMode.None);
                    Configure(TopMat.X, 12, 250, FootingLegMode.None);
                    TopMat.SetOuter(FootingBarDirection.AlongY);
                }
                else
                {
                    // X e Y: 16 mm @ 200 mm, con patas automáticas. La capa de afuera sigue al largo L.
                    var outer = Length >= Width ? FootingBarDirection.AlongX : FootingBarDirection.AlongY;
                    Configure(BottomMat.X, 16, 200, FootingLegMode.Auto);
                    Configure(BottomMat.Y, 16, 200, FootingLegMode.Auto);
                    BottomMat.SetOuter(outer);
                    // Parrilla superior apagada: valores de respaldo.
                    Configure(TopMat.X, 12, 250, FootingLegMode.None);
                    Configure(TopMat.Y, 12, 250, FootingLegMode.None);
                    TopMat.SetOuter(outer);
                }
                // The top mat's values are only fallbacks until the user switches it on.
                TopMat.IsEnabled = false;
            }
            finally
            {
                _suspendPreview = false;
            }

            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Listo. Revisa las parrillas y pulsa «Crear armado».";
        }

        private void Configure(FootingBarDirectionConfig config, double diameter, double spacing, FootingLegMode legs)
        {
            // This picks the nearest available diameter, so 16 can become, for example, 15 or 20
            // in a model without Ø16. BarTypes must not be empty.
            config.BarType = ClosestBarType(diameter);
            config.SpacingMode = FootingSpacingOption.Get(FootingSpacingMode.MaxSpacing);
            config.Spacing = spacing;
            // The count and the manual leg are set even in spacing or Auto mode, so that switching
            // mode shows sensible values.
            config.Count = 6;
            config.LegMode = FootingLegOption.Get(legs);
            config.ManualLeg = 300;
        }

        // ---------------------------------------------------------------- Vista previa

        internal void OnConfigChanged()
        {
            if (!_suspendPreview) RaisePreviewChanged();
        }

        /// <summary>
        /// On bad input the field keeps its old value and only the status text changes.
        /// </summary>
        internal void ParseLength(string text, Action<double> apply, string fieldName)
        {
            if (SelectedUnit.TryParseToMm(text, out double mm)) apply(mm);
            else StatusText = $"Valor no válido para {fieldName}.";
        }

        /// <summary>Las barras en X son paralelas al largo L; las de Y, paralelas al ancho B.</summary>
        private void UpdateDirectionLabels()
        {
            string longLabel = IsWall ? "longitudinales" : "barras en X";
            string shortLabel = IsWall ? "transversales" : "barras en Y";
            string longTitle = IsWall ? "LONGITUDINALES (REPARTICIÓN, A LO LARGO DEL MURO)" : "BARRAS EN X (PARALELAS AL LARGO L)";
            string shortTitle = IsWall ? "TRANSVERSALES (PRINCIPALES)" : "BARRAS EN Y (PARALELAS AL ANCHO B)";
            foreach (var mat in new[] { BottomMat, TopMat })
            {
                mat.X.Title = longTitle; mat.X.ShortName = longLabel;
                mat.Y.Title = shortTitle; mat.Y.ShortName = shortLabel;
                mat.UpdateLabels(longLabel, shortLabel);
            }
        }

        /// <summary>
        /// Los textos de los tipos de barra pueden repetirse en el modelo, pero en el cuadro
        /// de selección no: se diferencian con el nombre del tipo de Revit.
        /// </summary>
        private void UpdateOptionLabels()
        {
            // Labels are grouped by their formatted text. Only when two types format the same is
            // the Revit name added, and only if the text is not already that name.
            var options = BarTypes.Select(o => new { Option = o, Text = SelectedDiameterFormat.FormatDiameter(o.Diameter, o.RevitName) }).ToList();
            foreach (var g in options.GroupBy(x => x.Text))
            {
                bool ambiguous = g.Count() > 1;
                foreach (var item in g)
                    item.Option.Label = ambiguous && item.Text != item.Option.RevitName
                        ? item.Text + " (" + item.Option.RevitName + ")"
                        : item.Text;
            }
        }

        /// <summary>Tipo de barra cuyo diámetro se acerca más a <paramref name="diameterMm"/>.</summary>
        private RebarOption ClosestBarType(double diameterMm) =>
            BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();

        /// <summary>Describe la barra escogida sin repetir nombres idénticos del tipo de Revit.</summary>
        internal string DescribeBar(RebarOption option)
        {
            if (option == null) return "—";
            return option.Label == option.RevitName
                ? option.Label
                : option.Label + " (tipo Revit «" + option.RevitName + "»)";
        }

        /// <summary>Recalcula todos los textos con unidades (tras cambiar de unidad).</summary>
        private void RefreshDisplayTexts()
        {
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(BottomCoverText));
            OnPropertyChanged(nameof(SideCoverText));
            OnPropertyChanged(nameof(TopCoverText));
            OnPropertyChanged(nameof(LengthText));
            OnPropertyChanged(nameof(WidthText));
            OnPropertyChanged(nameof(ThicknessText));
            OnPropertyChanged(nameof(DimensionsText));
            foreach (var mat in new[] { BottomMat, TopMat }) { mat.X.RefreshTexts(); mat.Y.RefreshTexts(); }
        }

        /// <summary>
        /// Actualiza un campo y, si cambió, recalcula la vista previa.
        /// </summary>
        private bool SetAndRefresh<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Nothing is recalculated when the value did not change.
            if (!SetField(ref field, value, propertyName)) return false;
            OnConfigChanged();
            return true;
        }

        /// <summary>
        /// Recalculating each direction result comes before the ratio and warning properties, and
        /// before the drawing event.
        /// </summary>
        private void RaisePreviewChanged()
        {
            // Puede llamarse antes de crear las parrillas.
            if (BottomMat == null) return;
            // Both mats are refreshed even when the top mat is off, so its direction texts stay up
            // to date.
            foreach (var mat in new[] { BottomMat, TopMat })
            { mat.X.RefreshResult(); mat.Y.RefreshResult(); }
            OnPropertyChanged(nameof(RatioText));
            OnPropertyChanged(nameof(WarningsText));
            PreviewChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---------------------------------------------------------------- Cálculos

        /// <summary>
        /// Centros, patas y número de barras de UNA zapata concreta para UNA dirección, con las
        /// dimensiones que recibe (las de la zapata que se esté armando) y, opcionalmente,
        /// acumulando en notas los ajustes que se hicieron.
        /// </summary>
        internal FootingBarSet ComputeSet(FootingMatConfig mat, FootingBarDirectionConfig dir,
                                          double lengthMm, double widthMm, double thicknessMm,
                                          List<string> notes = null)
        {
            if (lengthMm <= 0 || widthMm <= 0 || thicknessMm <= 0 || dir.BarType == null) return null;

            bool alongX = dir.Direction == FootingBarDirection.AlongX;
            // The bar runs along this dimension and its count is spread across the other one, so
            // an X bar is as long as L and is spaced over B.
            double along = alongX ? lengthMm : widthMm;           // largo de la barra
            double across = alongX ? widthMm : lengthMm;          // dirección de la separación
            double diameter = dir.Diameter;

            // Elevación del eje respecto al fondo de la zapata: la capa externa de cada parrilla
            // está MÁS CERCA de la cara, y la interior se apoya sobre la externa (sin entrelazar).
            bool isOuter = ReferenceEquals(mat.OuterConfig, dir);
            double outerDiameter = mat.OuterConfig.Diameter;
            double elevation;
            // Bottom mats are measured up from the bottom cover and top mats down from the top
            // cover; the inner layer is shifted by one full outer diameter so it rests on the
            // outer layer. Example: cover 75, outer Ø16 at 75 + 8 = 83, inner Ø16 at 75 + 16 + 8 =
            // 99.
            if (mat.Mat == FootingMat.Bottom)
                elevation = isOuter ? BottomCover + diameter / 2.0 : BottomCover + outerDiameter + diameter / 2.0;
            else
                elevation = isOuter ? thicknessMm - TopCover - diameter / 2.0 : thicknessMm - TopCover - outerDiameter - diameter / 2.0;

            // El eje de la barra debe caber dentro de la zapata.
            if (elevation - diameter / 2.0 < BottomCover - 0.01 || elevation + diameter / 2.0 > thicknessMm - TopCover + 0.01)
                return null;

            // Posición a lo largo de la barra (SideCover es el mismo para X y para Y).
            double barStart = SideCover + diameter / 2.0;
            // Bar ends stop at the side cover minus half a diameter. Example: L 1500, cover 75,
            // Ø16 gives a straight part from 83 to 1417, which is 1334 mm.
            double barEnd = along - SideCover - diameter / 2.0;
            // Less than 10 mm of straight bar is treated as no room at all.
            if (barEnd - barStart < 10) return null; // el recubrimiento no deja espacio

            // Longitud de las patas, medida hacia el fondo / hacia la cara superior.
            double freeLeg = mat.Mat == FootingMat.Bottom
                ? thicknessMm - TopCover - diameter / 2.0 - elevation
                : elevation - (BottomCover + diameter / 2.0);
            double legMm = 0;
            switch (dir.LegMode.Mode)
            {
                case FootingLegMode.Auto:
                    legMm = freeLeg;
                    break;
                case FootingLegMode.Manual:
                    legMm = dir.ManualLeg;
                    // A manual leg is clipped to the free height with a 0.5 mm tolerance, and the
                    // clipping is reported through notes when notes are supplied.
                    if (legMm > freeLeg + 0.5)
                    {
                        notes?.Add($"{MatName(mat)} · {dir.ShortName}: la pata manual ({FormatLengthWithUnit(dir.ManualLeg)}) " +
                                   $"no cabe en el espesor; se limitó a {FormatLengthWithUnit(Math.Max(0, freeLeg))}.");
                        legMm = freeLeg;
                    }
                    break;
            }
            // A leg shorter than one diameter is dropped, so the bar stays straight and StartLegMm
            // is 0. A leg that went negative in Auto mode also ends up here.
            if (legMm < diameter)
            {
                if (dir.HasLegs) notes?.Add($"{MatName(mat)} · {dir.ShortName}: no hay espacio para la pata; la barra queda recta.");
                legMm = 0;
            }

            // Primera barra: recubrimiento lateral más el diámetro de la otra dirección si
            // ésta tiene patas (las patas ocupan la cara lateral).
            var other = mat.Other(dir);
            double outerBar = other.HasLegs ? other.Diameter : 0;
            // Both end bars move inward by one diameter of the other direction when that direction
            // has legs, because its legs take up the side face.
            double firstPosition = SideCover + outerBar + diameter / 2.0;
            double span = across - 2.0 * firstPosition;
            int count;
            double spacingMm, firstPositionMm;
            // When the usable span is about zero, a single bar is centred. If even one bar does
            // not fit between the side covers, the set is null.
            if (span <= 0.5)
            {
                // Una sola barra, centrada entre las caras.
                if (across - 2.0 * (SideCover + diameter / 2.0) < 0) return null;
                count = 1;
                spacingMm = 0;
                firstPositionMm = across / 2.0;
            }
            else if (dir.IsCountMode)
            {
                // In count mode the span is split evenly into count − 1 gaps. A count of 1 gives
                // one centred bar.
                count = Math.Max(1, dir.Count);
                spacingMm = count > 1 ? span / (count - 1) : 0;
                firstPositionMm = count > 1 ? firstPosition : across / 2.0;
            }
            else
            {
                if (dir.Spacing <= 0) return null;
                // Spacing mode rounds the number of gaps up, so the real spacing never exceeds the
                // requested maximum. The 1e-6 stops an exact multiple from adding an extra gap.
                // Example: span 1302 at 200 gives 6.51 → 7 gaps, 8 bars at 186 mm.
                int intervals = Math.Max(1, (int)Math.Ceiling(span / dir.Spacing - 1e-6));
                count = intervals + 1;
                spacingMm = span / intervals;
                firstPositionMm = firstPosition;
            }

            return new FootingBarSet
            {
                Description = MatName(mat) + " · " + dir.ShortName,
                Mat = mat.Mat,
                Direction = dir.Direction,
                BarTypeId = dir.BarType.TypeId,
                DiameterMm = diameter,
                ElevationMm = elevation,
                BarStartMm = barStart,
                BarEndMm = barEnd,
                StartLegMm = legMm,
                EndLegMm = legMm,
                FirstPositionMm = firstPositionMm,
                Count = count,
                SpacingMm = spacingMm
            };
        }

        /// <summary>
        /// Parrilla de la zapata cargada en el diálogo, para los textos de la interfaz:
        /// «qué barras» de la caja Armado y las cuentas de las cuantías.
        /// </summary>
        public FootingBarSet ComputeReferenceSet(FootingMatConfig mat, FootingBarDirectionConfig dir)
            => ComputeSet(mat, dir, Length, Width, Thickness, null);

        private static string MatName(FootingMatConfig mat) => mat.Mat == FootingMat.Bottom ? "Parrilla inferior" : "Parrilla superior";

        internal string DescribeResult(FootingBarDirectionConfig dir)
        {
            // Direction texts are always computed against the loaded reference footing.
            var mat = dir.Mat == FootingMat.Bottom ? BottomMat : TopMat;
            var set = ComputeReferenceSet(mat, dir);
            if (set == null) return "No cabe en la zapata con los recubrimientos indicados.";
            string spacing = set.Count > 1 ? " @ " + FormatLengthWithUnit(set.SpacingMm) : " (centrada)";
            string legs = set.StartLegMm > 0 ? "patas de " + FormatLengthWithUnit(set.StartLegMm) : "sin patas";
            // Total bar length is the straight part plus both legs. Example: 1334 + 2 · 359 = 2052
            // mm.
            double barLength = set.BarEndMm - set.BarStartMm + set.StartLegMm + set.EndLegMm;
            return $"{set.Count} barras{spacing} · {legs} · longitud de barra {FormatLengthWithUnit(barLength)}";
        }

        /// <summary>Plan completo para las zapatas a las que se aplicará el armado. Cada parrilla se calcula con las dimensiones de <c>(lengthMm, widthMm, thicknessMm)</c>; las que no caben con los recubrimientos indicados se omiten y se anotan para el resumen.</summary>
        public FootingRebarPlan BuildPlan(double lengthMm, double widthMm, double thicknessMm)
        {
            var plan = new FootingRebarPlan
            {
                Kind = Kind,
                LengthMm = lengthMm,
                WidthMm = widthMm,
                ThicknessMm = thicknessMm
            };
            // The outer layer is computed before the inner one, so sets are placed in stacking
            // order. ComputeSet only reads OuterConfig, so the order does not change the numbers.
            foreach (var mat in ActiveMats)
                foreach (var dir in new[] { mat.OuterConfig, mat.InnerConfig })
                {
                    var set = ComputeSet(mat, dir, lengthMm, widthMm, thicknessMm, plan.Notes);
                    // A set that does not fit is left out of this footing with a note, instead of
                    // stopping the whole plan.
                    if (set != null) plan.BarSets.Add(set);
                    else plan.Notes.Add($"{MatName(mat)} · {dir.ShortName}: no cabe en esta zapata " +
                        $"({FormatLength(lengthMm)} × {FormatLength(widthMm)} × {FormatLengthWithUnit(thicknessMm)}) " +
                        "con los recubrimientos indicados; no se colocó.");
                }
            return plan;
        }

        /// <summary>Devuelve <c>true</c> si los datos permiten crear el armado; si no, explica el motivo.</summary>
        public bool Validate(out string error)
        {
            error = null;
            var dirs = ActiveMats.SelectMany(m => new[] { m.X, m.Y }).ToList();

            if (Length <= 0 || Width <= 0 || Thickness <= 0)
                error = "No se pudieron leer las dimensiones L, B y h de la zapata.";
            else if (BottomCover <= 0 || SideCover <= 0 || TopCover <= 0)
                error = "Los recubrimientos deben ser mayores que 0.";
            else if (RequiredThickness() >= Thickness)
                error = $"Los recubrimientos y los diámetros de las parrillas ({FormatLengthWithUnit(RequiredThickness())}) " +
                        $"no caben en el espesor de la zapata ({FormatLengthWithUnit(Thickness)}).";
            else if (2.0 * SideCover + 50.0 >= Math.Min(Length, Width))
                error = "El recubrimiento lateral no deja espacio para las barras en planta.";
            else if (dirs.Any(d => d.IsSpacingMode && d.Spacing <= 0))
                error = "La separación máxima debe ser mayor que 0.";
            else if (dirs.Any(d => d.IsCountMode && d.Count < 1))
                error = "El número de barras debe ser al menos 1.";
            else if (dirs.Any(d => d.IsManualLeg && d.ManualLeg <= 0))
                error = "La longitud manual de la pata debe ser mayor que 0 (o elige «Sin pata»).";
            else if (!BarTypesFromModel || dirs.Any(d => d.BarType?.IsFromModel != true))
                error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en Revit antes de crear el armado.";

            if (error != null) return false;

            // These checks use the reference footing loaded in the dialog only; other footings are
            // sized again in BuildPlan.
            foreach (var mat in ActiveMats)
                foreach (var dir in new[] { mat.X, mat.Y })
                {
                    var set = ComputeReferenceSet(mat, dir);
                    string role = MatName(mat) + " · " + dir.ShortName;
                    if (set == null)
                    {
                        error = role + ": las barras no caben en la zapata con los recubrimientos indicados.";
                        return false;
                    }
                    // Clear spacing is the centre spacing minus one diameter and must be at least
                    // max(25 mm, db). Example: Ø32 at 60 mm centres leaves 28 mm clear, which is
                    // below 32, so it is rejected.
                    double minSpacing = Math.Max(MinClearSpacing, set.DiameterMm);
                    if (set.Count > 1 && set.SpacingMm - set.DiameterMm < minSpacing - 0.01)
                    {
                        error = $"{role}: la separación libre entre barras ({FormatLengthWithUnit(set.SpacingMm - set.DiameterMm)}) " +
                                $"es menor que la mínima ({FormatLengthWithUnit(minSpacing)} = máx(25 mm, db)). " +
                                "Aumenta la separación o reduce el número de barras.";
                        return false;
                    }
                }
            return true;
        }

        /// <summary>Espesor mínimo que necesitan estos recubrimientos y estos diámetros.</summary>
        private double RequiredThickness()
        {
            // Each enabled mat adds both of its diameters, because its two layers are stacked.
            // Example: covers 75 + 50 with a bottom mat of Ø16 + Ø16 needs 157 mm, and Validate
            // requires h to be strictly greater.
            double stack = BottomCover + TopCover + BottomMat.X.Diameter + BottomMat.Y.Diameter;
            if (TopMat.IsEnabled) stack += TopMat.X.Diameter + TopMat.Y.Diameter;
            return stack;
        }

        public string WarningsText
        {
            get
            {
                // Puede consultarse antes de que existan las parrillas.
                if (BottomMat == null) return string.Empty;
                var notes = new List<string>();
                // The maximum spacing is min(3h, 450 mm). Example: h 120 gives 360, and h 500
                // gives 450.
                double maxSpacing = Math.Min(3.0 * Thickness, MaxSpacingAbsolute);
                foreach (var mat in ActiveMats)
                    foreach (var dir in new[] { mat.X, mat.Y })
                    {
                        // The notes list is passed in, so leg clipping and no-room messages from
                        // ComputeSet show up among the warnings. Distinct() below removes repeats.
                        var set = ComputeSet(mat, dir, Length, Width, Thickness, notes);
                        if (set == null) continue;
                        if (set.Count > 1 && set.SpacingMm > maxSpacing + 0.5)
                            notes.Add($"{set.Description}: separación {FormatLengthWithUnit(set.SpacingMm)} mayor que " +
                                      $"la máxima recomendada min(3h, 450 mm) = {FormatLengthWithUnit(maxSpacing)} (ACI 318).");
                        if (set.StartLegMm > 0 && set.StartLegMm < 12.0 * set.DiameterMm)
                            notes.Add($"{set.Description}: la pata ({FormatLengthWithUnit(set.StartLegMm)}) es menor que " +
                                      $"12·db = {FormatLengthWithUnit(12.0 * set.DiameterMm)} (gancho estándar a 90°).");
                    }
                // The warning applies only when both mats give legs to the same direction, because
                // those legs then lie in the same side plane.
                if (TopMat.IsEnabled &&
                    ((BottomMat.X.HasLegs && TopMat.X.HasLegs) || (BottomMat.Y.HasLegs && TopMat.Y.HasLegs)))
                    notes.Add("Las patas de la parrilla inferior y de la superior coinciden en el mismo plano: revisa interferencias.");

                return notes.Count == 0
                    ? "Sin avisos para la zapata de referencia."
                    : string.Join(Environment.NewLine, notes.Distinct().Select(n => "• " + n));
            }
        }

        public string RatioText
        {
            get
            {
                // Puede consultarse antes de que existan las parrillas.
                if (BottomMat == null || Thickness <= 0) return string.Empty;
                var sb = new StringBuilder();
                foreach (var along in new[] { FootingBarDirection.AlongX, FootingBarDirection.AlongY })
                {
                    // A direction's steel is spread over the other plan dimension: X bars over B
                    // and Y bars over L.
                    double span = along == FootingBarDirection.AlongX ? Width : Length;
                    double steel = 0;
                    int totalBars = 0;
                    // Steel from the top and bottom mats is added together for the same direction.
                    foreach (var mat in ActiveMats)
                    {
                        var set = ComputeReferenceSet(mat, mat.Get(along));
                        if (set == null) continue;
                        totalBars += set.Count;
                        steel += set.Count * Math.PI * set.DiameterMm * set.DiameterMm / 4.0;
                    }
                    // Example: B 1500, h 500 gives As,min = 0.0018 · 1500 · 500 = 1350 mm². Eight
                    // Ø16 bars give about 1608 mm², which passes. The 0.5 mm² slack absorbs
                    // rounding.
                    double required = MinSteelRatio * span * Thickness;
                    double ratio = steel / (span * Thickness);
                    string word = BottomMat.Get(along).ShortName;
                    // Only the first letter of the bottom mat's short name is capitalised, so this
                    // expects a non-empty ShortName.
                    sb.AppendLine($"{char.ToUpperInvariant(word[0]) + word.Substring(1)} ({totalBars} barras): " +
                                  $"As = {FormatArea(steel)} · ρ = {ratio.ToString("0.00000", CultureInfo.InvariantCulture)} · " +
                                  $"As,mín = 0.0018·{(along == FootingBarDirection.AlongX ? "B" : "L")}·h = " +
                                  $"{FormatArea(required)} → {(steel + 0.5 >= required ? "cumple" : "NO cumple")}");
                }
                return sb.ToString().TrimEnd();
            }
        }

        private string FormatArea(double mm2)
        {
            // 645.16 mm² is one square inch and 100 mm² is one cm². Any unit other than inches or
            // millimetres is shown in cm².
            if (SelectedUnit == LengthUnitOption.Inches) return (mm2 / 645.16).ToString("0.###", CultureInfo.InvariantCulture) + " pulg²";
            if (SelectedUnit == LengthUnitOption.Millimeters) return mm2.ToString("0", CultureInfo.InvariantCulture) + " mm²";
            return (mm2 / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " cm²";
        }

        /// <summary>Resumen del armado que se colocará, para las tareas y los avisos.</summary>
        public string BuildSummary()
        {
            var sb = new StringBuilder();
            // The summary describes only the loaded reference footing and counts the others.
            sb.AppendLine(KindText + ": " + FootingName + (FootingCount > 1 ? $" (+{FootingCount - 1} zapatas más)" : string.Empty));
            sb.AppendLine("Dimensiones L × B × h: " + DimensionsText);
            sb.AppendLine($"Recubrimientos: inferior {FormatLengthWithUnit(BottomCover)}, lateral {FormatLengthWithUnit(SideCover)}, " +
                          $"superior {FormatLengthWithUnit(TopCover)}");
            foreach (var mat in new[] { BottomMat, TopMat })
            {
                if (!mat.IsEnabled) { sb.AppendLine($"{MatName(mat)}: no"); continue; }
                sb.AppendLine($"{MatName(mat)} (capa exterior: {mat.OuterConfig.ShortName}):");
                foreach (var dir in new[] { mat.OuterConfig, mat.InnerConfig })
                {
                    // Despite its name, this holds the requested spacing or count, not anything
                    // about legs.
                    var legs = dir.IsCountMode ? $"{dir.Count} barras" : "separación máx. " + FormatLengthWithUnit(dir.Spacing);
                    sb.AppendLine($"  • {dir.ShortName}: {DescribeBar(dir.BarType)}, {legs}, {dir.LegMode.Name.ToLowerInvariant()}");
                    sb.AppendLine($"    → {DescribeResult(dir)}");
                }
            }
            sb.AppendLine("Cuantías (zapata de referencia):");
            foreach (var line in RatioText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("  • " + line);
            string warnings = WarningsText;
            // This relies on WarningsText beginning its "no warnings" text with "Sin avisos". If
            // that text changes, the summary will always show a warnings section.
            if (!warnings.StartsWith("Sin avisos", StringComparison.Ordinal))
            {
                sb.AppendLine("Avisos:");
                sb.Append(warnings);
            }
            return sb.ToString().TrimEnd();
        }

        // ------------------------------------------------- Última configuración del usuario

        private string LastConfigurationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArmadoEstructural2025", IsWall ? "ultima-configuracion-zapata-corrida.json" : "ultima-configuracion-zapata-aislada.json");

        public void SaveAsLastConfiguration()
        {
            // Any failure while saving is silently ignored, so the dialog does not fail because
            // settings could not be written.
            try
            {
                var saved = new SavedFootingConfiguration
                {
                    Kind = IsWall ? "corrida" : "aislada",
                    BottomCover = BottomCover,
                    SideCover = SideCover,
                    TopCover = TopCover,
                    TopMatEnabled = TopMat.IsEnabled,
                    BottomOuter = KeyOf(BottomMat.Outer.Direction),
                    TopOuter = KeyOf(TopMat.Outer.Direction),
                    Directions = new[] { BottomMat.X, BottomMat.Y, TopMat.X, TopMat.Y }.Select(SavedFootingDirection.From).ToList()
                };
                // Creates the application folder under ApplicationData on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(LastConfigurationPath));
                File.WriteAllText(LastConfigurationPath, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
            }
        }

        public bool TryRestoreLastConfiguration()
        {
            SavedFootingConfiguration saved;
            try
            {
                // A missing, unreadable or empty file returns false and leaves the current values
                // untouched.
                if (!File.Exists(LastConfigurationPath)) return false;
                saved = JsonSerializer.Deserialize<SavedFootingConfiguration>(File.ReadAllText(LastConfigurationPath));
                if (saved == null) return false;
            }
            catch (Exception)
            {
                return false;
            }

            var skipped = new List<string>();
            // As in Reset, the preview is paused while fields are applied one by one and refreshed
            // once afterwards.
            _suspendPreview = true;
            try
            {
                // Zero or negative saved values are treated as missing and keep the current
                // values.
                if (saved.BottomCover > 0) BottomCover = saved.BottomCover;
                if (saved.SideCover > 0) SideCover = saved.SideCover;
                if (saved.TopCover > 0) TopCover = saved.TopCover;

                foreach (var saved2 in saved.Directions ?? new List<SavedFootingDirection>())
                {
                    // Any value other than "top" is read as the bottom mat, and any value other
                    // than "y" is read as X.
                    var mat = saved2.Mat == "top" ? TopMat : BottomMat;
                    var dir = mat.Get(saved2.Direction == "y" ? FootingBarDirection.AlongY : FootingBarDirection.AlongX);
                    string role = (mat.Mat == FootingMat.Bottom ? "inferior" : "superior") + " (" + dir.ShortName + ")";
                    // When no matching type is found, the current bar type is kept.
                    dir.BarType = FindBarType(saved2.BarName, saved2.BarDiameter, skipped, role) ?? dir.BarType;
                    dir.SpacingMode = FootingSpacingOption.All.FirstOrDefault(o => o.Key == saved2.SpacingMode) ?? dir.SpacingMode;
                    if (saved2.Spacing > 0) dir.Spacing = saved2.Spacing;
                    if (saved2.Count >= 1) dir.Count = saved2.Count;
                    dir.LegMode = FootingLegOption.All.FirstOrDefault(o => o.Key == saved2.LegMode) ?? dir.LegMode;
                    if (saved2.ManualLeg > 0) dir.ManualLeg = saved2.ManualLeg;
                }

                // The outer layer is set after all directions are restored.
                if (saved.BottomOuter != null) BottomMat.SetOuter(DirectionOf(saved.BottomOuter));
                if (saved.TopOuter != null) TopMat.SetOuter(DirectionOf(saved.TopOuter));
                // The top mat is switched on or off last. A file without this field leaves it off.
                TopMat.IsEnabled = saved.TopMatEnabled;
            }
            finally
            {
                _suspendPreview = false;
            }

            RefreshDisplayTexts();
            RaisePreviewChanged();
            StatusText = "Se cargó tu última configuración de armado de " + (IsWall ? "zapatas corridas" : "zapatas aisladas") +
                         (skipped.Count > 0 ? " (" + string.Join("; ", skipped) + ")." : ".");
            return true;
        }

        private RebarOption FindBarType(string name, double diameter, List<string> notes, string role)
        {
            // Prioridad al tipo por nombre; si ya no existe, el de diámetro más cercano
            // (y, si tampoco lo hay, se anota para informar al usuario).
            var exact = BarTypes.FirstOrDefault(t => t.RevitName == name);
            if (exact != null) return exact;
            var byDiameter = BarTypes.Where(t => Math.Abs(t.Diameter - diameter) <= 0.6)
                                     .OrderBy(t => Math.Abs(t.Diameter - diameter))
                                     .FirstOrDefault();
            // A note is added only when a name was saved and no type matches by name or by
            // diameter.
            if (byDiameter == null && !string.IsNullOrEmpty(name))
                notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
            return byDiameter;
        }

        private static string KeyOf(FootingBarDirection direction) => direction == FootingBarDirection.AlongY ? "y" : "x";
        private static FootingBarDirection DirectionOf(string key) =>
            key == "y" ? FootingBarDirection.AlongY : FootingBarDirection.AlongX;

        // Datos guardados: el tipo de barra se guarda por NOMBRE + diámetro, nunca por el Id
        // efímero, y al restaurar se busca en el modelo actual.
        private sealed class SavedFootingConfiguration
        {
            /// <summary>
            /// The version is written with the file but is not checked when reading.
            /// </summary>
            public int Version { get; set; } = 1;
            public string Kind { get; set; }
            public double BottomCover { get; set; }
            public double SideCover { get; set; }
            public double TopCover { get; set; }
            public bool TopMatEnabled { get; set; }
            public string BottomOuter { get; set; }
            public string TopOuter { get; set; }
            public List<SavedFootingDirection> Directions { get; set; }
        }

        /// <summary>
        /// The Mat and Direction keys are "top"/"bottom" and "x"/"y", and they must match what
        /// TryRestoreLastConfiguration expects.
        /// </summary>
        private sealed class SavedFootingDirection
        {
            public string Mat { get; set; }
            public string Direction { get; set; }
            public string BarName { get; set; }
            public double BarDiameter { get; set; }
            public string SpacingMode { get; set; }
            public double Spacing { get; set; }
            public int Count { get; set; }
            public string LegMode { get; set; }
            public double ManualLeg { get; set; }
            public static SavedFootingDirection From(FootingBarDirectionConfig dir) => new SavedFootingDirection
            {
                Mat = dir.Mat == FootingMat.Top ? "top" : "bottom",
                Direction = KeyOf(dir.Direction),
                BarName = dir.BarType?.RevitName,
                BarDiameter = dir.Diameter,
                SpacingMode = dir.SpacingMode.Key,
                Spacing = dir.Spacing,
                Count = dir.Count,
                LegMode = dir.LegMode.Key,
                ManualLeg = dir.ManualLeg
            };
        }
    }
}
