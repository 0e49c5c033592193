using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Point = System.Windows.Point;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Crea la armadura de un muro o columna de hormigón a partir de su plan armado: conjuntos de barras
/// longitudinales, estribos cerrados y grapas que abrazan un par de barras. Las grapas se dibujan
/// dobladas alrededor de las barras y se ajustan midiendo la forma que crea Revit; si no caben, se
/// colocan rectas con ganchos de Revit.
/// </summary>
public static class ConcreteWallRebarPlacer
{
    /// <summary>
    /// Prefijo del nombre de los tipos de gancho que crea el armado.
    /// </summary>
    private const string HookTypePrefix = "AE ";

    private const int MaxTieCalibrationAttempts = 4;

    /// <summary>
    /// ThreadStatic keeps placements on different threads from sharing the flag; it is only valid
    /// between the reset and the check in PlaceTies.
    /// </summary>
    [ThreadStatic]
    private static bool _tailShortened;

    public static PlacementResult Place(Document doc, Element host, ConcreteWallRebarPlan plan)
        => PlaceMany(doc, new[] { new ConcreteWallJob(host, plan, $"Muro {host.Id.Value}") });

    /// <summary>
    /// Indica si el elemento puede entrar en «Armar todos los muros de hormigón»: un muro admitido o una
    /// columna estructural.
    /// </summary>
    public static bool IsCandidate(Element element)
        => WallGeometry.IsSupported(element) || WallGeometry.IsStructuralColumn(element);

    /// <summary>
    /// Lee la geometría del host (muro o columna estructural de hormigón) y lo admite para alojar armadura;
    /// si no se puede leer o no admite armadura, <paramref name="reason"/> no es <c>null</c>.
    /// </summary>
    internal static bool TryReadHost(Element element, out WallGeometry? geometry, out string? reason)
    {
        geometry = null;
        reason = null;
        if (element is Wall wall)
            return WallRebarPlacer.CanHost(wall, out geometry, out reason);
        if (element is not FamilyInstance column || !WallGeometry.IsStructuralColumn(column))
        { reason = "no es un muro ni una columna estructural; se omitió."; return false; }
        geometry = WallGeometry.TryReadColumn(column, out var columnProblem);
        if (geometry is null)
        { reason = $"{columnProblem}; se omitió."; return false; }
        if (!RebarHostData.IsValidHost(column))
        {
            geometry = null;
            reason = "no puede alojar armadura (comprueba que su material estructural sea hormigón); se omitió.";
            return false;
        }
        return true;
    }

    public static PlacementResult PlaceMany(Document doc, IList<ConcreteWallJob> jobs)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (jobs is null || jobs.Count == 0)
            throw new ArgumentException("No hay muros que armar.", nameof(jobs));

