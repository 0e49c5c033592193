/*
 * Splits bar runs into lapped pieces, works out lap lengths, builds the Spanish summary text for
 * each bar layout and checks the whole slab schedule before bars are placed. SplitPreferred tries
 * to put each lap at a preferred position. When that fails it falls back to Balanced, which cuts
 * the run into equal lapped pieces, and every resulting piece is then tagged with its index and
 * counts. Validate runs the input checks in a fixed order, then checks each placed bar's reference
 * layout for clear and maximum spacing, and ends with the minimum steel per direction through
 * MinAreaProvided and MaxSpacingFor. DescribeResult and DevelopmentText build display strings from
 * the same reference layouts and LapLengthFor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ArmadoEstructural2025.Placement;
using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// ViewModel of the floor-slab rebar: bottom and top mats in each direction, lap
    /// lengths, the description of each bar layout and the checks run before the bars
    /// are placed.
    /// </summary>
    public partial class FloorSlabRebarViewModel : ObservableObject
    {
        // Splits a bar run into pieces no longer than the maximum bar length, placing the
        // laps at the preferred positions when possible and otherwise balancing the pieces.
        private static List<FloorPiece> SplitPreferred(double start, double end,
            double startLeg, double endLeg, double maxLength, double lap,
            IList<double> preferred, int group, int groupTotal)
        {
            // Bar length of the whole run, both end legs included; it is compared with maxLength
            // plus 0.5 so that rounding alone does not force a split.
            double total = end - start + startLeg + endLeg;
            List<FloorPiece> result = null;
            // One piece is kept when the run fits, when lap is zero or negative, or when maxLength
            // minus lap is under 100; in the last two cases the run is left unsplit even if it is
            // too long.
            if (total <= maxLength + 0.5 || maxLength - lap < 100.0 || lap <= 0.0)
            {
                result = new List<FloorPiece> { new FloorPiece { Start = start, End = end, StartLeg = startLeg, EndLeg = endLeg } };
            }
            else if (preferred != null && preferred.Count > 0)
            {
                // Greedy walk: each step ends the current piece as far along as the limits allow,
                // at a preferred position, and starts the next piece one lap earlier.
                var pieces = new List<FloorPiece>();
                double cur = start;
                double curLeg = startLeg;
                bool ok = false;
                // The guard caps the walk at 1000 steps; running out leaves ok false, so the whole
                // run goes to Balanced.
                for (int guard = 0; guard < 1000; guard++)
                {
                    // Remaining bar from cur to end, with the current start leg (only the first
                    // piece keeps one) and the end leg.
                    if (end - cur + curLeg + endLeg <= maxLength + 0.5)
                    {
                        pieces.Add(new FloorPiece { Start = cur, End = end, StartLeg = curLeg, EndLeg = endLeg });
                        ok = true;
                        break;
                    }
                    // NaN marks that no acceptable candidate has been found yet.
                    double best = double.NaN;
                    foreach (double candidate in preferred)
                    {
                        // The candidate is the centre of the lap; centre holds the end the current
                        // piece would have, half a lap past it.
                        double centre = candidate + lap * 0.5;
                        // Lap start must lie more than one lap past cur, so the piece ends more
                        // than two laps after its start.
                        if (candidate - lap * 0.5 <= cur + lap) { continue; }
                        // The piece end must stay more than one lap short of end, so the next
                        // piece, starting half a lap before the candidate, is longer than two
                        // laps.
                        if (centre >= end - lap) { continue; }
                        // The piece, with its start leg, must not exceed maxLength.
                        if (centre - cur + curLeg > maxLength + 0.5) { continue; }
                        // The farthest valid candidate wins whatever the order of preferred,
                        // making each piece as long as allowed.
                        if (double.IsNaN(best) || candidate > best) { best = candidate; }
                    }
                    // No candidate fits: the walk stops with ok false, the pieces collected so far
                    // are dropped and Balanced splits the run.
                    if (double.IsNaN(best)) { break; }
                    // Example: run 0–20000, no legs, maxLength 12000, lap 600, preferred 5000,
                    // 10000, 15000; 15000 fails the length check and 10000 wins, giving piece
                    // 0–10300; the walk resumes at 9700, where 9700–20000 (10300) fits.
                    pieces.Add(new FloorPiece { Start = cur, End = best + lap * 0.5, StartLeg = curLeg, EndLeg = 0.0 });
                    // The next piece starts half a lap before the candidate, so consecutive pieces
                    // overlap by exactly lap; interior ends get no legs.
                    cur = best - lap * 0.5;
                    curLeg = 0.0;
                }
                // The preferred split is used only when the walk reached end.
                if (ok) { result = pieces; }
            }
            if (result == null)
            {
                // Reached when no preferred positions were given or the preferred walk failed.
                result = Balanced(start, end, startLeg, endLeg, maxLength, lap);
            }
            // Tag each piece: its index and the piece count within the run, and its group.
            for (int i = 0; i < result.Count; i++)
            {
                // Each element is read, tagged and stored back, so the tags take effect whether
                // FloorPiece is a class or a struct.
                FloorPiece tagged = result[i];
                tagged.Index = i;
                tagged.Total = result.Count;
                tagged.Group = group;
                tagged.GroupTotal = groupTotal;
                result[i] = tagged;
            }
            return result;
        }

        /// <summary>
        /// Cuts a run into count pieces of equal bar length, legs included, each overlapping the
        /// next by lap; it returns a single piece under the same conditions as SplitPreferred.
        /// </summary>
        private static List<FloorPiece> Balanced(double start, double end, double startLeg, double endLeg,
            double maxLength, double lap)
        {
            double total = end - start + startLeg + endLeg;
            if (total <= maxLength + 0.5 || maxLength - lap < 100.0 || lap <= 0.0)
            {
                return new List<FloorPiece> { new FloorPiece { Start = start, End = end, StartLeg = startLeg, EndLeg = endLeg } };
            }
            // n pieces cover total plus (n−1) laps, so n must be at least (total − lap)/(maxLength
            // − lap). The minimum of 2 applies because the run is already known to be too long,
            // and the 1e-9 keeps an exact integer quotient from rounding up through floating-point
            // error.
            int count = Math.Max(2, (int)Math.Ceiling(((total - lap) / (maxLength - lap)) - 1e-9));
            count = Math.Min(count, 1000);
            // Equal piece length so that n pieces minus n−1 laps add up to total. Example: total
            // 20000, lap 600, maxLength 12000 gives 19400/11400 = 1.70, so 2 pieces of
            // (20000+600)/2 = 10300: 0–10300 and 9700–20000.
            double length = (total + (count - 1) * lap) / count;
            var result = new List<FloorPiece>(count);
            double a = start;
            for (int i = 0; i < count; i++)
            {
                double leg = i == 0 ? startLeg : 0.0;
                double lb = i == count - 1 ? endLeg : 0.0;
                // The first piece subtracts its start leg so that leg plus straight part equal
                // length; the last piece is pinned to end and carries the end leg.
                double b = i == count - 1 ? end : a + length - leg;
                result.Add(new FloorPiece { Start = a, End = b, StartLeg = leg, EndLeg = lb });
                // The next piece starts one lap before this one ends.
                a = b - lap;
            }
            return result;
        }

        // ACI 318 §25.5.2: a lap splice joins one bar end to the start of the next.
        public double LapLengthFor(double db)
        {
            // Diameters mode scales with db, Length mode returns the same LapLength for every
            // diameter, and any other mode computes the lap.
            switch (LapMode.Mode)
            {
                case FloorLapMode.Diameters:
                    return LapDiameters * db;
                case FloorLapMode.Length:
                    return LapLength;
                default:
                    // Non-positive inputs give 0 without calling the calculator; a 0 lap makes
                    // SplitPreferred and Balanced leave runs unsplit.
                    if (db <= 0.0 || ConcreteStrength <= 0.0 || SteelYield <= 0.0) { return 0.0; }
                    // Tension lap per ACI 318, controlled by the least cover.
                    double c = Math.Min(Math.Min(BottomCover, TopCover), SideCover);
                    // The returned Length is used as the lap; the flag tells the calculator that
                    // the selected unit is inches.
                    return DevelopmentLengthCalculator.Compute(
                        BarEndMode.AciLapTension, db, ConcreteStrength, SteelYield, c,
                        ClearSpacingFor(db), 0.0,
                        SelectedUnit == LengthUnitOption.Inches).Length;
            }
        }

        /// <summary>
        /// Sum of the straight segment lengths between consecutive points; fewer than two points
        /// give 0.
        /// </summary>
        private static double PolylineLength(IList<SlabPoint> points)
        {
            double total = 0.0;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double dx = points[i + 1].X - points[i].X;
                double dy = points[i + 1].Y - points[i].Y;
                total += Math.Sqrt(dx * dx + dy * dy);
            }
            return total;
        }

        /// <summary>
        /// Spanish label for the bottom or top mat, used in messages.
        /// </summary>
        internal static string MatName(FloorMatConfig mat)
        {
            return mat.Mat == FootingMat.Bottom ? "Parrilla inferior" : "Parrilla superior";
        }

        private FloorMatConfig MatOf(FloorBarConfig config)
        {
            // Resolves which mat a bar belongs to from its Mat value.
            return config.Mat == FootingMat.Bottom ? BottomMat : TopMat;
        }

        internal string DescribeResult(FloorBarConfig config)
        {
            // Empty text until both mats exist.
            if (BottomMat == null || TopMat == null) { return string.Empty; }
            // Checked before IsPlaced, so a direction covered by bent-up bottom bars shows this
            // text rather than the no-bars one.
            if (config.IsCoveredByBentUp)
            {
                return "Sin barras propias: las camellas de la parrilla inferior suben sobre cada apoyo y dan"
                    + " aquí el acero negativo (método tradicional).";
            }
            if (!config.IsPlaced) { return "Sin barras en esta dirección."; }

            FloorLayerLayout layout = ReferenceLayout(config);
            if (layout == null || !layout.Fits) { return "No cabe en la losa de referencia (ver avisos)."; }

            // Spacing is shown only when there is more than one bar position; a single position is
            // described as centred.
            string spacing = layout.PositionCount > 1
                ? " @ " + FormatLengthWithUnit(layout.SpacingMm)
                : " (centrada)";
            if (layout.BetweenBentUp) { spacing += " entre camellas"; }
            string leg = layout.LegMm > 0.0 ? "patas de " + FormatLengthWithUnit(layout.LegMm) : "sin patas";
            string splices = layout.SplicedBars > 0
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0} empalmadas (solape {1})", layout.SplicedBars, FormatLengthWithUnit(layout.LapMm))
                : "sin empalmes";
            switch (layout.Mode)
            {
                case FloorTopMode.SupportBars:
                    // A NaN minimum means the support bars run to the edges; minimum and maximum
                    // less than 1 apart show one value, otherwise a range where only the second
                    // value carries the unit.
                    string ext = double.IsNaN(layout.MinExtensionMm) ? "hasta los bordes"
                        : Math.Abs(layout.MaxExtensionMm - layout.MinExtensionMm) < 1.0
                            ? "ext. " + FormatLengthWithUnit(layout.MinExtensionMm)
                            : "ext. " + FormatLength(layout.MinExtensionMm) + "–" + FormatLengthWithUnit(layout.MaxExtensionMm);
                    // Environment.NewLine splits the summary in two: line count, spacing and
                    // extents first, then set, piece and splice counts.
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0} líneas{1} · {2} · {3}{4}{5} conjunto(s) · {6} bastones · {7}",
                        layout.PositionsWithBars, spacing, ext, leg, Environment.NewLine,
                        layout.SetCount, layout.PieceCount, splices);
                case FloorTopMode.Distribution:
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0} barras{1} bajo los bastones ({2} zona(s)) · {3}{4}{5} conjunto(s) · {6} piezas · {7}",
                        layout.PositionsWithBars, spacing, layout.ZoneCount, leg, Environment.NewLine,
                        layout.SetCount, layout.PieceCount, splices);
                default:
                    // Default mode with bent-up lines: the text names alternating bent-up bars at
                    // BendAngle degrees, with the bend foot distance from the axis formatted like
                    // the support-bar extension.
                    if (layout.BentUpLines > 0)
                    {
                        string bend = double.IsNaN(layout.MinBendFromAxisMm) ? string.Empty
                            : Math.Abs(layout.MaxBendFromAxisMm - layout.MinBendFromAxisMm) < 1.0
                                ? " · pie del doblez a " + FormatLengthWithUnit(layout.MinBendFromAxisMm) + " del eje"
                                : string.Format(CultureInfo.InvariantCulture, " · pie del doblez a {0}–{1} del eje",
                                    FormatLength(layout.MinBendFromAxisMm), FormatLengthWithUnit(layout.MaxBendFromAxisMm));
                        return string.Format(CultureInfo.InvariantCulture,
                            "{0} líneas{1}: camellas a {2:0}° alternas (1 de cada 2 sube "
                                + "en cada apoyo){3}{4}{5} conjunto(s) · {6} camellas · {7}",
                            layout.PositionsWithBars, spacing, BendAngle.Degrees, bend, Environment.NewLine,
                            layout.SetCount, layout.PieceCount, splices);
                    }
                    // Default mode without bent-up lines: plain straight bars.
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0} barras{1} · {2}{3}{4} conjunto(s) · {5} piezas · {6}",
                        layout.PositionsWithBars, spacing, leg, Environment.NewLine,
                        layout.SetCount, layout.PieceCount, splices);
            }
        }

        /// <summary>
        /// Development and lap lengths for every placed bar diameter.
        /// </summary>
        public string DevelopmentText
        {
            get
            {
                if (BottomMat == null) { return string.Empty; }
                // One line per distinct placed diameter, in ascending order; development length is
                // always taken for the bottom mat, and this format call passes no culture, so it
                // follows the current culture.
                var lines = PlacedConfigs.Select(c => c.Diameter).Distinct().OrderBy(d => d)
                    .Select(d => string.Format(
                        "Ø{0:0.#}: ℓd = {1} · empalme = {2}", d,
                        FormatLengthWithUnit(DevelopmentFor(d, FootingMat.Bottom)),
                        FormatLengthWithUnit(LapLengthFor(d))));
                return string.Join(Environment.NewLine, lines);
            }
        }

        /// <summary>
        /// Validates the schedule. Returns false (and a message) when a check fails.
        /// </summary>
        public bool Validate(out string error)
        {
            // Checks run in a fixed order; the first failure sets error and returns false, so only
            // one message is reported at a time.
            error = null;
            var configs = PlacedConfigs.ToList();

            // The outline counts only if its cleaned ring keeps at least three points and both
            // plan dimensions are positive.
            if (_outline == null || SlabScan.CleanRing(_outline.Boundary).Count < 3
                || Length <= 0.0 || Width <= 0.0)
            {
                error = "No se pudo leer el contorno de la losa.";
                return false;
            }
            if (Thickness <= 0.0) { error = "No se pudo leer el espesor h de la losa."; return false; }
            if (BottomCover <= 0.0 || SideCover <= 0.0 || TopCover <= 0.0)
            { error = "Los recubrimientos deben ser mayores que 0."; return false; }
            // The opening cover matters only when bars are cut at openings and the slab has any.
            if (CutAtOpenings && HasOpenings && OpeningCover <= 0.0)
            { error = "El recubrimiento en el borde de los huecos debe ser mayor que 0."; return false; }
            if (ConcreteStrength <= 0.0 || SteelYield <= 0.0)
            { error = "f'c y fy deben ser mayores que 0."; return false; }
            if (InteriorFactor <= 0.0 || InteriorFactor > 1.0 || ExteriorFactor <= 0.0 || ExteriorFactor > 1.0)
            { error = "Las extensiones de los bastones deben estar entre 0 y 1 veces ℓn (habitual: 0,20 a 0,33)."; return false; }
            // Equality fails too. Example: covers 20 + 20 and diameters 12 + 12 + 10 + 10 need 84,
            // so an 84 slab is rejected.
            if (RequiredThickness() >= Thickness)
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "Los recubrimientos y los diámetros de las parrillas ({0}) "
                    + "no caben en el espesor de la losa ({1}).", FormatLengthWithUnit(RequiredThickness()), FormatLengthWithUnit(Thickness));
                return false;
            }
            if (configs.Any(c => c.Spacing <= 0.0))
            { error = "La separación debe ser mayor que 0."; return false; }
            if (configs.Any(c => c.IsManualLeg && c.ManualLeg <= 0.0))
            { error = "La longitud manual de la pata debe ser mayor que 0 (o elige «Sin pata»)."; return false; }
            // 1000 is the lower bound, shown in the selected unit.
            if (MaxBarLength < 1000.0)
            { error = "La longitud máxima de barra debe ser de al menos " + FormatLengthWithUnit(1000.0) + "."; return false; }
            // Only the two manual lap modes are checked here; the computed mode may give 0 through
            // LapLengthFor, which then passes the next check.
            if ((IsLapInDiameters && LapDiameters <= 0.0) || (IsLapLength && LapLength <= 0.0))
            { error = "La longitud de empalme debe ser mayor que 0."; return false; }
            // The maximum bar length must hold at least three lap lengths of every placed diameter.
            if (configs.Any(c => 3.0 * LapLengthFor(c.Diameter) > MaxBarLength))
            {
                // The message shows the largest lap among placed bars, which fails whenever any
                // lap does.
                error = string.Format(CultureInfo.InvariantCulture,
                    "La longitud máxima de barra ({0}) debe ser al menos 3 veces la "
                        + "longitud de empalme ({1}).", FormatLengthWithUnit(MaxBarLength),
                        FormatLengthWithUnit(configs.Max(c => LapLengthFor(c.Diameter))));
                return false;
            }
            // Top distribution bars need support bars in the other top direction, or bent-up
            // bottom bars in that direction.
            if (TopMat.Configs.Any(c => c.Mode == FloorTopMode.Distribution
                                        && TopMat.Other(c).Mode != FloorTopMode.SupportBars
                                        && !BottomMat.Get(TopMat.Other(c).Direction).IsBentUp))
            {
                error = "La «Repartición bajo los bastones» necesita bastones sobre apoyos o camellas en la otra dirección.";
                return false;
            }
            if (HasBentUp)
            {
                // Bend factors must lie in (0, 1], interior ones in (0, 0.5]; extension factors
                // are checked only for directions with ExtendX or ExtendY on.
                if (BendFactor <= 0.0 || BendFactor > 1.0
                    || BendInteriorFactor <= 0.0 || BendInteriorFactor > 0.5
                    || BendCantileverFactor <= 0.0 || BendCantileverFactor > 1.0)
                { error = "Los dobleces de las camellas deben estar entre 0 y 1 veces ℓ (interiores hasta 1/2; habitual: 1/5 extremos, 1/3 interiores, 1/4 junto a voladizos)."; return false; }
                if ((ExtendX && (ExtendFactorX <= 0.0 || ExtendFactorX > 1.0))
                    || (ExtendY && (ExtendFactorY <= 0.0 || ExtendFactorY > 1.0)))
                { error = "La prolongación de las camellas hacia la losa vecina debe estar entre 0 y 1 veces la longitud de la losa (habitual: 1/3)."; return false; }
            }
            if (HasCornerBars && (CornerFactor <= 0.0 || CornerFactor > 0.5))
            { error = "La zona de refuerzo de esquina debe estar entre 0 y 0,5 veces la luz (habitual: 0,20 = L/5)."; return false; }
            // A null BarType also fails, because the null-conditional comparison with true is
            // false.
            if ((!BarTypesFromModel) || configs.Any(c => c.BarType?.IsFromModel != true))
            {
                error = "El modelo no tiene tipos de barra (RebarBarType). "
                    + "Carga los tipos de barra en Revit antes de crear el armado.";
                return false;
            }

            // Per-bar checks on a reference layout of each bar.
            foreach (FloorBarConfig config in configs)
            {
                FloorLayerLayout layout = ReferenceLayout(config);
                string label = MatName(MatOf(config)) + " · " + config.ShortName;
                // SetCount 0 means nothing could be placed; support-bar layouts get their own
                // message because they depend on detected supports.
                if (layout == null || !layout.Fits || layout.SetCount == 0)
                {
                    error = (layout != null && layout.Mode == FloorTopMode.SupportBars)
                        ? label + ": no se pudo colocar ningún bastón (no hay apoyos en esa dirección). "
                            + "Activa «Bordes sin apoyo detectado como apoyos», usa «Malla continua» o elige «Sin barras»."
                        : label + ": las barras no caben en la losa con los recubrimientos indicados.";
                    return false;
                }
                // ACI 318 §25.2.1: clear spacing between parallel bars ≥ max(25 mm, db).
                double clear = Math.Max(MinClearSpacing, layout.DiameterMm);
                if (layout.PositionCount > 1 && layout.SpacingMm > 0.0
                    && layout.SpacingMm - layout.DiameterMm < clear - 0.01)
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "{0}: la separación libre entre barras ({1}) "
                            + "es menor que la mínima ({2} = máx(25 mm, db), ACI 318 §25.2.1).",
                        label, FormatLengthWithUnit(layout.SpacingMm - layout.DiameterMm), FormatLengthWithUnit(clear));
                    return false;
                }
                // Max spacing (ACI 318-19 §8.7.2.2): mín(2h, 450 mm) two-way, mín(3h, 450
                // mm) one-way for the main direction, mín(5h, 450 mm) bottom temperature bars.
                double maxSpacing = MaxSpacingFor(config, out string clause);
                // The effective spacing is compared, so bars lying between bent-ups are checked at
                // half the layout spacing; a single position is never checked, and 0.5 of
                // tolerance is allowed.
                double effective = EffectiveSpacing(layout);
                if (layout.PositionCount > 1 && effective > maxSpacing + 0.5)
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "{0}: la separación s = {1} supera la máxima {2} ({3}). Reduce la separación.",
                        label, FormatLengthWithUnit(effective), FormatLengthWithUnit(maxSpacing), clause);
                    return false;
                }
            }

            // Minimum reinforcement AsMIN = 0.0018·b·h per direction (ACI 318 §24.4.3.2).
            double minAsNedged = 1.8 * Thickness;
            // With b = 1000 per metre strip, 0.0018·b·h is 1.8·h per metre, e.g. h = 200 needs
            // 360; the primary and the secondary direction must each reach it, within 0.5.
            foreach (FloorBarRole role in new[] { FloorBarRole.Primary, FloorBarRole.Secondary })
            {
                double provided = MinAreaProvided(role, out string what, out string asClause);
                if (provided + 0.5 < minAsNedged)
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "As {0} = {1}/m es menor que el mínimo 0,0018·b·h = {2}/m "
                            + "({3}). Reduce la separación o aumenta el diámetro.",
                        what, FormatArea(provided), FormatArea(minAsNedged), asClause);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Effective spacing between consecutive lines of a layer. When the bars lie
        /// between the bent-up bars, the effective spacing is half of the layout spacing.
        /// </summary>
        private static double EffectiveSpacing(FloorLayerLayout layout)
        {
            return layout.BetweenBentUp ? layout.SpacingMm / 2.0 : layout.SpacingMm;
        }

        /// <summary>
        /// Steel per metre for one direction: normally the bottom bar alone; clause picks the code
        /// section quoted in the message.
        /// </summary>
        private double MinAreaProvided(FloorBarRole role, out string what, out string clause)
        {
            FloorBarConfig bottom = role == FloorBarRole.Primary ? BottomMat.Primary : BottomMat.Secondary;
            FloorBarConfig top = role == FloorBarRole.Primary ? TopMat.Primary : TopMat.Secondary;
            double largeArea = AreaPerMeter(bottom);
            what = "inferior " + bottom.ShortName;
            // One-way slabs: continuous top bars of the secondary direction count toward
            // the minimum steel.
            if (IsOneWay && role == FloorBarRole.Secondary
                && top.Mode == FloorTopMode.Continuous)
            {
                largeArea += AreaPerMeter(top);
                what = "inferior + superior " + bottom.ShortName;
            }
            // Two-way slabs use one clause for both roles; one-way slabs choose by role.
            clause = IsTwoWay ? "ACI 318-19 §8.6.1.1" :
                (role == FloorBarRole.Primary ? "ACI 318-19 §7.6.1.1" : "ACI 318-19 §24.4.3.2");
            return largeArea;
        }

        /// <summary>
        /// Minimum slab thickness reserved for the bars: both bottom bar diameters, the
        /// top layer diameters in each direction and the cover on both faces.
        /// </summary>
        private double RequiredThickness()
        {
            // Both top-layer diameters are added, each looked up by direction through
            // TopLayerDiameter, along with the two bottom diameters and both face covers.
            return BottomCover + TopCover
                + BottomMat.Primary.Diameter + BottomMat.Secondary.Diameter
                + TopLayerDiameter(FootingBarDirection.AlongX) + TopLayerDiameter(FootingBarDirection.AlongY);
        }

        /// <summary>
        /// Maximum spacing of one bar (ACI 318-19 §8.7.2.2): two-way slabs mín(2h, 450 mm), one-way
        /// main bars mín(3h, 450 mm) and bottom temperature bars mín(5h, 450 mm).
        /// </summary>
        private double MaxSpacingFor(FloorBarConfig config, out string clause)
        {
            // Anything not two-way is treated as one-way: primary bars get 3h and the rest 5h,
            // each capped by MaxSpacingAbsolute. Example: h = 150 gives 300, 450 or 750 before the
            // cap.
            double h = Thickness;
            if (IsTwoWay) { clause = "mín(2h, 450 mm), §8.7.2.2"; return Math.Min(2.0 * h, MaxSpacingAbsolute); }
            if (config.Role == FloorBarRole.Primary) { clause = "mín(3h, 450 mm), §7.7.2.3"; return Math.Min(3.0 * h, MaxSpacingAbsolute); }
            clause = "mín(5h, 450 mm), §24.4.3.3"; return Math.Min(5.0 * h, MaxSpacingAbsolute);
        }
    }
}
