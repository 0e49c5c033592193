using System.Windows;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    public partial class ConcreteWallRebarViewModel
    {
        #region Dos mallas y barras de alma

        private bool _isDoubleCurtain = true;

        /// <summary>True: dos mallas; false: una (solo t &lt; 250 mm, §11.7.2.3, salvo que
        /// §18.10.2.2 exija dos mallas).</summary>
        public bool IsDoubleCurtain
        {
            get => _isDoubleCurtain;
            set { if (SetAndRefresh(ref _isDoubleCurtain, value)) OnPropertyChanged(nameof(IsSingleCurtain)); }
        }

        /// <summary>
        /// This is the inverse view for radio-button binding and stores nothing of its own.
        /// </summary>
        public bool IsSingleCurtain { get => !_isDoubleCurtain; set => IsDoubleCurtain = !value; }

        /// <summary>Número de mallas: 2 si <see cref="IsDoubleCurtain"/>; 1 si no.</summary>
        public int CurtainCount => IsDoubleCurtain ? 2 : 1;

        #endregion

        #region Barras verticales

        private RebarOption? _selectedVerticalType;
        /// <summary>Tipo de las barras verticales del alma.</summary>
        public RebarOption? SelectedVerticalType
        {
            get => _selectedVerticalType;
            set { if (SetAndRefresh(ref _selectedVerticalType, value)) OnPropertyChanged(nameof(VerticalDiameter)); }
        }

        /// <summary>Diámetro de las barras verticales del alma.</summary>
        public double VerticalDiameter => SelectedVerticalType?.Diameter ?? 12;

        private double _verticalSpacing;
        /// <summary>Separación máxima de las verticales a lo largo del muro.</summary>
        public double VerticalSpacing
        {
            get => _verticalSpacing;
            private set => SetAndRefresh(ref _verticalSpacing, value);
        }

        /// <summary>Separación de las verticales con unidad; también se puede escribir un valor.</summary>
        public string VerticalSpacingText
        {
            get => FormatLength(VerticalSpacing);
            set => ParseLength(value, mm => VerticalSpacing = mm, "separación vertical");
        }

        #endregion

        #region Barras horizontales

        private RebarOption? _selectedHorizontalType;
        /// <summary>Tipo de las barras horizontales del alma.</summary>
        public RebarOption? SelectedHorizontalType
        {
            get => _selectedHorizontalType;
            set { if (SetAndRefresh(ref _selectedHorizontalType, value)) OnPropertyChanged(nameof(HorizontalDiameter)); }
        }

        /// <summary>Diámetro de las barras horizontales del alma.</summary>
        public double HorizontalDiameter => SelectedHorizontalType?.Diameter ?? 10;

        private double _horizontalSpacing;
        /// <summary>Separación máxima de las horizontales a lo largo de la altura.</summary>
        public double HorizontalSpacing
        {
            get => _horizontalSpacing;
            private set => SetAndRefresh(ref _horizontalSpacing, value);
        }

        /// <summary>Separación de las horizontales con unidad; también se puede escribir un valor.</summary>
        public string HorizontalSpacingText
        {
            get => FormatLength(HorizontalSpacing);
            set => ParseLength(value, mm => HorizontalSpacing = mm, "separación horizontal");
        }

        private bool _horizontalZoned;
        /// <summary>
        /// False: una sola separación máxima en toda la altura. True: separación so en la zona lo
        /// junto a cada nivel y separación s en la parte central de cada tramo.
        /// </summary>
        public bool HorizontalZoned
        {
            get => _horizontalZoned;
            set { if (SetAndRefresh(ref _horizontalZoned, value)) OnZoningChanged(); }
        }

        public bool HorizontalUniform { get => !_horizontalZoned; set => HorizontalZoned = !value; }

        private double _horizontalConfinedLength;
        /// <summary>Zona lo de las horizontales desde cada extremo del tramo.</summary>
        public double HorizontalConfinedLength
        {
            get => _horizontalConfinedLength;
            private set => SetAndRefresh(ref _horizontalConfinedLength, value);
        }
        public string HorizontalConfinedLengthText
        {
            get => FormatLength(HorizontalConfinedLength);
            set => ParseLength(value, mm => HorizontalConfinedLength = Math.Max(0, mm), "zona lo de horizontales");
        }

        private double _horizontalConfinedSpacing;
        /// <summary>Separación máxima so de las horizontales en la zona de los extremos.</summary>
        public double HorizontalConfinedSpacing
        {
            get => _horizontalConfinedSpacing;
            private set => SetAndRefresh(ref _horizontalConfinedSpacing, value);
        }
        public string HorizontalConfinedSpacingText
        {
            get => FormatLength(HorizontalConfinedSpacing);
            set => ParseLength(value, mm => HorizontalConfinedSpacing = mm, "separación so de horizontales");
        }

        /// <summary>Etiqueta del campo de separación según el modo elegido.</summary>
        public string HorizontalSpacingLabel => HorizontalZoned ? "Separación central s" : "Separación máx.";

        private void OnZoningChanged()
        {
            OnPropertyChanged(nameof(HorizontalUniform));
            OnPropertyChanged(nameof(HorizontalSpacingLabel));
        }

        private bool _horizontalOutside = true;
        /// <summary>True: las horizontales van por fuera de las verticales.</summary>
        public bool HorizontalOutside
        {
            get => _horizontalOutside;
            set => SetAndRefresh(ref _horizontalOutside, value);
        }

        private bool _horizontalLegs = true;
        /// <summary>Las horizontales terminan con una pata en «L» en los extremos del muro, en cada malla.</summary>
        public bool HorizontalLegs
        {
            get => _horizontalLegs;
            set => SetAndRefresh(ref _horizontalLegs, value);
        }

        private double _horizontalLegLength;
        /// <summary>Longitud de la pata de cada horizontal hacia el interior del espesor.</summary>
        public double HorizontalLegLength
        {
            get => _horizontalLegLength;
            private set => SetAndRefresh(ref _horizontalLegLength, value);
        }

        /// <summary>Avance de la pata con unidad; también se puede escribir un valor.</summary>
        public string HorizontalLegLengthText
        {
            get => FormatLength(HorizontalLegLength);
            set => ParseLength(value, mm => HorizontalLegLength = Math.Max(0, mm), "longitud de pata");
        }

        /// <summary>
        /// Pata que se va a dibujar: solo con dos mallas, acotada al espesor libre, y solo si
        /// mide al menos dos diámetros de la horizontal.
        /// </summary>
        public double EffectiveLegLength
        {
            get
            {
                if (!HorizontalLegs || !IsDoubleCurtain) return 0;
                // This is the free depth between the faces. For example, t = 200, cover = 25 and
                // dh = 10 give 140, so a 150 mm leg becomes 140, which is ≥ 20 and is kept.
                double depth = Thickness - 2 * Cover - HorizontalDiameter;
                double leg = Math.Min(HorizontalLegLength, depth);
                return leg >= 2 * HorizontalDiameter ? leg : 0;
            }
        }

        #endregion

        #region Grapas de alma

        private bool _webTiesEnabled;
        /// <summary>Atan las dos caras del alma. Solo aplican con dos mallas.</summary>
        public bool WebTiesEnabled
        {
            get => _webTiesEnabled;
            set => SetAndRefresh(ref _webTiesEnabled, value);
        }
        /// <summary>
        /// Ties are placed only when both curtains exist, even if the option is enabled.
        /// </summary>
        public bool WebTiesActive => WebTiesEnabled && IsDoubleCurtain;

        private RebarOption? _selectedWebTieType;
        /// <summary>Tipo de las grapas de alma.</summary>
        public RebarOption? SelectedWebTieType
        {
            get => _selectedWebTieType;
            set { if (SetAndRefresh(ref _selectedWebTieType, value)) OnPropertyChanged(nameof(WebTieDiameter)); }
        }

        /// <summary>Diámetro de las grapas de alma.</summary>
        public double WebTieDiameter => SelectedWebTieType?.Diameter ?? 8;

        /// <summary>Radio de doblez de los ganchos de las grapas de alma, medido al eje de la barra, mm.</summary>
        public double WebTieBendRadius => BendRadius(SelectedWebTieType, WebTieDiameter);

        private int _webTieEveryVertical;
        /// <summary>Verticales por grapa (1 = una grapa por cada vertical).</summary>
        public int WebTieEveryVertical
        {
            get => _webTieEveryVertical;
            // The value is clamped to at least 1, so the tie loops always advance.
            set => SetAndRefresh(ref _webTieEveryVertical, Math.Max(1, value));
        }

        private int _webTieEveryHorizontal;
        /// <summary>Horizontales por grapa.</summary>
        public int WebTieEveryHorizontal
        {
            get => _webTieEveryHorizontal;
            set => SetAndRefresh(ref _webTieEveryHorizontal, Math.Max(1, value));
        }

        #endregion

        #region Resumen y comprobaciones

        /// <summary>Armadura del alma con las cuantías ρ resultantes.</summary>
        public string WebSummaryText
        {
            get
            {
                var xs = GetWebVerticalXs(WallLength);
                var zs = GetHorizontalZs(WallHeight);
                if (Thickness <= 0) return "—";

                // For example, two curtains of Ø12 at 200 mm in a 200 mm wall give
                // 2·113.1/(200·200) ≈ 0.565 %.
                double rhoV = VerticalSpacing > 0 ? CurtainCount * Area(VerticalDiameter) / (VerticalSpacing * Thickness) : 0;
                double rhoH = HorizontalSpacing > 0 ? CurtainCount * Area(HorizontalDiameter) / (HorizontalSpacing * Thickness) : 0;
                return $"Verticales de alma: {xs.Count} por malla{DescribeSpacings(xs, zoned: false)}{Environment.NewLine}" +
                       $"Horizontales: {zs.Count} por malla{DescribeSpacings(zs, HorizontalZoned)}{Environment.NewLine}" +
                       $"ρl = {rhoV * 100:0.###} %   ρt = {rhoH * 100:0.###} %" +
                       (HorizontalZoned ? " (ρt con la separación central s)" : string.Empty);
            }
        }

        /// <summary>Comprobaciones del alma («✓» cumple, «⚠» revisar) con su norma.</summary>
        public string WebCheckText
        {
            get
            {
                if (Thickness <= 0 || VerticalSpacing <= 0 || HorizontalSpacing <= 0) return string.Empty;
                var sb = new System.Text.StringBuilder();
                double rhoV = CurtainCount * Area(VerticalDiameter) / (VerticalSpacing * Thickness);
                double rhoH = CurtainCount * Area(HorizontalDiameter) / (HorizontalSpacing * Thickness);
                // For example, t = 200 gives min(600, 450) = 450 mm.
                double maxSpacing = Math.Min(3 * Thickness, 450);
                sb.AppendLine(Check(rhoV >= 0.0025 - 1e-9, "ρl ≥ 0,25 % (§18.10.2.1)"));
                sb.AppendLine(Check(rhoH >= 0.0025 - 1e-9, "ρt ≥ 0,25 % (§18.10.2.1)"));
                sb.AppendLine(Check(VerticalSpacing <= maxSpacing + 1e-6 && HorizontalSpacing <= maxSpacing + 1e-6,
                    "s ≤ mín(3t, 450) = " + FormatLengthWithUnit(maxSpacing) + " (§11.7)"));
                if (!IsDoubleCurtain)
                    sb.Append(Check(Thickness < 250, "Malla simple solo en muros de t < 250 mm (§11.7.2.3); en muros " +
                        "especiales se exigen dos mallas si hw/lw ≥ 2 o Vu > 0,17·Acv·√f'c (§18.10.2.2)"));
                else
                    sb.Append("✓ Doble malla");
                return sb.ToString();
            }
        }

        private static string Check(bool ok, string text) => (ok ? "✓ " : "⚠ ") + text;

        private string DescribeWebDistribution(bool zoned, double lo, double so, double s, string where)
            => zoned
                ? $"por zonas (lo = {FormatLengthWithUnit(lo)} a so = {FormatLengthWithUnit(so)} {where}, " +
                  $"central a s = {FormatLengthWithUnit(s)})"
                : $"@ {FormatLengthWithUnit(s)}";

        /// <summary>Texto de la separación real de una lista de posiciones: con zonas y huecos
        /// distintos, el menor y el mayor; si no, «@» el mayor.</summary>
        private string DescribeSpacings(List<double> positions, bool zoned)
        {
            if (positions.Count < 2) return string.Empty;
            var gaps = positions.Zip(positions.Skip(1), (a, b) => b - a).ToList();
            double min = gaps.Min(), max = gaps.Max();
            // A range is shown only for zoned layouts whose gaps differ by more than 0.5 mm.
            // Otherwise the largest gap is shown.
            return zoned && max - min > 0.5
                ? $" @ {FormatLength(min)} … {FormatLengthWithUnit(max)} (por zonas)"
                : $" @ {FormatLengthWithUnit(max)}";
        }

        private static double Area(double diameter) => Math.PI * diameter * diameter / 4;

        private void RefreshWebTexts()
        {
            OnPropertyChanged(nameof(VerticalSpacingText));
            OnPropertyChanged(nameof(HorizontalSpacingText));
            OnPropertyChanged(nameof(HorizontalConfinedLengthText));
            OnPropertyChanged(nameof(HorizontalConfinedSpacingText));
            OnPropertyChanged(nameof(HorizontalLegLengthText));
            OnPropertyChanged(nameof(EffectiveLegLength));
            OnPropertyChanged(nameof(WebTiesActive));
            OnPropertyChanged(nameof(CurtainCount));
            OnPropertyChanged(nameof(WebSummaryText));
            OnPropertyChanged(nameof(WebCheckText));
        }

        private void ResetWeb()
        {
            IsDoubleCurtain = true;
            SelectedVerticalType = ClosestBarType(12);
            VerticalSpacing = 200;
            SelectedHorizontalType = ClosestBarType(10);
            HorizontalSpacing = 200;
            HorizontalZoned = false;
            HorizontalConfinedLength = 600;
            HorizontalConfinedSpacing = 100;
            HorizontalOutside = true;
            HorizontalLegs = true;
            HorizontalLegLength = 150;
            WebTiesEnabled = true;
            SelectedWebTieType = ClosestBarType(8);
            WebTieEveryVertical = 2;
            WebTieEveryHorizontal = 2;
        }

        #endregion

        #region Geometría del alma

        /// <summary>Centro (en Y) de las verticales de una malla, medido desde la cara exterior (Y = 0).
        /// Con <see cref="HorizontalOutside"/> las horizontales quedan por fuera de las verticales.</summary>
        public double GetVerticalLayerY(int face)
        {
            // A single curtain sits at mid-thickness and ignores the face argument.
            if (!IsDoubleCurtain) return Thickness / 2;

            double d = Cover + (HorizontalOutside ? HorizontalDiameter : 0) + VerticalDiameter / 2;
            return face == 0 ? d : Thickness - d;
        }

        /// <summary>Centro (en Y) de una malla para las barras horizontales.</summary>
        public double GetHorizontalLayerY(int face)
        {
            // In a single curtain the horizontals sit beside the verticals, offset by half of both
            // diameters.
            if (!IsDoubleCurtain) return Thickness / 2 + (VerticalDiameter + HorizontalDiameter) / 2;

            double d = Cover + (HorizontalOutside ? 0 : VerticalDiameter) + HorizontalDiameter / 2;
            return face == 0 ? d : Thickness - d;
        }

        /// <summary>X donde empiezan las horizontales: al recubrimiento del extremo inicial del muro.</summary>
        public double HorizontalStartX => Cover + HorizontalDiameter / 2;

        /// <summary>X donde terminan las horizontales (simétrico a <see cref="HorizontalStartX"/>).</summary>
        public double HorizontalEndX(double length) => length - Cover - HorizontalDiameter / 2;

        /// <summary>Posiciones (X) de las verticales del alma, de extremo a extremo del alma.</summary>
        public List<double> GetWebVerticalXs(double length)
        {
            var xs = new List<double>();
            if (length <= 0 || VerticalSpacing <= 0) return xs;

            // This is the inset of the first vertical when there is no boundary element at that
            // end.
            double min = Cover + (HorizontalOutside && IsDoubleCurtain ? HorizontalDiameter : 0) + VerticalDiameter / 2;
            double barInset = Cover + StirrupDiameter + LongitudinalDiameter / 2;
            bool hasStart = HasStartBoundary && BoundaryLength > 0;
            bool hasEnd = HasEndBoundary && BoundaryLength > 0;
            // With boundary elements the web range starts at the innermost boundary bar line. That
            // position (i = 0 or n) is skipped below because a boundary bar already sits there.
            double xFrom = hasStart ? BoundaryLength - barInset : min;
            double xTo = hasEnd ? length - BoundaryLength + barInset : length - min;
            if (xTo - xFrom <= 1) return xs;

            // Ceil keeps the real spacing at or below VerticalSpacing. For example, length 4000,
            // boundary 400 and inset 43 give a 3286 mm range, which at 200 gives n = 17 at 193.3
            // mm and 16 verticals.
            int n = Math.Max(1, (int)Math.Ceiling((xTo - xFrom) / VerticalSpacing - 1e-6));
            double spacing = (xTo - xFrom) / n;
            int first = hasStart ? 1 : 0;
            int last = hasEnd ? n - 1 : n;
            for (int i = first; i <= last; i++) xs.Add(xFrom + i * spacing);
            return xs;
        }

        /// <summary>Parámetros de zona para repartir las horizontales de un tramo.</summary>
        private ZoneParameters WebZone(double confinedLength, double confinedSpacing,
            double centralSpacing, double firstOffset)
            => new ZoneParameters
            {
                ConfinedLength = confinedLength,
                ConfinedSpacing = confinedSpacing,
                CentralSpacing = centralSpacing,
                FirstOffset = firstOffset,
                RoundingStep = StirrupLayoutCalculator.SpacingStep(SelectedUnit == LengthUnitOption.Inches)
            };

        /// <summary>Aplana tramos de estribos a la lista de posiciones que reparte.</summary>
        private static IEnumerable<double> ExpandRuns(IEnumerable<StirrupRun> runs)
            => runs.SelectMany(r => Enumerable.Range(0, Math.Max(0, r.Count)).Select(k => r.Start + k * r.Spacing))
                   .OrderBy(p => p);

        /// <summary>
        /// Posiciones (Z) de las horizontales del alma, medidas desde la base del muro. Con
        /// <see cref="HorizontalZoned"/> cada tramo entre niveles consecutivos se reparte con so en
        /// sus extremos y s en la parte central; si no, una sola separación uniforme en toda la altura.
        /// </summary>
        public List<double> GetHorizontalZs(double height, IReadOnlyList<LevelMark>? levels = null)
        {
            var zs = new List<double>();
            if (height <= 0 || HorizontalSpacing <= 0) return zs;

            if (HorizontalZoned && HorizontalConfinedSpacing > 0)
            {
                // ModelElevation is used, not Elevation, as in BuildStories. Levels within 1 mm of
                // the base or top do not split the wall into a zero-height story.
                var ordered = (levels ?? _levels).OrderBy(l => l.ModelElevation).ToList();
                double baseZ = ordered.Count > 0 ? ordered[0].ModelElevation : 0;
                var cuts = ordered.Select(l => l.ModelElevation - baseZ).Where(z => z > 1 && z < height - 1).ToList();
                cuts.Insert(0, 0);
                cuts.Add(height);

                // The first bar of each story sits at so/2, but never closer than the cover plus
                // half a bar.
                double start = Math.Max(HorizontalConfinedSpacing / 2, Cover + HorizontalDiameter / 2);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    double h = cuts[i + 1] - cuts[i];
                    var runs = StirrupLayoutCalculator.Compute(h, WebZone(
                        HorizontalConfinedLength, HorizontalConfinedSpacing, HorizontalSpacing, start), 0, false);
                    zs.AddRange(ExpandRuns(runs).Select(z => cuts[i] + z));
                }

                return zs;
            }

            // For example, s = 200, cover = 25 and Ø10 give lo = max(30, 100) = 100. A 6000 mm
            // height then gives n = 29 at 200 mm, which is 30 bars.
            double lo = Math.Max(Cover + HorizontalDiameter / 2, Math.Min(HorizontalSpacing / 2, 100));
            double usable = height - 2 * lo;
            if (usable <= 0)
            {
                // In a wall shorter than 2·lo, a single bar is placed at mid-height.
                zs.Add(height / 2);
                return zs;
            }

            int n = Math.Max(1, (int)Math.Ceiling(usable / HorizontalSpacing - 1e-6));
            double spacing = usable / n;
            for (int i = 0; i <= n; i++) zs.Add(lo + i * spacing);
            return zs;
        }

        /// <summary>
        /// Geometría de una grapa de alma: posiciones de las dos verticales que ata y de los extremos
        /// de la grapa, desplazada hacia el centro del muro por el radio de doblez.
        /// </summary>
        public void GetWebTieGeometry(double x, double length, out Point start, out Point end,
            out Point barStart, out Point barEnd)
        {
            barStart = new Point(x, GetVerticalLayerY(0));
            barEnd = new Point(x, GetVerticalLayerY(1));

            // The hooks bend toward the middle of the wall, so ties in the first half point toward
            // +X and the rest toward −X.
            var dir = new Vector(x <= length / 2 ? 1 : -1, 0);
            var perp = new Vector(0, 1);
            double wrap = WebTieWrapRadius;
            double centerDistance = Math.Max(wrap, WebTieBendRadius);
            double legTangent = centerDistance - wrap;
            start = barStart + dir * centerDistance + perp * legTangent;
            end = barEnd + dir * centerDistance - perp * legTangent;
        }

        /// <summary>Distancia del eje de la vertical al de la barra que la abraza en la grapa: medio
        /// diámetro de la vertical más medio de la horizontal si esta va por fuera con dos mallas, o
        /// medio de la propia grapa en otro caso.</summary>
        public double WebTieWrapRadius => HorizontalOutside && IsDoubleCurtain
            ? VerticalDiameter / 2 + HorizontalDiameter / 2
            : VerticalDiameter / 2 + WebTieDiameter / 2;

        /// <summary>Índices de las verticales del alma que llevan grapas: una cada N desde la primera,
        /// más la última si queda a media separación o más de la anterior.</summary>
        public List<int> GetWebTieColumns(int verticalCount)
        {
            var columns = new List<int>();
            int step = Math.Max(1, WebTieEveryVertical);
            for (int i = 0; i < verticalCount; i += step) columns.Add(i);
            // For example, 10 verticals every 2 give 0, 2, 4, 6 and 8. Index 9 is 1 ≥ max(1, 1)
            // away from 8, so it is added.
            if (verticalCount > 1 && columns[^1] != verticalCount - 1
                && verticalCount - 1 - columns[^1] >= Math.Max(1, step / 2))
                columns.Add(verticalCount - 1);
            return columns;
        }

        /// <summary>Altura (Z) de una grapa de alma: justo por encima de la horizontal, apoyada en ella.</summary>
        public double WebTieZ(double horizontalZ) => horizontalZ + HorizontalDiameter / 2 + WebTieDiameter / 2;

        #endregion
    }
}
