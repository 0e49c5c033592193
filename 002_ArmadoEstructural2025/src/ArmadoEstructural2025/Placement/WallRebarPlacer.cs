using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Crea la armadura de los muros de bloques a partir de sus planes: cada conjunto del plan es una
/// barra recta (con sus patas) repetida a lo largo del muro o a través de su espesor.
/// </summary>
public static class WallRebarPlacer
{
    /// <summary>
    /// Lee la geometría del muro y comprueba que admita armadura; si no, <paramref name="reason"/>
    /// dice por qué y termina en «; se omitió.».
    /// </summary>
    internal static bool CanHost(Wall wall, out WallGeometry geometry, out string reason)
    {
        reason = null;
        geometry = WallGeometry.TryRead(wall, out var problem);
        if (geometry is null)
        {
            reason = $"{problem}; se omitió.";
            return false;
        }
        if (!RebarHostData.IsValidHost(wall))
        {
            geometry = null;
            reason = "no puede alojar armadura (comprueba que sea estructural y que su material estructural sea hormigón); se omitió.";
            return false;
        }
        return true;
    }

    public static PlacementResult PlaceMany(Document doc, IList<WallJob> jobs) =>
        FlatRebarHelpers.PlaceJobs(doc, jobs, "No hay muros que armar.",
            jobs?.Count == 1
                ? "Armado Estructural - armado de muro de bloques"
                : $"Armado Estructural - armado de {jobs?.Count} muros de bloques",
            job => job.Label,
            (job, barTypes, result) =>
            {
                if (!CanHost(job.Wall, out var geometry, out var reason))
                    return reason;
                foreach (var set in job.Plan.BarSets)
                    PlaceBarSet(doc, job.Wall, set, geometry, barTypes, result);
                return null;
            });

    private static void PlaceBarSet(Document doc, Wall wall, WallBarSet set, WallGeometry g,
        Dictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        // Vertical and jamb bars run up the wall at depth YMm, their bottom leg across the thickness,
        // and repeat along the wall; the others run along it at their height, legs hanging down, and
        // repeat across the thickness.
        bool vertical = set.IsVertical;
        Func<double, double, XYZ> local = vertical
            ? (along, elevation) => g.ToModel(set.FirstPositionMm, elevation, along)
            : (along, elevation) => g.ToModel(along, set.FirstPositionMm, elevation);
        XYZ distribution = vertical ? g.AxisX : g.AxisY;
        FlatRebarHelpers.PlaceSet(doc, set.Description, set.BarTypeId, barTypes, result,
            (barType, label) => FlatRebarHelpers.CreateBarWithLegs(doc, wall, barType, local, set.StartMm, set.EndMm,
                vertical ? set.YMm : set.ElevationMm, set.StartLegMm, set.EndLegMm, vertical ? +1 : -1,
                distribution, label, result),
            distribution, set.Count, set.SpacingMm, vertical);
    }
}
