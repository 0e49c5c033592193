using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Crea las barras <see cref="Rebar"/> de un <see cref="ColumnRebarPlan"/>
/// dentro de una columna del tramo tronco.
/// </summary>
public static class ColumnRebarPlacer
{
    // Prefijo de los tipos nuevos del gancho (se crean uno por estilo y ángulo).
    private const string HookTypePrefix = "AE ";

    // Intentos de medir y corregir una grapa antes de dejarla como está.
    private const int MaxTieCalibrationAttempts = 4;

    // Máximo de posiciones que se colocan en un conjunto de barras.
    private const int MaxBarPositions = 1002;

    /// <summary>
    /// Coloca las barras longitudinales, los estribos y las grapas en la columna
    /// del tramo tronco.
    /// </summary>
    public static PlacementResult Place(Document doc, FamilyInstance column, ColumnRebarPlan plan)
        => PlaceMany(doc, [new ColumnJob(column, plan, $"Columna {column.Id.Value}")]);

    /// <summary>
    /// Coloca el armado a cada columna en un solo paso: una transacción, con su nombre en el
    /// historial de Revit, y una revisión por columna que omite las que no se pueden armar.
    /// </summary>
    public static PlacementResult PlaceMany(Document doc, IList<ColumnJob> jobs)
    {
        // Both checks run before the transaction opens, so bad input throws without touching the
        // model.
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));
        if (jobs is null || jobs.Count == 0)
            throw new ArgumentException("No hay columnas que armar.", nameof(jobs));

        // El tipo de los estribos se toma de la primera columna y las longitudinales
        // de cada columna se arman con su propio tipo.
        var firstPlan = jobs[0].Plan;
        // Each distinct bar type id is looked up once. A missing type throws here, before any
        // transaction is started.
        var longitudinalTypes = jobs
            .SelectMany(j => j.Plan.LongitudinalBars)
            .Select(b => b.BarTypeId)
            .Distinct()
            .ToDictionary(id => id, id => GetBarType(doc, id, "longitudinal"));
        // The stirrup bar type, and below the hook angle and hook length, come only from the first
        // plan. The other columns' stirrup settings are not read.
        var stirrupType = GetBarType(doc, firstPlan.StirrupBarTypeId, "de estribos");

        var result = new PlacementResult();
        var collector = new WarningCollector();
        var message = jobs.Count == 1
            ? "Armado Estructural - armado de columna"
            : $"Armado Estructural - armado de {jobs.Count} columnas";

        // The failures preprocessor and clear-after-rollback must be set before Start so that they
        // apply to every failure raised while this transaction is open.
        using var transaction = new Transaction(doc, message);
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();

        try
        {
            // Se crea (o se reutiliza) el tipo de gancho con el ángulo elegido; es compartido
            // por todas las columnas y va en sus dos extremos.
            var hookType = GetOrCreateHookType(doc, firstPlan.HookAngle,
                RebarStyle.StirrupTie, stirrupType, firstPlan.HookLengthMm);

            var tieContext = new TieContext();
            // The circular hoop shape is searched for only if some column needs it. A null value
            // is reported for each circular column.
            var circularHoop = jobs.Any(j => j.Plan.IsCircular) ? CircularHoopShape.Find(doc) : null;
            foreach (var job in jobs)
            {
                // These counts mark where this column's problems and elements begin, for the
                // column tally and the label prefix below.
                var problemsBefore = result.Problems.Count;
                var placedBefore = result.TotalElements;
                if (!CanHost(job.Column, out var blockedByHost) || job.Plan.Stories.Count == 0)
                {
                    result.ColumnsSkipped++;
                    // A skipped column always adds exactly one problem. This is either the host
                    // reason or the missing-levels text when Stories is empty.
                    result.Problems.Add(blockedByHost ?? "no se pudieron determinar sus niveles.");
                }
                else
                {
                    var frame = new SectionFrame(job.Column.GetTransform());
                    PlaceLongitudinalBars(doc, job.Column, job.Plan, frame, longitudinalTypes, result);
                    PlaceClosedStirrups(doc, job.Column, job.Plan, frame, stirrupType, hookType, result);
                    PlaceCircularHoops(doc, job.Column, job.Plan, frame, stirrupType, hookType, circularHoop, result);
                    PlaceTies(doc, job.Column, job.Plan, frame, stirrupType, hookType, tieContext, result);

                    // A column counts as reinforced only if at least one element was added for it.
                    // Otherwise it counts as skipped, even though it was a valid host.
                    if (result.TotalElements > placedBefore)
                        result.ColumnsReinforced++;
                    else
                        result.ColumnsSkipped++;
                }

                // Los avisos de la columna llevan su nombre; así se sabe a qué
                // columna corresponde cada uno.
                if (jobs.Count > 1)
                    for (var i = problemsBefore; i < result.Problems.Count; i++)
                        result.Problems[i] = $"{job.Label}: {result.Problems[i]}";
            }

            // When nothing was created at all, the transaction is rolled back and the collected
            // problems travel in the exception message. This leaves no empty undo entry.
            if (result.TotalElements == 0)
            {
                transaction.RollBack();
                var detail = result.Problems.Count > 0
                    ? Environment.NewLine + string.Join(Environment.NewLine, result.Problems)
                    : string.Empty;
                throw new InvalidOperationException("Revit no pudo crear ninguna barra." + detail);
            }

            // Visibility is set inside the still-open transaction, because it changes the view and
            // needs to be part of the same commit.
            TrySetUnobscured(doc, result.CreatedIds);
            var commitStatus = transaction.Commit();
            if (commitStatus != TransactionStatus.Committed)
                throw new InvalidOperationException(
                    $"La transacción no se confirmó (estado: {commitStatus}). No se creó el armado.");
        }
        catch
        {
            // The guard avoids rolling back twice when the rollback at the zero-elements check has
            // already ended the transaction.
            if (transaction.HasStarted() && !transaction.HasEnded())
                transaction.RollBack();
            throw;
        }

        // Warnings are copied only after a successful commit. On any exception, the method has
        // already rethrown.
        result.RevitWarnings.AddRange(collector.Warnings);
        return result;
    }

    // ── Geometría ───────────────────────────────────────────

    /// <summary>
    /// Barras longitudinales a través del tramo tronco, paralelas al eje de la
    /// columna. Cada barra se prolonga por abajo y por arriba según sus
    /// extensiones; sin extensión, termina a recubrimiento del extremo.
    /// </summary>
    private static void PlaceLongitudinalBars(
        Document doc, FamilyInstance column, ColumnRebarPlan plan, SectionFrame frame,
        IReadOnlyDictionary<long, RebarBarType> barTypes, PlacementResult result)
    {
        // Las barras atraviesan todo el tramo tronco.
        var baseElevation = plan.Stories[0].BaseElevationMm;
        // Bars run from the base of the first story to the top of the last story.
        var topHeight = plan.Stories[^1].TopElevationMm;

        // Cada barra se coloca con su propio tamaño.
        for (var i = 0; i < plan.LongitudinalBars.Count; i++)
        {
            var bar = plan.LongitudinalBars[i];
            var position = bar.Position;
            var barType = barTypes[bar.BarTypeId];
            // A positive extension goes past the end, and zero or a negative value pulls back by
            // TopCoverMm. For example, with a base at 0 and a 600 mm extension, the bar starts at
            // -600. With no extension and a 40 mm cover, it starts at +40.
            var bottomZ = Mm(bar.BottomExtensionMm > 0
                ? baseElevation - bar.BottomExtensionMm
                : baseElevation + plan.TopCoverMm);
            var topZ = Mm(bar.TopExtensionMm > 0
                ? topHeight + bar.TopExtensionMm
                : topHeight - plan.TopCoverMm);

            // A bar shorter than 10 mm is not attempted. The loop stops at the first such bar, so
            // the remaining bars are not tried and the message appears once.
            if (topZ - bottomZ <= Mm(10))
            {
                result.Problems.Add(
                    "Barras longitudinales: la columna es demasiado baja para el recubrimiento indicado.");
                break;
            }

            var rebar = TryCreate(doc, $"Barra longitudinal {i + 1}", result, () =>
                Rebar.CreateFromCurves(
                    doc, RebarStyle.Standard, barType, null, null, column,
                    frame.AxisX, [ (Curve)Line.CreateBound(frame.ToModel(position, bottomZ), frame.ToModel(position, topZ)) ],
                    RebarHookOrientation.Left, RebarHookOrientation.Left,
                    true, true));

            if (rebar is not null)
            {
                result.LongitudinalBars++;
                result.CreatedIds.Add(rebar.Id);
            }
        }
    }

    /// <summary>
    /// Estribos en forma de contorno alrededor de las barras (el del plano de
    /// armado), se repiten en cada tramo vertical y se distribuyen con su
    /// separación. Los ganchos apuntan hacia el centro de la columna.
    /// </summary>
    private static void PlaceClosedStirrups(
        Document doc, FamilyInstance column, ColumnRebarPlan plan, SectionFrame frame,
        RebarBarType barType, RebarHookType? hook, PlacementResult result)
    {
        foreach (var loop in plan.ClosedStirrups)
        {
            // Vertices closer than 1 mm and collinear vertices are dropped first, so that a loop
            // with repeated points can still reach 3 corners.
            var vertices = Simplify(loop.Vertices);
            if (vertices.Count < 3)
            {
                result.Problems.Add($"{loop.Description}: forma no válida (menos de 3 vértices útiles).");
                continue;
            }

            foreach (var story in plan.Stories)
            {
                if (story.Runs.Count == 0)
                {
                    result.Problems.Add($"{loop.Description} en {story.Name}: el tramo es demasiado bajo.");
                    continue;
                }

                foreach (var run in story.Runs)
                {
                    // Run.Start is measured from the story base in mm. Each run produces one set,
                    // which is then spread upward by ApplyLayout.
                    var elevation = Mm(story.BaseElevationMm + run.Start);
                    var points = vertices
                        .Select(v => frame.ToModel(v, elevation))
                        .ToList();

                    // El estribo rodea las barras y lleva ganchos hacia adentro.
                    GetLoopHookOrientations(points, XYZ.BasisZ,
                        out var startOrient, out var endOrient);

                    var label = $"{loop.Description} en {story.Name} ({run.Zone.ToLowerInvariant()})";
                    var rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                        doc, RebarStyle.StirrupTie, barType, hook, hook, column,
                        XYZ.BasisZ, ClosedPolyline(points),
                        startOrient, endOrient,
                        true, true));

                    if (rebar is not null)
                    {
                        result.StirrupSets++;
                        result.CreatedIds.Add(rebar.Id);
                        ApplyLayout(rebar, run.Count, run.Spacing, label, result);
                    }
                }
            }
        }
    }

    /// <summary>Un aro circular cerrado por tramo, todos idénticos.</summary>
    private static void PlaceCircularHoops(
        Document doc, FamilyInstance column, ColumnRebarPlan plan, SectionFrame frame,
        RebarBarType barType, RebarHookType? hook, RebarShape? hoopShape, PlacementResult result)
    {
        if (!plan.IsCircular)
            return;

        if (hoopShape is null)
        {
            // Only the text before the first newline is added to the problem list.
            result.Problems.Add("Aros circulares: " +
                "El proyecto no tiene una forma de aro circular (como M_T3), necesaria para los aros de las columnas circulares.\n\nCárgala y vuelve a intentarlo:\n• Insertar → Cargar familia de Autodesk, busca «M_T3» (formas de armadura), o\n• Insertar → Cargar familia, desde la carpeta de formas de armadura de la biblioteca de Revit.\n\nLos proyectos creados con la plantilla estructural de Revit ya la incluyen.".Split('\n')[0]);
            return;
        }

        var radius = plan.CircularHoopRadiusMm;
        // The shape is scaled to a square box with side 2·radius. For example, a radius of 250 mm
        // gives a 500 mm box whose corner sits at (-250, -250) from the axis, so the hoop is
        // centered on the column.
        var xVec = frame.AxisX * Mm(2 * radius);
        var yVec = frame.AxisY * Mm(2 * radius);

        foreach (var story in plan.Stories)
        {
            if (story.Runs.Count == 0)
            {
                result.Problems.Add($"Aro circular en {story.Name}: el tramo es demasiado bajo.");
                continue;
            }

            foreach (var run in story.Runs)
            {
                var elevation = Mm(story.BaseElevationMm + run.Start);
                // Esquina del cuadro que contiene el aro, con el centro en el eje de la columna.
                var origin = frame.ToModel(new System.Windows.Point(-radius, -radius), elevation);
                var label = $"Aro circular en {story.Name} ({run.Zone.ToLowerInvariant()})";
                var rebar = TryCreate(doc, label, result, () =>
                {
                    var created = Rebar.CreateFromRebarShape(
                        doc, hoopShape, barType, column, origin, frame.AxisX, frame.AxisY);
                    if (created is null)
                        return null;

                    // Estira la preforma al tamaño exacto del aro.
                    created.GetShapeDrivenAccessor().ScaleToBox(origin, xVec, yVec);

                    // Los dos extremos llevan el gancho elegido y luego se orientan hacia adentro.
                    if (hook is not null)
                    {
                        for (var end = 0; end < 2; end++)
                        {
                            created.SetHookTypeId(end, hook.Id);
                            // Both ends start as Right. PointHoopHooksInward then flips any end
                            // that ended up facing outward.
                            created.SetHookOrientation(end, RebarHookOrientation.Right);
                        }
                        PointHoopHooksInward(doc, created, frame.ToModel(new System.Windows.Point(0, 0), elevation), Mm(radius));
                    }
                    return created;
                });

                if (rebar is not null)
                {
                    result.StirrupSets++;
                    result.CreatedIds.Add(rebar.Id);
                    ApplyLayout(rebar, run.Count, run.Spacing, label, result);
                }
            }
        }
    }

    /// <summary>
    /// Orienta los ganchos de un aro circular para apuntar hacia el centro.
    /// </summary>
    private static void PointHoopHooksInward(Document doc, Rebar hoop, XYZ axisPoint, double hoopRadius)
    {
        double Distance(XYZ p)
            => new XYZ(p.X - axisPoint.X, p.Y - axisPoint.Y, 0).GetLength();

        // Regenerate is needed so that the centerline reflects the scaling and the hook changes
        // made just before.
        doc.Regenerate();

        var curves = hoop.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        if (curves is null || curves.Count == 0)
            return;

        var tolerance = Mm(1);
        var endPoints = new[] { curves[0].GetEndPoint(0), curves[curves.Count - 1].GetEndPoint(1) };

        var flipped = false;
        for (var end = 0; end < 2; end++)
        {
            // An end point within the hoop radius plus 1 mm is taken as pointing inward. Any point
            // farther out gets its orientation flipped.
            if (Distance(endPoints[end]) <= hoopRadius + tolerance)
                continue;

            var current = hoop.GetHookOrientation(end);
            hoop.SetHookOrientation(end,
                current == RebarHookOrientation.Left ? RebarHookOrientation.Right : RebarHookOrientation.Left);
            flipped = true;
        }

        if (flipped)
            doc.Regenerate();
    }

    /// <summary>
    /// Grapas internas entre dos barras, distribuidas con la misma separación
    /// que los estribos de cada tramo.
    /// </summary>
    private static void PlaceTies(
        Document doc, FamilyInstance column, ColumnRebarPlan plan, SectionFrame frame,
        RebarBarType barType, RebarHookType? stirrupHook, TieContext context,
        PlacementResult result)
    {
        if (plan.Ties.Count == 0)
            return;

        // The straight tail after each bend is at least 5 mm, even when HookLengthMm is smaller or
        // zero.
        var tailTarget = Mm(Math.Max(5, plan.HookLengthMm));

        foreach (var tie in plan.Ties)
        {
            // Radio medio de las barras abrazadas más medio diámetro de la grapa.
            var averageTieDiameter = (tie.BarStartDiameterMm + tie.BarEndDiameterMm) / 4;
            // WrapRadius lives on the shared context and is overwritten for each tie. The
            // calibrated settings are kept across ties and columns.
            context.WrapRadius = Mm(averageTieDiameter) + barType.BarNominalDiameter / 2;

            foreach (var story in plan.Stories)
            {
                if (story.Runs.Count == 0)
                {
                    result.Problems.Add($"{tie.Description} en {story.Name}: el tramo es demasiado bajo.");
                    continue;
                }

                foreach (var run in story.Runs)
                {
                    var elevation = Mm(story.BaseElevationMm + run.Start);
                    var label = $"{tie.Description} en {story.Name} ({run.Zone.ToLowerInvariant()})";
                    var axes = TieAxes.Create(
                        frame.ToModel(tie.BarStart, elevation),
                        frame.ToModel(tie.BarEnd, elevation),
                        frame.ToModel(tie.Start, elevation));
                    if (axes is null)
                    {
                        result.Problems.Add(label + ": las barras elegidas coinciden; no se puede colocar la grapa.");
                        continue;
                    }

                    // Grapa doblada alrededor de las barras: primero con el estilo de
                    // estribo, luego Standard, y los ganchos de Revit solo como último recurso.
                    Rebar? rebar = null;
                    // Once the stirrup style has been rejected with a geometry that fits, it is
                    // not tried again in any later column. Only Standard is used from then on.
                    if (!context.TieStyleFailed)
                    {
                        rebar = CreateBentTie(doc, column, plan, axes, RebarStyle.StirrupTie,
                            barType, context.TieStyle, context, tailTarget,
                            label, result, out var fits);
                        // The stirrup style is marked failed only when the polyline fitted and
                        // Revit still refused it. A tie that simply does not fit leaves the style
                        // available.
                        if (rebar is null && fits)
                            context.TieStyleFailed = true;
                    }
                    // Standard has its own TieSettings, so its radius and shifts are calibrated
                    // separately from the stirrup style.
                    rebar ??= CreateBentTie(doc, column, plan, axes, RebarStyle.Standard,
                        barType, context.Standard, context, tailTarget, label, result, out _);
                    if (rebar is null)
                    {
                        // Sin espacio para la U, recta con los ganchos del estilo del aro.
                        var start = frame.ToModel(tie.Start, elevation);
                        var end = frame.ToModel(tie.End, elevation);
                        // The straight fallback uses the stirrup hook type, with both hooks
                        // oriented toward the bars.
                        GetTieHookOrientations(end - start, axes.TowardBars,
                            out var startOrient, out var endOrient);
                        rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                            doc, RebarStyle.StirrupTie, barType, stirrupHook, stirrupHook, column,
                            XYZ.BasisZ, [ (Curve)Line.CreateBound(start, end) ],
                            startOrient, endOrient,
                            true, true));
                        if (rebar is not null)
                            result.Problems.Add(label +
                                ": la grapa es muy corta para doblarla alrededor de las barras; se colocó con ganchos de Revit, revisa su orientación.");
                    }

                    if (rebar is not null)
                    {
                        result.TieSets++;
                        result.CreatedIds.Add(rebar.Id);
                        ApplyLayout(rebar, run.Count, run.Spacing, label, result);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Crea la grapa doblada alrededor de sus barras; mientras el estilo no esté
    /// calibrado, mide dónde la dejó Revit y la vuelve a crear corrigiendo el radio
    /// y los desplazamientos. Devuelve <c>null</c> si la grapa no cabe o Revit no
    /// la puede crear.
    /// </summary>
    private static Rebar? CreateBentTie(
        Document doc, FamilyInstance column, ColumnRebarPlan plan, TieAxes axes,
        RebarStyle style, RebarBarType barType, TieSettings settings,
        TieContext context, double tail, string label, PlacementResult result, out bool fits)
    {
        // A radius of zero means not yet set. The first tie of each style seeds it from the bar
        // type, and later ties reuse the measured value.
        if (settings.Radius <= 0)
            settings.Radius = AssumedBendRadius(barType, style);

        var attempts = 1;
        for (;;)
        {
            var points = TiePolyline(axes, settings, context.WrapRadius, plan.HookAngle, tail);
            fits = points is not null;
            if (!fits)
                return null;

            var rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                doc, style, barType, null, null, column,
                XYZ.BasisZ, OpenPolyline(points!),
                RebarHookOrientation.Left, RebarHookOrientation.Left,
                true, true), reportFailure: false);
            // After calibration, a tie is created once and not measured. Calibration therefore
            // runs only for the first ties of each style.
            if (rebar is null || settings.Calibrated)
                return rebar;

            // The inset passed here must match the one TiePolyline used, so the measured centers
            // are compared with the same targets.
            var measure = MeasureTie(doc, rebar, axes, Inset(settings, context.WrapRadius));
            if (measure is null)
            {
                if (!context.MeasureWarningShown)
                {
                    context.MeasureWarningShown = true;
                    result.Problems.Add("Grapas: no se pudo leer la geometría creada por Revit " +
                        "para ajustarla; revisa que los ganchos queden alineados con el estribo perimetral.");
                }
                settings.Calibrated = true;
                return rebar;
            }

            // After four created ties, the last one is kept and the settings are frozen, even if
            // it is still off.
            if (attempts >= MaxTieCalibrationAttempts)
            {
                settings.Calibrated = true;
                return rebar;
            }

            var corrected = false;
            // Only one correction is made per attempt. The radius is corrected first, and the
            // shifts are adjusted only once the radius is within 0.5 mm.
            if (Math.Abs(measure.Radius - settings.Radius) > CalibrationTolerance)
            {
                settings.Radius = measure.Radius;
                corrected = true;
            }
            else if (Math.Abs(measure.Lateral) > CalibrationTolerance
                || Math.Abs(measure.Axial) > CalibrationTolerance)
            {
                settings.LateralShift += measure.Lateral;
                settings.AxialShift += measure.Axial;
                corrected = true;
            }

            // If no correction was needed, or the measured tie cannot be deleted, it is kept as
            // the result. This avoids leaving two ties.
            if (!corrected || !TryDelete(doc, rebar))
            {
                settings.Calibrated = true;
                return rebar;
            }
            attempts++;
        }
    }

    /// <summary>
    /// Ejes de una grapa doblada en <c>z</c> constante: un tramo recto entre las
    /// dos barras con un gancho doblado alrededor de cada una.
    /// </summary>
    private static List<XYZ>? TiePolyline(
        TieAxes axes, TieSettings settings, double wrapRadius, int hookAngle, double tail)
    {
        var radius = settings.Radius;
        // The hook angle is clamped to 90–180°. For example, 135° gives tan(67.5°) ≈ 2.414, so
        // each hook takes about 2.41·R along the axis.
        var phi = Math.Max(90, Math.Min(180, hookAngle)) * Math.PI / 180;
        // Angles within 0.001 rad of 180° use the U construction, because tan(φ/2) grows without
        // bound there.
        var uTurn = phi >= Math.PI - 1e-3;
        var axis = axes.Axis;
        var towardBars = axes.TowardBars;
        // AxialShift is subtracted so that a positive measured axial error pulls both bends back
        // toward each other.
        var inset = Inset(settings, wrapRadius) - settings.AxialShift;

        var start = axes.BarStart
            - towardBars * (radius - settings.LateralShift) + axis * inset;
        var end = axes.BarEnd
            - towardBars * (radius - settings.LateralShift) - axis * inset;

        // Cada gancho ocupa R (en U) o R·tan(φ/2) a lo largo del eje; si entre los
        // dos no queda al menos un tramo recto de 5 mm, la grapa no cabe.
        var halfOpening = uTurn ? radius : radius * Math.Tan(phi / 2);
        // For example, with R = 20 mm at 135°, the ends must be more than 2·48.3 + 5 ≈ 101.6 mm
        // apart.
        if (start.DistanceTo(end) <= 2 * halfOpening + Mm(5))
            return null;

        var points = HookPoints(start, -axis, towardBars, radius, phi, uTurn, tail);
        // The start hook is built outward from its end and then reversed. This makes the polyline
        // run tail → bend → straight → bend → tail.
        points.Reverse();
        points.AddRange(HookPoints(end, axis, towardBars, radius, phi, uTurn, tail));
        return points;
    }

    /// <summary>Vértices de un gancho que sale de un extremo del tramo recto de la grapa.</summary>
    private static List<XYZ> HookPoints(
        XYZ point, XYZ direction, XYZ normal, double radius, double phi, bool uTurn, double tail)
    {
        if (uTurn)
        {
            // The U is 2R + 1 mm wide, and the tail comes back parallel to the straight run.
            var width = 2 * radius + Mm(1);
            return
            [
                point + direction * radius,
                point + normal * width + direction * radius,
                point + normal * width - direction * tail
            ];
        }

        var corner = point + direction * (radius * Math.Tan(phi / 2));
        // This is the point where an arc of radius R, starting tangent to the direction of travel
        // and centered at point + normal·R, ends after turning by φ.
        var arcEnd = point + normal * radius + (-normal * Math.Cos(phi) + direction * Math.Sin(phi)) * radius;
        var tailDirection = direction * Math.Cos(phi) + normal * Math.Sin(phi);
        return [corner, arcEnd + tailDirection * tail];
    }

    /// <summary>Pasa de los ejes de una grapa a su forma en polilínea.</summary>
    private static List<Curve> OpenPolyline(IList<XYZ> points)
    {
        var curves = new List<Curve>(points.Count - 1);
        for (var i = 0; i + 1 < points.Count; i++)
            curves.Add(Line.CreateBound(points[i], points[i + 1]));
        return curves;
    }

    /// <summary>
    /// Mide los arcos más cercanos a cada barra de la grapa: su radio medio y el
    /// desvío de sus centros respecto de donde se esperaban. Devuelve <c>null</c>
    /// si no hay arcos o Revit no puede dar la geometría.
    /// </summary>
    private static TieMeasure? MeasureTie(Document doc, Rebar rebar, TieAxes axes, double inset)
    {
        // Targets are flattened to z = 0, because only the horizontal offset of the arc centers is
        // measured.
        var targetStart = Flat(axes.BarStart + axes.Axis * inset);
        var targetEnd = Flat(axes.BarEnd - axes.Axis * inset);

        IList<Curve>? curves;
        try
        {
            // Regenera para que la geometría de la barra recién creada esté al día.
            doc.Regenerate();
            curves = rebar.GetCenterlineCurves(false, false, false,
                MultiplanarOption.IncludeAllMultiplanarCurves, 0);
        }
        // Si Revit no puede calcular la geometría de la grapa,
        // se deja con las medidas originales y se omite el ajuste.
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
        var arcs = curves?.OfType<Arc>().ToList() ?? [];
        if (arcs.Count == 0)
            return null;

        // El arco de cada extremo es el más cercano a la barra que abraza.
        var arc1 = arcs
            .OrderBy(a => Flat(a.Center).DistanceTo(targetStart))
            .First();
        var arc2 = arcs
            .OrderBy(a => Flat(a.Center).DistanceTo(targetEnd))
            .First();
        var radius = (arc1.Radius + arc2.Radius) / 2;

        var offsetStart = targetStart - Flat(arc1.Center);
        var offsetEnd = targetEnd - Flat(arc2.Center);
        return new TieMeasure
        {
            Radius = radius,
            Lateral = (offsetStart.DotProduct(axes.TowardBars) + offsetEnd.DotProduct(axes.TowardBars)) / 2,
            Axial = (offsetStart.DotProduct(-axes.Axis) + offsetEnd.DotProduct(axes.Axis)) / 2,
        };
    }

    private static XYZ Flat(XYZ p) => new(p.X, p.Y, 0);

    /// <summary>Penetración de una grapa dentro del aro, como distancia de montaje.</summary>
    private static double Inset(TieSettings settings, double wrapRadius)
        => Math.Max(0, settings.Radius - wrapRadius);

    /// <summary>
    /// Radio de doblado que se supone para la grapa: el del tipo de barra según el
    /// estilo o, si no lo tiene, 4 diámetros (hasta 16 mm) o 6 diámetros.
    /// </summary>
    private static double AssumedBendRadius(RebarBarType barType, RebarStyle style)
    {
        var diameter = barType.BarNominalDiameter;
        var bendDiameter = 0d;
        try
        {
            bendDiameter = style == RebarStyle.StirrupTie
                ? barType.StirrupTieBendDiameter
                : barType.StandardBendDiameter;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Se usa el diámetro de doblado por defecto.
        }

        // For example, a 12 mm bar with no bend diameter set gets 4·12 = 48 mm. The result is 24 +
        // 6 = 30 mm, measured to the bar's centerline.
        if (bendDiameter <= 0)
            bendDiameter = (diameter <= Mm(16) ? 4 : 6) * diameter;

        return bendDiameter / 2 + diameter / 2;
    }

    private static bool TryDelete(Document doc, Element element)
    {
        try
        {
            doc.Delete(element.Id);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Distribuye el conjunto a lo largo del tramo con la cantidad y la separación
    /// indicadas, hacia arriba.
    /// </summary>
    private static void ApplyLayout(Rebar rebar, int count, double spacingMm, string label, PlacementResult result)
    {
        try
        {
            var accessor = rebar.GetShapeDrivenAccessor();
            // A count of 0 or 1 gives a single bar.
            if (count <= 1)
            {
                accessor.SetLayoutAsSingle();
                return;
            }

            // The count is capped at 1002 positions, and the shortfall is reported.
            if (count > MaxBarPositions)
            {
                result.Problems.Add(
                    $"{label}: se necesitaban {count} estribos; Revit admite {MaxBarPositions} por conjunto y se colocaron {MaxBarPositions}.");
                count = MaxBarPositions;
            }

            // The side flag follows the sign of the shape normal, so the set always grows upward
            // whatever way the normal points.
            var barsOnNormalSide = accessor.Normal.DotProduct(XYZ.BasisZ) > 0;
            accessor.SetLayoutAsNumberWithSpacing(count, Mm(spacingMm), barsOnNormalSide, true, true);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // When the layout fails, the set stays as a single bar. It is still counted, and its
            // id is kept.
            result.Problems.Add(label + ": se creó una sola barra porque no se pudo distribuir el conjunto (" + ex.Message + ").");
        }
    }

    /// <summary>Une los puntos con rectas, cerrando el contorno.</summary>
    private static List<Curve> ClosedPolyline(IList<XYZ> points)
    {
        var curves = new List<Curve>(points.Count);
        for (var i = 0; i < points.Count; i++)
            curves.Add(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
        return curves;
    }

    /// <summary>
    /// Busca el tipo de gancho del estilo y ángulo pedidos o lo crea, y lo habilita
    /// en el tipo de barra con la longitud indicada.
    /// </summary>
    private static RebarHookType GetOrCreateHookType(
        Document doc, int angleDegrees, RebarStyle style, RebarBarType barType, double hookLengthMm)
    {
        var angle = angleDegrees * Math.PI / 180;
        var name = $"{HookTypePrefix}{(style == RebarStyle.StirrupTie ? "Estribo" : "Estándar")} {angleDegrees}°";

        var hookType = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name == name);

        if (hookType is null)
        {
            var diameter = barType.BarNominalDiameter;
            // The multiplier is the hook length in bar diameters. For example, 120 mm on a 10 mm
            // bar gives 12. If the diameter is zero, 6 is used, and the result is clamped to
            // 0.5–99.
            var multiplier = diameter > 0 ? Mm(hookLengthMm) / diameter : 6;
            multiplier = Math.Min(99, Math.Max(0.5, multiplier));
            hookType = RebarHookType.Create(doc, angle, multiplier);
            hookType.Name = name;
        }

        // An existing hook type with this name is adjusted to the requested style and angle, which
        // affects every bar already using it.
        if (hookType.Style != style)
            hookType.Style = style;
        if (Math.Abs(hookType.HookAngle - angle) > 1e-9)
            hookType.HookAngle = angle;
        if (!barType.GetHookPermission(hookType.Id))
            barType.SetHookPermission(hookType.Id, true);

        if (hookLengthMm > 0)
        {
            barType.SetAutoCalcHookLengths(hookType.Id, false);
            // Above 90°, the length is set as the tangent length; at 90° or less, it is set as the
            // hook length.
            if (angleDegrees > 90)
                barType.SetHookTangentLength(hookType.Id, Mm(hookLengthMm));
            else
                barType.SetHookLength(hookType.Id, Mm(hookLengthMm));
        }

        return hookType;
    }

    /// <summary>Orienta los ganchos de un contorno cerrado según su sentido de giro.</summary>
    private static void GetLoopHookOrientations(
        IList<XYZ> points, XYZ normal, out RebarHookOrientation start, out RebarHookOrientation end)
    {
        // The sum of pᵢ × pᵢ₊₁ equals twice the signed area vector. Its sign along the normal
        // gives the winding direction.
        var area = XYZ.Zero;
        for (var i = 0; i < points.Count; i++)
            area += points[i].CrossProduct(points[(i + 1) % points.Count]);

        var counterClockwise = area.DotProduct(normal) > 0;
        start = counterClockwise ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        end = counterClockwise ? RebarHookOrientation.Left : RebarHookOrientation.Right;
    }

    /// <summary>Orienta los ganchos de una grapa recta hacia el lado de las barras.</summary>
    private static void GetTieHookOrientations(
        XYZ travel, XYZ towardBars, out RebarHookOrientation startOrient, out RebarHookOrientation endOrient)
    {
        // This is the left side with respect to the direction of travel seen from +Z.
        var left = XYZ.BasisZ.CrossProduct(travel);
        var barsOnLeft = towardBars.DotProduct(left) > 0;
        startOrient = barsOnLeft ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        endOrient = barsOnLeft ? RebarHookOrientation.Left : RebarHookOrientation.Right;
    }

    private static bool CanHost(FamilyInstance column, out string? reason)
    {
        reason = null;
        if (column is null || !column.IsValidObject)
            reason = "la columna ya no existe en el modelo; se omitió.";
        else if (column.IsSlantedColumn)
            reason = "las columnas inclinadas todavía no están soportadas; se omitió.";
        else if (!RebarHostData.IsValidHost(column))
            reason = "no puede alojar armadura (comprueba que su material estructural sea hormigón); se omitió.";
        return reason is null;
    }

    private static RebarBarType GetBarType(Document doc, long id, string role)
    {
        // A missing or wrong-kind element throws. This is called before the transaction starts.
        if (doc.GetElement(new ElementId(id)) is RebarBarType barType)
            return barType;
        throw new InvalidOperationException("No se encontró en el modelo el tipo de barra " + role + " elegido.");
    }

    /// <summary>
    /// Crea una barra en una subtransacción; si Revit no la crea, la deshace y
    /// (si se pide) anota el motivo.
    /// </summary>
    private static Rebar? TryCreate(
        Document doc, string label, PlacementResult result, Func<Rebar?> create, bool reportFailure = true)
    {
        // Each bar gets its own subtransaction, so a failed attempt is undone without losing the
        // bars already placed.
        using var subTransaction = new SubTransaction(doc);
        subTransaction.Start();
        try
        {
            var rebar = create();
            if (rebar is not null)
            {
                subTransaction.Commit();
                return rebar;
            }

            subTransaction.RollBack();
            if (reportFailure)
                result.Problems.Add(label + ": Revit no encontró ni pudo crear una forma de barra (RebarShape) compatible.");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            if (subTransaction.HasStarted() && !subTransaction.HasEnded())
                subTransaction.RollBack();
            if (reportFailure)
            {
                // Revit argument exceptions are reported as invalid geometry, and other Revit
                // exceptions as Revit errors. Non-Revit exceptions propagate.
                var kind = ex is Autodesk.Revit.Exceptions.ArgumentException ? "geometría no válida" : "error de Revit";
                result.Problems.Add($"{label}: {kind} ({ex.Message}).");
            }
        }

        return null;
    }

    /// <summary>Muestra las barras creadas sin ocultar en la vista 3D activa.</summary>
    private static void TrySetUnobscured(Document doc, IEnumerable<ElementId> ids)
    {
        // Only a non-template 3D active view is changed.
        if (doc.ActiveView is not View3D view || view.IsTemplate)
            return;

        foreach (var id in ids)
        {
            try
            {
                (doc.GetElement(id) as Rebar)?.SetUnobscuredInView(view, true);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // La barra queda con la visibilidad que tenga.
            }
        }
    }

    /// <summary>
    /// Quita vértices repetidos (a menos de 1 mm) y vértices alineados con sus vecinos.
    /// </summary>
    private static List<System.Windows.Point> Simplify(IReadOnlyList<System.Windows.Point> input)
    {
        var points = new List<System.Windows.Point>();
        foreach (var point in input)
        {
            // The points are in section millimeters, so the 1 mm threshold is in mm.
            if (points.Count == 0 || Distance(points[^1], point) >= 1)
                points.Add(point);
        }

        // A closing point that repeats the first is dropped, since ClosedPolyline adds the closing
        // segment itself.
        if (points.Count > 1 && Distance(points[0], points[^1]) < 1)
            points.RemoveAt(points.Count - 1);

        var removed = true;
        // Removal stops at 3 points. After each removal, the scan restarts from the beginning.
        while (removed && points.Count > 3)
        {
            removed = false;
            for (var i = 1; i < points.Count; i++)
            {
                var previous = points[i - 1];
                var current = points[i];
                var next = points[(i + 1) % points.Count];
                var cross = (current.X - previous.X) * (next.Y - current.Y)
                    - (current.Y - previous.Y) * (next.X - current.X);
                var lengths = Distance(previous, current) * Distance(current, next);
                // The ratio is the sine of the turning angle. Below 1e-4, the vertex is treated as
                // collinear.
                if (lengths > 0 && Math.Abs(cross) / lengths < 1e-4)
                {
                    points.RemoveAt(i);
                    removed = true;
                    break;
                }
            }
        }

        return points;
    }

    private static double Distance(System.Windows.Point first, System.Windows.Point second)
        => Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

    private static double Mm(double millimeters)
        => UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

    /// <summary>
    /// Errors up to 0.5 mm in radius or offset are accepted without another attempt.
    /// </summary>
    private static readonly double CalibrationTolerance = Mm(0.5);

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
            // Bars less than 1 mm apart in plan have no usable axis.
            if (axis.GetLength() < Mm(1))
                return null;
            axis = axis.Normalize();

            var offset = new XYZ(barStart.X - linePoint.X, barStart.Y - linePoint.Y, 0);
            // This is the part of the offset perpendicular to the axis, pointing from the tie line
            // toward the bars. When the line passes through the bars, the left normal is used
            // instead.
            var towardSurface = offset - axis * offset.DotProduct(axis);
            var towardBars = towardSurface.GetLength() > 1e-9
                ? towardSurface.Normalize()
                : XYZ.BasisZ.CrossProduct(axis);
            return new TieAxes(barStart, barEnd, axis, towardBars);
        }
    }

    /// <summary>
    /// Lo que se necesita cambiar en la grapa: el radio de cada doblez y los
    /// desplazamientos laterales y axiales del montaje (en ese orden).
    /// </summary>
    private sealed class TieSettings
    {
        public double Radius { get; set; }
        public double LateralShift { get; set; }
        public double AxialShift { get; set; }
        public bool Calibrated { get; set; }
    }

    /// <summary>
    /// Lo que comparten las grapas: los ajustes de cada estilo, si el estilo de
    /// estribo ya falló, el radio con que se abrazan las barras y si ya se avisó
    /// que la geometría creada no se pudo leer para calibrar.
    /// </summary>
    private sealed class TieContext
    {
        public TieSettings TieStyle { get; } = new();
        public TieSettings Standard { get; } = new();
        public bool TieStyleFailed { get; set; }
        public double WrapRadius { get; set; }
        public bool MeasureWarningShown { get; set; }
    }

    /// <summary>
    /// Lo que se mide de una grapa creada: el radio de sus arcos y el desvío
    /// lateral y axial de sus centros.
    /// </summary>
    private sealed class TieMeasure
    {
        public double Radius { get; set; }
        public double Lateral { get; set; }
        public double Axial { get; set; }
    }

    /// <summary>Marco horizontal local de la columna.</summary>
    private sealed class SectionFrame
    {
        private readonly XYZ _origin;

        public SectionFrame(Transform transform)
        {
            _origin = transform.Origin;
            AxisX = Horizontal(transform.BasisX, XYZ.BasisX);
            AxisY = Horizontal(transform.BasisY, XYZ.BasisY);
        }

        public XYZ AxisX { get; }
        public XYZ AxisY { get; }

        /// <summary>Punto de la sección (mm) a la altura de una cota.</summary>
        public XYZ ToModel(System.Windows.Point sectionPointMm, double z)
        {
            // The section point is given in mm, while z is already in internal units. The result
            // keeps z and discards any height of the column origin.
            var point = _origin + AxisX * Mm(sectionPointMm.X) + AxisY * Mm(sectionPointMm.Y);
            return new XYZ(point.X, point.Y, z);
        }

        private static XYZ Horizontal(XYZ vector, XYZ fallback)
        {
            var flat = new XYZ(vector.X, vector.Y, 0);
            // A basis vector that is vertical falls back to the global X or Y axis.
            return flat.GetLength() < 1e-9 ? fallback : flat.Normalize();
        }
    }
}
