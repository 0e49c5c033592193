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

    /// <summary>
    /// A box from its min corner: lx along ax, ly along ay (horizontal units), lz up. Twelve shared
    /// edges, six planar faces with outward normals.
    /// </summary>
    internal static Solid Box(XYZ corner, XYZ ax, XYZ ay, double lx, double ly, double lz)
    {
        XYZ V(int i, int j, int k) => corner + ax * (i * lx) + ay * (j * ly) + XYZ.BasisZ * (k * lz);
        var edges = new Dictionary<string, Edge>();
        Edge E(int a, int b)
        {
            string key = Math.Min(a, b) + "-" + Math.Max(a, b);
            if (!edges.TryGetValue(key, out Edge edge))
                edges[key] = edge = new Edge(Line.CreateBound(V(a >> 2, (a >> 1) & 1, a & 1), V(b >> 2, (b >> 1) & 1, b & 1)));
            return edge;
        }
        // Vertex index = i*4 + j*2 + k.
        PlanarFace Face(XYZ normal, params int[] v) =>
            new(normal, new[] { new[] { E(v[0], v[1]), E(v[1], v[2]), E(v[2], v[3]), E(v[3], v[0]) } });
        return new Solid(new Face[]
        {
            Face(-XYZ.BasisZ, 0, 4, 6, 2),
            Face(XYZ.BasisZ, 1, 3, 7, 5),
            Face(-ay, 0, 1, 5, 4),
            Face(ay, 2, 6, 7, 3),
            Face(-ax, 0, 2, 3, 1),
            Face(ax, 4, 5, 7, 6),
        });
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
