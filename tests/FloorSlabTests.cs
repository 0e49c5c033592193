using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>
/// Part 002 one-way and two-way floor slabs: SlabGeometry → FloorSlabSupportReader → FloorSlabRebarViewModel →
/// SlabRebarPlacer, as FloorSlabRebarCommandBase joins them.
/// </summary>
public class FloorSlabTests
{
    /// <summary>A 300 × 500 beam under the slab (its top at z = 0), from (x0, y0) to (x1, y1) in mm.</summary>
    private static void Beam(Document doc, double x0, double y0, double x1, double y1)
    {
        XYZ a = P(x0, y0, 0), b = P(x1, y1, 0);
        XYZ axis = (b - a).Normalize(), side = XYZ.BasisZ.CrossProduct(axis);
        var beam = new FamilyInstance { StructuralType = StructuralType.Beam, Location = new LocationCurve(Line.CreateBound(a, b)) };
        Structural(doc, beam, BuiltInCategory.OST_StructuralFraming,
            Box(a - side * Ft(150) - axis * Ft(150) - XYZ.BasisZ * Ft(500), axis, side, a.DistanceTo(b) + Ft(300), Ft(300), Ft(500)));
    }

    private static (SlabJob job, PlacementResult result, SlabGeometry g) Arm(Document doc, FloorSlabKind kind, double length, double width)
    {
        BarType(doc, "10M", 10);
        BarType(doc, "12M", 12);
        Floor slab = FoundationSlabTests.Slab(doc, BuiltInCategory.OST_Floors, Box(P(0, 0, -200), XYZ.BasisX, XYZ.BasisY, Ft(length), Ft(width), Ft(200)));
        Assert.True(SlabGeometry.IsElevatedSlab(slab));
        SlabGeometry g = SlabGeometry.TryRead(slab, out string reason);
        Assert.NotNull(g);
        FloorSlabSupportReader.Read(doc, slab, g);

        var vm = new FloorSlabRebarViewModel(kind, MasonryWallTests.BarOptions(doc));
        vm.LoadSlab("Losa", g.Outline);
        var job = new SlabJob(slab, vm.BuildPlan(g.Outline), "Losa " + slab.Id.Value);
        PlacementResult result = SlabRebarPlacer.PlaceMany(doc, new[] { job }, "losa", "losas");

        Assert.Empty(result.Problems);
        Assert.Equal((1, job.Plan.BarSets.Count), (result.ColumnsReinforced, result.LongitudinalBars));
        // Bent-up bars (camellas) follow their profile: the first bar of each set, point by point.
        foreach (var (set, id) in job.Plan.BarSets.Zip(result.CreatedIds).Where(p => p.First.Profile != null))
        {
            var bar = (Rebar)doc.GetElement(id);
            bool alongX = set.Direction == FootingBarDirection.AlongX;
            List<XYZ> points = bar.Curves.Select(c => c.GetEndPoint(0)).Append(bar.Curves[^1].GetEndPoint(1)).ToList();
            List<XYZ> expected = set.Profile.Select(p => alongX ? g.ToModel(p.X, set.FirstPositionMm, p.Y) : g.ToModel(set.FirstPositionMm, p.X, p.Y)).ToList();
            Assert.Equal(expected.Count + 2, points.Count);
            Assert.All(expected.Zip(points.Skip(1)), p => Assert.True(p.First.DistanceTo(p.Second) < 1e-9, set.Description));
            Assert.Equal(set.Count, bar.GetShapeDrivenAccessor().Count);
        }
        return (job, result, g);
    }

    [Fact]
    public void OneWaySlabSpansBetweenItsTwoBeams()
    {
        var doc = new Document();
        Beam(doc, 0, 0, 8000, 0);
        Beam(doc, 0, 3000, 8000, 3000);
        // A beam that crosses under the slab at an angle is no support.
        Beam(doc, 1000, 500, 3000, 2500);
        var (job, result, g) = Arm(doc, FloorSlabKind.OneWay, 8000, 3000);

        Assert.Equal(2, g.Outline.Supports.Count);
        Assert.All(g.Outline.Supports, s => Assert.True(s.SupportsBarsAlongY && !s.SupportsBarsAlongX));
        Assert.Contains(g.Outline.ReadNotes, n => n.StartsWith("1 viga(s) o muro(s) bajo la losa no son rectos o no son paralelos"));
        // The main bars span between the two beams, across the 3000 mm; bars along X only distribute.
        List<SlabBarSet> main = job.Plan.BarSets.Where(s => s.Mat == FootingMat.Bottom && s.Role != SlabBarRole.Continuous).ToList();
        Assert.NotEmpty(main);
        Assert.All(main, s => Assert.Equal(FootingBarDirection.AlongY, s.Direction));
        Assert.All(job.Plan.BarSets.Where(s => s.Direction == FootingBarDirection.AlongX), s => Assert.Contains("repartición", s.Description));
        Assert.DoesNotContain(job.Plan.BarSets, s => s.Role == SlabBarRole.Corner);
    }

    [Fact]
    public void TwoWaySlabSpansBothWaysWithCornerBars()
    {
        var doc = new Document();
        Beam(doc, 0, 0, 5000, 0);
        Beam(doc, 0, 4000, 5000, 4000);
        Beam(doc, 0, 0, 0, 4000);
        Beam(doc, 5000, 0, 5000, 4000);
        var (job, result, g) = Arm(doc, FloorSlabKind.TwoWay, 5000, 4000);

        Assert.Equal(4, g.Outline.Supports.Count);
        // Bent-up bars span both ways, and each of the four corners gets bars in both mats and directions.
        Assert.Contains(job.Plan.BarSets, s => s.Role == SlabBarRole.BentUp && s.Direction == FootingBarDirection.AlongX);
        Assert.Contains(job.Plan.BarSets, s => s.Role == SlabBarRole.BentUp && s.Direction == FootingBarDirection.AlongY);
        Assert.Equal(16, job.Plan.BarSets.Count(s => s.Role == SlabBarRole.Corner));
    }
}
