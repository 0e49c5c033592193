using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RevitRebar2025.Tests;

/// <summary>Stand-in documents, elements and solids for the tests, in Revit feet.</summary>
internal static class Fixtures
{
    /// <summary>Settings and the licence store write under a folder of the test run, never the user's.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "RevitRebar2025.Tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("HOME", folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    internal static double Ft(double mm) => mm / 304.8;
    internal static double Mm(double ft) => ft * 304.8;

    internal static XYZ P(double xMm, double yMm, double zMm) => new(Ft(xMm), Ft(yMm), Ft(zMm));

    internal static RebarBarType BarType(Document doc, string name, double diameterMm) => doc.Add(new RebarBarType
    {
        Name = name,
        BarModelDiameter = Ft(diameterMm),
        BarNominalDiameter = Ft(diameterMm),
        StandardBendDiameter = Ft(6 * diameterMm),
        StirrupTieBendDiameter = Ft(4 * diameterMm),
    });

    internal static RebarHookType HookType(Document doc, string name, double degrees) =>
        doc.Add(new RebarHookType { Name = name, Style = RebarStyle.StirrupTie, HookAngle = degrees * Math.PI / 180 });

    /// <summary>A polyhedron from its faces: outward normal and loops of corner points (the first loop
    /// outer); faces that meet share one edge object.</summary>
    internal static Solid Polyhedron(params (XYZ normal, XYZ[][] loops)[] faces)
    {
        var edges = new Dictionary<string, Edge>();
        string Key(XYZ p) => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}";
        Edge E(XYZ a, XYZ b)
        {
            string ka = Key(a), kb = Key(b);
            string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
            if (!edges.TryGetValue(key, out Edge edge))
                edges[key] = edge = new Edge(Line.CreateBound(a, b));
            return edge;
        }
        return new Solid(faces.Select(f => (Face)new PlanarFace(f.normal,
            f.loops.Select(l => l.Select((p, i) => E(p, l[(i + 1) % l.Length])).ToArray()))).ToList());
    }

    /// <summary>A box from its min corner: lx along ax, ly along ay (horizontal units), lz up.</summary>
    internal static Solid Box(XYZ corner, XYZ ax, XYZ ay, double lx, double ly, double lz)
    {
        XYZ V(int i, int j, int k) => corner + ax * (i * lx) + ay * (j * ly) + XYZ.BasisZ * (k * lz);
        (XYZ, XYZ[][]) Face(XYZ normal, params XYZ[] corners) => (normal, new[] { corners });
        return Polyhedron(
            Face(-XYZ.BasisZ, V(0, 0, 0), V(1, 0, 0), V(1, 1, 0), V(0, 1, 0)),
            Face(XYZ.BasisZ, V(0, 0, 1), V(0, 1, 1), V(1, 1, 1), V(1, 0, 1)),
            Face(-ay, V(0, 0, 0), V(0, 0, 1), V(1, 0, 1), V(1, 0, 0)),
            Face(ay, V(0, 1, 0), V(1, 1, 0), V(1, 1, 1), V(0, 1, 1)),
            Face(-ax, V(0, 0, 0), V(0, 1, 0), V(0, 1, 1), V(0, 0, 1)),
            Face(ax, V(1, 0, 0), V(1, 0, 1), V(1, 1, 1), V(1, 1, 0)));
    }

    /// <summary>
    /// A straight wall along +X from the origin, thickness along +Y, with a rectangular hole through it
    /// from (x0, z0) to (x1, z1); all in mm.
    /// </summary>
    internal static Solid WallWithHole(double length, double thickness, double height, double x0, double x1, double z0, double z1)
    {
        XYZ[] Rect(double y, double a0, double a1, double b0, double b1) =>
            new[] { P(a0, y, b0), P(a1, y, b0), P(a1, y, b1), P(a0, y, b1) };
        XYZ[] Across(Func<double, XYZ> at0, Func<double, XYZ> at1) => new[] { at0(0), at1(0), at1(thickness), at0(thickness) };
        return Polyhedron(
            (-XYZ.BasisY, new[] { Rect(0, 0, length, 0, height), Rect(0, x0, x1, z0, z1) }),
            (XYZ.BasisY, new[] { Rect(thickness, 0, length, 0, height), Rect(thickness, x0, x1, z0, z1) }),
            (-XYZ.BasisZ, new[] { Across(y => P(0, y, 0), y => P(length, y, 0)) }),
            (XYZ.BasisZ, new[] { Across(y => P(0, y, height), y => P(length, y, height)) }),
            (-XYZ.BasisX, new[] { Across(y => P(0, y, 0), y => P(0, y, height)) }),
            (XYZ.BasisX, new[] { Across(y => P(length, y, 0), y => P(length, y, height)) }),
            (XYZ.BasisZ, new[] { Across(y => P(x0, y, z0), y => P(x1, y, z0)) }),
            (-XYZ.BasisZ, new[] { Across(y => P(x0, y, z1), y => P(x1, y, z1)) }),
            (XYZ.BasisX, new[] { Across(y => P(x0, y, z0), y => P(x0, y, z1)) }),
            (-XYZ.BasisX, new[] { Across(y => P(x1, y, z0), y => P(x1, y, z1)) }));
    }

    /// <summary>A slab from (0, 0, −thickness) to (length, width, 0) with a hole from (x0, y0) to (x1, y1); all in mm.</summary>
    internal static Solid SlabWithHole(double length, double width, double thickness, double x0, double x1, double y0, double y1)
    {
        XYZ[] Rect(double z, double a0, double a1, double b0, double b1) =>
            new[] { P(a0, b0, z), P(a1, b0, z), P(a1, b1, z), P(a0, b1, z) };
        XYZ[] Side(XYZ a, XYZ b) => new[] { a, b, b + XYZ.BasisZ * Ft(thickness), a + XYZ.BasisZ * Ft(thickness) };
        double z = -thickness;
        return Polyhedron(
            (-XYZ.BasisZ, new[] { Rect(z, 0, length, 0, width), Rect(z, x0, x1, y0, y1) }),
            (XYZ.BasisZ, new[] { Rect(0, 0, length, 0, width), Rect(0, x0, x1, y0, y1) }),
            (-XYZ.BasisY, new[] { Side(P(0, 0, z), P(length, 0, z)) }),
            (XYZ.BasisY, new[] { Side(P(0, width, z), P(length, width, z)) }),
            (-XYZ.BasisX, new[] { Side(P(0, 0, z), P(0, width, z)) }),
            (XYZ.BasisX, new[] { Side(P(length, 0, z), P(length, width, z)) }),
            (XYZ.BasisY, new[] { Side(P(x0, y0, z), P(x1, y0, z)) }),
            (-XYZ.BasisY, new[] { Side(P(x0, y1, z), P(x1, y1, z)) }),
            (XYZ.BasisX, new[] { Side(P(x0, y0, z), P(x0, y1, z)) }),
            (-XYZ.BasisX, new[] { Side(P(x1, y0, z), P(x1, y1, z)) }));
    }

    /// <summary>A basic structural wall along +X from (0, 0, 0), its location line on the axis of its thickness.</summary>
    internal static Wall Wall(Document doc, Solid solid, double length, double thickness)
    {
        var type = doc.Add(new WallType { Name = "Bloque " + thickness, Kind = WallKind.Basic });
        var wall = new Wall
        {
            WallType = type,
            Width = Ft(thickness),
            Location = new LocationCurve(Line.CreateBound(P(0, thickness / 2, 0), P(length, thickness / 2, 0))),
        };
        return Structural(doc, wall, BuiltInCategory.OST_Walls, solid);
    }

    /// <summary>A vertical cylinder standing on its bottom centre; each circle is two arcs.</summary>
    internal static Solid Cylinder(XYZ bottomCenter, double radius, double height)
    {
        XYZ top = bottomCenter + XYZ.BasisZ * height;
        Edge[] Circle(XYZ c) => new[]
        {
            new Edge(new Arc(c, radius, 0, Math.PI, XYZ.BasisX, XYZ.BasisY)),
            new Edge(new Arc(c, radius, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)),
        };
        Edge[] bottom = Circle(bottomCenter), upper = Circle(top);
        var side = new Face(new[] { bottom.Concat(upper) }, 2 * Math.PI * radius * height);
        return new Solid(new Face[] { new PlanarFace(-XYZ.BasisZ, new[] { bottom }), new PlanarFace(XYZ.BasisZ, new[] { upper }), side },
            Math.PI * radius * radius * height);
    }

    /// <summary>Geometry as a loadable family gives it: the solids inside a GeometryInstance.</summary>
    internal static GeometryElement InInstance(params Solid[] solids) =>
        new(new GeometryObject[] { new GeometryInstance(new GeometryElement(solids)) });

    internal static T Structural<T>(Document doc, T element, BuiltInCategory category, params Solid[] solids) where T : Element
    {
        element.Category = new Category(category);
        element.CanHostRebar = true;
        element.Geometry = InInstance(solids);
        if (element is FamilyInstance instance)
            instance.StructuralMaterialType = StructuralMaterialType.Concrete;
        return doc.Add(element);
    }

    internal static List<Rebar> Rebars(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

    /// <summary>Start and end of a straight bar, in mm.</summary>
    internal static (XYZ start, XYZ end) EndsMm(Rebar bar)
    {
        XYZ a = bar.Curves[0].GetEndPoint(0), b = bar.Curves[bar.Curves.Count - 1].GetEndPoint(1);
        return (a * 304.8, b * 304.8);
    }
}