        var result = new PlacementResult();
        // Un solo paso de deshacer para todos los muros.
        var name = jobs.Count == 1
            ? "Armado Estructural - armado de muro de hormigón"
            : $"Armado Estructural - armado de {jobs.Count} muros de hormigón";
        FlatRebarHelpers.RunInTransaction(doc, name, result, () =>
        {
            var barTypes = new Dictionary<long, RebarBarType>();
            var tieContexts = new Dictionary<long, TieContext>();
            foreach (var job in jobs)
            {
                // Problem and element marks let each job prefix only its own problems and tell
                // whether it created anything.
                var problemMark = result.Problems.Count;
                var elementMark = result.TotalElements;
                if (!TryReadHost(job.Host, out var geometry, out var hostProblem))
                {
                    result.ColumnsSkipped++;
                    result.Problems.Add(hostProblem);
                }
                else
                {
                    var frame = new WallFrame(geometry!);
                    foreach (var set in job.Plan.BarSets)
                        PlaceBarSet(doc, job.Host, set, frame, barTypes, result);
                    PlaceClosedStirrups(doc, job.Host, job.Plan, frame, barTypes, result);
                    PlaceTies(doc, job.Host, job.Plan, frame, barTypes, tieContexts, result);
                    // A host read correctly that ends up with no rebar counts as skipped.
                    if (result.TotalElements > elementMark)
                        result.ColumnsReinforced++;  // cuenta muros/columnas reforzados, no piezas de armadura
                    else
                        result.ColumnsSkipped++;
                }
                if (jobs.Count > 1)
                    FlatRebarHelpers.PrefixProblems(result, problemMark, job.Label);
            }
        });
        return result;
    }

    // Radio del eje del doblez: el diámetro de doblado del tipo de barra (4d o 6d si Revit no lo da)
    // más medio diámetro de barra.
    private static double AssumedBendRadius(RebarBarType barType, RebarStyle style)
    {
        double d = barType.BarNominalDiameter;
        double db = 0;
        try { db = style == RebarStyle.StirrupTie ? barType.StirrupTieBendDiameter : barType.StandardBendDiameter; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // Fallback bend diameter is 4d for bars up to 16 mm and 6d above; a 20 mm bar then gets
        // radius 60 + 10 = 70 mm.
        if (db <= 0) db = (d <= Mm(16) ? 4.0 : 6.0) * d;
        return db / 2 + d / 2;
    }

    // ─── Barras longitudinales ───────────────────────────────────────────────────────────────────

    private static void PlaceBarSet(Document doc, Element host, ConcreteWallBarSet set, WallFrame frame,
        Dictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        var label = string.IsNullOrWhiteSpace(set.Description) ? "Conjunto de barras" : set.Description;
        var barType = FlatRebarHelpers.GetBarType(doc, set.BarTypeId, barTypes);
        if (barType is null)
        {
            result.Problems.Add($"{label}: no se encontró en el modelo el tipo de barra elegido.");
            return;
        }
        if (set.Points.Count < 2 || set.Count < 1)
        {
            result.Problems.Add($"{label}: no hay barras que colocar.");
            return;
        }
        var normal = frame.Direction(set.Direction.X, set.Direction.Y, set.Direction.Z);
        if (normal.GetLength() < 1e-9)
        {
            result.Problems.Add($"{label}: dirección de distribución no válida.");
            return;
        }
        normal = normal.Normalize();
        var points = set.Points.Select(p => frame.ToModel(p.X, p.Y, p.Z)).ToList();

        var rebar = FlatRebarHelpers.TryCreate(doc, label, result,
            () => Rebar.CreateFromCurves(doc, RebarStyle.Standard, barType, null, null, host,
                normal, FlatRebarHelpers.OpenPolyline(points),
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true),
            !set.HasLegs);
        // When a set has legs, the first attempt reports no failure (the flag is !HasLegs), so
        // only the straight retry reports a problem.
        if (rebar is null && set.HasLegs)
        {
            // Si Revit no acepta las patas, se coloca recto el tramo más largo.
            int longest = 0;
            // The loop picks the longest segment; with two points it stays at 0 and the single
            // segment is used.
            for (int i = 1; i + 1 < points.Count; i++)
            {
                if (points[i].DistanceTo(points[i + 1]) > points[longest].DistanceTo(points[longest + 1]))
                    longest = i;
            }
            var a = points[longest];
            var b = points[longest + 1];
            rebar = FlatRebarHelpers.TryCreate(doc, label, result,
                () => Rebar.CreateFromCurves(doc, RebarStyle.Standard, barType, null, null, host,
                    normal, new List<Curve> { Line.CreateBound(a, b) },
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true),
                true);
            if (rebar is not null)
                result.Problems.Add($"{label}: Revit no pudo crear las patas; las barras se colocaron rectas.");
        }
        if (rebar is null) return;
        result.LongitudinalBars++;
        result.CreatedIds.Add(rebar.Id);
        FlatRebarHelpers.ApplyLayout(rebar, normal, set.Count, set.SpacingMm, label, result);
    }

    // ─── Estribos cerrados (barras transversales de sección constante) ───────────────────────────

    private static void PlaceClosedStirrups(Document doc, Element host, ConcreteWallRebarPlan plan,
        WallFrame frame, Dictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        if (plan.Stirrups.Count == 0) return;
        var barType = FlatRebarHelpers.GetBarType(doc, plan.StirrupBarTypeId, barTypes);
        if (barType is null)
        {
            result.Problems.Add("Estribos de borde: no se encontró en el modelo el tipo de barra elegido.");
            return;
        }
        var hook = GetOrCreateHookType(doc, plan.HookAngle, RebarStyle.StirrupTie, barType, plan.HookLengthMm);

        foreach (var set in plan.Stirrups)
        {
            var vertices = Simplify(set.Vertices);
            if (vertices.Count < 3)
            {
                result.Problems.Add($"{set.Description}: forma no válida (menos de 3 vértices útiles).");
                continue;
            }
            if (set.Runs.Count == 0)
            {
                result.Problems.Add($"{set.Description}: no hay estribos que colocar (tramos demasiado bajos).");
                continue;
            }

            foreach (var run in set.Runs)
            {
                var points = vertices.Select(v => frame.ToModel(v.X, v.Y, run.StartZ)).ToList();
                GetLoopHookOrientations(points, XYZ.BasisZ, out var startOrient, out var endOrient);
                var label = $"{set.Description} en {run.Label}";
                var rebar = FlatRebarHelpers.TryCreate(doc, label, result,
                    () => Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, barType, hook, hook, host,
                        XYZ.BasisZ, ClosedPolyline(points), startOrient, endOrient, true, true),
                    true);
                if (rebar is null) continue;
                result.StirrupSets++;
                result.CreatedIds.Add(rebar.Id);
                FlatRebarHelpers.ApplyLayout(rebar, XYZ.BasisZ, run.Count, run.SpacingMm, label, result);
            }
        }
    }

    // ─── Grapas perimetrales (grapas en U alrededor de las barras) ───────────────────────────────

    private static void PlaceTies(Document doc, Element host, ConcreteWallRebarPlan plan,
        WallFrame frame, Dictionary<long, RebarBarType> barTypes, Dictionary<long, TieContext> contexts,
        PlacementResult result)
    {
        if (plan.Ties.Count == 0) return;
        double tail = Mm(Math.Max(5, plan.HookLengthMm));
        var hooks = new Dictionary<long, RebarHookType>();
        // This thread-static flag is reset per plan and set deep inside TiePolyline; it must be
        // cleared before PlaceTieSets runs, or a previous wall's warning would carry over.
        _tailShortened = false;
        PlaceTieSets(doc, host, plan, frame, barTypes, contexts, hooks, tail, result);
        if (_tailShortened)
            result.Problems.Add("Grapas: en algunas grapas la cola «a» se acortó para que no se cruzara con la del otro extremo (el muro es delgado para esa longitud); revisa la longitud mínima de gancho.");
    }

    // Conjunto a conjunto y tramo a tramo: primero la grapa doblada como estribo, después como barra
    // estándar y, si no cabe ninguna, una grapa recta con ganchos de Revit.
    private static void PlaceTieSets(Document doc, Element host, ConcreteWallRebarPlan plan,
        WallFrame frame, Dictionary<long, RebarBarType> barTypes, Dictionary<long, TieContext> contexts,
        Dictionary<long, RebarHookType> hooks, double tail, PlacementResult result)
    {
        foreach (var set in plan.Ties)
        {
            var barType = FlatRebarHelpers.GetBarType(doc, set.BarTypeId, barTypes);
            if (barType is null)
            {
                result.Problems.Add($"{set.Description}: no se encontró en el modelo el tipo de barra elegido.");
                continue;
            }
            // Contexts are keyed by bar type and shared across every job in the transaction, so
            // the calibration done on the first wall is reused on the rest.
            if (!contexts.TryGetValue(set.BarTypeId, out var context))
                contexts[set.BarTypeId] = context = new TieContext();
            double wrap = Mm(set.WrapRadiusMm);
            if (set.Runs.Count == 0)
            {
                result.Problems.Add($"{set.Description}: no hay grapas que colocar.");
                continue;
            }
            foreach (var run in set.Runs)
            {
                double z = run.StartZ;
                var label = $"{set.Description} en {run.Label}";
                var axes = TieAxes.Create(frame.ToModel(set.BarStart.X, set.BarStart.Y, z),
                    frame.ToModel(set.BarEnd.X, set.BarEnd.Y, z), frame.ToModel(set.Start.X, set.Start.Y, z));
                if (axes is null)
                {
                    result.Problems.Add($"{label}: las barras elegidas coinciden; no se puede colocar la grapa.");
                    continue;
                }
                Rebar? rebar = null;
                if (!context.TieStyleFailed)
                {
                    rebar = CreateBentTie(doc, host, plan, axes, RebarStyle.StirrupTie, barType,
                        context.TieStyle, context, wrap, tail, label, result, out var fits);
                    // fits true with a null rebar means the shape was valid but Revit rejected the
                    // StirrupTie style; that style is then skipped for every later tie of this bar
                    // type.
                    if (rebar is null && fits)
                        context.TieStyleFailed = true;
                }
                rebar ??= CreateBentTie(doc, host, plan, axes, RebarStyle.Standard, barType, context.Standard,
                    context, wrap, tail, label, result, out _);
                if (rebar is null)
                {
                    // No cabe doblada alrededor de las barras: grapa recta con ganchos de Revit.
                    if (!hooks.TryGetValue(set.BarTypeId, out var hook))
                    {
                        hook = GetOrCreateHookType(doc, plan.HookAngle, RebarStyle.StirrupTie, barType, plan.HookLengthMm);
                        hooks[set.BarTypeId] = hook;
                    }
                    var s = frame.ToModel(set.Start.X, set.Start.Y, z);
                    var e = frame.ToModel(set.End.X, set.End.Y, z);
                    GetTieHookOrientations(e - s, axes.TowardBars, out var startOrient, out var endOrient);
                    rebar = FlatRebarHelpers.TryCreate(doc, label, result,
                        () => Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, barType, hook, hook, host,
                            XYZ.BasisZ, new List<Curve> { Line.CreateBound(s, e) }, startOrient, endOrient, true, true),
                        true);
                    if (rebar is not null)
                        result.Problems.Add($"{label}: la grapa es muy corta para doblarla alrededor de las barras; se colocó con ganchos de Revit, revisa su orientación.");
                }
                if (rebar is null) continue;
                result.TieSets++;
                result.CreatedIds.Add(rebar.Id);
                FlatRebarHelpers.ApplyLayout(rebar, XYZ.BasisZ, run.Count, run.SpacingMm, label, result);
            }
        }
    }

    // Crea una grapa doblada alrededor de las dos barras. La primera vez que se usa un ajuste, mide los
    // dobleces que creó Revit y, si no coinciden con los previstos, corrige radio y desplazamientos, borra
    // la grapa y la vuelve a crear (hasta MaxTieCalibrationAttempts intentos).
    private static Rebar? CreateBentTie(Document doc, Element host, ConcreteWallRebarPlan plan,
        TieAxes axes, RebarStyle style, RebarBarType barType, TieSettings settings, TieContext context,
        double wrapRadius, double tail, string label, PlacementResult result, out bool fits)
    {
        // A zero radius means unset; the first estimate comes from the bar type, and the
        // calibration below replaces it with the radius Revit actually used.
        if (settings.Radius <= 0) settings.Radius = AssumedBendRadius(barType, style);
        int attempt = 1;
        while (true)
        {
            var points = TiePolyline(axes, settings, wrapRadius, plan.HookAngle, tail);
            fits = points is not null;
            if (points is null) return null;

            var rebar = FlatRebarHelpers.TryCreate(doc, label, result,
                () => Rebar.CreateFromCurves(doc, style, barType, null, null, host,
                    XYZ.BasisZ, FlatRebarHelpers.OpenPolyline(points),
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true),
                false);
            // Once a settings object is calibrated, later ties of the same bar type and style
            // reuse it without measuring, so only the first tie pays for regeneration and
            // deletion.
            if (rebar is null || settings.Calibrated) return rebar;

            var measure = MeasureTie(doc, rebar, axes, Inset(settings, wrapRadius));
            if (measure is null)
            {
                if (!context.MeasureWarningShown)
                {
                    context.MeasureWarningShown = true;
                    result.Problems.Add("Grapas: no se pudo leer la geometría creada por Revit para ajustarla; revisa que los ganchos queden bien colocados alrededor de las barras.");
                }
                settings.Calibrated = true;
                return rebar;
            }
            // After MaxTieCalibrationAttempts the last tie is kept as it is and the settings are
            // frozen, even if they still differ from the measurement.
            if (attempt >= MaxTieCalibrationAttempts) { settings.Calibrated = true; return rebar; }

            // Primero se corrige el radio; cuando ya coincide, los desplazamientos lateral y axial.
            var changed = false;
            // Only one correction per attempt: the radius changes the inset and the hook arcs, so
            // the shifts are measured again after it settles.
            if (Math.Abs(measure.Radius - settings.Radius) > CalibrationTolerance)
            { settings.Radius = measure.Radius; changed = true; }
            else if (Math.Abs(measure.Lateral) > CalibrationTolerance || Math.Abs(measure.Axial) > CalibrationTolerance)
            { settings.LateralShift += measure.Lateral; settings.AxialShift += measure.Axial; changed = true; }
            // If nothing changed or the tie cannot be deleted, that tie stays and the settings are
            // frozen, so no duplicate tie is created.
            if (!changed || !TryDelete(doc, rebar)) { settings.Calibrated = true; return rebar; }
            attempt++;
        }
    }

    // Forma de una grapa sobre las dos barras del par (ver TieAxes): un gancho alrededor de cada barra
    // unidos por el tramo que recorre el par. Es una polilínea abierta; null si las barras quedan
    // demasiado cerca para doblarla.
    private static List<XYZ>? TiePolyline(TieAxes axes, TieSettings settings, double wrapRadius,
        int hookAngle, double tail)
    {
        // Base bend radius; the inset, the lateral start offset and the hook arcs all derive from
        // it, so changing Radius moves the whole tie shape.
        double r = settings.Radius;
        // The hook angle is clamped to 90..180 degrees; 180 (within 1e-3 rad) is drawn as a U-turn
        // of straight legs instead of an arc approximation.
        double phi = Math.Clamp(hookAngle, 90, 180) * Math.PI / 180.0;
        bool uTurn = phi >= Math.PI - 1e-3;
        var d = axes.Axis;
        var n = axes.TowardBars;
        // The hook start moves inward along the pair by how much the bend radius exceeds the wrap
        // radius, corrected by the measured axial shift; with Radius equal to WrapRadius the inset
        // is zero.
        double insetArm = Inset(settings, wrapRadius) - settings.AxialShift;
        // arranque de cada gancho, junto a su barra
        var sA = axes.BarStart - n * (r - settings.LateralShift) + d * insetArm;
        var sB = axes.BarEnd - n * (r - settings.LateralShift) - d * insetArm;
        // If the two hook starts are 5 mm or less apart along the axis, or have crossed, the tie
        // cannot be bent and null is returned; the caller then tries another style or a straight
        // tie.
        if ((sB - sA).DotProduct(d) <= Mm(5)) return null;
        // La cola de cada gancho se acorta si llegaría a menos de 5 mm del punto medio entre las barras,
        // pero nunca por debajo de 5 mm.
        var middle = (axes.BarStart + axes.BarEnd) / 2;
        // Each hook's tail is capped so its end stops 5 mm short of the midpoint between the bars;
        // the smaller of the two caps applies to both ends, keeping the tie symmetric.
        double tail2 = Math.Min(tail, Math.Min(
            MaxTail(sA, -d, n, r, phi, uTurn, middle, d),
            MaxTail(sB, d, n, r, phi, uTurn, middle, -d)));
        // The tail is never under 5 mm, even when the cap computed above is smaller or negative,
        // so on a thin wall the two tails can still overlap.
        tail2 = Math.Max(Mm(5), tail2);
        // A shortening under 0.5 mm is not reported; this flag only feeds the single warning that
        // PlaceTies adds after all sets.
        if (tail2 < tail - Mm(0.5)) _tailShortened = true;

        // The first hook is built outward from sA and then reversed, so the polyline runs from the
        // tail of hook A through both bends to the tail of hook B as one open chain.
        var points = HookPoints(sA, -d, n, r, phi, uTurn, tail2);
        points.Reverse();
        points.AddRange(HookPoints(sB, d, n, r, phi, uTurn, tail2));
        return points;
    }

    // Longitud de cola máxima para que el extremo del gancho que arranca en p quede a 5 mm del punto
    // medio, medido según towardMiddle.
    private static double MaxTail(XYZ p, XYZ d, XYZ n, double radius, double phi, bool uTurn,
        XYZ middle, XYZ towardMiddle)
    {
        // Tail-0 and tail-1 hook ends give the tail's start point and its advance per unit of
        // length along towardMiddle, so the allowed length is (gap - 5 mm) / advance.
        var atTail = HookPoints(p, d, n, radius, phi, uTurn, 0).Last();
        var atEnd = HookPoints(p, d, n, radius, phi, uTurn, 1).Last();
        var s = (middle - atTail).DotProduct(towardMiddle);
        var dx = (atEnd - atTail).DotProduct(towardMiddle);
        // A tail that does not move toward the midpoint can never reach it, so it gets no cap.
        if (dx <= 1e-9) return double.MaxValue;
        return (s - Mm(5)) / dx;
    }

    private static List<XYZ> HookPoints(XYZ p, XYZ d, XYZ n, double radius, double varphi, bool uTurn, double tail)
    {
        if (uTurn)
        {
            // For a U-turn the legs are 2r + 1 mm apart; the extra millimetre keeps the two
            // straight legs from lying exactly 2r apart, which would make Revit read them as a
            // full fillet.
            double span = 2.0 * radius + Mm(1);
            return new List<XYZ> { p + d * radius, p + n * span + d * radius, p + n * span - d * tail };
        }
        // The arc tangent point sits r*tan(phi/2) along d from p; for phi = 90 degrees that is
        // exactly r, and it grows without limit toward 180, which is why 180 takes the U-turn
        // branch.
        var joint = p + d * (radius * Math.Tan(varphi / 2));
        var arc = p + n * radius + (-n * Math.Cos(varphi) + d * Math.Sin(varphi)) * radius;
        var end = d * Math.Cos(varphi) + n * Math.Sin(varphi);
        return new List<XYZ> { joint, arc + end * tail };
    }

    // Radio y desviaciones lateral y axial de los dobleces que creó Revit, medidos en planta respecto de
    // los previstos — o null si no se pudieron leer.
    private static TieMeasure? MeasureTie(Document doc, Rebar rebar, TieAxes axes, double inset)
    {
        var targetStart = Flat(axes.BarStart + axes.Axis * inset);
        var targetEnd = Flat(axes.BarEnd - axes.Axis * inset);
        IList<Curve>? curves;
        try
        {
            // Regeneration is needed so the rebar just created has centreline curves to read.
            doc.Regenerate();
            curves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        var arcs = curves?.OfType<Arc>().ToList() ?? new List<Arc>();
        if (arcs.Count == 0) return null;
        // Each expected bend is matched to the arc whose centre lies nearest in plan; the same arc
        // can match both bends if Revit created only one.
        var bend1 = arcs.OrderBy(a => Flat(a.Center).DistanceTo(targetStart)).First();
        var bend2 = arcs.OrderBy(a => Flat(a.Center).DistanceTo(targetEnd)).First();
        var lateral1 = targetStart - Flat(bend1.Center);
        var lateral2 = targetEnd - Flat(bend2.Center);
        return new TieMeasure
        {
            Radius = (bend1.Radius + bend2.Radius) / 2,
            Lateral = (lateral1.DotProduct(axes.TowardBars) + lateral2.DotProduct(axes.TowardBars)) / 2,
            Axial = (lateral1.DotProduct(-axes.Axis) + lateral2.DotProduct(axes.Axis)) / 2,
        };
    }

    private static XYZ Flat(XYZ p) => new(p.X, p.Y, 0);

    private static double Inset(TieSettings settings, double wrapRadius)
        => Math.Max(0, settings.Radius - wrapRadius);

    // Borra una pieza ya colocada; false si Revit no lo permite.
    private static bool TryDelete(Document doc, Element element)
    {
        try { doc.Delete(element.Id); return true; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
    }

    // Tipos de gancho reaprovechados por nombre; si no existe, se crea.
    private static RebarHookType GetOrCreateHookType(Document doc, int angleDegrees, RebarStyle style,
        RebarBarType barType, double hookLengthMm)
    {
        double angle = angleDegrees * Math.PI / 180.0;
        string name = $"{HookTypePrefix}{(style == RebarStyle.StirrupTie ? "Estribo" : "Estándar")} {angleDegrees}°";
        var hook = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name == name);
        if (hook is null)
        {
            double barDiameter = barType.BarNominalDiameter;
            // The hook length is stored as a multiple of the bar diameter, clamped to 0.5..99; a
            // 100 mm hook on a 10 mm bar gives 10.
            double turns = barDiameter > 0 ? Mm(hookLengthMm) / barDiameter : 6.0;
            turns = Math.Min(99, Math.Max(0.5, turns));
            hook = RebarHookType.Create(doc, angle, turns);
            hook.Name = name;
        }
        // A hook type found by name is brought to the requested style and angle, so every bar type
        // that uses that name shares the change.
        if (hook.Style != style) hook.Style = style;
        if (Math.Abs(hook.HookAngle - angle) > 1e-9) hook.HookAngle = angle;
        // The bar type must permit the hook, or Revit rejects rebar created with it.
        if (!barType.GetHookPermission(hook.Id)) barType.SetHookPermission(hook.Id, true);
        if (hookLengthMm > 0)
        {
            // Con el cálculo automático desactivado la longitud queda fija: la tangente en los ganchos de
            // más de 90°, la recta en los demás.
            barType.SetAutoCalcHookLengths(hook.Id, false);
            if (angleDegrees > 90) barType.SetHookTangentLength(hook.Id, Mm(hookLengthMm));
            else barType.SetHookLength(hook.Id, Mm(hookLengthMm));
        }
        return hook;
    }

    // ─── Orientación de los ganchos ──────────────────────────────────────────────────────────────

    // En un lazo cerrado, los ganchos miran hacia dentro según el sentido de giro del lazo respecto de
    // la normal.
    private static void GetLoopHookOrientations(IList<XYZ> points, XYZ normal,
        out RebarHookOrientation start, out RebarHookOrientation end)
    {
        var sum = XYZ.Zero;
        for (int i = 0; i < points.Count; i++)
            sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
        // The sign of the summed cross products (twice the signed area) gives the loop's turning
        // sense about the normal, so the hooks end up facing inward.
        bool counterClockwise = sum.DotProduct(normal) > 0;
        start = counterClockwise ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        end = counterClockwise ? RebarHookOrientation.Left : RebarHookOrientation.Right;
    }

    // En una grapa recta, los ganchos miran hacia el lado de las barras respecto del camino de la grapa.
    private static void GetTieHookOrientations(XYZ travel, XYZ towardBars,
        out RebarHookOrientation startOrient, out RebarHookOrientation endOrient)
    {
        // Z cross travel points to the right of the path; ties drawn in either direction get hooks
        // on the bar side.
        var outward = XYZ.BasisZ.CrossProduct(travel);    // a la derecha del camino de la grapa
        bool right = towardBars.DotProduct(outward) > 0;
        startOrient = right ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        endOrient = right ? RebarHookOrientation.Left : RebarHookOrientation.Right;
    }

    // Polilínea cerrada: el último vértice se une con el primero.
    private static List<Curve> ClosedPolyline(IList<XYZ> points)
    {
        var curves = new List<Curve>(points.Count);
        for (int i = 0; i < points.Count; i++)
            curves.Add(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
        return curves;
    }

    // ─── utilidades ──────────────────────────────────────────────────────────────────────────────

    // Quita vértices duplicados y casi alineados: así el rectángulo sale con cuatro esquinas limpias.
    private static List<Point> Simplify(IReadOnlyList<Point> input)
    {
        var points = new List<Point>();
        foreach (var p in input)
        {
            // Vertex coordinates are in mm; points closer than 1 mm to the one before are dropped,
            // and a closing point that repeats the first one is removed too.
            if (points.Count == 0 || Distance(points[^1], p) >= 1.0) points.Add(p);
        }
        if (points.Count > 1 && Distance(points[0], points[^1]) < 1.0) points.RemoveAt(points.Count - 1);

        bool changed = true;
        // Points are removed one at a time with a restart, because each removal changes its
        // neighbours' collinearity; the shape never drops below 3 vertices.
        while (changed && points.Count > 3)
        {
            changed = false;
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                double scale = Distance(a, b) * Distance(b, c);
                // A normalized cross product under 1e-4 (an angle of about 0.006 degrees) counts
                // as straight.
                if (scale > 0 && Math.Abs(cross) / scale < 0.0001)
                {
                    points.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        return points;
    }

    private static double Distance(Point a, Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double Mm(double millimeters)
        => UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

    private static readonly double CalibrationTolerance = Mm(0.5);

    // Ejes de una grapa: las dos barras que abraza, la dirección de una a otra en planta y, perpendicular
    // a ella, el sentido desde la línea de la grapa hacia las barras.
    private sealed class TieAxes
    {
        private TieAxes(XYZ barStart, XYZ barEnd, XYZ axis, XYZ towardBars)
        {
            BarStart = barStart;
            BarEnd = barEnd;
            Axis = axis;
            TowardBars = towardBars;
        }

        public XYZ BarStart { get; }
        public XYZ BarEnd { get; }
        public XYZ Axis { get; }
        public XYZ TowardBars { get; }

        public static TieAxes? Create(XYZ barStart, XYZ barEnd, XYZ linePoint)
        {
            var axis = new XYZ(barEnd.X - barStart.X, barEnd.Y - barStart.Y, 0);
            // Bars closer than 1 mm in plan give no direction, so null is returned and the caller
            // reports coinciding bars.
            if (axis.GetLength() < Mm(1)) return null;
            axis = axis.Normalize();
            var offset = new XYZ(barStart.X - linePoint.X, barStart.Y - linePoint.Y, 0);
            var across = offset - axis * offset.DotProduct(axis);
            // If the line point lies on the bar axis, the side is taken as the left normal of the
            // axis.
            var towardBars = across.GetLength() > 1e-9 ? across.Normalize() : XYZ.BasisZ.CrossProduct(axis);
            return new TieAxes(barStart, barEnd, axis, towardBars);
        }
    }

    private sealed class TieSettings
    {
        public double Radius { get; set; }
        public double LateralShift { get; set; }
        public double AxialShift { get; set; }
        public bool Calibrated { get; set; }
    }

    private sealed class TieContext
    {
        public bool TieStyleFailed { get; set; }
        public bool MeasureWarningShown { get; set; }
        public TieSettings TieStyle { get; } = new TieSettings();
        public TieSettings Standard { get; } = new TieSettings();
    }

    private sealed class TieMeasure
    {
        public double Radius { get; set; }
        public double Lateral { get; set; }
        public double Axial { get; set; }
    }

    private sealed class WallFrame
    {
        private readonly WallGeometry _geometry;

        public WallFrame(WallGeometry geometry)
        {
            _geometry = geometry;
        }

        public XYZ ToModel(double xMm, double yMm, double zMm) => _geometry.ToModel(xMm, yMm, zMm);

        public XYZ Direction(double dx, double dy, double dz)
            => _geometry.AxisX * dx + _geometry.AxisY * dy + _geometry.AxisZ * dz;
    }
}
