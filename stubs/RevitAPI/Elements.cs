// Stand-in for the Revit 2025 API, written for this project from its callers (not the real RevitAPI.dll).
// Elements hold what a test fixture gives them: category, location, parameters, geometry, type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long value) { Value = value; }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
    }

    public class Category
    {
        public Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId((long)builtInCategory);
        }

        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    /// <summary>
    /// These members take the values -1 and then 0 to 5 in order, unlike Revit's, whose values are
    /// large negative numbers.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        STRUCTURAL_BEND_DIR_ANGLE,
        STRUCTURAL_MATERIAL_PARAM,
        WALL_BASE_CONSTRAINT,
        WALL_HEIGHT_TYPE,
        STRUCTURAL_BASE_LEVEL_PARAM,
        STRUCTURAL_TOP_LEVEL_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        private readonly double _double;
        private readonly ElementId _id;

        public Parameter(double value) { _double = value; StorageType = StorageType.Double; }
        public Parameter(ElementId value) { _id = value; StorageType = StorageType.ElementId; }

        public StorageType StorageType { get; }
        /// <summary>
        /// A double parameter always counts as having a value in this stub; Revit's HasValue can be
        /// false for a parameter that was never set.
        /// </summary>
        public bool HasValue => StorageType == StorageType.Double || _id is not null;
        public double AsDouble() => _double;
        public ElementId AsElementId() => _id ?? ElementId.InvalidElementId;
    }

    public class Location { }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public Location Location { get; set; }
        public bool IsValidObject { get; internal set; } = true;

        /// <summary>Test fixture data: the element's type, geometry, parameters and host validity.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public GeometryElement Geometry { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public Dictionary<BuiltInParameter, Parameter> Parameters { get; } = new Dictionary<BuiltInParameter, Parameter>();
        public bool CanHostRebar { get; set; }

        public ElementId GetTypeId() => TypeId;

        /// <summary>
        /// Ignores the options and gives the fixture's geometry; Revit's result follows the detail
        /// level and the other settings.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;

        /// <summary>The box set by the fixture, else the extents of the element's geometry.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view argument is ignored in this stub; in Revit a non-null view gives the
            // element's box as shown in that view.
            if (BoundingBox is not null || Geometry is null)
                return BoundingBox;
            List<XYZ> points = Points(Geometry).ToList();
            if (points.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        private static IEnumerable<XYZ> Points(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid)
                    foreach (Edge edge in solid.Edges)
                        foreach (XYZ p in edge.Tessellate())
                            yield return p;
                else if (item is GeometryInstance instance)
                    foreach (XYZ p in Points(instance.GetInstanceGeometry()))
                        yield return p;
                else if (item is GeometryElement nested)
                    foreach (XYZ p in Points(nested))
                        yield return p;
            }
        }

        public Parameter get_Parameter(BuiltInParameter parameter) =>
            Parameters.TryGetValue(parameter, out Parameter p) ? p : null;
    }

    public class ElementType : Element { }

    public class FamilySymbol : ElementType
    {
        public string FamilyName { get; set; } = "";
    }

    public enum StructuralMaterialType { Undefined, Steel, Concrete, PrecastConcrete, Wood, Other, Aluminum }

    public class FamilyInstance : Element
    {
        public Transform Transform { get; set; } = new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public Transform GetTransform() => Transform;
        public bool IsSlantedColumn { get; set; }
        public StructuralMaterialType StructuralMaterialType { get; set; }
        public Structure.StructuralType StructuralType { get; set; }
        public FamilySymbol Symbol { get; set; }
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class CompoundStructure
    {
        private readonly List<ElementId> _materials;

        public CompoundStructure(IEnumerable<ElementId> layerMaterials, int structuralMaterialIndex, int firstCoreLayerIndex)
        {
            _materials = layerMaterials.ToList();
            StructuralMaterialIndex = structuralMaterialIndex;
            _firstCore = firstCoreLayerIndex;
        }

        private readonly int _firstCore;
        public int StructuralMaterialIndex { get; }
        public int LayerCount => _materials.Count;
        public int GetFirstCoreLayerIndex() => _firstCore;
        public ElementId GetMaterialId(int index) => _materials[index];
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }
        public CompoundStructure GetCompoundStructure() => CompoundStructure;
    }

    public enum WallKind { Unknown, Basic, Curtain, Stacked }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public class FloorType : HostObjAttributes { }

    public class Wall : Element
    {
        public WallType WallType { get; set; }
        public double Width { get; set; }
    }

    public class Floor : Element
    {
        public FloorType FloorType { get; set; }
    }

    public class WallFoundation : Element { }

    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation { get; set; }
    }

    public class Material : Element
    {
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public enum StructuralAssetClass { Undefined, Basic, Generic, Metal, Concrete, Wood, Liquid, Gas, Plastic }

    public class StructuralAsset
    {
        public StructuralAssetClass StructuralAssetClass { get; set; }
        /// <summary>Internal stress units: see UnitUtils.</summary>
        public double ConcreteCompression { get; set; }
    }

    public class PropertySetElement : Element
    {
        public StructuralAsset StructuralAsset { get; set; }
        public StructuralAsset GetStructuralAsset() => StructuralAsset;
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
    }

    public class View3D : View { }

    public class Reference
    {
        public Reference(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }

    public class ElementSet { }

    public class CategorySet { }
}
