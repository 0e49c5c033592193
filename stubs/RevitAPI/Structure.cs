// Stand-in for the Revit 2025 API, written for this project from its callers (not the real RevitAPI.dll).
// Rebar creation records every argument on a new Rebar registered in the document, so tests can read it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
    public enum RebarStyle { Standard, StirrupTie }
    public enum RebarHookOrientation { Left = 1, Right = -1 }
    public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }
    public enum RebarShapeDefinitionByArcType { Arc, LappedCircle, Spiral }

    public class RebarBarType : ElementType
    {
        private readonly Dictionary<ElementId, bool> _permission = new Dictionary<ElementId, bool>();

        public double BarModelDiameter { get; set; }
        public double BarNominalDiameter { get; set; }
        public double StandardBendDiameter { get; set; }
        public double StirrupTieBendDiameter { get; set; }

        /// <summary>Per hook type: whether lengths are computed, and the hook and tangent lengths set.</summary>
        public Dictionary<ElementId, bool> AutoCalcHookLengths { get; } = new Dictionary<ElementId, bool>();
        public Dictionary<ElementId, double> HookLengths { get; } = new Dictionary<ElementId, double>();
        public Dictionary<ElementId, double> HookTangentLengths { get; } = new Dictionary<ElementId, double>();

        public bool GetHookPermission(ElementId hookId) => _permission.TryGetValue(hookId, out bool allowed) && allowed;
        public void SetHookPermission(ElementId hookId, bool permission) => _permission[hookId] = permission;
        public void SetAutoCalcHookLengths(ElementId hookId, bool autoCalculate) => AutoCalcHookLengths[hookId] = autoCalculate;
        public void SetHookLength(ElementId hookId, double length) => HookLengths[hookId] = length;
        public void SetHookTangentLength(ElementId hookId, double length) => HookTangentLengths[hookId] = length;
    }

    public class RebarHookType : ElementType
    {
        public RebarStyle Style { get; set; }
        /// <summary>Radians.</summary>
        public double HookAngle { get; set; }
        public double StraightLineMultiplier { get; set; }

        public static RebarHookType Create(Document doc, double angle, double multiplier)
        {
            if (angle <= 0 || angle > Math.PI)
                throw new Exceptions.ArgumentException("The hook angle must be between 0 and 180 degrees.");
            return doc.Add(new RebarHookType { HookAngle = angle, StraightLineMultiplier = multiplier });
        }
    }

    public abstract class RebarShapeDefinition { }

    public class RebarShapeDefinitionByArc : RebarShapeDefinition
    {
        public RebarShapeDefinitionByArcType Type { get; set; }
    }

    public class RebarShapeDefinitionBySegments : RebarShapeDefinition
    {
        public int NumberOfSegments { get; set; }
    }

    public class RebarShape : ElementType
    {
        public RebarStyle RebarStyle { get; set; }
        /// <summary>Fixture: the definition, or null for a shape whose definition cannot be read.</summary>
        public RebarShapeDefinition Definition { get; set; }

        public RebarShapeDefinition GetRebarShapeDefinition() =>
            Definition ?? throw new Exceptions.ApplicationException("The shape definition cannot be read.");
    }

    public class RebarHostData
    {
        private readonly Element _host;
        private RebarHostData(Element host) { _host = host; }

        public static RebarHostData GetRebarHostData(Element host) => new RebarHostData(host);
        public bool IsValidHost() => _host.CanHostRebar;
        public static bool IsValidHost(Element element) => element.CanHostRebar;
    }

    public class RebarShapeDrivenAccessor
    {
        internal RebarShapeDrivenAccessor(XYZ normal) { Normal = normal; }

        public XYZ Normal { get; }

        /// <summary>What the last layout call set: 1 bar when single.</summary>
        public int Count { get; private set; } = 1;
        public double Spacing { get; private set; }
        public bool BarsOnNormalSide { get; private set; } = true;
        public bool IncludeFirstBar { get; private set; } = true;
        public bool IncludeLastBar { get; private set; } = true;
        public (XYZ origin, XYZ xVec, XYZ yVec)? Box { get; private set; }

        public void ScaleToBox(XYZ origin, XYZ xVec, XYZ yVec) => Box = (origin, xVec, yVec);

        public void SetLayoutAsSingle()
        {
            Count = 1;
            Spacing = 0;
        }

        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide,
            bool includeFirstBar, bool includeLastBar)
        {
            if (numberOfBarPositions < 1 || spacing <= 0)
                throw new Exceptions.ArgumentException("The number of bars must be positive and the spacing greater than zero.");
            Count = numberOfBarPositions;
            Spacing = spacing;
            BarsOnNormalSide = barsOnNormalSide;
            IncludeFirstBar = includeFirstBar;
            IncludeLastBar = includeLastBar;
        }
    }

    public class Rebar : Element
    {
        private readonly RebarShapeDrivenAccessor _accessor;
        private readonly ElementId[] _hookTypeIds = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        private readonly RebarHookOrientation[] _orientations = new RebarHookOrientation[2];

        private Rebar(XYZ normal) { _accessor = new RebarShapeDrivenAccessor(normal); }

        // What the creation call was given.
        public RebarStyle Style { get; private set; }
        public RebarBarType BarType { get; private set; }
        public RebarShape Shape { get; private set; }
        public Element Host { get; private set; }
        public XYZ Normal => _accessor.Normal;
        public IList<Curve> Curves { get; private set; } = new List<Curve>();
        public XYZ Origin { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }
        public List<View> UnobscuredViews { get; } = new List<View>();

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType,
            RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves,
            RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            Check(doc, barType, host);
            if (curves is null || curves.Count == 0)
                throw new Exceptions.ArgumentException("The curves are empty.");
            // The bar must lie in a plane perpendicular to norm.
            foreach (Curve curve in curves)
                foreach (XYZ p in curve.Tessellate())
                    if (Math.Abs((p - curves[0].GetEndPoint(0)).DotProduct(norm.Normalize())) > 1e-6)
                        throw new Exceptions.ArgumentException("The curves do not lie in a plane perpendicular to norm.");
            for (int i = 0; i + 1 < curves.Count; i++)
                if (curves[i].GetEndPoint(1).DistanceTo(curves[i + 1].GetEndPoint(0)) > 1e-6)
                    throw new Exceptions.ArgumentException("The curves are not connected.");
            if (!useExistingShapeIfPossible && !createNewShape)
                return null;
            var rebar = new Rebar(norm.Normalize())
            {
                Style = style, BarType = barType, Host = host, Curves = curves.ToList(),
            };
            rebar._hookTypeIds[0] = startHook?.Id ?? ElementId.InvalidElementId;
            rebar._hookTypeIds[1] = endHook?.Id ?? ElementId.InvalidElementId;
            rebar._orientations[0] = startHookOrient;
            rebar._orientations[1] = endHookOrient;
            return doc.Add(rebar);
        }

        public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType,
            RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves,
            RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient)
        {
            if (rebarShape is null)
                throw new Exceptions.ArgumentException("The shape is null.");
            // Only the segment count is compared with the shape here; Revit also requires the
            // curves' geometry to fit the shape and fails when it does not.
            if (rebarShape.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments segments
                && segments.NumberOfSegments != curves.Count)
                throw new Exceptions.ArgumentException("The curves do not match the shape.");
            Rebar rebar = CreateFromCurves(doc, rebarShape.RebarStyle, barType, startHook, endHook, host, norm, curves,
                startHookOrient, endHookOrient, true, false);
            rebar.Shape = rebarShape;
            return rebar;
        }

        public static Rebar CreateFromRebarShape(Document doc, RebarShape rebarShape, RebarBarType barType,
            Element host, XYZ origin, XYZ xVec, XYZ yVec)
        {
            Check(doc, barType, host);
            if (rebarShape is null)
                throw new Exceptions.ArgumentException("The shape is null.");
            var rebar = new Rebar(xVec.CrossProduct(yVec).Normalize())
            {
                Style = rebarShape.RebarStyle, Shape = rebarShape, BarType = barType, Host = host,
                Origin = origin, XVec = xVec, YVec = yVec,
            };
            return doc.Add(rebar);
        }

        private static void Check(Document doc, RebarBarType barType, Element host)
        {
            if (barType is null || host is null)
                throw new Exceptions.ArgumentException("The bar type and the host are required.");
            if (!RebarHostData.IsValidHost(host))
                throw new Exceptions.ArgumentException("The element cannot host rebar.");
        }

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => _accessor;

        /// <summary>
        /// Every argument is ignored: the stored curves come back as given, whereas Revit builds
        /// the centreline from the bar itself, adding hooks and bend arcs unless they are
        /// suppressed and giving the curves of the chosen bar position.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex) => Curves.ToList();

        /// <summary>Fixture: the centreline Revit would compute after regeneration.</summary>
        public void SetCenterlineCurves(IList<Curve> curves) => Curves = curves.ToList();

        public ElementId GetHookTypeId(int end) => _hookTypeIds[end];
        public void SetHookTypeId(int end, ElementId hookTypeId) => _hookTypeIds[end] = hookTypeId;
        public RebarHookOrientation GetHookOrientation(int end) => _orientations[end];
        public void SetHookOrientation(int end, RebarHookOrientation orientation) => _orientations[end] = orientation;

        public void SetUnobscuredInView(View view, bool unobscured)
        {
            UnobscuredViews.Remove(view);
            if (unobscured)
                UnobscuredViews.Add(view);
        }
    }
}
