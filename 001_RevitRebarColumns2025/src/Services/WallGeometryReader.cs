using Autodesk.Revit.DB;
using RevitRebarColumns2025.Models;
using PlacementWallGeometry = ArmadoEstructural2025.Placement.WallGeometry;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Reads a straight wall through the full add-in's wall reader and gives it in this add-in's
/// frame: feet, the start on one side face, absolute elevations.
/// </summary>
public static class WallGeometryReader
{
    public static bool TryRead(Wall wall, out WallGeometry geometry, out string reason)
    {
        geometry = null;
        PlacementWallGeometry read = PlacementWallGeometry.TryRead(wall, out reason);
        if (read == null)
            return false;

        geometry = new WallGeometry
        {
            // Origin is the wall start on its lower side face at the bottom, and AxisY points from
            // that face into the wall.
            Origin = read.Origin,
            Direction = read.AxisX,
            Normal = read.AxisY,
            UMin = 0,
            UMax = read.LengthFt,
            // Block walls carry their bars in the cells, at mid-thickness.
            VCenter = read.ThicknessFt / 2,
            Thickness = read.ThicknessFt,
            ZMin = read.Origin.Z,
            ZMax = read.Origin.Z + read.HeightFt,
            // A non-rectangular outline is reported as an opening too.
            HasOpeningsOrIrregularProfile = read.Openings.Count > 0,
        };
        return true;
    }
}
