using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ArmadoEstructural2025.ViewModels;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using Point = System.Windows.Point;

namespace ArmadoEstructural2025.Placement
{
    /// <summary>
    /// Coloca en Revit el armado de una o varias vigas: las barras longitudinales, los estribos cerrados y
    /// las grapas. Los estribos y las grapas se crean por tramo y se reparten con SetLayoutAsNumberWithSpacing;
    /// los ganchos se comparten entre todas las barras.
    /// Toda la colocación se hace en una sola transacción, así que se confirma entera o se deshace.
    /// </summary>
    public static class BeamRebarPlacer
    {
        /// <summary>
        /// Hook types are found again by this name, so changing the prefix or the name format
        /// creates new hook types instead of reusing the existing ones.
        /// </summary>
        private const string HookTypePrefix = "AE ";

        // Intentos máximos para ajustar una grapa a la geometría que crea Revit.
        private const int MaxTieCalibrationAttempts = 4;

        // Número máximo de posiciones de un conjunto de barras que se distribuye.
        private const int MaxBarPositions = 1002;

        /// <summary>Ajustes de la geometría de grapa de un estilo, calibrados con la primera grapa creada.</summary>
        private sealed class TieSettings
        {
            public double Radius { get; set; }      // radio del arco del gancho
            public double LateralShift { get; set; }// desplazamiento de la grapa hacia las barras
            public double AxialShift { get; set; }  // desplazamiento a lo largo del eje
            public bool Calibrated { get; set; }    // geometría creada ya comprobada
        }

        /// <summary>Estado del reparto de grapas compartido entre las vigas.</summary>
        private sealed class TieContext
        {
            /// <summary>
            /// Each style keeps its own settings, because Revit bends the two styles with different
            /// diameters.
            /// </summary>
            public TieSettings TieStyle { get; } = new TieSettings();
            public TieSettings Standard { get; } = new TieSettings();

            // La grapa con estilo de estribo no pudo crearse aunque cabía: no se reintenta con ese estilo.
            public bool TieStyleFailed { get; set; }

            public bool MeasureWarningShown { get; set; }
        }

        /// <summary>Radio y desvíos medidos de una grapa tal como ha quedado en el modelo.</summary>
        private sealed class TieMeasure
        {
            public double Radius { get; set; }
            public double Lateral { get; set; }
            public double Axial { get; set; }
        }

        /// <summary>
        /// Calibration stops once radius and offsets all fall within half a millimetre.
        /// </summary>
        private static readonly double CalibrationTolerance = Mm(0.5);

        public static PlacementResult Place(Document doc, FamilyInstance beam, BeamRebarPlan plan)
        {
            return PlaceMany(doc, new[] { new BeamJob(beam, plan, $"Viga {beam.Id.Value}") });
        }

        public static PlacementResult PlaceMany(Document doc, IList<BeamJob> jobs)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (jobs == null || jobs.Count == 0) throw new ArgumentException("No hay vigas que armar.", nameof(jobs));

            // The first job's plan alone supplies the stirrup bar type, hook angle and hook length
            // for every beam in the batch.
            var plan = jobs[0].Plan;
            // El tipo de estribo solo se necesita si alguna viga lleva estribos o grapas.
            var stirrupType = jobs.Any(j => j.Plan.ClosedStirrups.Count > 0 || j.Plan.Ties.Count > 0)
                ? GetBarType(doc, plan.StirrupBarTypeId, "de estribos")
                : null;
            var target = new PlacementResult();

