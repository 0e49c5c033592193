/*
 * Describes one selectable wall boundary-confinement criterion as an immutable record, and exposes
 * a fixed list of the three available choices for a combo box to use.
 */
using System.Collections.Generic;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Opción del combo de criterios de borde/zona de confinamiento del muro.
/// </summary>
public sealed class BoundaryCriterionOption
{
    /// <summary>
    /// Stores the arguments exactly as given, with no checks, so null or repeated keys and names
    /// are kept unchanged.
    /// </summary>
    public BoundaryCriterionOption(
        BoundaryCriterion criterion,
        string key,
        string name,
        string description)
    {
        Criterion = criterion;
        Key = key;
        Name = name;
        Description = description;
    }

    public BoundaryCriterion Criterion { get; }
    public string Key { get; }
    public string Name { get; }
    public string Description { get; }

    /// <summary>
    /// Returning Name means any list control that shows items by their string form displays the
    /// readable title instead of the type name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Built once with the type and shared by every caller, the list holds exactly three entries in
    /// this order: special boundary, ordinary boundary, then manual, each with its own criterion
    /// value and key.
    /// </summary>
    public static IReadOnlyList<BoundaryCriterionOption> All { get; } = new[]
    {
        new BoundaryCriterionOption(
            BoundaryCriterion.AciSpecial,
            "aci-borde-especial",
            "ACI 318-19 · Elemento de borde especial",
            "§18.10.6.4: estribos en toda la altura con s ≤ mín(b/3, 6db, so), so = 100 + (350 − hx)/3 entre 100 y 150 mm; hx ≤ mín(350 mm, 2b/3)."),
        new BoundaryCriterionOption(
            BoundaryCriterion.AciOrdinary,
            "aci-borde-ordinario",
            "ACI 318-19 · Borde no especial",
            "§18.10.6.5: estribos en toda la altura con s ≤ mín(8db, 200 mm)."),
        new BoundaryCriterionOption(
            BoundaryCriterion.Manual,
            "manual",
            "Manual (zonas como columna)",
            "Zona confinada lo en ambos extremos de cada tramo a so y zona central a s, definidas por el usuario.")
    };
}
