using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Opción comboable del criterio de estribos de la viga (ACI / manual).
/// </summary>
public sealed class BeamConfinementCriterionOption
{
    public BeamConfinementCriterionOption(BeamConfinementCriterion criterion, string key, string name, string description)
    {
        Criterion = criterion;
        Key = key;
        Name = name;
        Description = description;
    }

    public BeamConfinementCriterion Criterion { get; }

    public string Key { get; }

    public string Name { get; }

    public string Description { get; }

    public override string ToString() => Name;

    public static IReadOnlyList<BeamConfinementCriterionOption> All { get; } = new[]
    {
        new BeamConfinementCriterionOption(
            BeamConfinementCriterion.AciSpecial,
            "aci-especial",
            "ACI 318-19 · Pórtico especial (sísmico)",
            "§18.6.4: zona confinada de 2h en cada extremo con so ≤ mín(d/4, 6db, 150 mm); fuera de ella s ≤ d/2."),
        new BeamConfinementCriterionOption(
            BeamConfinementCriterion.AciIntermediate,
            "aci-intermedio",
            "ACI 318-19 · Pórtico intermedio",
            "§18.4.2.4: zona confinada de 2h en cada extremo con so ≤ mín(d/4, 8db, 24dbe, 300 mm); fuera de ella s ≤ d/2."),
        new BeamConfinementCriterionOption(
            BeamConfinementCriterion.AciNonSeismic,
            "aci-no-sismico",
            "ACI 318-19 · No sísmico",
            "§9.7.6.2.2: sin zona confinada; estribos en toda la viga con s ≤ mín(d/2, 600 mm)."),
        new BeamConfinementCriterionOption(
            BeamConfinementCriterion.Manual,
            "manual",
            "Manual",
            "Longitud de la zona confinada y separaciones definidas por el usuario."),
    };
}

/// <summary>
/// Cálculo de las zonas de estribos de una viga según ACI 318-19.
/// </summary>
public static class BeamStirrupLayoutCalculator
{
    /// <summary>
    /// Peralte efectivo d = h − recubrimiento − estribo − db,máx/2 (mm).
    /// </summary>
    public static double EffectiveDepth(double depth, double cover, double stirrupDiameter, double maxFlexuralDiameter)
        => depth - cover - stirrupDiameter - maxFlexuralDiameter / 2.0;

    /// <summary>
    /// Longitud confinada y separaciones con las fórmulas del ACI 318-19, redondeadas como las de
    /// las columnas: separaciones hacia abajo al paso, la zona hacia arriba, primer estribo ≤ so/2.
    /// </summary>
    public static ZoneParameters Aci(
        BeamConfinementCriterion criterion,
        double depth,
        double cover,
        double stirrupDiameter,
        double maxFlexuralDiameter,
        double minFlexuralDiameter,
        double firstOffset,
        bool inches)
    {
        double d = EffectiveDepth(depth, cover, stirrupDiameter, maxFlexuralDiameter);
        var explanation = new StringBuilder();
        explanation.AppendLine($"d = h − r − dbe − db/2 = {F(d)} mm");

        double lo;
        double confinedSpacing;
        double centralSpacing;
        if (criterion == BeamConfinementCriterion.AciNonSeismic)
        {
            // §9.7.6.2.2: s ≤ mín(d/2, 600 mm) en toda la viga.
            lo = 0.0;
            centralSpacing = System.Math.Min(d / 2.0, 600.0);
            confinedSpacing = centralSpacing;
            explanation.AppendLine("Sin zona confinada");
            explanation.AppendLine($"s = mín(d/2 = {F(d / 2.0)}, 600) = {F(centralSpacing)} mm");
        }
        else
        {
            // §18.6.4.1 / §18.4.2.4: la zona confinada mide 2h desde cada cara.
            lo = 2.0 * depth;
            explanation.AppendLine($"lo = 2h = {F(lo)} mm");
            if (criterion == BeamConfinementCriterion.AciSpecial)
            {
                // §18.6.4.4: so ≤ mín(d/4, 6db, 150 mm), db la menor barra longitudinal principal.
                confinedSpacing = System.Math.Min(System.Math.Min(d / 4.0, 6.0 * minFlexuralDiameter), 150.0);
                explanation.AppendLine(
                    $"so = mín(d/4 = {F(d / 4.0)}, 6db = {F(6.0 * minFlexuralDiameter)}, 150) = {F(confinedSpacing)} mm");
            }
            else
            {
                // §18.4.2.4: so ≤ mín(d/4, 8db, 24dbe, 300 mm).
                confinedSpacing = System.Math.Min(
                    System.Math.Min(d / 4.0, 8.0 * minFlexuralDiameter),
                    System.Math.Min(24.0 * stirrupDiameter, 300.0));
                explanation.AppendLine(
                    $"so = mín(d/4 = {F(d / 4.0)}, 8db = {F(8.0 * minFlexuralDiameter)}, 24dbe = {F(24.0 * stirrupDiameter)}, 300) = {F(confinedSpacing)} mm");
            }

            // §18.6.4.6 / §18.4.2.5: fuera de la zona confinada, s ≤ d/2.
            centralSpacing = d / 2.0;
            explanation.AppendLine($"s central = d/2 = {F(centralSpacing)} mm");
        }

        double step = StirrupLayoutCalculator.SpacingStep(inches);
        double pitch = inches ? 2.0 * 25.4 : 50.0;
        double soRounded = System.Math.Max(step, System.Math.Floor((confinedSpacing / step) + 1e-6) * step);
        double sRounded = System.Math.Max(step, System.Math.Floor((centralSpacing / step) + 1e-6) * step);
        double loRounded = System.Math.Ceiling((lo / pitch) - 1e-6) * pitch;
        double first = System.Math.Min(firstOffset, soRounded / 2.0);
        explanation.Append(
            $"Valores redondeados: lo = {F(loRounded)}, so = {F(soRounded)}, s = {F(sRounded)} mm; " +
            $"primer estribo a {F(first)} mm (≤ so/2).");

        return new ZoneParameters
        {
            ConfinedLength = loRounded,
            ConfinedSpacing = soRounded,
            CentralSpacing = sRounded,
            FirstOffset = first,
            RoundingStep = step,
            Explanation = explanation.ToString(),
        };
    }

    /// <summary>
    /// Reparte los estribos entre caras como el cálculo de columnas, sin nudo; las zonas confinadas se
    /// llaman «Confinada inicial» y «Confinada final».
    /// </summary>
    public static List<StirrupRun> Compute(double lengthMm, ZoneParameters zone)
        => StirrupLayoutCalculator.Compute(lengthMm, zone)
            .Select(r => r.Zone switch
            {
                "Confinada inferior" => new StirrupRun("Confinada inicial", r.IsConfined, r.Start, r.Count, r.Spacing),
                "Confinada superior" => new StirrupRun("Confinada final", r.IsConfined, r.Start, r.Count, r.Spacing),
                _ => r,
            })
            .ToList();

    private static string F(double mm) => mm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