            // Los avisos de Revit se recogen mientras la transacción está abierta.
            var collector = new WarningCollector();
            var name = jobs.Count == 1 ? "Armado Estructural - armado de viga" : $"Armado Estructural - armado de {jobs.Count} vigas";
            using (var transaction = new Transaction(doc, name))
            {
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(collector);
                // Failure messages gathered during a rolled-back transaction are discarded instead
                // of being shown to the user.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);

                transaction.Start();
                try
                {
                    // Los ganchos se crean una sola vez y se comparten entre todas las barras y conjuntos.
                    var hook = stirrupType == null ? null : GetOrCreateHookType(doc, plan.HookAngle, RebarStyle.StirrupTie, stirrupType, plan.HookLengthMm);
                    // Estado del ajuste de grapas, compartido entre todas las vigas.
                    var context = new TieContext();
                    var barTypes = new BarTypeCache(doc);

                    foreach (var job in jobs)
                    {
                        // Snapshots taken before each beam, used to prefix only that beam's
                        // problems and to tell whether it received any element.
                        var before = target.Problems.Count;
                        var beforeElements = target.TotalElements;

                        if (!CanHost(job.Beam, out var geometry, out var reason))
                        {
                            target.ColumnsSkipped++;
                            target.Problems.Add(reason);
                        }
                        else
                        {
                            PlaceLongitudinalBars(doc, job.Beam, job.Plan, geometry, barTypes, target);
                            if (stirrupType != null)
                            {
                                PlaceClosedStirrups(doc, job.Beam, job.Plan, geometry, stirrupType, hook, target);
                                PlaceTies(doc, job.Beam, job.Plan, geometry, stirrupType, hook, context, target);
                            }

                            // A beam that passed CanHost but received no element counts as
                            // skipped.
                            if (target.TotalElements > beforeElements) target.ColumnsReinforced++;
                            else target.ColumnsSkipped++;
                        }

                        // Los problemas de cada viga se etiquetan para saber de qué viga proceden.
                        if (jobs.Count > 1)
                        {
                            for (int i = before; i < target.Problems.Count; i++)
                                target.Problems[i] = job.Label + ": " + target.Problems[i];
                        }
                    }

                    // When nothing at all was created, the whole operation is undone and every
                    // collected problem is shown in the exception message.
                    if (target.TotalElements == 0)
                    {
                        transaction.RollBack();
                        throw new InvalidOperationException("Revit no pudo crear ninguna barra." +
                            (target.Problems.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, target.Problems) : string.Empty));
                    }

                    // This runs before Commit, while the transaction can still modify the view.
                    TrySetUnobscured(doc, target.CreatedIds);
                    var status = transaction.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException($"La transacción no se confirmó (estado: {status}). No se creó el armado.");
                }
                catch
                {
                    // The rollback above has already ended the transaction when its exception
                    // arrives here, so this check avoids a second RollBack.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        transaction.RollBack();
                    }
                    throw;
                }
            }

            // Warnings are copied only after the transaction is disposed, so any raised during
            // commit are included.
            target.RevitWarnings.AddRange(collector.Warnings);
            return target;
        }

        // --- Barras longitudinales ----------------------------------------------------------

        private static void PlaceLongitudinalBars(Document doc, FamilyInstance beam, BeamRebarPlan plan, BeamGeometry geometry, BarTypeCache barTypes, PlacementResult result)
        {
            if (plan.LongitudinalBars.Count == 0) return;

            var length = geometry.LengthMm;
            // Con prolongación, la barra sale de la viga esa longitud; sin ella, queda a la distancia
            // del recubrimiento de extremo.
            var startMm = plan.StartEnd.ExtensionMm > 0.0 ? -plan.StartEnd.ExtensionMm : plan.EndCoverMm;
            var endMm = plan.EndEnd.ExtensionMm > 0.0 ? length + plan.EndEnd.ExtensionMm : length - plan.EndCoverMm;
            // At least 10 mm of bar must remain between the two ends.
            if (endMm - startMm <= 10.0)
            {
                result.Problems.Add("Barras longitudinales: la viga es demasiado corta para el recubrimiento indicado.");
                return;
            }

            for (int i = 0; i < plan.LongitudinalBars.Count; i++)
            {
                var bar = plan.LongitudinalBars[i];
                var axis = string.IsNullOrWhiteSpace(bar.Description) ? $"Barra longitudinal {i + 1}" : bar.Description;

                var type = barTypes.Get(bar.BarTypeId);
                if (type == null)
                {
                    result.Problems.Add($"{axis}: no se encontró en el modelo el tipo de barra elegido.");
                    continue;
                }

                var start = ToModel(geometry, bar.Position, startMm);
                var end = ToModel(geometry, bar.Position, endMm);

                // Las barras que no son de alma pueden acabar en una cola perpendicular a su capa; las de
                // alma no llevan cola.
                var isFrameBar = bar.Layer != BeamBarLayer.Side;
                var tailStart = isFrameBar ? plan.StartEnd.HookTailMm : 0.0;
                var tailEnd = isFrameBar ? plan.EndEnd.HookTailMm : 0.0;
                // Tails turn toward the inside of the section: downward for the top layer and
                // upward for the others.
                var layerSign = bar.Layer == BeamBarLayer.Top ? geometry.AxisY.Negate() : geometry.AxisY;

                // Con cola, la barra se crea a partir de sus puntos. Si Revit rechaza la forma con cola,
                // se cae a la barra recta para no perder el armado entero.
                Rebar rebar = null;
                var straightFallback = false;
                if (tailStart > 0.0 || tailEnd > 0.0)
                {
                    var points = new List<XYZ>();
                    if (tailStart > 0.0) points.Add(start + layerSign * Mm(tailStart));
                    points.Add(start);
                    points.Add(end);
                    if (tailEnd > 0.0) points.Add(end + layerSign * Mm(tailEnd));

                    // This failure is not reported, so only the fallback message appears when the
                    // straight bar then succeeds.
                    rebar = TryCreate(doc, axis, result, () => Rebar.CreateFromCurves(
                        doc, RebarStyle.Standard, type, null, null,
                        beam, geometry.AxisX, OpenPolyline(points),
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true), reportFailure: false);
                    straightFallback = rebar == null;
                }
                rebar ??= TryCreate(doc, axis, result, () => Rebar.CreateFromCurves(
                    doc, RebarStyle.Standard, type, null, null,
                    beam, geometry.AxisX, new List<Curve> { Line.CreateBound(start, end) },
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true));
                if (rebar != null && straightFallback)
                    result.Problems.Add(axis + ": Revit no pudo crear la cola del gancho; la barra se colocó recta.");
                // If even the straight bar fails, TryCreate has already recorded the problem.
                if (rebar == null) continue;

                result.LongitudinalBars++;
                result.CreatedIds.Add(rebar.Id);
            }
        }

        // --- Estribos cerrados ---------------------------------------------------------------

        private static void PlaceClosedStirrups(Document doc, FamilyInstance beam, BeamRebarPlan plan, BeamGeometry geometry, RebarBarType barType, RebarHookType hook, PlacementResult result)
        {
            foreach (var loop in plan.ClosedStirrups)
            {
                // Duplicate and collinear vertices are removed first, because Revit would reject
                // zero-length or collinear segments in the loop.
                var vertices = Simplify(loop.Vertices);

                // Con menos de tres vértices útiles no se puede formar el estribo y se avisa en vez de
                // fallar a mitad del proceso.
                if (vertices.Count < 3)
                {
                    result.Problems.Add($"{loop.Description}: forma no válida (menos de 3 vértices útiles).");
                    continue;
                }
                if (plan.Runs.Count == 0)
                {
                    result.Problems.Add($"{loop.Description}: la viga es demasiado corta para colocar estribos.");
                    continue;
                }

                // Un conjunto independiente por tramo, repartido a lo largo del eje de la viga.
                foreach (var run in plan.Runs)
                {
                    var points = vertices.Select(v => ToModel(geometry, v, run.Start)).ToList();
                    GetLoopHookOrientations(points, geometry.Axis, out var startOrient, out var endOrient);
                    var label = loop.Description + " (" + run.Zone.ToLowerInvariant() + ")";

                    var rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                        doc, RebarStyle.StirrupTie, barType, hook, hook,
                        beam, geometry.Axis, ClosedPolyline(points),
                        startOrient, endOrient, true, true));
                    if (rebar == null) continue;

                    result.StirrupSets++;
                    result.CreatedIds.Add(rebar.Id);
                    ApplyLayout(rebar, geometry.Axis, run.Count, run.Spacing, label, result);
                }
            }
        }

        // --- Grapas que amarran armadura interior ----------------------------------------------

        private static void PlaceTies(Document doc, FamilyInstance beam, BeamRebarPlan plan, BeamGeometry geometry, RebarBarType barType, RebarHookType stirrupHook, TieContext context, PlacementResult result)
        {
            if (plan.Ties.Count == 0) return;

            // Cola recta de los ganchos de la grapa: la longitud de gancho pedida, con un mínimo de 5 mm.
            var wrapRadius = Mm(Math.Max(5.0, plan.HookLengthMm));
            var normal = geometry.Axis;

            foreach (var tie in plan.Ties)
            {
                if (plan.Runs.Count == 0)
                {
                    result.Problems.Add($"{tie.Description}: la viga es demasiado corta para colocar grapas.");
                    continue;
                }
                // Clearance around a wrapped bar: half the diameter of the nearest longitudinal
                // bar at either end plus half the tie bar's diameter.
                var coreRadius = Mm(Math.Max(BarDiameterAt(plan, tie.BarStart), BarDiameterAt(plan, tie.BarEnd)) / 2.0)
                    + barType.BarNominalDiameter / 2.0;

                // Un conjunto de grapas por tramo, con el paso de ese tramo.
                foreach (var run in plan.Runs)
                {
                    var along = run.Start;
                    var label = tie.Description + " (" + run.Zone.ToLowerInvariant() + ")";

                    var axes = TieAxes.Create(ToModel(geometry, tie.BarStart, along), ToModel(geometry, tie.BarEnd, along),
                        ToModel(geometry, tie.Start, along), normal);
                    if (axes == null)
                    {
                        result.Problems.Add($"{label}: las barras elegidas coinciden; no se puede colocar la grapa.");
                        continue;
                    }

                    // Primero se prueba la grapa doblada con estilo de estribo; si Revit la rechaza, se
                    // prueba con estilo estándar.
                    Rebar rebar = null;
                    // Once the stirrup-tie style has failed, ties go straight to the standard
                    // style and skip a creation attempt that would fail.
                    if (!context.TieStyleFailed)
                    {
                        rebar = CreateBentTie(doc, beam, plan, axes, RebarStyle.StirrupTie, barType,
                            context.TieStyle, context, coreRadius, wrapRadius, label, result, out var fits);
                        // The stirrup-tie style is abandoned for all remaining ties only when the
                        // shape fitted and Revit still rejected it. A shape that did not fit says
                        // nothing about the style.
                        if (rebar == null && fits) context.TieStyleFailed = true;
                    }
                    rebar ??= CreateBentTie(doc, beam, plan, axes, RebarStyle.Standard, barType,
                        context.Standard, context, coreRadius, wrapRadius, label, result, out _);
                    if (rebar == null)
                    {
                        // Si no se puede doblar alrededor de las barras, se coloca recta con los ganchos de Revit.
                        var start = ToModel(geometry, tie.Start, along);
                        var end = ToModel(geometry, tie.End, along);
                        GetTieHookOrientations(end - start, axes.TowardBars, normal, out var startOrient, out var endOrient);
                        rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                            doc, RebarStyle.StirrupTie, barType, stirrupHook, stirrupHook,
                            beam, normal, new List<Curve> { Line.CreateBound(start, end) },
                            startOrient, endOrient, true, true));
                        if (rebar != null) result.Problems.Add(label + ": la grapa es muy corta para doblarla alrededor de las barras; se colocó con ganchos de Revit, revisa su orientación.");
                    }
                    if (rebar == null) continue;

                    result.TieSets++;
                    result.CreatedIds.Add(rebar.Id);
                    ApplyLayout(rebar, normal, run.Count, run.Spacing, label, result);
                }
            }
        }

        // --- Grapas con forma doblada ---

        /// <summary>Diámetro (mm) de la barra longitudinal más próxima a un punto de la sección.</summary>
        private static double BarDiameterAt(BeamRebarPlan plan, Point point)
        {
            var nearest = plan.LongitudinalBars.OrderBy(b => Distance(b.Position, point)).FirstOrDefault();
            // With no longitudinal bars, the diameter is 0 and only the tie's own half diameter
            // remains.
            return nearest?.DiameterMm ?? 0.0;
        }

        /// <summary>
        /// Crea una grapa doblada como polilínea abierta que da la vuelta a las barras elegidas con el ángulo
        /// de gancho del plan. Mientras el estilo no esté calibrado, mide la grapa que ha creado Revit y la
        /// repite corregida hasta que coincide o se agotan los intentos. <paramref name="fits"/> indica si
        /// la forma cabía entre las barras.
        /// </summary>
        private static Rebar CreateBentTie(Document doc, FamilyInstance beam, BeamRebarPlan plan, TieAxes axes, RebarStyle style, RebarBarType barType, TieSettings settings, TieContext context, double wrapRadius, double tail, string label, PlacementResult result, out bool fits)
        {
            // El radio de doblado de partida depende del estilo de la barra.
            if (settings.Radius <= 0.0) settings.Radius = AssumedBendRadius(barType, style);

            var attempt = 1;
            while (true)
            {
                var points = TiePolyline(axes, settings, wrapRadius, plan.HookAngle, tail);
                fits = points != null;
                if (!fits) return null;

                var rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                    doc, style, barType, null, null,
                    beam, axes.Normal, OpenPolyline(points),
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true), reportFailure: false);
                // Once a style is calibrated, later ties of that style in every beam are created
                // directly with the stored settings, without measuring.
                if (rebar == null || settings.Calibrated) return rebar;

                // Revit puede ajustar los doblados, así que la grapa real puede no coincidir con la pedida:
                // se repite con la geometría corregida hasta que el resultado coincida.
                var measured = MeasureTie(doc, rebar, axes, Inset(settings, wrapRadius));
                if (measured == null)
                {
                    if (!context.MeasureWarningShown)
                    {
                        context.MeasureWarningShown = true;
                        result.Problems.Add("Grapas: no se pudo leer la geometría creada por Revit para ajustarla; revisa que los ganchos queden alineados con el estribo perimetral.");
                    }
                    // When measurement fails, the style is marked calibrated so later ties do not
                    // repeat the failed read. The warning is added only once for the whole
                    // operation.
                    settings.Calibrated = true;
                    return rebar;
                }
                // After the last attempt, the current bar is accepted whatever its error.
                if (attempt >= MaxTieCalibrationAttempts) { settings.Calibrated = true; return rebar; }

                var corrected = false;
                // The radius is corrected first. Lateral and axial shifts are only adjusted once
                // the radius agrees, because the target points depend on the radius through Inset.
                if (Math.Abs(measured.Radius - settings.Radius) > CalibrationTolerance)
                {
                    settings.Radius = measured.Radius;
                    corrected = true;
                }
                else if (Math.Abs(measured.Lateral) > CalibrationTolerance || Math.Abs(measured.Axial) > CalibrationTolerance)
                {
                    // Shifts accumulate across attempts. Each measurement is taken relative to
                    // geometry that already includes the previous corrections.
                    settings.LateralShift += measured.Lateral;
                    settings.AxialShift += measured.Axial;
                    corrected = true;
                }
                // If the trial bar cannot be deleted, it is kept as the final tie and calibration
                // stops. Retrying would leave a second tie in the same place.
                if (!corrected || !TryDelete(doc, rebar)) { settings.Calibrated = true; return rebar; }
                attempt++;
            }
        }

        /// <summary>
        /// Puntos de una grapa doblada: un tramo recto junto a las barras, desplazado el radio del gancho
        /// hacia el lado contrario a ellas, con un gancho de <paramref name="hookAngle"/>° (entre 90 y 180)
        /// en cada extremo. Devuelve null si las barras están más juntas de lo que los ganchos exigen.
        /// </summary>
        private static List<XYZ> TiePolyline(TieAxes axes, TieSettings settings, double wrapRadius, int hookAngle, double tail)
        {
            var radius = settings.Radius;
            var phi = Math.Max(90, Math.Min(180, hookAngle)) * Math.PI / 180.0;
            // Hook angles within 0.001 rad of 180° count as a U-turn, so 179.95° still takes the
            // U-shaped hook path and never calls tan(phi/2) near 90°, where it grows without
            // bound.
            var uTurn = phi >= Math.PI - 0.001;

            var d = axes.Axis;
            var n = axes.TowardBars;
            // AxialShift is subtracted, so a positive measured axial offset pulls both ends inward
            // symmetrically.
            var inset = Inset(settings, wrapRadius) - settings.AxialShift;
            // The straight run sits `radius` away from the bars, on the side opposite TowardBars,
            // so the hook arcs can wrap them. LateralShift is the measured correction that moves
            // the run back toward the bars.
            var p1 = axes.BarStart - n * (radius - settings.LateralShift) + d * inset;
            var p2 = axes.BarEnd - n * (radius - settings.LateralShift) - d * inset;

            // Retranqueo del arranque de cada gancho: el radio en una vuelta de 180° y radius·tan(phi/2)
            // en los demás ángulos.
            var tangent = uTurn ? radius : radius * Math.Tan(phi / 2.0);
            // Each hook sets its start back by `tangent` from its end of the straight run, and at
            // least 5 mm of straight run must remain. For example, a 20 mm radius at 135° gives
            // 20·tan(67.5°) ≈ 48.3 mm, so the two points must be more than about 101.6 mm apart.
            if (p1.DistanceTo(p2) <= 2.0 * tangent + Mm(5.0)) return null;

            // The start hook is built pointing toward -d and then reversed. The list then runs in
            // one direction: start tail, start hook, end hook, end tail.
            var points = HookPoints(p1, -d, n, radius, phi, uTurn, tail);
            points.Reverse();
            points.AddRange(HookPoints(p2, d, n, radius, phi, uTurn, tail));
            return points;
        }

        /// <summary>
        /// Puntos de un gancho de la grapa: en uno de 180°, una U que cruza al otro lado de la barra y
        /// vuelve con la cola; en los demás, el vértice del doblado y el final de la cola.
        /// <paramref name="d"/> es la dirección hacia el extremo, <paramref name="n"/> la de las barras y
        /// <paramref name="radius"/> el del arco del gancho.
        /// </summary>
        private static List<XYZ> HookPoints(XYZ p, XYZ d, XYZ n, double radius, double phi, bool uTurn, double tail)
        {
            if (uTurn)
            {
                // The U crosses 2·radius plus 1 mm, so the return leg clears the bar by a small
                // gap instead of touching the outgoing leg.
                var span = 2.0 * radius + Mm(1.0);
                return new List<XYZ> { p + d * radius, p + n * span + d * radius, p + n * span - d * tail };
            }

            var end = p + d * (radius * Math.Tan(phi / 2.0));
            // This is the vertex of the bend at angle phi about the bend centre. The tail then
            // leaves it along `current`, the direction after turning phi from d toward n.
            var center = p + n * radius + (-n * Math.Cos(phi) + d * Math.Sin(phi)) * radius;
            var current = d * Math.Cos(phi) + n * Math.Sin(phi);
            return new List<XYZ> { end, center + current * tail };
        }

        private static List<Curve> OpenPolyline(IList<XYZ> points)
        {
            var curves = new List<Curve>(points.Count - 1);
            for (int i = 0; i + 1 < points.Count; i++) curves.Add(Line.CreateBound(points[i], points[i + 1]));
            return curves;
        }

        /// <summary>Lee en el modelo los arcos reales de una grapa y su desvío (todo en coordenadas planas).</summary>
        private static TieMeasure MeasureTie(Document doc, Rebar rebar, TieAxes axes, double inset)
        {
            var targetStart = axes.Flat(axes.BarStart + axes.Axis * inset);
            var targetEnd = axes.Flat(axes.BarEnd - axes.Axis * inset);

            IList<Curve> curves;
            try
            {
                // The model is regenerated so the centreline curves reflect the bar Revit just
                // created.
                doc.Regenerate();
                curves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            }
            catch (ApplicationException)
            {
                return null;
            }

            var arcs = curves?.OfType<Arc>().ToList() ?? new List<Arc>();
            if (arcs.Count == 0) return null;
            // Each end takes the arc whose centre lies nearest its target. If Revit produced only
            // one arc, the same arc serves both ends.
            var hookA = arcs.OrderBy(a => axes.Flat(a.Center).DistanceTo(targetStart)).First();
            var hookB = arcs.OrderBy(a => axes.Flat(a.Center).DistanceTo(targetEnd)).First();

            // Offsets are target minus measured centre. Adding them to the shifts moves the next
            // attempt the other way, toward the target.
            var outA = targetStart - axes.Flat(hookA.Center);
            var outB = targetEnd - axes.Flat(hookB.Center);
            return new TieMeasure
            {
                Radius = (hookA.Radius + hookB.Radius) / 2.0,
                Lateral = (outA.DotProduct(axes.TowardBars) + outB.DotProduct(axes.TowardBars)) / 2.0,
                Axial = (outA.DotProduct(-axes.Axis) + outB.DotProduct(axes.Axis)) / 2.0
            };
        }

        /// <summary>Retranqueo de la grapa junto a las barras: lo que el radio del gancho excede de <paramref name="wrapRadius"/>, nunca negativo.</summary>
        private static double Inset(TieSettings settings, double wrapRadius) => Math.Max(0.0, settings.Radius - wrapRadius);

        private static double AssumedBendRadius(RebarBarType barType, RebarStyle style)
        {
            var diameter = barType.BarNominalDiameter;
            var bend = 0.0;
            try
            {
                bend = style == RebarStyle.StirrupTie ? barType.StirrupTieBendDiameter : barType.StandardBendDiameter;
            }
            catch (ApplicationException) { }
            // Used when the type gives no bend diameter or cannot be read. For example, a 12 mm
            // bar gets a 48 mm bend diameter, and a 20 mm bar gets 120 mm.
            if (bend <= 0.0) bend = (diameter <= Mm(16) ? 4.0 : 6.0) * diameter;
            // Returns the radius to the bar centreline. For example, a 48 mm bend with a 12 mm bar
            // gives 24 + 6 = 30 mm.
            return bend / 2.0 + diameter / 2.0;
        }

        private static bool TryDelete(Document doc, Element element)
        {
            try { doc.Delete(element.Id); return true; }
            catch (ApplicationException) { return false; }
        }

        /// <summary>
        /// La barra nace como una sola instancia: se le aplica el reparto de conjunto. Si el reparto no es
        /// posible, la barra queda única y se avisa en vez de fallar.
        /// </summary>
        private static void ApplyLayout(Rebar rebar, XYZ axis, int count, double spacingMm, string label, PlacementResult result)
        {
            try
            {
                var accessor = rebar.GetShapeDrivenAccessor();
                // A count of 0 or 1 gives a single bar, not an empty set.
                if (count <= 1)
                {
                    accessor.SetLayoutAsSingle();
                    return;
                }
                // The count is capped rather than rejected, so the set is still created and the
                // shortfall is reported.
                if (count > MaxBarPositions)
                {
                    result.Problems.Add($"{label}: se necesitaban {count} estribos; Revit admite {MaxBarPositions} por conjunto y se colocaron {MaxBarPositions}.");
                    count = MaxBarPositions;
                }

                // Las barras se reparten hacia el lado del normal solo si este apunta en el sentido del eje,
                // para que el conjunto avance a lo largo de la viga.
                var reverse = accessor.Normal.DotProduct(axis) > 0;
                accessor.SetLayoutAsNumberWithSpacing(count, Mm(spacingMm), reverse, true, true);
            }
            catch (ApplicationException ex)
            {
                result.Problems.Add($"{label}: se creó una sola barra porque no se pudo distribuir el conjunto ({ex.Message}).");
            }
        }

        private static List<Curve> ClosedPolyline(IList<XYZ> points)
        {
            var curves = new List<Curve>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                curves.Add(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            }
            return curves;
        }

        /// <summary>
        /// Los ganchos son compartidos y reutilizables: se crean una sola vez por estilo y ángulo, y se
        /// les fija el ángulo y la longitud pedida en el tipo de barra.
        /// </summary>
        private static RebarHookType GetOrCreateHookType(Document doc, int angleDegrees, RebarStyle style, RebarBarType barType, double hookLengthMm)
        {
            var angleRadians = angleDegrees * Math.PI / 180.0;
            var name = $"{HookTypePrefix}{(style == RebarStyle.StirrupTie ? "Estribo" : "Estándar")} {angleDegrees}°";

            var hook = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .FirstOrDefault(h => h.Name == name);

            if (hook == null)
            {
                // Revit define el gancho por un múltiplo del diámetro: se usa la longitud pedida entre el
                // diámetro (6 si no hay diámetro), limitado entre 0.5 y 99.
                var diameter = barType.BarNominalDiameter;
                // For example, a 150 mm hook on a 10 mm bar gives 15 diameters. The clamp keeps
                // the value inside the range that RebarHookType.Create accepts.
                var numberOfBarDiameters = diameter > 0.0 ? Mm(hookLengthMm) / diameter : 6.0;
                numberOfBarDiameters = Math.Min(99.0, Math.Max(0.5, numberOfBarDiameters));
                hook = RebarHookType.Create(doc, angleRadians, numberOfBarDiameters);
                hook.Name = name;
            }

            // An existing hook with this name may have been edited in the model, so its style and
            // angle are reset to the requested values.
            if (hook.Style != style) hook.Style = style;
            if (Math.Abs(hook.HookAngle - angleRadians) > 1e-9) hook.HookAngle = angleRadians;

            // El tipo de barra debe admitir el gancho.
            if (!barType.GetHookPermission(hook.Id)) barType.SetHookPermission(hook.Id, true);
            if (hookLengthMm > 0.0)
            {
                // Automatic length calculation is turned off first. Otherwise Revit would override
                // the explicit length set next on this bar type.
                barType.SetAutoCalcHookLengths(hook.Id, false);
                // Por encima de 90° se fija la longitud tangente; hasta 90°, la longitud del gancho.
                if (angleDegrees > 90) barType.SetHookTangentLength(hook.Id, Mm(hookLengthMm));
                else barType.SetHookLength(hook.Id, Mm(hookLengthMm));
            }
            return hook;
        }

        /// <summary>
        /// Orienta los ganchos de cada estribo según el sentido de recorrido del bucle respecto al normal,
        /// para que todos los estribos queden iguales.
        /// </summary>
        private static void GetLoopHookOrientations(IList<XYZ> points, XYZ normal, out RebarHookOrientation start, out RebarHookOrientation end)
        {
            var signedArea = XYZ.Zero;
            for (int i = 0; i < points.Count; i++)
            {
                // The sum of the consecutive cross products is twice the loop's vector area. Its
                // sign against the normal tells whether the loop runs counter-clockwise about that
                // normal.
                signedArea += points[i].CrossProduct(points[(i + 1) % points.Count]);
            }

            const RebarHookOrientation outward = RebarHookOrientation.Left;
            const RebarHookOrientation inward = RebarHookOrientation.Right;
            var normalMatchesLoop = signedArea.DotProduct(normal) > 0;
            // Start and end orientations are swapped together, so the hooks keep pointing the same
            // way relative to the section whatever order the vertices come in.
            start = normalMatchesLoop ? inward : outward;
            end = normalMatchesLoop ? outward : inward;
        }

        /// <summary>
        /// Ganchos de una grapa recta: el sentido de recorrido y el normal definen un lado, y los ganchos se
        /// orientan según las barras queden o no a ese lado.
        /// </summary>
        private static void GetTieHookOrientations(XYZ travel, XYZ towardBars, XYZ normal, out RebarHookOrientation startOrient, out RebarHookOrientation endOrient)
        {
            // Normal × travel points to one side of the straight tie. The hooks are flipped
            // depending on whether the bars lie on that side.
            var outwardSide = normal.CrossProduct(travel);
            var enclosesBars = towardBars.DotProduct(outwardSide) > 0;
            startOrient = enclosesBars ? RebarHookOrientation.Right : RebarHookOrientation.Left;
            endOrient = enclosesBars ? RebarHookOrientation.Left : RebarHookOrientation.Right;
        }

        /// <summary>Indica si la viga admite armadura y calcula su geometría; si no, el motivo.</summary>
        private static bool CanHost(FamilyInstance beam, out BeamGeometry geometry, out string reason)
        {
            geometry = null;
            reason = null;
            if (beam == null || !beam.IsValidObject)
            {
                reason = "la viga ya no existe en el modelo; se omitió.";
                return false;
            }
            if (!RebarHostData.IsValidHost(beam))
            {
                reason = "no puede alojar armadura (comprueba que su material estructural sea hormigón); se omitió.";
                return false;
            }
            geometry = BeamGeometry.TryRead(beam, out var geometryError);
            if (geometry == null)
            {
                reason = geometryError + "; se omitió.";
                return false;
            }
            return true;
        }

        private static RebarBarType GetBarType(Document doc, long id, string role)
        {
            if (doc.GetElement(new ElementId(id)) is RebarBarType type) return type;
            throw new InvalidOperationException("No se encontró en el modelo el tipo de barra " + role + " elegido.");
        }

        /// <summary>
        /// Crea una barra en una transacción anidada: si Revit la rechaza o la geometría propuesta no es
        /// válida, el cambio se deshace y, si se pide, la barra se anota como un problema, sin abortar el resto.
        /// </summary>
        private static Rebar TryCreate(Document doc, string label, PlacementResult result, Func<Rebar> create, bool reportFailure = true)
        {
            // Each bar gets its own subtransaction, so a rejected bar is undone without affecting
            // bars already placed in the outer transaction.
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    var rebar = create();
                    if (rebar != null)
                    {
                        sub.Commit();
                        return rebar;
                    }
                    sub.RollBack();
                    if (reportFailure) result.Problems.Add(label + ": Revit no encontró ni pudo crear una forma de barra (RebarShape) compatible.");
                }
                catch (ApplicationException ex)
                {
                    // The rollback only happens if the failure came from `create` while the
                    // subtransaction was still open.
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    if (reportFailure)
                    {
                        var reason = ex is Autodesk.Revit.Exceptions.ArgumentException ? "geometría no válida" : "error de Revit";
                        result.Problems.Add($"{label}: {reason} ({ex.Message}).");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Deja las barras sin ocultar por el hormigón en la vista 3D activa. Es opcional: si la vista no
        /// permite la operación se ignora.
        /// </summary>
        private static void TrySetUnobscured(Document doc, IEnumerable<ElementId> ids)
        {
            // Only a 3D view that is not a template can show bars unobscured.
            if (!(doc.ActiveView is View3D view3d) || view3d.IsTemplate) return;

            foreach (var id in ids)
            {
                try
                {
                    (doc.GetElement(id) as Rebar)?.SetUnobscuredInView(view3d, true);
                }
                catch (ApplicationException) { }
            }
        }

        // --- Geometría de cada viga -----------------------------------------------------------

        /// <summary>
        /// Quita vértices duplicados y colineales de un contorno cerrado antes de pasárselo a Revit.
        /// </summary>
        private static List<Point> Simplify(IReadOnlyList<Point> input)
        {
            var pts = new List<Point>();
            foreach (var p in input)
            {
                // Points closer than 1 section unit (mm) to the previous kept point are dropped.
                if (pts.Count == 0 || Distance(pts[pts.Count - 1], p) >= 1.0) pts.Add(p);
            }
            // A closing point that repeats the first is removed, because ClosedPolyline closes the
            // loop itself.
            if (pts.Count > 1 && Distance(pts[0], pts[pts.Count - 1]) < 1.0) pts.RemoveAt(pts.Count - 1);

            var removed = true;
            // Simplification stops at three points, so a shape is never reduced below a triangle.
            while (removed && pts.Count > 3)
            {
                removed = false;
                for (int i = 1; i < pts.Count; i++)
                {
                    var prev = pts[i - 1];
                    var mid = pts[i];
                    // The index wraps, so the last vertex is tested against the first. The first
                    // vertex itself is never removed.
                    var next = pts[(i + 1) % pts.Count];
                    var cross = (mid.X - prev.X) * (next.Y - mid.Y) - (mid.Y - prev.Y) * (next.X - mid.X);
                    var scale = Distance(prev, mid) * Distance(mid, next);
                    // The cross product divided by the two lengths is the sine of the turn. Below
                    // 0.0001 (about 0.006°), the middle vertex is treated as lying on a straight
                    // line.
                    if (scale > 0 && Math.Abs(cross) / scale < 0.0001)
                    {
                        pts.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }
            return pts;
        }

        private static double Distance(Point a, Point b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Coordenadas de armadura → modelo, delegado en BeamGeometry. Punto de la sección en mm y
        /// posición a lo largo del eje (mm).
        /// </summary>
        private static XYZ ToModel(BeamGeometry geometry, Point sectionPointMm, double alongMm)
        {
            return geometry.ToModel(sectionPointMm.X, sectionPointMm.Y, alongMm);
        }

        private static double Mm(double millimeters) => UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

        /// <summary>Caché de tipos de barra por id, compartida entre todas las vigas.</summary>
        private sealed class BarTypeCache
        {
            private readonly Document _doc;
            private readonly Dictionary<long, RebarBarType> _types = new Dictionary<long, RebarBarType>();

            public BarTypeCache(Document doc) => _doc = doc;

            public RebarBarType Get(long id)
            {
                // A missing type is cached as null too, so the model is queried only once for each
                // id.
                if (!_types.TryGetValue(id, out var type))
                {
                    type = _doc.GetElement(new ElementId(id)) as RebarBarType;
                    _types[id] = type;
                }
                return type;
            }
        }

        /// <summary>
        /// Base del plano de una grapa: las dos barras que amarra, la dirección que las une, la dirección
        /// hacia las barras desde la línea de la grapa y el normal del plano.
        /// </summary>
        private sealed class TieAxes
        {
            public XYZ BarStart { get; }
            public XYZ BarEnd { get; }
            public XYZ Axis { get; }
            public XYZ TowardBars { get; }
            public XYZ Normal { get; }
            private TieAxes(XYZ barStart, XYZ barEnd, XYZ axis, XYZ towardBars, XYZ normal)
            {
                BarStart = barStart;
                BarEnd = barEnd;
                Axis = axis;
                TowardBars = towardBars;
                Normal = normal;
            }

            public XYZ Flat(XYZ p) => Planar(p, Normal);

            /// <summary>
            /// Calcula los ejes a partir de las dos barras y un punto de la línea de la grapa. Null si las
            /// barras coinciden.
            /// </summary>
            public static TieAxes Create(XYZ barStart, XYZ barEnd, XYZ linePoint, XYZ normal)
            {
                var axis = Planar(barEnd - barStart, normal);
                // Bars less than 1 mm apart in the tie's plane are treated as coincident.
                if (axis.GetLength() < Mm(1.0)) return null;
                axis = axis.Normalize();

                var offset = Planar(barStart - linePoint, normal);
                var toBars = offset - axis * offset.DotProduct(axis);
                // When the line point lies on the bar line, the side toward the bars is taken as
                // normal × axis.
                var towardBars = toBars.GetLength() > 1e-9 ? toBars.Normalize() : normal.CrossProduct(axis);
                return new TieAxes(barStart, barEnd, axis, towardBars, normal);
            }

            /// <summary>
            /// Removes the component along the normal, leaving the vector in the tie's plane.
            /// </summary>
            private static XYZ Planar(XYZ v, XYZ normal) => v - normal * v.DotProduct(normal);
        }
    }
}
