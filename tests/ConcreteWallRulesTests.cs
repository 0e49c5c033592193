using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>
/// Part 002 concrete walls: the command, view model and placer use WPF types, so these test the rules
/// they rest on: which hosts are taken, the bar end lengths and the stirrup zones.
/// </summary>
public class ConcreteWallRulesTests
{
    private static FamilyInstance Column(Document doc, double widthMm, double depthMm) =>
        Structural(doc, new FamilyInstance(), BuiltInCategory.OST_StructuralColumns,
            Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(widthMm), Ft(depthMm), Ft(3000)));

    [Fact]
    public void WallsAndWallShapedColumnsAreHostsAndSquareColumnsAreLeftToTheColumnTool()
    {
        var doc = new Document();

        // A 200 × 600 column is read as a wall: its long side becomes the wall's X.
        WallGeometry g = WallGeometry.TryReadColumn(Column(doc, 200, 600), out string reason);
        Assert.NotNull(g);
        Assert.Equal((600.0, 200.0, 3000.0), (Math.Round(g.LengthMm, 6), Math.Round(g.ThicknessMm, 6), Math.Round(g.HeightMm, 6)));
        Assert.Equal(1, Math.Abs(g.AxisX.Y), 6);
        Assert.Empty(g.Openings);

        Assert.Null(WallGeometry.TryReadColumn(Column(doc, 400, 500), out reason));
        Assert.Equal("su sección 500 × 400 mm no es de muro (el largo debe ser al menos 3 veces el ancho); ármala con «Armado Columna»", reason);

        Assert.True(ConcreteWallRebarPlacer.TryReadHost(Wall(doc, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(3000), Ft(250), Ft(3000)), 3000, 250), out g, out reason), reason);
        Assert.Equal(250, g.ThicknessMm, 6);
        FamilyInstance steel = Column(doc, 200, 800);
        steel.CanHostRebar = false;
        Assert.False(ConcreteWallRebarPlacer.TryReadHost(steel, out g, out reason));
        Assert.Equal("no puede alojar armadura (comprueba que su material estructural sea hormigón); se omitió.", reason);
    }

    [Fact]
    public void BarEndLengthsFollowAci318AndRoundUp()
    {
        // ld = fy / (2.1·√f'c) · db = 420 / 10.5 · 16 = 640 → 650 with room around the bar.
        Assert.Equal(650, DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, 16, 25, 420, 40, 100, 0, false).Length);
        // Spacing under one diameter: 1.4 instead of 2.1, 960 → 1000.
        Assert.Equal(1000, DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, 16, 25, 420, 40, 10, 0, false).Length);
        // Class B lap: 1.3 · 640 = 832 → 850; in inches the step is 2 in: 640 → 660.4.
        Assert.Equal(850, DevelopmentLengthCalculator.Compute(BarEndMode.AciLapTension, 16, 25, 420, 40, 100, 0, false).Length);
        Assert.Equal(660.4, DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, 16, 25, 420, 40, 100, 0, true).Length, 6);
        // Compression: 0.24·420/5·20 = 403.2 → 450.
        Assert.Equal(450, DevelopmentLengthCalculator.Compute(BarEndMode.AciCompression, 20, 25, 420, 40, 100, 0, false).Length);
        // Compression lap 0.071·420·16 = 477.1, a third more under f'c 21: 636.2 → 650.
        Assert.Equal(650, DevelopmentLengthCalculator.Compute(BarEndMode.AciLapCompression, 16, 18, 420, 40, 100, 0, false).Length);
        // √f'c is capped at 8.3 MPa: 420 / (2.1·8.3) · 16 = 385.5 → 400.
        BarEndResult strong = DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, 16, 100, 420, 40, 100, 0, false);
        Assert.Equal(400, strong.Length);
        Assert.Contains("limitado a 8,3 MPa", strong.Explanation);

        Assert.Equal(0, DevelopmentLengthCalculator.Compute(BarEndMode.None, 16, 25, 420, 40, 100, 500, false).Length);
        Assert.Equal(500, DevelopmentLengthCalculator.Compute(BarEndMode.Manual, 16, 25, 420, 40, 100, 500, false).Length);
        Assert.Equal(0, DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, 16, 0, 420, 40, 100, 0, false).Length);
    }

    [Fact]
    public void StirrupsFillTwoConfinedZonesTheMiddleAndTheJoint()
    {
        var zone = new ZoneParameters { ConfinedLength = 600, ConfinedSpacing = 100, CentralSpacing = 200, FirstOffset = 50, RoundingStep = 5 };

        var runs = StirrupLayoutCalculator.Compute(2700, zone, 200, true)
            .Select(r => (r.Zone, Math.Round(r.Start, 6), r.Count, Math.Round(r.Spacing, 6))).ToList();

        // 7 at 100 from 50 reach past lo; the middle 1400 mm takes 6 at 200, centred; the slab above adds 2.
        Assert.Equal(new[]
        {
            ("Confinada inferior", 50.0, 7, 100.0),
            ("Central", 850.0, 6, 200.0),
            ("Confinada superior", 2050.0, 7, 100.0),
            ("Nudo", 2750.0, 2, 100.0),
        }, runs);

        // The ACI criteria give one spacing over the whole height: the zones meet and merge.
        var uniform = new ZoneParameters { ConfinedLength = 2700, ConfinedSpacing = 100, CentralSpacing = 100, FirstOffset = 50, RoundingStep = 5 };
        StirrupRun only = Assert.Single(StirrupLayoutCalculator.Compute(2700, uniform));
        Assert.Equal(("Confinada", 27, 100.0), (only.Zone, only.Count, Math.Round(only.Spacing, 6)));
    }
}
