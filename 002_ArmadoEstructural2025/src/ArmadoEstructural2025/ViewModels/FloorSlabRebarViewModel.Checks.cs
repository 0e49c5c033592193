/*
 * Builds the text shown in a floor slab's reinforcement summary: design checks, warnings, steel
 * ratios and steel quantities for the reference slab. Each property rebuilds its text from scratch
 * on every get. It reads the bottom and top mats, the per-configuration layouts returned by
 * ReferenceLayout, the span data from SpanInfo and the reference plan, and stores nothing between
 * calls. Lengths and areas are handled in millimetres and only converted to the selected unit when
 * formatted. Check lines begin with ✔ or ✘ from Mark, or with a bullet when they only inform, and
 * lines are joined with Environment.NewLine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

public partial class FloorSlabRebarViewModel : ObservableObject
{
    /// <summary>
    /// Runs the checks in a fixed order: minimum thickness and span ratio, spacing per placed
    /// configuration, minimum area per bar role, support-bar development, bent-up bar details,
    /// corner reinforcement for two-way slabs, and finally cover.
    /// </summary>
    public string ChecksText
    {
        get
        {
            // Both the thickness check and As,min depend on h, so a missing bottom mat or a
            // non-positive thickness yields an empty text.
            if (BottomMat is null || Thickness <= 0) return string.Empty;
            double fy = SteelYield;

            var lines = new List<string>();
            double h = Thickness;
            // Thickness factor for steel yield, with fy read as MPa as the text implies. For
            // example, fy = 420 gives 0.4 + 0.6 = 1.0, so no correction applies, and fy = 280
            // gives 0.8.
            double kFy = 0.4 + fy / 700.0;
            var primary = SpanInfo(PrimaryDirection);
            // primary holds the supports along the primary bar direction, and span holds those in
            // the perpendicular direction.
            var span = SpanInfo(OtherDirection(PrimaryDirection));

            if (IsOneWay)
            {
                if (primary.Spans.Count == 0)
                {
                    lines.Add("• Espesor mínimo (tabla 7.3.1.1): no se detectaron apoyos en la dirección principal; no se verifica.");
                }
                else
                {
                    double neededMm = 0;
                    string governing = string.Empty;
                    foreach (FloorSpan s in primary.Spans)
                    {
                        // Table divisor by end condition: cantilever 10, both ends continuous 28,
                        // one end continuous 24, otherwise 20. For example, a 4000 mm span with
                        // one continuous end and kFy = 1 needs 4000/24 = 166.7 mm.
                        double divisor = s.IsCantilever ? 10
                            : s.StartContinuous && s.EndContinuous ? 28
                            : s.StartContinuous || s.EndContinuous ? 24 : 20;
                        // Uses the centre-to-centre length. Only the span with the largest
                        // requirement is kept as governing, and on a tie the first span stays.
                        double need = s.CenterToCenter / divisor * kFy;
                        if (need > neededMm)
                        {
                            neededMm = need;
                            string condition = s.IsCantilever ? "voladizo"
                                : divisor == 28 ? "ambos extremos continuos"
                                : divisor == 24 ? "un extremo continuo" : "simplemente apoyada";
                            governing = $"ℓ/{divisor:0} ({condition}, ℓ = {FormatLengthWithUnit(s.CenterToCenter)})";
                        }
                    }

                    // The fy correction is printed only when kFy differs from 1 by more than
                    // 0.005.
                    string factor = Math.Abs(kFy - 1.0) > 0.005
                        ? " × (0,4 + fy/700) = ×" + kFy.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
                    // Passes within a 0.5 mm tolerance. The requirement is shown rounded up to a
                    // whole millimetre.
                    lines.Add($"{Mark(h + 0.5 >= neededMm)} Espesor mínimo (tabla 7.3.1.1): h = {FormatLengthWithUnit(h)} ≥ {governing}{factor} = {FormatLengthWithUnit(Math.Ceiling(neededMm))}");
                }

                if (primary.HasSupports && span.HasSupports)
                {
                    // Divides the long clear span by the primary clear span, with a 1 mm floor
                    // that avoids division by zero. For example, 6000 / 2500 = 2.4, which is at
                    // least 2, so the slab works one-way. The mark accepts values just under 2 to
                    // absorb floating-point rounding.
                    double ratio = span.MaxClearSpan / Math.Max(primary.MaxClearSpan, 1);
                    lines.Add(Mark(ratio >= 1.999999) + " Relación de luces ℓlarga/ℓcorta = " + ratio.ToString("0.##", CultureInfo.InvariantCulture)
                        + " " + (ratio >= 2 ? "≥ 2: trabaja en una dirección." : "< 2: el panel trabaja en dos direcciones; usa «Losa 2 direcciones»."));
                }
                else if (primary.HasSupports)
                {
                    // With supports only in the primary direction there is no ratio to compute, so
                    // the line always passes.
                    lines.Add("✔ Apoyos solo perpendiculares a las barras principales: trabaja en una dirección.");
                }
            }
            else if (primary.HasSupports && span.HasSupports)
            {
                // ACI 318-19 §8.3.1.2: with beams (αfm > 2) h ≥ ℓn·(0.8 + fy/1400)/(36 + 9β), min 90 mm
                double longSpan = Math.Max(primary.MaxClearSpan, span.MaxClearSpan);
                double shortSpan = Math.Min(primary.MaxClearSpan, span.MaxClearSpan);
                // β is the long clear span over the short one. For example, 6000 and 5000 with fy
                // = 420 give β = 1.2 and 6000·1.1/(36 + 10.8) = 141 mm, which is above the 90 mm
                // floor.
                double beta = longSpan / Math.Max(shortSpan, 1);
                double neededSlab = Math.Max(longSpan * (0.8 + fy / 1400.0) / (36.0 + 9.0 * beta), 90);
                lines.Add($"{Mark(h + 0.5 >= neededSlab)} Espesor mínimo (§8.3.1.2, vigas rígidas αfm > 2): h = {FormatLengthWithUnit(h)} ≥ "
                    + $"ℓn·(0,8 + fy/1400)/(36 + 9β) = {FormatLengthWithUnit(Math.Ceiling(neededSlab))} "
                    + $"(ℓn = {FormatLengthWithUnit(longSpan)}, β = {beta.ToString("0.##", CultureInfo.InvariantCulture)}; "
                    + "con vigas flexibles verifica con αfm, mín. 125 mm)");
                // The tolerance mirrors the one-way ratio check, so a β of exactly 2 after
                // rounding still counts as two-way.
                lines.Add(Mark(beta <= 2.000001) + " Relación de luces β = " + beta.ToString("0.##", CultureInfo.InvariantCulture)
                    + " " + (beta <= 2 ? "≤ 2: trabaja en dos direcciones." : "> 2: trabaja principalmente en una dirección; usa «Losa 1 dirección»."));
            }
            else if (primary.HasSupports || span.HasSupports)
            {
                // A two-way slab with supports in one direction only always fails this line.
                lines.Add("✘ Solo se detectaron apoyos en una dirección: la losa trabaja en una dirección (usa «Losa 1 dirección»).");
            }
            else
            {
                lines.Add("• No se detectaron apoyos: no se verifican el espesor mínimo ni la relación de luces.");
            }

            // Spacing needs at least two bar positions, so layouts that do not fit or hold a
            // single position are skipped.
            foreach (FloorBarConfig config in PlacedConfigs)
            {
                FloorLayerLayout? layout = ReferenceLayout(config);
                if (layout is not { Fits: true } || layout.PositionCount < 2) continue;

                // MaxSpacingFor returns the limiting spacing and, through bound, the label of the
                // rule that governs it.
                double maxS = MaxSpacingFor(config, out string bound);
                double effective = EffectiveSpacing(layout);
                // When bars sit between bent-up bars, the checked value is the effective spacing,
                // and the bars' own spacing is added in brackets.
                string between = layout.BetweenBentUp
                    ? FormatLengthWithUnit(effective) + " (bastones @ " + FormatLength(layout.SpacingMm) + " entre camellas)"
                    : FormatLengthWithUnit(effective);
                lines.Add($"{Mark(effective <= maxS + 0.5)} {Capitalize(MatName(MatOf(config)))} · {config.ShortName}: "
                    + $"s = {between} ≤ {FormatLengthWithUnit(maxS)} ({bound})");
            }

            // 0.0018·b·h with b = 1000 mm gives As,min in mm²/m. For example, h = 150 gives 270
            // mm²/m.
            double astMin = 1.8 * h;
            foreach (FloorBarRole role in new[] { FloorBarRole.Primary, FloorBarRole.Secondary })
            {
                // Each role pairs the bottom and top configuration of the same direction.
                FloorBarConfig bottomBar = role == FloorBarRole.Primary ? BottomMat.Primary : BottomMat.Secondary;
                FloorBarConfig topBar = role == FloorBarRole.Primary ? TopMat.Primary : TopMat.Secondary;
                // MinAreaProvided returns the area checked for the role and, through out
                // parameters, the bar names and the label shown in brackets.
                double bottomProvided = MinAreaProvided(role, out string bottomNames, out string keyProvider);
                lines.Add($"{Mark(bottomProvided + 0.5 >= astMin)} As {bottomNames} = {FormatArea(bottomProvided)}/m ≥ 0,0018·b·h = {FormatArea(astMin)}/m ({keyProvider})");
                // Bent-up bottom bars from both adjacent spans meet over interior supports, so the
                // full area is checked there. Only half that area reaches end supports, and that
                // figure is printed without a mark.
                if (bottomBar.IsBentUp)
                {
                    double bentArea = AreaPerMeter(bottomBar);
                    lines.Add($"{Mark(bentArea + 0.5 >= astMin)} As sobre apoyos interiores (camellas de ambos vanos) {bottomBar.ShortName} = {FormatArea(bentArea)}/m ≥ {FormatArea(astMin)}/m; "
                        + $"en apoyos extremos {FormatArea(bentArea / 2)}/m (verifica As por momento negativo)");
                }
                else if (topBar.Mode == FloorTopMode.SupportBars)
                {
                    // Without bent-up bars, top support bars supply the steel over supports and
                    // are checked against the same minimum.
                    double topArea = AreaPerMeter(topBar);
                    lines.Add($"{Mark(topArea + 0.5 >= astMin)} As sobre apoyos (bastones) {topBar.ShortName} = {FormatArea(topArea)}/m ≥ {FormatArea(astMin)}/m (mínimo a flexión; verifica As por momento negativo)");
                }
            }

            foreach (FloorBarConfig config in TopMat.Configs.Where(c => c.Mode == FloorTopMode.SupportBars))
            {
                FloorLayerLayout? layout = ReferenceLayout(config);
                // A NaN minimum extension means the layout measured no extension, so there is
                // nothing to compare with ℓd.
                if (layout is not { Fits: true } || double.IsNaN(layout.MinExtensionMm)) continue;
                lines.Add($"{Mark(layout.MinExtensionMm + 0.5 >= layout.DevelopmentMm)} Bastones {config.ShortName}: extensión mínima "
                    + $"{FormatLengthWithUnit(layout.MinExtensionMm)} ≥ ℓd = {FormatLengthWithUnit(layout.DevelopmentMm)} (§25.4.2)");
            }

            foreach (FloorBarConfig config in BottomMat.Configs.Where(c => c.IsBentUp))
            {
                FloorLayerLayout? layout = ReferenceLayout(config);
                // Bent-up bar notes are written only when the layout actually produced bent lines.
                if (layout is not { Fits: true } || layout.BentUpLines == 0) continue;
                // The bend-point range is added only when the layout supplies a numeric minimum.
                string margin = double.IsNaN(layout.MinBendFromAxisMm) ? string.Empty
                    : $" ({FormatLength(layout.MinBendFromAxisMm)}–{FormatLengthWithUnit(layout.MaxBendFromAxisMm)})";
                // This line describes the detailing rule and always carries ✔. It is not computed.
                lines.Add($"✔ Camellas {config.ShortName} a {BendAngle.Degrees:0}°: en cada vano 1 de cada 2 barras sube sobre el apoyo "
                    + "izquierdo y la otra sobre el derecho; la parte inferior muere en la viga opuesta con gancho, así la mitad del acero inferior llega anclada a cada apoyo (≥ 1/3 simples, ≥ 1/4 continuos, §7.7.3.8.2–3)");
                lines.Add($"• Pie del doblez / prolongación desde el eje del apoyo{margin}: {FormatFactor(BendFactor)}·ℓ en apoyos "
                    + $"extremos, {FormatFactor(BendInteriorFactor)}·ℓ de cada vano en interiores, {FormatFactor(BendCantileverFactor)}·ℓ "
                    + "junto a voladizos");
                // NeighbourExtensionEnds separates a real extension into the neighbouring slab
                // from an enabled option that no chosen edge accepts.
                if (layout.NeighbourExtensionMm > 0)
                {
                    bool alongX = config.Direction == FootingBarDirection.AlongX;
                    string side = (alongX ? ExtendSideX : ExtendSideY).Name;
                    // The side's Name is expected to be non-empty, because its first character is
                    // read and lowercased.
                    string lowered = char.ToLowerInvariant(side[0]) + side[1..];
                    lines.Add(layout.NeighbourExtensionEnds > 0
                        ? $"• Camellas {config.ShortName}: la parte superior cruza la viga de borde ({lowered}) y se prolonga "
                          + $"{FormatLengthWithUnit(layout.NeighbourExtensionMm)} desde su eje hacia la losa vecina "
                          + $"({FormatFactor(alongX ? ExtendFactorX : ExtendFactorY)} × L{(alongX ? "x" : "y")})"
                        : $"• Camellas {config.ShortName}: prolongación hacia la losa vecina activada, pero ningún borde elegido la admite (hueco o voladizo)");
                }

                if (!double.IsNaN(layout.MinExtensionMm))
                {
                    lines.Add($"{Mark(layout.MinExtensionMm + 0.5 >= layout.DevelopmentMm)} Camellas {config.ShortName}: tramo superior "
                        + $"desde la cara del apoyo {FormatLengthWithUnit(layout.MinExtensionMm)} ≥ ℓd = {FormatLengthWithUnit(layout.DevelopmentMm)} (§25.4.2)");
                }

                if (layout.PositionCount > 1 && layout.SpacingMm > 0)
                {
                    double max = MaxSpacingFor(config, out string bound);
                    // At end supports only one bar in two bends up, so the top spacing doubles
                    // there. For example, 200 mm between bent-up bars gives 400 mm, and that
                    // doubled value is checked against the maximum.
                    double onSupports = 2.0 * layout.SpacingMm;
                    lines.Add($"{Mark(onSupports <= max + 0.5)} Acero superior {config.ShortName}: s = {FormatLengthWithUnit(layout.SpacingMm)} sobre "
                        + $"apoyos interiores y {FormatLengthWithUnit(onSupports)} sobre apoyos extremos (sube 1 de cada 2) ≤ {FormatLengthWithUnit(max)} ({bound})"
                        + (onSupports <= max + 0.5 ? string.Empty : "; reduce la separación o añade bastones en los bordes"));
                }
            }

            if (IsTwoWay)
            {
                // True when every top configuration is support bars, continuous or covered by
                // bent-up bars. An empty configuration list also counts as true.
                bool topCoversBoth = TopMat.Configs.All(c => c.Mode is FloorTopMode.SupportBars or FloorTopMode.Continuous || c.IsCoveredByBentUp);
                double longSpan = Math.Max(primary.MaxClearSpan, span.MaxClearSpan);
                // A zero long span means neither direction detected clear spans.
                if (longSpan <= 0)
                {
                    lines.Add("• Refuerzo de esquina (§8.7.3): sin apoyos detectados; no se verifica.");
                }
                else if (HasCornerBars)
                {
                    IReadOnlyList<FloorCorner> corners = ReferenceCorners;
                    string faces = CornerMode.Mode == FloorCornerMode.TopAndBottom ? "superior e inferior" : "superior";
                    if (corners.Count == 0)
                    {
                        lines.Add("✘ Refuerzo de esquina (§8.7.3): no se encontraron esquinas exteriores convexas alineadas con X/Y o las barras no caben; no se colocó.");
                    }
                    else
                    {
                        // The corner zone lengths can differ per corner, so their minimum and
                        // maximum are shown as a range, or as one value when they are within 1 mm.
                        double innMm = corners.Min(c => c.LengthMm);
                        double topMm = corners.Max(c => c.LengthMm);
                        string range = Math.Abs(topMm - innMm) < 1 ? FormatLengthWithUnit(innMm) : FormatLength(innMm) + "–" + FormatLengthWithUnit(topMm);
                        string span2 = CornerBase.UsesLongSpan ? "claro largo" : "claro corto L1";
                        lines.Add($"✔ Refuerzo de esquina (§8.7.3): {corners.Count} esquina(s) exterior(es) discontinua(s), parrilla {faces} en X e Y de {FormatFactor(CornerFactor)}·{span2} = {range} desde la esquina "
                            + $"({corners.Sum(c => c.BarCount)} barras intercaladas entre las de cada capa)");
                        // The ACI rule measures the zone as 1/5 of the longest span. A note is
                        // added when even the shortest zone falls below that length.
                        double oneFifthMm = corners.Max(c => c.LongSpanMm) / 5.0;
                        if (innMm + 0.5 < oneFifthMm)
                        {
                            lines.Add("• ACI 318-19 §8.7.3.1.2 pide la zona de esquina en 1/5 del claro MAYOR (= "
                                + FormatLengthWithUnit(RoundUp(oneFifthMm)) + "); con L1/5 queda más corta. Elige «claro largo» en «Esquinas, huecos y empalmes» para seguirlo al pie de la letra.");
                        }

                        if (CornerMode.Mode == FloorCornerMode.TopOnly)
                        {
                            // When corner bars are placed only on top, the bottom relies on the
                            // bottom grid, and the wording depends on whether bent-up bars thin it
                            // near the edge.
                            lines.Add("• §8.7.3.1 pide refuerzo de esquina arriba y abajo: abajo cuenta la parrilla inferior " + (HasBentUp ? "(con camellas, solo la mitad sigue abajo cerca del borde)." : "corrida."));
                        }
                    }
                }
                else if (!topCoversBoth)
                {
                    // With no corner bars and top steel missing in one direction, the check fails
                    // and reports the ℓ/5 zone that needs covering.
                    lines.Add("✘ Refuerzo de esquina (§8.7.3): hace falta armado superior en ambas direcciones en una zona ℓ/5 = "
                        + FormatLengthWithUnit(longSpan / 5.0) + " desde cada esquina exterior.");
                }
                else
                {
                    // Takes the shortest edge extension among the support-bar layouts and ignores
                    // NaN values. With none left it becomes +∞, which always passes and prints
                    // "toda la losa".
                    double minSupportExtension = TopMat.Configs
                        .Where(c => c.Mode == FloorTopMode.SupportBars)
                        .Select(c => ReferenceLayout(c)?.MinEdgeExtensionMm ?? double.NaN)
                        .Where(v => !double.IsNaN(v))
                        .DefaultIfEmpty(double.PositiveInfinity)
                        .Min();
                    bool sufficient = minSupportExtension + 0.5 >= longSpan / 5.0;
                    lines.Add(Mark(sufficient) + " Refuerzo de esquina (§8.7.3): los bastones de los bordes exteriores cubren "
                        + (double.IsPositiveInfinity(minSupportExtension) ? "toda la losa" : FormatLengthWithUnit(minSupportExtension)) + " ≥ ℓ/5 = "
                        + FormatLengthWithUnit(longSpan / 5.0) + " en ambas direcciones" + (sufficient ? "." : ": aumenta la extensión en apoyos extremos."));
                }
            }

            // The smallest of the bottom, top and side covers is compared with 20 mm, with a 0.01
            // mm tolerance.
            double cover = Math.Min(BottomCover, Math.Min(TopCover, SideCover));
            // ACI 318-19 table 20.5.1.3.1: slabs not exposed to weather
            lines.Add(Mark(cover + 0.01 >= 20) + " Recubrimiento mínimo " + FormatLengthWithUnit(cover) + " ≥ 20 mm (tabla 20.5.1.3.1, losas no expuestas; 40–50 mm a la intemperie)");

            return string.Join(Environment.NewLine, lines);
        }
    }

    private static string Mark(bool ok) => ok ? "✔" : "✘";

    /// <summary>
    /// Uppercases only the first character and returns null or empty text unchanged.
    /// </summary>
    private static string Capitalize(string text)
        => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Cross-section area per meter of slab of a placed configuration, mm²/m.</summary>
    private double AreaPerMeter(FloorBarConfig config)
    {
        // A layout that does not fit contributes no area. The layout spacing is used, falling back
        // to the configured spacing when it is zero. For example, 12 mm bars at 200 mm give
        // 113.1·1000/200 = 565.5 mm²/m.
        FloorLayerLayout? layout = ReferenceLayout(config);
        if (layout is not { Fits: true }) return 0;
        double spacing = layout.SpacingMm > 0 ? layout.SpacingMm : config.Spacing;
        return spacing > 0 ? Math.PI * layout.DiameterMm * layout.DiameterMm / 4.0 * 1000.0 / spacing : 0;
    }

    public string WarningsText
    {
        get
        {
            if (BottomMat is null) return string.Empty;
            // Starts from a copy of the reference plan's notes, so adding warnings here leaves the
            // plan's list untouched.
            var notes = new List<string>(ReferencePlan.Notes);
            foreach (FloorBarConfig config in PlacedConfigs)
            {
                FloorLayerLayout? layout = ReferenceLayout(config);
                if (layout is not { Fits: true }) continue;
                string label = MatName(MatOf(config)) + " · " + config.ShortName;
                // A zero leg means no hook and is not flagged. Otherwise the leg is compared with
                // 12·db, which is 120 mm for a 10 mm bar.
                if (layout.LegMm > 0 && layout.LegMm < 12 * layout.DiameterMm)
                {
                    notes.Add($"{label}: la pata ({FormatLengthWithUnit(layout.LegMm)}) es menor que 12·db = {FormatLengthWithUnit(12 * layout.DiameterMm)} (gancho estándar a 90°, §25.3.1); habitual en losas delgadas.");
                }

                // Checked only when the layout has spliced bars. The 299.5 bound lets a 300 mm lap
                // pass despite rounding.
                if (layout.SplicedBars > 0 && layout.LapMm < 299.5)
                {
                    notes.Add($"{label}: la longitud de empalme ({FormatLengthWithUnit(layout.LapMm)}) es menor que {FormatLengthWithUnit(300)} (mínimo ACI 318 §25.5.2).");
                }
            }

            if (HasOpenings && !CutAtOpenings)
            {
                notes.Add("Las barras atraviesan los huecos: activa «Cortar barras en huecos» si el hueco debe quedar libre.");
            }

            if (HasOpenings && CutAtOpenings)
            {
                notes.Add("Huecos: ACI 318 §8.5.4 exige reponer alrededor del hueco el acero interrumpido; añádelo si el hueco es grande.");
            }

            // Duplicate notes are removed before bullets are added. When there are no notes at
            // all, a single reassurance line is returned instead.
            return notes.Count == 0 ? "Sin avisos para la losa de referencia." : string.Join(Environment.NewLine, notes.Distinct().Select(n => "• " + n));
        }
    }

    public string RatioText
    {
        get
        {
            if (BottomMat is null || Thickness <= 0) return string.Empty;
            var sb = new StringBuilder();
            foreach (FloorMatConfig mat in Mats)
            {
                foreach (FloorBarConfig config in new[] { mat.Primary, mat.Secondary })
                {
                    if (!config.IsPlaced) continue;
                    FloorLayerLayout? layout = ReferenceLayout(config);
                    if (layout is not { Fits: true }) continue;
                    double asM2 = AreaPerMeter(config);
                    // ρ = As / (b·h) with b = 1000 mm. For example, 565.5 mm²/m in a 150 mm slab
                    // gives 0.00377.
                    double rho = asM2 / (1000.0 * Thickness);
                    // The arms are tested in order, so support bars between bent-up bars get their
                    // specific label before the general support-bar label.
                    string note = layout.Mode switch
                    {
                        FloorTopMode.SupportBars when layout.BetweenBentUp => " (bastones entre camellas)",
                        FloorTopMode.SupportBars => " (bastones)",
                        FloorTopMode.Distribution => " (bajo bastones)",
                        _ when layout.BentUpLines > 0 => " (camellas alternas)",
                        _ => string.Empty
                    };
                    // A configuration without a bar type prints an empty label.
                    sb.AppendLine($"{MatName(mat)} · {config.ShortName}{note}: {config.BarType?.Label} @ " +
                                  $"{FormatLength(layout.SpacingMm > 0 ? layout.SpacingMm : config.Spacing)} → " +
                                  $"As = {FormatArea(asM2)}/m · ρ = {rho.ToString("0.00000", CultureInfo.InvariantCulture)}");
                }
            }

            // The As,min line is appended last without a trailing newline.
            sb.Append($"As,mín = 0,0018·b·h = {FormatArea(1.8 * Thickness)}/m");
            return sb.ToString();
        }
    }

    public string TotalsText
    {
        get
        {
            if (BottomMat is null) return string.Empty;
            // The steel density is in kg/m³. Mass is length in metres times area in mm² × 1e-6
            // times density, so 1 m of 12 mm bar weighs about 0.888 kg.
            const double density = 7850.0;
            // Non-fitting and null layouts are dropped. The Cast after the null filter gives a
            // list of non-null layouts.
            List<FloorLayerLayout> layouts = PlacedConfigs.Select(ReferenceLayout)
                .Where(l => l is not null && l.Fits).Cast<FloorLayerLayout>().ToList();
            int sets = layouts.Sum(l => l.SetCount);
            int bars = layouts.Sum(l => l.PieceCount);
            double meters = layouts.Sum(l => l.TotalLengthMm) / 1000.0;
            double kg = layouts.Sum(l => l.TotalLengthMm / 1000.0 * Math.PI * l.DiameterMm * l.DiameterMm / 4.0 * 1e-6 * density);

            // Corner bar sets come only from the reference plan, not from the placed
            // configurations, so they are added separately. Each corner set adds one set, its bar
            // count, and its straight length plus both legs times the count.
            foreach (SlabBarSet set in ReferencePlan.BarSets.Where(s => s.Role == SlabBarRole.Corner))
            {
                double setMeters = (set.BarEndMm - set.BarStartMm + set.StartLegMm + set.EndLegMm) * set.Count / 1000.0;
                sets++;
                bars += set.Count;
                meters += setMeters;
                kg += setMeters * Math.PI * set.DiameterMm * set.DiameterMm / 4.0 * 1e-6 * density;
            }

            // Guards against a zero slab area, reporting 0 kg/m² instead of dividing.
            double kgPerM2 = AreaM2 > 0 ? kg / AreaM2 : 0;
            return $"Losa de referencia: {sets} conjuntos · {bars} barras · {meters.ToString("0.#", CultureInfo.InvariantCulture)} m de barra · " +
                   $"≈ {kg.ToString("0", CultureInfo.InvariantCulture)} kg de acero " +
                   $"({kgPerM2.ToString("0.#", CultureInfo.InvariantCulture)} kg/m²)";
        }
    }

    private string FormatArea(double mm2)
    {
        // 645.16 mm² make one square inch. Any unit other than inches or millimetres falls through
        // to cm², which is mm² divided by 100.
        if (SelectedUnit == LengthUnitOption.Inches) return (mm2 / 645.16).ToString("0.###", CultureInfo.InvariantCulture) + " pulg²";
        if (SelectedUnit == LengthUnitOption.Millimeters) return mm2.ToString("0", CultureInfo.InvariantCulture) + " mm²";
        return (mm2 / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " cm²";
    }
}
