using System.Collections.Generic;
using System.Text;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Opción comboable del criterio de confinamiento (ACI / manual).
/// </summary>
public sealed class ConfinementCriterionOption
{
    public ConfinementCriterionOption(ConfinementCriterion criterion, string key, string name, string description)
    {
        Criterion = criterion;
        Key = key;
        Name = name;
        Description = description;
    }

    public ConfinementCriterion Criterion { get; }

    public string Key { get; }

    public string Name { get; }

    public string Description { get; }

    public override string ToString() => Name;

    public static IReadOnlyList<ConfinementCriterionOption> All { get; } = new[]
    {
        new ConfinementCriterionOption(
            ConfinementCriterion.AciSpecial,
            "aci-especial",
            "ACI 318-19 · Pórtico especial (sísmico)",
            "§18.7.5: lo ≥ máx(h, ln/6, 450 mm); so ≤ mín(b/4, 6db, sx); fuera de lo s ≤ mín(6db, 150 mm)."),
        new ConfinementCriterionOption(
            ConfinementCriterion.AciIntermediate,
            "aci-intermedio",
            "ACI 318-19 · Pórtico intermedio",
            "§18.4.3: lo ≥ máx(h, ln/6, 450 mm); so ≤ mín(8db, 24dbe, b/2, 300 mm); fuera de lo s ≤ mín(16db, 48dbe, b)."),
        new ConfinementCriterionOption(
            ConfinementCriterion.Manual,
            "manual",
            "Manual",
            "Longitud de la zona confinada y separaciones definidas por el usuario."),
    };
}

/// <summary>
/// Parámetros de las zonas confinada y central.
/// </summary>
public sealed class ZoneParameters
{
    /// <summary>
    /// Longitud de la zona confinada desde cada extremo de la viga (mm).
    /// </summary>
    public double ConfinedLength { get; set; }

    /// <summary>
    /// Separación de estribos en la zona confinada (mm).
    /// </summary>
    public double ConfinedSpacing { get; set; }

    /// <summary>
    /// Separación máxima de estribos en la zona central (mm).
    /// </summary>
    public double CentralSpacing { get; set; }

    /// <summary>
    /// Distancia del primer estribo a la cara de la viga (mm).
    /// </summary>
    public double FirstOffset { get; set; }

    /// <summary>
    /// Paso de redondeo de las separaciones (mm).
    /// </summary>
    public double RoundingStep { get; set; }

    /// <summary>
    /// Explicación paso a paso del cálculo.
    /// </summary>
    public string Explanation { get; set; } = string.Empty;
}

/// <summary>
/// Tramo uniforme de estribos a lo largo de la viga.
/// </summary>
public sealed class StirrupRun
{
    public StirrupRun(string zone, bool confined, double start, int count, double spacing)
    {
        Zone = zone;
        IsConfined = confined;
        Start = start;
        Count = count;
        Spacing = spacing;
    }

    public string Zone { get; }

    public bool IsConfined { get; }

    /// <summary>
    /// Distancia del primer estribo del tramo a la cara de la viga (mm).
    /// </summary>
    public double Start { get; }

    /// <summary>
    /// Número de estribos en el tramo.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Separación entre estribos en el tramo (mm).
    /// </summary>
    public double Spacing { get; }

    /// <summary>
    /// Distancia del último estribo del tramo a la cara de la viga (mm).
    /// </summary>
    public double End => Start + (System.Math.Max(0, Count - 1) * Spacing);
}

/// <summary>
/// Cálculo de las zonas de estribos según ACI 318-19.
/// </summary>
public static class StirrupLayoutCalculator
{
    private const double Eps = 1e-6;

