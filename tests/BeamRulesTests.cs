using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>
/// Part 002 beams: the view model, plan and placer use WPF types, so these test the beam reader and the
/// rules that decide the bars: the stirrup zones and the bar end lengths.
/// </summary>
public class BeamRulesTests
{
    private static FamilyInstance Beam(Document doc, XYZ start, XYZ end)
    {
        XYZ axis = (end - start).Normalize(), side = XYZ.BasisZ.CrossProduct(axis);
        var beam = new FamilyInstance { StructuralType = StructuralType.Beam, Location = new LocationCurve(Line.CreateBound(start, end)) };
        return Structural(doc, beam, BuiltInCategory.OST_StructuralFraming,
            Box(start - side * Ft(150) - XYZ.BasisZ * Ft(500), axis, side, start.DistanceTo(end), Ft(300), Ft(500)));
    }

    [Fact]
    public void BeamReaderGivesTheSectionFrameAndRefusesRotatedSections()
    {
        var doc = new Document();
        FamilyInstance beam = Beam(doc, P(1000, 1000, 3000), P(1000 + 3000, 1000 + 4000, 3000));

        BeamGeometry g = BeamGeometry.TryRead(beam, out string reason);
        Assert.NotNull(g);
        Assert.Equal((5000.0, 300.0, 500.0), (Math.Round(g.LengthMm, 6), Math.Round(g.WidthMm, 6), Math.Round(g.DepthMm, 6)));
        // Origin at the start face, centred in the section; Y up through the depth.
        Assert.True(g.Origin.DistanceTo(P(1000, 1000, 2750)) < 1e-9);
        Assert.Equal(1, g.AxisY.Z, 9);
        Assert.True(g.ToModel(0, 250, 5000).DistanceTo(P(4000, 5000, 3000)) < 1e-9);

        beam.Parameters[BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE] = new Parameter(Math.PI / 2);
        Assert.Null(BeamGeometry.TryRead(beam, out reason));
        Assert.Equal("las vigas con rotación de sección todavía no están soportadas", reason);

        var vertical = new FamilyInstance { StructuralType = StructuralType.Beam, Location = new LocationCurve(Line.CreateBound(P(0, 0, 0), P(0, 0, 3000))) };
        Structural(doc, vertical, BuiltInCategory.OST_StructuralFraming, Box(P(-150, -150, 0), XYZ.BasisX, XYZ.BasisY, Ft(300), Ft(300), Ft(3000)));
        Assert.Null(BeamGeometry.TryRead(vertical, out reason));
        Assert.Equal("la viga es vertical; ármala como columna", reason);
    }

    [Fact]
    public void StirrupZonesFollowTheFrameCriterion()
    {
        // h = 500, cover 40, stirrup 10, bars 20 and 16: d = 440.
        ZoneParameters special = BeamStirrupLayoutCalculator.Aci(BeamConfinementCriterion.AciSpecial, 500, 40, 10, 20, 16, 50, false);
        // lo = 2h; so = min(d/4 = 110, 6·16 = 96, 150) → 95; s = d/2 = 220; the first stirrup at so/2.
        Assert.Equal((1000.0, 95.0, 220.0, 47.5), (special.ConfinedLength, special.ConfinedSpacing, special.CentralSpacing, special.FirstOffset));
        var runs = BeamStirrupLayoutCalculator.Compute(6000, special).Select(r => (r.Zone, r.Start, r.Count, r.Spacing)).ToList();
        Assert.Equal(new[]
        {
            ("Confinada inicial", 47.5, 12, 95.0),
            ("Central", 1215.0, 18, 210.0),
            ("Confinada final", 4907.5, 12, 95.0),
        }, runs);

        // Intermediate frames: so = min(d/4, 8·16, 24·10, 300) = 110.
        Assert.Equal(110, BeamStirrupLayoutCalculator.Aci(BeamConfinementCriterion.AciIntermediate, 500, 40, 10, 20, 16, 50, false).ConfinedSpacing);

        // Non-seismic: no confined zone, s = min(d/2, 600) over the whole beam.
        ZoneParameters plain = BeamStirrupLayoutCalculator.Aci(BeamConfinementCriterion.AciNonSeismic, 500, 40, 10, 20, 16, 50, false);
        Assert.Equal(0, plain.ConfinedLength);
        StirrupRun only = Assert.Single(BeamStirrupLayoutCalculator.Compute(6000, plain));
        Assert.Equal(("Central", 50.0, 28), (only.Zone, only.Start, only.Count));
        Assert.Equal(5900 / 27.0, only.Spacing, 9);
    }

    [Fact]
    public void BarEndsTakeTheLargerOfTopAndBottomBars()
    {
        // Straight: top bars with more than 300 mm of concrete below take ψt = 1.3:
        // 420·1.3 / (2.1·5) · 20 = 1040 → 1050, over the bottom bars' 640.
        BeamBarEndResult straight = BeamDevelopmentCalculator.Compute(BeamBarEndMode.AciStraight, 20, 16, 25, 420, 50, 60, 440, 0, false);
        Assert.Equal((1050.0, 0.0), (straight.Extension, straight.HookTail));
        Assert.Equal(800, BeamDevelopmentCalculator.Compute(BeamBarEndMode.AciStraight, 20, 16, 25, 420, 50, 60, 250, 0, false).Extension);

        // 90° hook: ldh = 420·1.6·(25/105 + 0.6) / (23·5) · 20^1.5 = 438 → 450, with a 12·db = 240 tail.
        BeamBarEndResult hook = BeamDevelopmentCalculator.Compute(BeamBarEndMode.AciHook90, 20, 16, 25, 420, 50, 60, 440, 0, false);
        Assert.Equal((450.0, 240.0), (hook.Extension, hook.HookTail));

        BeamBarEndResult manual = BeamDevelopmentCalculator.Compute(BeamBarEndMode.ManualHook90, 20, 16, 25, 420, 50, 60, 440, 500, false);
        Assert.Equal((500.0, 240.0), (manual.Extension, manual.HookTail));
        Assert.Equal(0, BeamDevelopmentCalculator.Compute(BeamBarEndMode.None, 20, 16, 25, 420, 50, 60, 440, 500, false).Extension);
        Assert.Equal(0, BeamDevelopmentCalculator.Compute(BeamBarEndMode.AciHook90, 20, 16, 0, 420, 50, 60, 440, 0, false).Extension);
    }
}
