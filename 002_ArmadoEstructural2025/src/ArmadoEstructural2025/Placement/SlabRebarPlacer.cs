using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Crea la armadura de las losas a partir de sus planes: cada conjunto es una barra (recta con patas, o
/// siguiendo el perfil de una camella) repetida a través de su dirección.
/// </summary>
public static class SlabRebarPlacer
{
    /// <param name="singular">Name of one slab in the undo step, e.g. «losa de cimentación».</param>
    /// <param name="plural">Name of several, e.g. «losas de cimentación».</param>
    public static PlacementResult PlaceMany(Document doc, IList<SlabJob> jobs, string singular, string plural) =>
        FlatRebarHelpers.PlaceJobs(doc, jobs, "No hay losas que armar.",
            jobs?.Count == 1
                ? $"Armado Estructural - armado de {singular}"
                : $"Armado Estructural - armado de {jobs?.Count} {plural}",
            job => job.Label,
            (job, barTypes, result) =>
            {
                // The plan holds local millimetres only, so the frame is read again.
                SlabGeometry geometry = SlabGeometry.TryRead(job.Slab, out string reason);
                if (geometry == null)
                    return $"{reason}; se omitió.";
                foreach (var set in job.Plan.BarSets)
                    PlaceBarSet(doc, job.Slab, set, geometry, barTypes, result);
                return null;
            });

    private static void PlaceBarSet(Document doc, Element slab, SlabBarSet set, SlabGeometry g,
        Dictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        // Bars along X repeat along Y, and the reverse; (along, z) is the point of the first bar.
        bool alongX = set.Direction == FootingBarDirection.AlongX;
        XYZ distribution = alongX ? g.AxisY : g.AxisX;
        Func<double, double, XYZ> local = alongX
            ? (along, z) => g.ToModel(along, set.FirstPositionMm, z)
            : (along, z) => g.ToModel(set.FirstPositionMm, along, z);
        // Bottom mat legs go up, top mat legs go down.
        FlatRebarHelpers.PlaceSet(doc, set.Description, set.BarTypeId, barTypes, result,
            (barType, label) => set.Profile != null
                ? FlatRebarHelpers.CreateProfileBar(doc, slab, barType, local, set.Profile, set.StartLegMm, set.EndLegMm,
                    set.ElevationMm, distribution, label, result)
                : FlatRebarHelpers.CreateBarWithLegs(doc, slab, barType, local, set.BarStartMm, set.BarEndMm,
                    set.ElevationMm, set.StartLegMm, set.EndLegMm, set.Mat == FootingMat.Bottom ? +1 : -1,
                    distribution, label, result),
            distribution, set.Count, set.SpacingMm);
    }
}
