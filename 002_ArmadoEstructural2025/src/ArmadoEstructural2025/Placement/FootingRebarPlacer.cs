using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Crea la armadura de las zapatas a partir de sus planes: cada conjunto es una barra recta con sus patas
/// repetida a través de su dirección, medida desde la esquina mínima de la cara inferior.
/// </summary>
public static class FootingRebarPlacer
{
    public static PlacementResult PlaceMany(Document doc, IList<FootingJob> jobs) =>
        FlatRebarHelpers.PlaceJobs(doc, jobs, "No hay zapatas que armar.",
            jobs?.Count == 1
                ? "Armado Estructural - armado de zapata"
                : $"Armado Estructural - armado de {jobs?.Count} zapatas",
            job => job.Label,
            (job, barTypes, result) =>
            {
                // The job carries no geometry, so the footing is read again.
                if (!FootingGeometryReader.TryRead(job.Footing, out FootingGeometry geometry, out string problem))
                    return $"{problem.TrimEnd('.')}; se omitió.";
                if (!RebarHostData.IsValidHost(job.Footing))
                    return "no puede alojar armadura (comprueba que sea estructural y que su material estructural sea hormigón); se omitió.";
                foreach (var set in job.Plan.BarSets)
                    PlaceBarSet(doc, job.Footing, set, geometry, barTypes, result);
                return null;
            });

    private static void PlaceBarSet(Document doc, Element footing, FootingBarSet set, FootingGeometry g,
        Dictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        // The plan measures from the min corner of the bottom face; the geometry's origin is the
        // centre of that face. Bars along X run along L and repeat across B, and the reverse.
        XYZ corner = g.Origin - g.AxisLong * (g.LengthLong / 2) - g.AxisShort * (g.LengthShort / 2);
        bool alongX = set.Direction == FootingBarDirection.AlongX;
        XYZ along = alongX ? g.AxisLong : g.AxisShort;
        XYZ distribution = alongX ? g.AxisShort : g.AxisLong;
        Func<double, double, XYZ> local = (a, z) =>
            corner + along * FlatRebarHelpers.Mm(a) + distribution * FlatRebarHelpers.Mm(set.FirstPositionMm) + XYZ.BasisZ * FlatRebarHelpers.Mm(z);
        // Bottom mat legs go up, top mat legs go down.
        FlatRebarHelpers.PlaceSet(doc, set.Description, set.BarTypeId, barTypes, result,
            (barType, label) => FlatRebarHelpers.CreateBarWithLegs(doc, footing, barType, local, set.BarStartMm, set.BarEndMm,
                set.ElevationMm, set.StartLegMm, set.EndLegMm, set.Mat == FootingMat.Bottom ? +1 : -1,
                distribution, label, result),
            distribution, set.Count, set.SpacingMm);
    }
}
