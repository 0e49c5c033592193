/*
 * Provides the shared steps for placing rebar sets in a Revit model. PlaceJobs runs every job
 * inside RunInTransaction, and each job fetches bar types through a per-run cache and places sets
 * with PlaceSet, which builds the first bar through a caller-supplied creator and then spreads it
 * with ApplyLayout. CreateBarWithLegs and CreateProfileBar send every attempt through TryCreate,
 * so a failed attempt is rolled back on its own and can be retried straight. Counters, created ids
 * and problem texts all accumulate in one PlacementResult, which decides commit or rollback at the
 * end.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitApi = Autodesk.Revit;

namespace ArmadoEstructural2025.Placement
{
    internal static class FlatRebarHelpers
    {
        /// <summary>
        /// Upper limit on bar positions in one set; ApplyLayout cuts any larger count down to it
        /// and records a problem naming both numbers.
        /// </summary>
        internal const int MaxBarPositions = 1002;

        /// <summary>
        /// Runs body in one named transaction, with failures routed through a WarningCollector. It
        /// commits only when body created at least one element and Revit reports Committed;
        /// otherwise the transaction is rolled back and an InvalidOperationException carries the
        /// reason. Warnings are copied into result only on success, because every failure path
        /// rethrows before the last line.
        /// </summary>
        internal static void RunInTransaction(Document doc, string title, PlacementResult result, Action body)
        {
            var warnings = new WarningCollector();
            using (var tx = new Transaction(doc, title))
            {
                var options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(warnings);
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);
                tx.Start();
                try
                {
                    body();
                    // body fills TotalElements through the shared result; zero means nothing was
                    // created, and the problems gathered so far become the exception text, one per
                    // line.
                    if (result.TotalElements == 0)
                    {
                        // Sin barras no hay armado: dejar el modelo intacto y avisar.
                        tx.RollBack();
                        throw new InvalidOperationException(
                            "Revit no pudo crear ninguna barra." +
                            (result.Problems.Count > 0
                                ? Environment.NewLine + string.Join(Environment.NewLine, result.Problems)
                                : string.Empty));
                    }
                    // Runs while the transaction is still open, since it changes the created
                    // rebars; a per-element failure there does not stop the commit.
                    TrySetUnobscured(doc, result.CreatedIds);
                    var status = tx.Commit();
                    // Si la transacción no queda en Committed, no hubo armado: el
                    // llamador debe enterarse con la excepción y no mostrar el éxito.
                    if (status != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException(
                            $"La transacción no se confirmó (estado: {status}). No se creó el armado.");
                    }
                }
                catch
                {
                    // The explicit rollback or a finished commit may already have ended the
                    // transaction, so only one still open is rolled back here.
                    if (tx.HasStarted() && !tx.HasEnded())
                    {
                        tx.RollBack();
                    }
                    throw;
                }
            }
            result.RevitWarnings.AddRange(warnings.Warnings);
        }

        /// <summary>
        /// Places every job in one transaction, one undo step. <paramref name="placeJob"/> places the
        /// job's bars and returns null, or returns why its host was refused; a job that ends with no
        /// bar counts as skipped. With several jobs each problem gets its job's label.
        /// </summary>
        internal static PlacementResult PlaceJobs<TJob>(Document doc, IList<TJob> jobs, string emptyMessage,
            string transactionName, Func<TJob, string> label,
            Func<TJob, Dictionary<long, RebarBarType>, PlacementResult, string> placeJob)
        {
            ArgumentNullException.ThrowIfNull(doc);
            if (jobs is null || jobs.Count == 0)
                throw new ArgumentException(emptyMessage, nameof(jobs));

            var result = new PlacementResult();
            RunInTransaction(doc, transactionName, result, () =>
            {
                // The cache lives for the whole run, so a bar type shared by several jobs is
                // fetched from the document once.
                var barTypes = new Dictionary<long, RebarBarType>();
                foreach (var job in jobs)
                {
                    // Marks taken before the job let the counters be judged per job: it counts as
                    // reinforced only if it refused nothing and raised TotalElements; e.g. 12
                    // elements before and 12 after means skipped even without a problem.
                    int problemMark = result.Problems.Count;
                    int elementMark = result.TotalElements;
                    string refused = placeJob(job, barTypes, result);
                    if (refused != null)
                        result.Problems.Add(refused);
                    if (refused == null && result.TotalElements > elementMark)
                        result.ColumnsReinforced++;
                    else
                        result.ColumnsSkipped++;
                    // Only problems added by this job, from problemMark on, get its label; with a
                    // single job the texts stay unprefixed.
                    if (jobs.Count > 1)
                        PrefixProblems(result, problemMark, label(job));
                }
            });
            return result;
        }

        /// <summary>
        /// Places one bar set of a plan: looks its bar type up (a missing one is a problem),
        /// creates its first bar with <paramref name="create"/>, counts it as a longitudinal set
        /// or a stirrup set and lays it out along <paramref name="distribution"/>.
        /// </summary>
        internal static void PlaceSet(Document doc, string description, long barTypeId,
            Dictionary<long, RebarBarType> barTypes, PlacementResult result, Func<RebarBarType, string, Rebar> create,
            XYZ distribution, int count, double spacingMm, bool longitudinal = true)
        {
            // A blank description falls back to a generic label, which then prefixes every problem
            // of this set.
            string label = string.IsNullOrWhiteSpace(description) ? "Conjunto de barras" : description;
            RebarBarType barType = GetBarType(doc, barTypeId, barTypes);
            if (barType == null)
            {
                result.Problems.Add($"{label}: no se encontró en el modelo el tipo de barra elegido.");
                return;
            }
            // A null bar adds no counter, no id and no layout here; any problem text for it comes
            // from create.
            Rebar rebar = create(barType, label);
            if (rebar == null)
            {
                return;
            }
            // The flag only picks which counter grows; the id is recorded either way, so
            // TrySetUnobscured reaches every created set.
            if (longitudinal)
            {
                result.LongitudinalBars++;
            }
            else
            {
                result.StirrupSets++;
            }
            result.CreatedIds.Add(rebar.Id);
            ApplyLayout(rebar, distribution, count, spacingMm, label, result);
        }

        /// <summary>
        /// Rewrites problems in place from fromIndex to the end; e.g. with fromIndex 2 and four
        /// problems, only the third and fourth get the label in front.
        /// </summary>
        internal static void PrefixProblems(PlacementResult result, int fromIndex, string label)
        {
            for (int i = fromIndex; i < result.Problems.Count; i++)
            {
                result.Problems[i] = label + ": " + result.Problems[i];
            }
        }

        /// <summary>
        /// Caches the lookup even when it yields null, so an id that is missing or not a bar type
        /// is asked of the document once and keeps returning null.
        /// </summary>
        internal static RebarBarType GetBarType(Document doc, long barTypeId,
            Dictionary<long, RebarBarType> cache)
        {
            RebarBarType type;
            if (!cache.TryGetValue(barTypeId, out type))
            {
                type = doc.GetElement(new ElementId(barTypeId)) as RebarBarType;
                cache[barTypeId] = type;
            }
            return type;
        }

        // elevationMm es la altura de la barra; las patas de startLegMm y endLegMm
        // se hacen desde el extremo correspondiente en el sentido de legSign. Si
        // Revit no puede crear la barra con patas, se reintenta recta y se avisa.
        internal static Rebar CreateBarWithLegs(Document doc, Element host, RebarBarType barType,
            Func<double, double, XYZ> local, double barStartMm, double barEndMm, double elevationMm,
            double startLegMm, double endLegMm, double legSign, XYZ distribution, string label,
            PlacementResult result)
        {
            // local maps an along-bar position and a height, both in mm, to a model point; start
            // and end bound the straight part at elevationMm.
            XYZ start = local(barStartMm, elevationMm);
            XYZ end = local(barEndMm, elevationMm);
            // Negative leg lengths count as no leg.
            double startLeg = Math.Max(0.0, startLegMm);
            double endLeg = Math.Max(0.0, endLegMm);
            Rebar rebar = null;
            bool legsFailed = false;
            if (startLeg > 0.0 || endLeg > 0.0)
            {
                // Points run start-leg tip, start, end, end-leg tip; e.g. barStart 0, barEnd 3000,
                // elevation 50, startLeg 200, legSign +1 and no end leg give (0,250), (0,50),
                // (3000,50), two segments.
                List<XYZ> points = new List<XYZ>();
                if (startLeg > 0.0)
                {
                    points.Add(local(barStartMm, elevationMm + legSign * startLeg));
                }
                points.Add(start);
                points.Add(end);
                if (endLeg > 0.0)
                {
                    points.Add(local(barEndMm, elevationMm + legSign * endLeg));
                }
                // distribution is passed as the normal of the bar plane, no hooks are given, and
                // the two trailing true arguments let Revit reuse a matching shape or create a new
                // one.
                rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                     doc, RebarStyle.Standard, barType, null, null, host, distribution,
                     OpenPolyline(points), RebarHookOrientation.Left,
                     RebarHookOrientation.Left, true, true),
                    reportFailure: false);
                // El fallo con patas no se informa: se reintenta recta.
                legsFailed = rebar == null;
            }
            // Reached when no legs were asked or the legged attempt failed; this straight attempt
            // reports its own failure, and the note about lost legs is added only if it succeeds.
            if (rebar == null)
            {
                rebar = TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                     doc, RebarStyle.Standard, barType, null, null, host, distribution,
                     new List<Curve> { Line.CreateBound(start, end) },
                     RebarHookOrientation.Left, RebarHookOrientation.Left, true, true),
                    reportFailure: true);
                if (rebar != null && legsFailed)
                {
                    result.Problems.Add(label +
                        ": Revit no pudo crear las patas; las barras se colocaron rectas.");
                }
            }
            return rebar;
        }

        // Barra de camella que sigue un perfil. Los puntos del perfil son posición
        // y altura locales; las patas bajan desde los extremos altos y suben desde
        // los bajos. Si Revit no puede crear la barra con patas, se reintenta sin
        // ellas y se avisa.
        internal static Rebar CreateProfileBar(Document doc, Element host, RebarBarType barType,
            Func<double, double, XYZ> local, IList<SlabPoint> profile, double startLegMm,
            double endLegMm, double bottomElevationMm, XYZ distribution, string label,
            PlacementResult result)
        {
            Func<bool, bool, Rebar> build = (withLegs, report) =>
            {
                List<XYZ> points = new List<XYZ>();
                // profile needs at least one point, since its first and last entries are read
                // unconditionally.
                SlabPoint first = profile[0];
                SlabPoint last = profile[profile.Count - 1];
                if (withLegs && startLegMm > 0.0)
                {
                    // An end more than 1 mm above bottomElevationMm gets a downward leg, otherwise
                    // an upward one; e.g. first.Y 150, bottom 0 and startLegMm 100 put the leg tip
                    // at height 50.
                    double sign = first.Y > bottomElevationMm + 1.0 ? -1.0 : 1.0;
                    points.Add(local(first.X, first.Y + sign * startLegMm));
                }
                foreach (SlabPoint point in profile)
                {
                    points.Add(local(point.X, point.Y));
                }
                if (withLegs && endLegMm > 0.0)
                {
                    double sign = last.Y > bottomElevationMm + 1.0 ? -1.0 : 1.0;
                    points.Add(local(last.X, last.Y + sign * endLegMm));
                }
                return TryCreate(doc, label, result, () => Rebar.CreateFromCurves(
                     doc, RebarStyle.Standard, barType, null, null, host, distribution,
                     OpenPolyline(points), RebarHookOrientation.Left,
                     RebarHookOrientation.Left, true, true), report);
            };
            bool wantLegs = startLegMm > 0.0 || endLegMm > 0.0;
            // The first attempt reports failure only when no legs were wanted, because then no
            // retry follows; a legged failure stays silent and the legless retry reports instead.
            Rebar rebar = build(true, !wantLegs);
            if (rebar == null && wantLegs)
            {
                rebar = build(false, true);
                if (rebar != null)
                {
                    result.Problems.Add(label +
                        ": Revit no pudo crear las patas de la camella; se colocó sin patas.");
                }
            }
            return rebar;
        }

        /// <summary>
        /// Turns the created bar into a set: a single bar when count is 1 or less or spacing is not
        /// positive, otherwise count positions at spacingMm, capped at MaxBarPositions.
        /// </summary>
        internal static void ApplyLayout(Rebar rebar, XYZ axis, int count, double spacingMm,
            string label, PlacementResult result)
        {
            try
            {
                RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();
                if (count <= 1 || spacingMm <= 0.0)
                {
                    accessor.SetLayoutAsSingle();
                    return;
                }
                if (count > MaxBarPositions)
                {
                    result.Problems.Add(
                        $"{label}: se necesitaban {count} barras; Revit admite {MaxBarPositions} por conjunto y se colocaron {MaxBarPositions}.");
                    count = MaxBarPositions;
                }
                // Bars go to the normal side of the shape only when that normal points along axis,
                // and to the other side otherwise, so the set grows toward axis; the trailing true
                // arguments keep both the first and the last bar.
                bool alongPositive = accessor.Normal.DotProduct(axis) > 0.0;
                accessor.SetLayoutAsNumberWithSpacing(count, Mm(spacingMm), alongPositive, true, true);
            }
            catch (RevitApi.Exceptions.ApplicationException ex)
            {
                // The bar already created stays as a single bar and remains counted by the caller.
                result.Problems.Add(label + ": se creó una sola barra porque no se pudo " +
                    "distribuir el conjunto (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Joins consecutive points with straight lines, n points giving n-1; callers build it
        /// inside the create lambda, so Revit errors from building the lines are handled by
        /// TryCreate like any creation failure.
        /// </summary>
        internal static List<Curve> OpenPolyline(IList<XYZ> points)
        {
            List<Curve> curves = new List<Curve>(points.Count - 1);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                curves.Add(Line.CreateBound(points[i], points[i + 1]));
            }
            return curves;
        }

        internal static Rebar TryCreate(Document doc, string label, PlacementResult result,
            Func<Rebar> create, bool reportFailure = true)
        {
            // Cada intento va en su propia sub-transacción: si Revit no puede crear
            // la barra, la transacción del comando sigue usable y se puede
            // reintentar con parámetros distintos o de manera recta.
            using (SubTransaction sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    Rebar created = create();
                    if (created != null)
                    {
                        sub.Commit();
                        return created;
                    }
                    // A null result is rolled back too, leaving the document as before the
                    // attempt.
                    sub.RollBack();
                    if (reportFailure)
                    {
                        result.Problems.Add(label +
                            ": Revit no encontró ni pudo crear una forma de barra (RebarShape) compatible.");
                    }
                    return null;
                }
                catch (RevitApi.Exceptions.ApplicationException ex)
                {
                    if (sub.HasStarted() && !sub.HasEnded())
                    {
                        sub.RollBack();
                    }
                    if (reportFailure)
                    {
                        // Revit argument errors are reported as invalid geometry and other Revit
                        // errors generically; exceptions outside Revit's ApplicationException
                        // hierarchy are not caught here.
                        string reason = ex is RevitApi.Exceptions.ArgumentException
                            ? "geometría no válida"
                            : "error de Revit";
                        result.Problems.Add(label + $": {reason} ({ex.Message}).");
                    }
                    return null;
                }
            }
        }

        internal static void TrySetUnobscured(Document doc, IEnumerable<ElementId> ids)
        {
            // Only an active 3D view that is not a template gets the setting; in any other view
            // nothing changes.
            View3D view = doc.ActiveView as View3D;
            if (view == null || view.IsTemplate)
            {
                return;
            }
            // Each id is tried on its own, so one rebar that refuses does not stop the rest.
            foreach (ElementId id in ids)
            {
                try
                {
                    (doc.GetElement(id) as Rebar)?.SetUnobscuredInView(view, true);
                }
                catch (RevitApi.Exceptions.ApplicationException)
                {
                    // El armado sigue siendo válido aunque no se pueda forzar.
                }
            }
        }

        /// <summary>
        /// Converts millimetres to Revit internal length units; ToMm is its inverse.
        /// </summary>
        internal static double Mm(double millimeters)
        {
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        internal static double ToMm(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }
    }
}