    /// <summary>
    /// Calcula la longitud confinada y las separaciones con las fórmulas ACI 318-19.
    /// </summary>
    public static ZoneParameters Aci(
        ConfinementCriterion criterion,
        double b,
        double h,
        double clearHeight,
        double dbLong,
        double dbTie,
        double hx,
        double firstOffset,
        bool inches)
    {
        // The shorter side feeds the b/4 and b/2 limits and the longer side feeds lo. For example,
        // b = 400 and h = 300 give bb = 300 and hh = 400, so input order does not matter.
        var bb = System.Math.Min(b, h);
        var hh = System.Math.Max(b, h);

        // §18.7.5.1 / §18.4.3.1: lo ≥ máx(h, ln/6, 450 mm)
        var loLimit = System.Math.Max(hh, clearHeight / 6.0);
        // lo is never under 450 mm, even for a shallow member. For example, h = 300 and ln = 2400
        // give max(300, 400, 450) = 450.
        loLimit = System.Math.Max(loLimit, 450.0);

        var explanation = new StringBuilder();
        explanation.AppendLine($"lo = máx(h = {F(hh)}, ln/6 = {F(clearHeight / 6.0)}, 450) = {F(loLimit)} mm");

        double confinedSpacing;
        double centralSpacing;

        if (criterion == ConfinementCriterion.AciSpecial)
        {
            // §18.7.5.3: so ≤ mín(b/4, 6db, sx); sx = 100 + (350 − hx)/3, 100 ≤ sx ≤ 150 mm
            var sx = System.Math.Min(150.0, System.Math.Max(100.0, 100.0 + ((350.0 - hx) / 3.0)));
            // sx is clamped to the range 100 to 150 mm. For example, hx = 200 gives 150, hx = 350
            // gives 100, and hx = 500 would give 50 but is clamped to 100.
            confinedSpacing = System.Math.Min(System.Math.Min(bb / 4.0, 6.0 * dbLong), sx);

            // §18.7.5.2: fuera de lo, s ≤ mín(6db, 150 mm)
            centralSpacing = System.Math.Min(6.0 * dbLong, 150.0);

            explanation.AppendLine(
                $"so = mín(b/4 = {F(bb / 4.0)}, 6db = {F(6.0 * dbLong)}, sx = {F(sx)}) = {F(confinedSpacing)} mm");
            explanation.AppendLine($"   sx = 100 + (350 − hx)/3, con hx = {F(hx)} mm, entre 100 y 150");
            explanation.AppendLine($"s central = mín(6db = {F(6.0 * dbLong)}, 150) = {F(centralSpacing)} mm");

            // The tolerance stops the warning from firing when hx is 350 plus floating-point
            // noise.
            if (hx > 350.0 + Eps)
            {
                explanation.AppendLine(
                    $"⚠ hx = {F(hx)} mm supera 350 mm (§18.7.5.2): añade grapas o estribos interiores.");
            }
        }
        else
        {
            // §18.4.3.3: so ≤ mín(8db, 24dbe, b/2, 300 mm)
            confinedSpacing = System.Math.Min(
                System.Math.Min(8.0 * dbLong, 24.0 * dbTie),
                System.Math.Min(bb / 2.0, 300.0));

            // §18.4.3.2(b): fuera de lo, s ≤ mín(16db, 48dbe, b)
            centralSpacing = System.Math.Min(
                System.Math.Min(16.0 * dbLong, 48.0 * dbTie),
                bb);

            explanation.AppendLine(
                $"so = mín(8db = {F(8.0 * dbLong)}, 24dbe = {F(24.0 * dbTie)}, b/2 = {F(bb / 2.0)}, 300) = {F(confinedSpacing)} mm");
            explanation.AppendLine(
                $"s central = mín(16db = {F(16.0 * dbLong)}, 48dbe = {F(48.0 * dbTie)}, b = {F(bb)}) = {F(centralSpacing)} mm");
        }

        // In inch mode the step is 1/4 in (6.35 mm) and the pitch is 2 in (50.8 mm).
        var step = SpacingStep(inches);
        var pitch = inches ? 2.0 * 25.4 : 50.0;

        // Las separaciones se redondean hacia abajo (p. ej. so = 112,5 → 110); lo, hacia arriba.
        var soRounded = System.Math.Max(step, System.Math.Floor((confinedSpacing / step) + Eps) * step);
        // Max(step, …) keeps a spacing from rounding to zero; so = 3 becomes 5. The +Eps stops an
        // exact 110 from flooring to 105 because of float error.
        var cRounded = System.Math.Max(step, System.Math.Floor((centralSpacing / step) + Eps) * step);
        // lo rounds up to the pitch, so 450 stays 450 and 460 becomes 500. The −Eps stops
        // 450.0000001 from jumping to 500.
        var loRounded = System.Math.Ceiling((loLimit / pitch) - Eps) * pitch;
        // The first stirrup is never farther from the face than so/2; with so = 110 the cap is 55.
        var first = System.Math.Min(firstOffset, soRounded / 2.0);

        explanation.Append(
            $"Valores redondeados: lo = {F(loRounded)}, so = {F(soRounded)}, s = {F(cRounded)} mm; " +
            $"primer estribo a {F(first)} mm (≤ so/2).");

        return new ZoneParameters
        {
            ConfinedLength = loRounded,
            ConfinedSpacing = soRounded,
            CentralSpacing = cRounded,
            FirstOffset = first,
            RoundingStep = step,
            Explanation = explanation.ToString(),
        };
    }

    /// <summary>
    /// Paso de redondeo de las separaciones según unidades: 5 mm o 1/4 in.
    /// </summary>
    public static double SpacingStep(bool inches) => inches ? 0.25 * 25.4 : 5.0;

