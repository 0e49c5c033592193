/*
 * Adds reinforcement to selected basic walls, one wall at a time, and reports what was built and
 * what was not. It checks the license and loads the project's bar types and Standard-style hook
 * types. It takes walls from the current selection or from an interactive pick, then drops any
 * wall that Revit rejects as a rebar host or whose geometry cannot be read. After the settings
 * dialog is accepted, it builds every remaining wall inside one transaction, giving each wall its
 * own sub-transaction. The final summary lists each built wall with the checker's remarks,
 * followed by every skipped wall and its reason.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Licenciamiento;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using RevitRebarColumns2025.UI;

namespace RevitRebarColumns2025.Commands
{
    /// <summary>
    /// Manual mode is required because Execute opens and commits its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReinforceBlockWallsCommand : IExternalCommand
    {
        private const string Title = "Armado de muros de blocks";
        /// <summary>
        /// Caps the per-wall lines in the summary; with 20 built walls, 15 lines are listed, then
        /// "… y 5 muros más.".
        /// </summary>
        private const int MaxDetailedWalls = 15;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed license check ends the command before anything is read or shown.
            if (!Licencia.Verificar(Producto.Basico, commandData.Application.MainWindowHandle))
                return Result.Cancelled;

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Bar types reach the dialog in ascending model-diameter order; with none loaded, the
            // command stops.
            List<RebarBarType> barTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .OrderBy(b => b.BarModelDiameter)
                .ToList();

            if (barTypes.Count == 0)
            {
                TaskDialog.Show(Title, "El proyecto no tiene tipos de barra de refuerzo cargados.");
                return Result.Cancelled;
            }

            // Only Standard-style hook types are offered; an empty list does not stop the command
            // here.
            List<RebarHookType> hookTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .Where(h => h.Style == RebarStyle.Standard)
                .OrderBy(h => h.Name)
                .ToList();

            // Null means the pick was cancelled and the command exits silently; an empty list
            // means nothing usable was chosen.
            List<Wall> walls = GetWalls(uiDoc);
            if (walls == null)
                return Result.Cancelled;
            if (walls.Count == 0)
            {
                TaskDialog.Show(Title, "No hay muros básicos seleccionados.");
                return Result.Cancelled;
            }

            // Each wall's geometry is read once and reused by the builder and by Describe; skipped
            // gathers reasons from both filtering and build failures.
            List<KeyValuePair<Wall, WallGeometry>> buildable = new List<KeyValuePair<Wall, WallGeometry>>();
            List<string> skipped = new List<string>();
            foreach (Wall wall in walls)
            {
                string label = "Muro " + wall.Id.Value.ToString();
                // Walls that fail the host check are skipped before their geometry is read.
                if (!RebarHostData.GetRebarHostData(wall).IsValidHost())
                {
                    skipped.Add(label + ": Revit no lo acepta como host de refuerzo "
                                + "(revisa que sea estructural y que su material estructural sea de clase Concreto).");
                    continue;
                }

                WallGeometry geometry;
                string reason;
                if (!WallGeometryReader.TryRead(wall, out geometry, out reason))
                    skipped.Add(label + ": " + reason);
                else
                    buildable.Add(new KeyValuePair<Wall, WallGeometry>(wall, geometry));
            }

            if (buildable.Count == 0)
            {
                TaskDialog.Show(Title, "Ningún muro se puede armar:\n\n• " + string.Join("\n• ", skipped));
                return Result.Cancelled;
            }

            // The dialog is told how many walls will be built; closing it without confirming
            // cancels the command.
            var dialog = new WallRebarDialog(buildable.Count, barTypes, hookTypes);
            if (!dialog.ShowDialog().GetValueOrDefault())
                return Result.Cancelled;

            WallRebarSettings settings = dialog.Settings;
            var builder = new WallRebarBuilder(doc, settings);
            var applied = new List<string>();
            int built = 0;

            // One outer transaction holds everything; each wall gets a SubTransaction so a failure
            // undoes only that wall and keeps the others.
            using (var transaction = new Transaction(doc, "Armar muros de block"))
            {
                transaction.Start();
                foreach (KeyValuePair<Wall, WallGeometry> item in buildable)
                {
                    string label = "Muro " + item.Key.Id.Value.ToString();
                    using (var subTransaction = new SubTransaction(doc))
                    {
                        subTransaction.Start();
                        try
                        {
                            WallRebarResult result = builder.Build(item.Key, item.Value);
                            // The sub-transaction is committed before the wall is counted, so
                            // built counts only walls whose rebar was kept.
                            subTransaction.Commit();

                            built++;
                            applied.Add(Describe(label, item.Value, settings, result));
                        }
                        catch (System.Exception ex)
                        {
                            // Rolling back drops any partial rebar of this wall; the exception
                            // message becomes its skip reason.
                            subTransaction.RollBack();
                            skipped.Add(label + ": " + ex.Message);
                        }
                    }
                }

                // If no wall was built, the outer transaction is rolled back so the document is
                // left untouched.
                if (built > 0)
                    transaction.Commit();
                else
                    transaction.RollBack();
            }

            var summary = new System.Text.StringBuilder();
            // The denominator is every selected wall, including the ones skipped during filtering.
            summary.AppendLine(built + " de " + walls.Count + " muros armados.");
            if (applied.Count > 0)
            {
                summary.AppendLine();
                summary.AppendLine("Verificación orientativa TMS 402 / ACI 530 (muro de corte de mampostería reforzada especial, cuantías sobre área bruta):");
                foreach (string line in applied.Take(MaxDetailedWalls))
                    summary.AppendLine(line);
                if (applied.Count > MaxDetailedWalls)
                    summary.AppendLine("… y " + (applied.Count - MaxDetailedWalls) + " muros más.");
            }

            if (skipped.Count > 0)
            {
                summary.AppendLine();
                summary.AppendLine("No armados:");
                foreach (string line in skipped)
                    summary.AppendLine("• " + line);
            }

            TaskDialog.Show(Title, summary.ToString());
            // Succeeded is returned whenever the summary is reached, even if no wall was built.
            return Result.Succeeded;
        }

        /// <summary>Resumen de lo que quedó: cuántas barras, a qué distancia y qué observaciones tiene.</summary>
        private static string Describe(string label, WallGeometry geometry, WallRebarSettings settings, WallRebarResult result)
        {
            var sb = new System.Text.StringBuilder();
            // Sizes are converted from internal feet to millimetres; length and height are then
            // shown in metres, so a 10 ft length gives 3048 mm and "3.05 m".
            sb.AppendFormat("• {0} (L = {1:0.00} m, H = {2:0.00} m, t = {3:0} mm): ",
                label, ToMm(geometry.Length) / 1000.0, ToMm(geometry.Height) / 1000.0, ToMm(geometry.Thickness));

            var parts = new List<string>();
            // Text is added only for the directions enabled in the settings, joined with commas.
            if (settings.VerticalEnabled)
                parts.Add(result.VerticalCount + " bastones"
                          + SpacingText(result.VerticalCount, result.VerticalSpacingMm)
                          + ExtensionText(result.VerticalExtensionMm, settings.VerticalExtendBottom, settings.VerticalExtendTop, "base", "remate"));
            if (settings.HorizontalEnabled)
                parts.Add(result.HorizontalCount + " serpentinas"
                          + SpacingText(result.HorizontalCount, result.HorizontalSpacingMm)
                          + ExtensionText(result.HorizontalExtensionMm, settings.HorizontalExtendStart, settings.HorizontalExtendEnd, "inicio", "final"));
            sb.Append(string.Join(", ", parts));

            // The checker's list is extended with a note for openings or an irregular profile.
            List<string> complaints = WallRebarChecker.Check(geometry, settings, result);
            if (geometry.HasOpeningsOrIrregularProfile)
                complaints.Add("Tiene vanos o perfil irregular: revisa las barras que cruzan huecos.");

            // " — cumple." appears only when there are no remarks; otherwise each remark goes on
            // its own indented line.
            if (complaints.Count == 0)
            {
                sb.Append(" — cumple.");
            }
            else
            {
                foreach (string complaint in complaints)
                    sb.Append("\n     ⚠ " + complaint);
            }
            return sb.ToString();
        }

        private static string SpacingText(int count, double spacingMm)
        {
            // A count of 0 or 1 prints no spacing; 12 bars at 400 mm give " @ 400 mm".
            return count <= 1 ? "" : string.Format(" @ {0:0} mm", spacingMm);
        }

        private static string ExtensionText(double extensionMm, bool first, bool second, string firstName, string secondName)
        {
            // No text is produced unless the extension is positive.
            if (extensionMm <= 0)
                return "";
            // Both names are joined with " y " when both flags are set, otherwise the first name
            // if its flag is set, else the second; 600 mm at the base only gives " (prolongados
            // 600 mm en base)".
            string where = first && second ? firstName + " y " + secondName : (first ? firstName : secondName);
            return string.Format(" (prolongados {0:0} mm en {1})", extensionMm, where);
        }

        private static double ToMm(double feet)
        {
            // Revit stores lengths internally in feet.
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }

        private static List<Wall> GetWalls(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            // Ids that are not walls become null and are dropped by IsBasicWall; if any basic wall
            // is preselected, no pick prompt is shown.
            List<Wall> preSelected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as Wall)
                .Where(IsBasicWall)
                .ToList();
            if (preSelected.Count > 0)
                return preSelected;

            try
            {
                // The filter limits picking to basic walls; cancelling the pick throws
                // OperationCanceledException.
                return uiDoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter(),
                        "Selecciona los muros de block y pulsa Finalizar")
                    .Select(r => doc.GetElement(r) as Wall)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>Muro de sistema (Básico).</summary>
        private static bool IsBasicWall(Element e)
        {
            var wall = e as Wall;
            // WallKind.Basic excludes curtain and stacked walls; a wall without a type is
            // rejected.
            return wall != null && wall.WallType != null && wall.WallType.Kind == WallKind.Basic;
        }

        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsBasicWall(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Rejecting references means only whole elements can be picked, not faces or
                // edges.
                return false;
            }
        }
    }
}
