/*
 * Checks that the panel's inputs can be placed, turns them into a ConcreteWallRebarPlan, and
 * writes a text summary of the choices. Validate runs its rules in a fixed order and reports only
 * the first failure. BuildPlan computes each story's stirrup runs once, adds bars, stirrups and
 * ties for each enabled boundary element, then the web verticals, horizontals and, when active,
 * the web ties. The web builders share Subtract, which removes openings widened by the cover from
 * each bar's range, and GroupConsecutive, which merges evenly spaced positions with the same free
 * spans into one set.
 */
using System.Windows;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    public partial class ConcreteWallRebarViewModel
    {
        /// <summary>Largo mínimo de un tramo de barra que se coloca, mm.</summary>
        private const double MinSegmentMm = 100;

        /// <summary>Comprueba que los datos sean colocables. Devuelve false y el motivo en
        /// <paramref name="error"/> en caso contrario.</summary>
        public bool Validate(out string? error)
        {
            // The rules form a single else-if chain, so each check runs only after all earlier
            // ones passed, and the error holds the first failing rule.
            error = null;
            // Worked cases for the checks below. With a 200 mm wall, 25 mm cover, Ø12 verticals
            // and Ø10 horizontals, 200 − 50 = 150 > 22, so the thickness check passes. With 400 mm
            // boundaries at both ends, a 700 mm wall fails because 2 × 400 = 800 > 700. The last
            // rule calls GetStirrupRunsForStory for every story and fails if any story yields no
            // runs, for example when the slab depth leaves too little clear height.
            if (WallLength <= 0 || Thickness <= 0 || WallHeight <= 0) error = "No se pudieron leer las dimensiones del muro.";
            else if (StoryCount < 1) error = "No se pudieron leer los niveles del muro.";
            else if (Cover <= 0) error = "El recubrimiento debe ser mayor que 0.";
            else if (Thickness - 2 * Cover <= VerticalDiameter + HorizontalDiameter) error = "El recubrimiento y los diámetros no caben en el espesor del muro.";
            else if (VerticalSpacing <= 0 || HorizontalSpacing <= 0) error = "Las separaciones de las barras de alma deben ser mayores que 0.";
            else if (HorizontalZoned && HorizontalConfinedSpacing <= 0) error = "La separación so de la zona de horizontales debe ser mayor que 0.";
            else if (HasAnyBoundary && BoundaryLength <= 0) error = "El largo del elemento de borde debe ser mayor que 0.";
            else if (HasAnyBoundary && (HasStartBoundary && HasEndBoundary ? 2 : 1) * BoundaryLength > WallLength) error = "Los elementos de borde son más largos que el muro.";
            else if (HasAnyBoundary && (BarsAlongX < 2 || BarsAlongY < 2)) error = "Cada cara del elemento de borde necesita al menos 2 barras (las esquinas).";
            else if (HasAnyBoundary && GetBarPositions().Count == 0) error = "El recubrimiento y los diámetros no caben en el elemento de borde.";
            else if (HasAnyBoundary && IsManualCriterion && (ManualConfinedSpacing <= 0 || ManualCentralSpacing <= 0)) error = "Las separaciones so y s deben ser mayores que 0.";
            else if (HookLength < 0) error = "La longitud a del gancho no puede ser negativa.";
            else if (UsesAci && (ConcreteStrength <= 0 || SteelYield <= 0)) error = "Indica f'c y fy (pestaña Longitud extra) para calcular la longitud extra según ACI.";
            else if ((IsBottomManual && ManualBottomExtension <= 0)
                     || (IsTopManual && ManualTopExtension <= 0)) error = "La longitud extra manual debe ser mayor que 0 (o elige «Sin longitud extra»).";
            else if (!BarTypesFromModel || new[]
                    { SelectedBarType, SelectedStirrupType, SelectedVerticalType, SelectedHorizontalType,
                        SelectedWebTieType }.Any(t => t?.IsFromModel != true))
                error = "El modelo no tiene tipos de barra (RebarBarType). Carga los tipos de barra en Revit antes de crear el armado.";
            else if (HasAnyBoundary && Enumerable.Range(0, StoryCount).Any(i => GetStirrupRunsForStory(i).Count == 0))
                error = "Hay tramos demasiado bajos para colocar estribos con el espesor de losa indicado.";
            // True only when no rule set an error.
            return error == null;
        }

        #region Construcción

        /// <summary>Construye el plan a colocar. <paramref name="lengthMm"/>/<paramref name="heightMm"/>
        /// permiten que cada muro de la selección use sus propias dimensiones, vanos y niveles; sin
        /// ellos se usa el muro cargado.</summary>
        public ConcreteWallRebarPlan BuildPlan(double? lengthMm = null, double? heightMm = null,
            IReadOnlyList<WallOpening>? openings = null, IReadOnlyList<LevelMark>? levels = null)
        {
            // Omitted arguments fall back to the loaded wall's length, height, openings and
            // levels, so a call without arguments plans the wall shown in the preview.
            double length = lengthMm ?? WallLength;
            double height = heightMm ?? WallHeight;
            openings ??= _openings;
            levels ??= _levels;

            // Values shared by every boundary stirrup and tie: stirrup type and diameter,
            // longitudinal bar diameter, hook angle and hook length.
            var plan = new ConcreteWallRebarPlan
            {
                StirrupBarTypeId = SelectedStirrupType.TypeId,
                StirrupDiameterMm = StirrupDiameter,
                BoundaryBarDiameterMm = LongitudinalDiameter,
                HookAngle = HookAngle,
                HookLengthMm = HookLength
            };

            // false stands for the start element at x = 0 and true for the end element; an enabled
            // boundary with length 0 is left out. Each flag is later passed as atEnd.
            var sides = new List<bool>();
            if (HasStartBoundary && BoundaryLength > 0) sides.Add(false);
            if (HasEndBoundary && BoundaryLength > 0) sides.Add(true);

            // Openings do not cut the boundary bars, they only add notes. With length 4000 and a
            // 400 mm boundary, an opening whose X1 is 3700 passes 3600 and triggers the
            // end-element note.
            foreach (var opening in openings)
            {
                if (sides.Contains(false) && opening.X0 < BoundaryLength)
                    plan.Notes.Add($"Un vano invade el elemento de borde inicial (x = {FormatLengthWithUnit(opening.X0)}); su armado no se interrumpe, revísalo.");
                if (sides.Contains(true) && opening.X1 > length - BoundaryLength)
                    plan.Notes.Add($"Un vano invade el elemento de borde final (x = {FormatLengthWithUnit(opening.X1)}); su armado no se interrumpe, revísalo.");
            }

            // Story spans and their runs are computed once and shared by both boundary elements
            // and all their stirrups and ties.
            var stories = BuildStories(levels);
            foreach (bool atEnd in sides) AddBoundaryElement(plan, atEnd, length, height, stories);
            AddWebVerticals(plan, length, height, openings);
            AddWebHorizontals(plan, length, height, openings, levels);
            // WebTiesActive requires both WebTiesEnabled and two curtains.
            if (WebTiesActive) AddWebTies(plan, length, height, openings, levels);
            return plan;
        }

        private List<StorySpan> BuildStories(IReadOnlyList<LevelMark> levels)
        {
            // Levels are sorted by model elevation and the story spans are measured from the
            // lowest one. With fewer than 2 levels there are no stories, so boundary stirrups and
            // ties get no runs.
            var ordered = levels.OrderBy(l => l.ModelElevation).ToList();
            var stories = new List<StorySpan>();
            if (ordered.Count < 2) return stories;

            double baseZ = ordered[0].ModelElevation;
            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                // Example: levels at 100, 3100 and 6100 give spans 0–3000 and 3000–6000, each
                // named after its lower level and filled with the runs computed from its height.
                var span = new StorySpan(ordered[i].Name,
                    ordered[i].ModelElevation - baseZ, ordered[i + 1].ModelElevation - baseZ);
                span.Runs.AddRange(GetStirrupRuns(span.HeightMm));
                stories.Add(span);
            }

            return stories;
        }

        private void AddBoundaryElement(ConcreteWallRebarPlan plan, bool atEnd, double length, double height, List<StorySpan> stories)
        {
            // Section points are centred on the boundary element. For the end element, X is
            // mirrored from the wall's far end so that the section's outer side faces the wall
            // end.
            Point toWall(Point p) => SectionToWall(p, atEnd, length, BoundaryLength, Thickness);
            string side = atEnd ? "final" : "inicial";
            // Bars go below the base by BottomExtension when it is positive, and otherwise stop at
            // the cover. Example: height 6000 and cover 25 with no extensions give 25 to 5975;
            // with a 600 mm top extension the top becomes 6600.
            double bottom = BottomExtension > 0 ? -BottomExtension : Cover;
            double top = TopExtension > 0 ? height + TopExtension : height - Cover;
            var bars = GetBarPositions();
            for (int i = 0; i < bars.Count; i++)
            {
                var p = toWall(bars[i]);
                // One set per longitudinal bar, named by its 1-based index in perimeter order.
                plan.BarSets.Add(new ConcreteWallBarSet($"Borde {side} · barra {i + 1}", SelectedBarType.TypeId,
                    new[] { new System.Windows.Media.Media3D.Point3D(p.X, p.Y, bottom), new System.Windows.Media.Media3D.Point3D(p.X, p.Y, top) },
                    new System.Windows.Media.Media3D.Vector3D(1, 0, 0), 1, 0));
            }

            // Closed outlines to place as stirrups: the perimeter stirrup first, then the interior
            // closed stirrups in drawing order.
            var zones = new List<(string Kind, List<Point> Outline)>();
            var perimeter = GetPerimeterStirrup();
            // GetPerimeterStirrup returns an empty list when cover and stirrup do not fit the
            // section, so the perimeter stirrup is then left out.
            if (perimeter.Count == 4) zones.Add(("estribo perimetral", perimeter));

            int number = 0;
            // Ties become tie sets. Closed stirrups are numbered only among those that give at
            // least 3 outline points.
            foreach (var shape in InteriorStirrups)
            {
                var outline = GetStirrupOutline(shape, bars);
                if (shape.IsTie)
                {
                    // GetStirrupOutline returns an empty outline when a bar index is out of range,
                    // so such ties are skipped.
                    if (outline.Count != 2) continue;
                    var tie = new ConcreteWallTieSet(
                        $"Borde {side} · grapa barras {shape.BarIndices[0] + 1}-{shape.BarIndices[1] + 1}",
                        SelectedStirrupType.TypeId, toWall(outline[0]), toWall(outline[1]),
                        toWall(bars[shape.BarIndices[0]]), toWall(bars[shape.BarIndices[1]]),
                        LongitudinalDiameter / 2 + StirrupDiameter / 2);
                    AddStoryRuns(tie.Runs, stories);
                    plan.Ties.Add(tie);
                    continue;
                }

                // An outline with fewer than 3 points cannot form a closed stirrup.
                if (outline.Count < 3) continue;
                number++;
                zones.Add(($"{(shape.IsFree ? "estribo dibujado" : "estribo interior")} {number}", outline));
            }

            foreach (var zone in zones)
            {
                var stirrup = new ConcreteWallStirrupSet("Borde " + side + " · " + zone.Kind,
                    StartAtHookCorner(zone.Outline).Select(toWall));
                AddStoryRuns(stirrup.Runs, stories);
                plan.Stirrups.Add(stirrup);
            }
        }

        /// <summary>Tramos de estribos de cada tramo, en las coordenadas del muro.</summary>
        private static void AddStoryRuns(List<ConcreteWallZRun> target, List<StorySpan> stories)
        {
            // Run starts are relative to their story; adding the story base measures them from the
            // wall base. A story based at 3000 with a run starting at 50 gives 3050.
            foreach (var story in stories)
            {
                foreach (var run in story.Runs)
                    target.Add(new ConcreteWallZRun($"{story.Name} ({run.Zone.ToLowerInvariant()})",
                        story.BaseElevationMm + run.Start, run.Count, run.Spacing));
            }
        }

        #endregion

        #region Construcción del alma

        private void AddWebVerticals(ConcreteWallRebarPlan plan, double length, double height, IReadOnlyList<WallOpening> openings)
        {
            // An empty list means the boundary elements leave no web between them, or the spacing
            // or length is not positive.
            var xs = GetWebVerticalXs(length);
            if (xs.Count == 0)
            {
                plan.Notes.Add("No queda alma entre los elementos de borde: no se colocaron verticales de alma.");
                return;
            }

            // Same end rule as the boundary bars, but using the web extensions.
            double bottom = WebBottomExtension > 0 ? -WebBottomExtension : Cover;
            double top = WebTopExtension > 0 ? height + WebTopExtension : height - Cover;

            // Tramos libres de cada vertical, descontados los vanos.
            var segmentsByX = xs.Select(x => Subtract(bottom, top, openings
                .Where(o => x > o.X0 - Cover && x < o.X1 + Cover)
                .Select(o => Tuple.Create(o.Z0 - Cover, o.Z1 + Cover)))).ToList();

            // Each curtain gets the same X positions and free spans, at its own layer Y; a single
            // curtain uses the wall's centre line.
            for (int face = 0; face < CurtainCount; face++)
            {
                double y = GetVerticalLayerY(face);
                string curtain = CurtainCount == 1 ? "malla" : (face == 0 ? "cara 1" : "cara 2");
                // Each group becomes one set per free span: Count bars spaced Spacing along X,
                // starting at group.Start.
                foreach (var group in GroupConsecutive(xs, segmentsByX))
                {
                    foreach (var span in group.Segments)
                    {
                        plan.BarSets.Add(new ConcreteWallBarSet($"Verticales de alma ({curtain}) x = {FormatLength(group.Start)}",
                            SelectedVerticalType.TypeId, new[]
                            {
                                new System.Windows.Media.Media3D.Point3D(group.Start, y, span.Item1),
                                new System.Windows.Media.Media3D.Point3D(group.Start, y, span.Item2)
                            }, new System.Windows.Media.Media3D.Vector3D(1, 0, 0), group.Count, group.Spacing));
                    }
                }
            }
        }

        private void AddWebHorizontals(ConcreteWallRebarPlan plan, double length, double height,
            IReadOnlyList<WallOpening> openings, IReadOnlyList<LevelMark> levels)
        {
            var zs = GetHorizontalZs(height, levels);
            double x0 = HorizontalStartX, x1 = HorizontalEndX(length);
            // Nothing is placed when there are no heights or the run between the two covers is
            // shorter than 100 mm.
            if (zs.Count == 0 || x1 - x0 < MinSegmentMm) return;

            // Openings are widened by the cover in both directions. Example: an opening spanning X
            // 1000–2000 and Z 0–2100, with 25 mm cover, cuts the horizontal at z = 1000 over
            // 975–2025.
            var segmentsByZ = zs.Select(z => Subtract(x0, x1, openings
                .Where(o => z > o.Z0 - Cover && z < o.Z1 + Cover)
                .Select(o => Tuple.Create(o.X0 - Cover, o.X1 + Cover)))).ToList();

            // The note appears only when legs were requested with two curtains but
            // EffectiveLegLength dropped them to 0.
            double leg = EffectiveLegLength;
            if (HorizontalLegs && IsDoubleCurtain && leg <= 0)
                plan.Notes.Add("Las patas de las barras horizontales no caben en el espesor del muro: se colocaron rectas.");

            for (int face = 0; face < CurtainCount; face++)
            {
                double y = GetHorizontalLayerY(face);
                // Face 0 lies near Y = 0, so its legs point toward +Y; face 1 legs point toward
                // −Y, both into the wall.
                double tip = face == 0 ? y + leg : y - leg;
                string curtain = CurtainCount == 1 ? "malla" : (face == 0 ? "cara 1" : "cara 2");
                foreach (var group in GroupConsecutive(zs, segmentsByZ))
                {
                    foreach (var span in group.Segments)
                    {
                        double s = group.Start;
                        var points = new List<System.Windows.Media.Media3D.Point3D>();
                        // Legs are drawn only at span ends within 0.5 mm of the wall-end limits x0
                        // or x1; ends cut by an opening stay straight.
                        bool leftEnd = leg > 0 && Math.Abs(span.Item1 - x0) < 0.5;
                        bool rightEnd = leg > 0 && Math.Abs(span.Item2 - x1) < 0.5;
                        if (leftEnd) points.Add(new System.Windows.Media.Media3D.Point3D(span.Item1, tip, s));
                        points.Add(new System.Windows.Media.Media3D.Point3D(span.Item1, y, s));
                        points.Add(new System.Windows.Media.Media3D.Point3D(span.Item2, y, s));
                        if (rightEnd) points.Add(new System.Windows.Media.Media3D.Point3D(span.Item2, tip, s));

                        // The distribution vector is along Z, because each group repeats the bar
                        // at different heights.
                        plan.BarSets.Add(new ConcreteWallBarSet($"Horizontales ({curtain}) z = {FormatLength(s)}",
                            SelectedHorizontalType.TypeId, points,
                            new System.Windows.Media.Media3D.Vector3D(0, 0, 1), group.Count, group.Spacing));
                    }
                }
            }
        }

        private void AddWebTies(ConcreteWallRebarPlan plan, double length, double height,
            IReadOnlyList<WallOpening> openings, IReadOnlyList<LevelMark> levels)
        {
            // Ties use the same vertical X and horizontal Z positions as the bars, so each tie
            // sits at a real crossing.
            var xs = GetWebVerticalXs(length);
            var hs = GetHorizontalZs(height, levels);
            if (xs.Count == 0 || hs.Count == 0) return;

            // Every stepH-th horizontal is used, starting from the first: with 10 horizontals and
            // a step of 2 these are indices 0, 2, 4, 6 and 8. Each height is raised by WebTieZ so
            // the tie rests on the bar.
            int stepH = Math.Max(1, WebTieEveryHorizontal);
            var tieZs = new List<double>();
            for (int i = 0; i < hs.Count; i += stepH) tieZs.Add(WebTieZ(hs[i]));

            foreach (int i in GetWebTieColumns(xs.Count))
            {
                double x = xs[i];
                GetWebTieGeometry(x, length, out var start, out var end, out var barStart, out var barEnd);
                var set = new ConcreteWallTieSet($"Grapa de alma x = {FormatLength(x)}",
                    SelectedWebTieType.TypeId, start, end, barStart, barEnd, WebTieWrapRadius);

                // For this column, tie heights inside an opening widened by the cover are dropped.
                var free = tieZs.Where(z => !openings.Any(o =>
                    x > o.X0 - Cover && x < o.X1 + Cover && z > o.Z0 - Cover && z < o.Z1 + Cover)).ToList();
                // Splits the free heights into evenly spaced runs within a 0.5 mm tolerance.
                // Example: 100, 300, 500, 900 gives a run at 100 with 3 ties at 200, then a run at
                // 900 with 1 tie and spacing 0.
                for (int i2 = 0; i2 < free.Count;)
                {
                    int count = 1;
                    double spacing = i2 + 1 < free.Count ? free[i2 + 1] - free[i2] : 0;
                    while (i2 + count < free.Count && Math.Abs(free[i2 + count] - free[i2 + count - 1] - spacing) < 0.5)
                        count++;
                    set.Runs.Add(new ConcreteWallZRun($"z = {FormatLength(free[i2])}", free[i2], count,
                        count > 1 ? spacing : 0));
                    i2 += count;
                }

                // A column whose heights all fall inside openings gets no tie set.
                if (set.Runs.Count > 0) plan.Ties.Add(set);
            }
        }

        /// <summary>Agrupa posiciones consecutivas con los mismos tramos libres y separación
        /// uniforme, para colocarlas como un solo conjunto; se omiten las que no tienen tramos.</summary>
        private static IEnumerable<(double Start, int Count, double Spacing, List<Tuple<double, double>> Segments)>
            GroupConsecutive(List<double> positions, List<List<Tuple<double, double>>> segments)
        {
            // The spacing of a group is its first gap. A group grows while the next position has
            // the same free spans and the same gap within 0.5 mm.
            int i = 0;
            while (i < positions.Count)
            {
                int count = 1;
                double spacing = i + 1 < positions.Count ? positions[i + 1] - positions[i] : 0;
                while (i + count < positions.Count
                    && SameSegments(segments[i], segments[i + count])
                    && Math.Abs(positions[i + count] - positions[i + count - 1] - spacing) < 0.5)
                    count++;

                // Positions with no free spans are consumed as a group but not returned. A
                // one-position group reports spacing 0.
                if (segments[i].Count > 0) yield return (positions[i], count, count > 1 ? spacing : 0, segments[i]);
                i += count;
            }
        }

        /// <summary>
        /// Lists of different lengths never match; otherwise each pair of span ends must agree
        /// within 0.5 mm.
        /// </summary>
        private static bool SameSegments(List<Tuple<double, double>> a, List<Tuple<double, double>> b)
            => a.Count == b.Count && a.Zip(b, (p, q) => Math.Abs(p.Item1 - q.Item1) < 0.5 && Math.Abs(p.Item2 - q.Item2) < 0.5).All(ok => ok);

        /// <summary>Tramos libres que quedan de restar los vanos a un rango; se descartan los cortos.</summary>
        private static List<Tuple<double, double>> Subtract(double from, double to, IEnumerable<Tuple<double, double>> holes)
        {
            // Holes are applied in order of their start, and each hole splits every span it
            // overlaps. A hole that only touches a span's edge leaves the span whole.
            var spans = new List<Tuple<double, double>> { Tuple.Create(from, to) };
            foreach (var hole in holes.OrderBy(h => h.Item1))
            {
                var next = new List<Tuple<double, double>>();
                foreach (var span in spans)
                {
                    if (hole.Item2 <= span.Item1 || hole.Item1 >= span.Item2) next.Add(span);
                    else
                    {
                        if (hole.Item1 > span.Item1) next.Add(Tuple.Create(span.Item1, hole.Item1));
                        if (hole.Item2 < span.Item2) next.Add(Tuple.Create(hole.Item2, span.Item2));
                    }
                }

                spans = next;
            }

            // Example: range 25–5975 with hole 60–2000 leaves 25–60 and 2000–5975. The 35 mm piece
            // is shorter than MinSegmentMm and is dropped.
            return spans.Where(s => s.Item2 - s.Item1 >= MinSegmentMm).ToList();
        }

        /// <summary>Reordena el contorno de un estribo cerrado para que empiece en la esquina
        /// superior izquierda (mayor Y − X); el recorrido no cambia.</summary>
        private static List<Point> StartAtHookCorner(IReadOnlyList<Point> vertices)
        {
            // On ties the first vertex wins. Example: for (−100,−50), (100,−50), (100,50),
            // (−100,50), the Y − X values are 50, −150, −50 and 150, so vertex 3 becomes the
            // start.
            int corner = 0;
            for (int i = 1; i < vertices.Count; i++)
                if (vertices[i].Y - vertices[i].X > vertices[corner].Y - vertices[corner].X) corner = i;

            var rotated = new List<Point>(vertices.Count);
            // Only the starting point changes; the vertex order and direction stay as drawn.
            for (int i = 0; i < vertices.Count; i++) rotated.Add(vertices[(corner + i) % vertices.Count]);
            return rotated;
        }

        #endregion

        #region Resumen

        public string BuildSummary()
        {
            var sb = new System.Text.StringBuilder();
            // When several walls are selected, only the first name is listed, with the number of
            // other walls.
            sb.AppendLine("Muro: " + WallName + (WallCount > 1 ? $" (+{WallCount - 1} muros del mismo espesor)" : string.Empty));
            sb.AppendLine($"Dimensiones (largo × espesor × altura): {WallSizeText}");
            sb.AppendLine($"Recubrimiento: {FormatLengthWithUnit(Cover)}");
            if (HasAnyBoundary)
            {
                string ends = HasStartBoundary && HasEndBoundary ? "ambos extremos"
                    : HasStartBoundary ? "extremo inicial" : "extremo final";
                sb.AppendLine($"Elementos de borde ({ends}): {BoundarySectionText}, {TotalBars} × "
                              + $"{DescribeBar(SelectedBarType)} ({BarsAlongX} a lo largo, {BarsAlongY} en el espesor)");
                sb.AppendLine($"Estribos de borde: {DescribeBar(SelectedStirrupType)}, {SelectedCriterion?.Name}");
                sb.AppendLine(AppliedZoneText);
                sb.AppendLine($"Ganchos: {SelectedHookType?.Name}, a = {FormatLengthWithUnit(HookLength)}");
                // Closed stirrups, the freehand ones among them, and ties are counted separately
                // from the same collection.
                sb.AppendLine($"Estribos interiores: {InteriorStirrups.Count(s => !s.IsTie)} " +
                              $"({InteriorStirrups.Count(s => s.IsFree)} dibujados a mano); " +
                              $"grapas: {InteriorStirrups.Count(s => s.IsTie)}");
            }
            else
            {
                sb.AppendLine("Sin elementos de borde.");
            }

            sb.AppendLine($"Alma: {(IsDoubleCurtain ? "doble malla" : "malla simple")}; verticales {DescribeBar(SelectedVerticalType)} " +
                          $"@ {FormatLengthWithUnit(VerticalSpacing)}; horizontales {DescribeBar(SelectedHorizontalType)} " +
                          DescribeWebDistribution(HorizontalZoned, HorizontalConfinedLength, HorizontalConfinedSpacing, HorizontalSpacing,
                              "en pie y cabeza de cada tramo") +
                          (EffectiveLegLength > 0 ? " con patas de " + FormatLengthWithUnit(EffectiveLegLength) : string.Empty));
            // Web ties are listed only when active, which requires two curtains.
            if (WebTiesActive)
                sb.AppendLine($"Grapas de alma: {DescribeBar(SelectedWebTieType)} cada {WebTieEveryVertical} " +
                              $"verticales × {WebTieEveryHorizontal} horizontales");
            sb.AppendLine(BarEndsSummary);
            // Materials are listed only when one of the bar ends uses the ACI calculation, the
            // only case that uses f'c and fy.
            if (UsesAci) sb.AppendLine($"Materiales: f'c = {ConcreteStrengthText} {StressSymbol}, fy = {SteelYieldText} {StressSymbol}");
            // Stories come from StoryRows of the loaded wall, not from levels passed to BuildPlan
            // for other walls.
            sb.Append($"Tramos: {string.Join(", ", StoryRows.Select(r => r.Name + " (" + r.HeightText + ")"))}");
            return sb.ToString();
        }

        #endregion
    }
}