    /// <summary>
    /// Reparte los estribos entre tramos confinados (extremos) y central.
    /// </summary>
    /// <param name="clearHeight">Altura libre ln (mm).</param>
    /// <param name="zone">Longitudes y separaciones de las dos zonas.</param>
    /// <param name="jointDepth">Profundidad del nudo (mm), 0 si no aplica.</param>
    /// <param name="stirrupsInJoint">Continuar los estribos dentro del nudo.</param>
    public static List<StirrupRun> Compute(
        double clearHeight,
        ZoneParameters zone,
        double jointDepth = 0.0,
        bool stirrupsInJoint = false)
    {
        var runs = new List<StirrupRun>();
        var so = zone.ConfinedSpacing;
        var s = zone.CentralSpacing;
        // A zero or negative height or spacing returns an empty list, which avoids division by
        // zero below.
        if (clearHeight <= 0.0 || so <= 0.0 || s <= 0.0)
        {
            return runs;
        }

        // first is clamped to the range 0 to ln/2, so inner is never negative.
        var first = System.Math.Max(0.0, System.Math.Min(zone.FirstOffset, clearHeight / 2.0));
        var inner = clearHeight - (2.0 * first);
        if (inner <= Eps)
        {
            // Tramo demasiado corto: un solo estribo confinado.
            runs.Add(new StirrupRun("Confinada", true, first, 1, 0.0));
            AddJointRun(runs, first, first, clearHeight, jointDepth, stirrupsInJoint, so, zone.RoundingStep);
            return runs;
        }

        var lo = System.Math.Max(0.0, zone.ConfinedLength);
        // A confined length that does not reach past the first stirrup is treated as no confined
        // zone.
        if (lo <= first + Eps)
        {
            // Sin zona confinada: estribos a todo lo largo.
            var count = System.Math.Max(1, (int)System.Math.Ceiling((inner / s) - Eps));
            // count is the number of gaps, so there are count + 1 stirrups, evened out to at most
            // s. For example, inner = 2000 and s = 150 give 14 gaps, 15 stirrups at 142.86.
            runs.Add(new StirrupRun("Central", false, first, count + 1, inner / count));
            AddJointRun(runs, clearHeight - first, first, clearHeight, jointDepth, stirrupsInJoint, so, zone.RoundingStep);
            return runs;
        }

        // Tramo inferior confinado: estribos desde la cara hasta la primera posición posterior a lo.
        var nLow = (int)System.Math.Ceiling(((lo - first) / so) - Eps) + 1;
        var from = first + ((nLow - 1) * so);
        // The upper run mirrors the lower one from the opposite face; to is its first, lowest
        // stirrup.
        var to = clearHeight - first - ((nLow - 1) * so);

        // If the gap between the two confined runs is one so or less, both merge into one
        // evened-out run.
        if (to - from <= so + Eps)
        {
            // Las zonas confinadas ocupan todo el tramo.
            var count = System.Math.Max(1, (int)System.Math.Ceiling((inner / so) - Eps));
            // count + 1 stirrups at inner/count keeps the spacing at or below so and lands the
            // last stirrup exactly on clearHeight − first.
            runs.Add(new StirrupRun("Confinada", true, first, count + 1, inner / count));
            AddJointRun(runs, clearHeight - first, first, clearHeight, jointDepth, stirrupsInJoint, so, zone.RoundingStep);
            return runs;
        }

        runs.Add(new StirrupRun("Confinada inferior", true, first, nLow, so));
        AddCentralRun(runs, from, to, s, zone.RoundingStep);
        runs.Add(new StirrupRun("Confinada superior", true, to, nLow, so));
        AddJointRun(runs, clearHeight - first, first, clearHeight, jointDepth, stirrupsInJoint, so, zone.RoundingStep);
        return runs;
    }

    private static void AddCentralRun(List<StirrupRun> runs, double from, double to, double s, double step)
    {
        var span = to - from;
        // With fewer than two gaps the runs at from and to already fill the gap, so no central
        // stirrups are added.
        var n = (int)System.Math.Ceiling((span / s) - Eps);
        if (n < 2)
        {
            return;
        }

        var sp = span / n;

        // Separación redondeada hacia abajo al paso; el sobrante se reparte a ambos lados.
        if (step > 0.0 && System.Math.Floor((sp / step) + Eps) * step >= step)
        {
            sp = System.Math.Floor((sp / step) + Eps) * step;
        }

        // Stirrups are added until each end margin is no more than s. For example, span = 1000, s
        // = 150 and step = 5 give n = 7, sp = 142.86 → 140, m = 6, and mid = (1000 − 700)/2 = 150.
        var m = n - 1;
        var mid = (span - ((m - 1) * sp)) / 2.0;
        while (mid > s + Eps)
        {
            m++;
            mid = (span - ((m - 1) * sp)) / 2.0;
        }

        runs.Add(new StirrupRun("Central", false, from + mid, m, sp));
    }

    private static void AddJointRun(
        List<StirrupRun> runs,
        double lastBelow,
        double first,
        double clearHeight,
        double jointDepth,
        bool enabled,
        double so,
        double step)
    {
        if (!enabled || jointDepth <= Eps)
        {
            return;
        }

        // The joint zone runs from the last stirrup below to clearHeight + jointDepth − first, so
        // the top offset matches the bottom one.
        var zoneLength = (clearHeight + jointDepth) - first - lastBelow;
        // A remainder under so/2 adds no joint stirrups.
        if (zoneLength < (so / 2.0))
        {
            return;
        }

        var n = System.Math.Max(1, (int)System.Math.Ceiling((zoneLength / so) - Eps));
        var sp = zoneLength / n;
        // The run starts one spacing above lastBelow so it does not repeat that stirrup. Its last
        // stirrup lands on the top of the zone.
        runs.Add(new StirrupRun("Nudo", true, lastBelow + sp, n, sp));
    }

    /// <summary>
    /// InvariantCulture keeps the decimal point in the explanation whatever the locale.
    /// </summary>
    private static string F(double mm) => mm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
