/*
 * Checks that a beam read by BeamGeometryReader and then armed by BeamRebarBuilder gets the bars
 * the arithmetic below predicts, and that rolled or sloped beams and layouts that do not fit are
 * refused with their messages. Project and Beam build a fresh document, settings and beam for each
 * test, so no state is shared between tests. The bars are read back from that document, and their
 * style tells longitudinal bars from stirrups.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 001 beams: BeamGeometryReader → BeamRebarBuilder, as ReinforceBeamsCommand joins them.</summary>
public class BeamTests
{
    private static (Document doc, BeamRebarSettings settings) Project()
    {
        var doc = new Document();
        RebarBarType main = BarType(doc, "16M", 16);
        // These values feed the asserted numbers: cover 40, 10 mm stirrups and 16 mm main bars fix
        // the bar positions, extension A of 300 with B of 0 gives the −300 and 5960 bar ends, and
        // the 100 and 200 spacings give the three stirrup sets.
        var settings = new BeamRebarSettings
        {
            BottomBarType = main,
            TopBarType = main,
            SideBarType = BarType(doc, "12M", 12),
            StirrupBarType = BarType(doc, "10M", 10),
            StirrupHookType = HookType(doc, "Estribo 135", 135),
            CoverMm = 40,
            BottomBars = 3,
            TopBars = 2,
            StirrupSpacingConfinedMm = 100,
            StirrupSpacingMiddleMm = 200,
            ConfinedAutomatic = true,
            ExtendMainBars = true,
            MainExtensionAMm = 300,
            MainExtensionBMm = 0,
            SideBarsEnabled = true,
            SideBarsPerFace = 1,
        };
        return (doc, settings);
    }

    /// <summary>A 300 × 500 beam, 6000 mm long along X, its top at z = 3000 mm.</summary>
    private static FamilyInstance Beam(Document doc)
    {
        var beam = new FamilyInstance
        {
            StructuralType = StructuralType.Beam,
            Location = new LocationCurve(Line.CreateBound(P(0, 0, 3000), P(6000, 0, 3000))),
        };
        // The box starts at y = −150 and z = 2500 with width 300 and height 500, so the section
        // runs from the soffit up to the location line, centred on y = 0; its mid-height is 2750,
        // and 2750 ∓ 192 gives the bar levels 2558 and 2942 asserted below.
        return Structural(doc, beam, BuiltInCategory.OST_StructuralFraming,
            Box(P(0, -150, 2500), XYZ.BasisX, XYZ.BasisY, Ft(6000), Ft(300), Ft(500)));
    }

    [Fact]
    public void BeamGetsBottomTopAndSideBarsAndStirrupsInThreeZones()
    {
        var (doc, settings) = Project();
        FamilyInstance beam = Beam(doc);

        // error is passed as the assertion message, so a refused read shows its reason.
        Assert.True(BeamGeometryReader.TryRead(beam, out BeamGeometry g, out string error), error);
        Assert.Equal(6000, Mm(g.Length), 6);
        Assert.Equal(300, Mm(g.Width), 6);
        Assert.Equal(500, Mm(g.Height), 6);

        new BeamRebarBuilder(doc, settings).Build(beam, g);

        List<Rebar> bars = Rebars(doc).Where(r => r.Style == RebarStyle.Standard).ToList();
        // Seven longitudinal bars: 3 bottom, 2 top and one side bar on each of the two faces.
        Assert.Equal(3 + 2 + 2, bars.Count);
        // Bottom bars 250 − 40 − 10 − 8 = 192 below mid-height, spread ±(150 − 58) = ±92 across.
        List<Rebar> bottom = bars.Where(b => Math.Abs(EndsMm(b).start.Z - 2558) < 1e-6).ToList();
        Assert.Equal(new[] { -92.0, 0, 92 }, bottom.Select(b => Math.Round(EndsMm(b).start.Y, 6)).OrderBy(y => y));
        Assert.Equal(2, bars.Count(b => Math.Abs(EndsMm(b).start.Z - 2942) < 1e-6));
        // Main bars pass the start face by 300 mm; end B has no extension, so they stop one cover inside.
        Assert.All(bottom, b => Assert.Equal(-300, EndsMm(b).start.X, 6));
        Assert.All(bottom, b => Assert.Equal(5960, EndsMm(b).end.X, 6));
        // One side bar per face at mid-height, between the covers, against the stirrup legs.
        List<Rebar> side = bars.Where(b => b.BarType == settings.SideBarType).ToList();
        // 94 = 150 − 40 cover − 10 stirrup − 6, half the 12 mm side bar, so they sit 2 mm further
        // out than the 16 mm bottom bars at 92.
        Assert.Equal(new[] { -94.0, 94 }, side.Select(b => Math.Round(EndsMm(b).start.Y, 6)).OrderBy(y => y));
        Assert.All(side, b => Assert.Equal(40, EndsMm(b).start.X, 6));

        // Confined zones of 2h = 1000: 11 stirrups at 100 at each end; 3920 mm between them in 20 steps of 196.
        var sets = Rebars(doc).Where(r => r.Style == RebarStyle.StirrupTie)
            .Select(t => (a: Math.Round(Mm(t.Curves[0].GetEndPoint(0).X), 6), n: t.GetShapeDrivenAccessor().Count,
                s: Math.Round(Mm(t.GetShapeDrivenAccessor().Spacing), 6)))
            .OrderBy(t => t.a).ToList();
        // The central set starts one 196 step after the first zone ends at 40 + 10·100 = 1040, so
        // at 1236; its 19 bars end at 1236 + 18·196 = 4764, one step before 4960, and the last set
        // ends at 4960 + 1000 = 5960, one cover inside the end face.
        Assert.Equal(new[] { (40.0, 11, 100.0), (1236.0, 19, 196.0), (4960.0, 11, 100.0) }, sets);
    }

    [Fact]
    public void BeamsAndLayoutsTheCodeCannotArmAreRefusedWithTheirReason()
    {
        var (doc, settings) = Project();

        FamilyInstance rolled = Beam(doc);
        rolled.Parameters[BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE] = new Parameter(0.3);
        Assert.False(BeamGeometryReader.TryRead(rolled, out _, out string reason));
        Assert.Equal("La viga tiene la sección girada; no se soporta.", reason);

        // Turned by a quarter turn is still a rectangle on its side.
        FamilyInstance quarter = Beam(doc);
        quarter.Parameters[BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE] = new Parameter(Math.PI / 2);
        Assert.True(BeamGeometryReader.TryRead(quarter, out _, out _));

        FamilyInstance sloped = Beam(doc);
        sloped.Location = new LocationCurve(Line.CreateBound(P(0, 0, 3000), P(6000, 0, 3500)));
        Assert.False(BeamGeometryReader.TryRead(sloped, out _, out reason));
        Assert.Equal("Solo se soportan vigas horizontales.", reason);

        FamilyInstance beam = Beam(doc);
        Assert.True(BeamGeometryReader.TryRead(beam, out BeamGeometry g, out _));
        // g is still the valid read from above, so this failure comes from the side-bar layout
        // alone.
        settings.SideBarsPerFace = 12;
        var ex = Assert.Throws<InvalidOperationException>(() => new BeamRebarBuilder(doc, settings).Build(beam, g));
        Assert.Equal("Las 12 barras laterales por cara no caben en la altura con la separación mínima.", ex.Message);

        // With side bars off, their check cannot be the one reported, so the six bottom bars are
        // what fails the width.
        settings.SideBarsEnabled = false;
        settings.BottomBars = 6;
        ex = Assert.Throws<InvalidOperationException>(() => new BeamRebarBuilder(doc, settings).Build(beam, g));
        Assert.Equal("Las 6 barras inferiores no caben en el ancho con la separación mínima.", ex.Message);
    }
}
