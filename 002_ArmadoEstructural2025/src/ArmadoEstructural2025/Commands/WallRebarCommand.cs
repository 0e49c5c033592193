/*
 * Reinforces walls that WallGeometry.IsSupported accepts. It takes walls from the selection or
 * from a pick, asks WallRebarPlacer whether each one can host bars and keeps the geometry that
 * check returns, then lets the user decide whether to continue without the rest. The first usable
 * wall's rounded dimensions and openings load a view model shown in a modal window. On acceptance,
 * every usable wall gets its own plan from those settings and its own dimensions, WallRebarPlacer
 * places them together, and then the settings are saved, the bars selected and a report shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.UI;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ArmadoEstructural2025.Commands
{
    /// <summary>
    /// Comando que arma los muros de bloques seleccionados.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class WallRebarCommand : IExternalCommand
    {
        private const string Titulo = "Armado Estructural";

        /// <summary>
        /// Manual transaction mode means Revit opens no transaction here, so the placer must open
        /// its own. Cancelled covers the license check, no open project, an empty or fully unusable
        /// selection, a declined prompt, a closed window and an InvalidOperationException. Failed
        /// comes only from other unexpected exceptions.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // No other step runs when the license check returns false.
            if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
            {
                return Result.Cancelled;
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null)
            {
                TaskDialog.Show(Titulo, "Abre un proyecto de Revit antes de usar esta herramienta.");
                return Result.Cancelled;
            }

            try
            {
                Document doc = uiDoc.Document;
                List<Wall> walls = GetWalls(uiDoc);
                // The list is empty when nothing supported was preselected and the pick returned
                // nothing; the command then ends without a message.
                if (walls.Count == 0)
                {
                    return Result.Cancelled;
                }

                var geometries = new Dictionary<ElementId, WallGeometry>();
                var unusable = new List<string>();
                foreach (Wall wall in walls)
                {
                    // CanHost both validates the wall and supplies its geometry, so each wall's
                    // geometry is obtained only once.
                    if (WallRebarPlacer.CanHost(wall, out WallGeometry geometry, out string reason))
                    {
                        geometries[wall.Id] = geometry;
                    }
                    else
                    {
                        // The reason loses its "; se omitió." ending before a period is added,
                        // e.g. "X; se omitió." becomes "• Id 123456: X.".
                        unusable.Add($"• Id {wall.Id.Value}: {reason.Replace("; se omitió.", string.Empty)}.");
                    }
                }

                // Taking walls from the original list rather than the dictionary keeps usable
                // walls in their selection order.
                List<Wall> usable = walls.Where(w => geometries.ContainsKey(w.Id)).ToList();
                if (usable.Count == 0)
                {
                    // With no usable wall there is nothing to configure, and only the first 10
                    // reasons are shown.
                    TaskDialog.Show(Titulo,
                        "No se puede armar ninguno de los muros seleccionados:" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, unusable.Take(10)));
                    return Result.Cancelled;
                }

                if (unusable.Count > 0 && !ConfirmUnusable(usable.Count, unusable))
                {
                    return Result.Cancelled;
                }

                // Only the first usable wall is loaded into the window; WallCount tells it how
                // many walls share the settings.
                Wall first = usable[0];
                WallGeometry firstGeometry = geometries[first.Id];
                var viewModel = new WallRebarViewModel(ReadBarTypes(doc));
                // Dimensions are rounded to 0.1 mm both here and when plans are built, so the
                // preview and the plans see the same values.
                viewModel.LoadWall(WallName(doc, first), Round(firstGeometry.LengthMm), Round(firstGeometry.ThicknessMm), Round(firstGeometry.HeightMm), firstGeometry.Openings);
                viewModel.WallCount = usable.Count;
                viewModel.TryRestoreLastConfiguration();

                var window = new WallWindow(viewModel);
                var helper = new WindowInteropHelper(window);
                // Making Revit's main window the owner keeps the modal WPF dialog above Revit.
                helper.Owner = uiApp.MainWindowHandle;
                // ShowDialog returns a nullable bool, so closing the window without accepting
                // cancels.
                if (window.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }

                // Each wall's plan combines the shared settings with that wall's own rounded
                // length, thickness, height and openings, and is labelled "Muro <id>".
                List<WallJob> jobs = usable
                    .Select(w =>
                    {
                        WallGeometry g = geometries[w.Id];
                        return new WallJob(w, viewModel.BuildPlan(Round(g.LengthMm), Round(g.ThicknessMm), Round(g.HeightMm), g.Openings), $"Muro {w.Id.Value}");
                    })
                    .ToList();

                // An InvalidOperationException from placement is shown to the user and the command
                // returns Cancelled.
                PlacementResult result = WallRebarPlacer.PlaceMany(doc, jobs);

                try
                {
                    // The configuration is remembered only after placement returned without
                    // throwing.
                    viewModel.SaveAsLastConfiguration();
                    // Ids that no longer resolve to an element are dropped before the selection is
                    // set.
                    uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());

                    // With several walls each note gets its label, e.g. "Muro 123456: <note>";
                    // with one wall the notes stay bare.
                    List<string> notes = jobs
                        .SelectMany(j => j.Plan.Notes.Select(n => jobs.Count > 1 ? j.Label + ": " + n : n))
                        .ToList();
                    ShowReport(viewModel, result, notes);
                }
                catch (Exception)
                {
                    // El armado ya está creado; un fallo en el informe no lo invalida.
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The pick throws this when the user presses Escape, which ends the command
                // without an error.
                return Result.Cancelled;
            }
            catch (InvalidOperationException ex)
            {
                TaskDialog.Show(Titulo, "No se creó el armado." + Environment.NewLine + Environment.NewLine + ex.Message);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = "Error inesperado al crear el armado: " + ex.Message;
                // Revit shows message to the user when Failed is returned.
                return Result.Failed;
            }
        }

        /// <summary>
        /// After the summary, notes and problems are capped at 15 lines each plus a remainder line,
        /// e.g. 17 problems give 15 bullets and "… y 2 más.". Revit warnings stop at 10 lines with
        /// no remainder line.
        /// </summary>
        private static void ShowReport(WallRebarViewModel viewModel, PlacementResult result, List<string> notes)
        {
            var details = new StringBuilder();
            details.AppendLine(viewModel.BuildSummary());

            if (notes.Count > 0)
            {
                details.AppendLine();
                details.AppendLine($"Avisos por muro ({notes.Count}):");
                foreach (string note in notes.Take(15))
                {
                    details.AppendLine("• " + note);
                }
                if (notes.Count > 15)
                {
                    details.AppendLine($"• … y {notes.Count - 15} más.");
                }
            }

            if (result.Problems.Count > 0)
            {
                details.AppendLine();
                details.AppendLine($"Elementos no creados ({result.Problems.Count}):");
                foreach (string problem in result.Problems.Take(15))
                {
                    details.AppendLine("• " + problem);
                }
                if (result.Problems.Count > 15)
                {
                    details.AppendLine($"• … y {result.Problems.Count - 15} más.");
                }
            }

            if (result.RevitWarnings.Count > 0)
            {
                details.AppendLine();
                details.AppendLine("Advertencias de Revit:");
                foreach (string warning in result.RevitWarnings.Take(10))
                {
                    details.AppendLine("• " + warning);
                }
            }

            // Only problems or notes switch to the warning heading and icon; Revit warnings alone
            // do not.
            bool withIssues = result.Problems.Count > 0 || notes.Count > 0;

            var dialog = new TaskDialog(Titulo);
            dialog.MainInstruction = withIssues ? "Armado creado con incidencias" : "Armado creado";
            // Wall counts are read from ColumnsReinforced and ColumnsSkipped, vertical sets from
            // LongitudinalBars and horizontal sets from StirrupSets.
            dialog.MainContent =
                $"Muros armados: {result.ColumnsReinforced}" +
                (result.ColumnsSkipped > 0 ? $" (omitidos: {result.ColumnsSkipped})" : string.Empty) +
                Environment.NewLine +
                $"Conjuntos verticales: {result.LongitudinalBars}" +
                Environment.NewLine +
                $"Conjuntos horizontales: {result.StirrupSets}" +
                Environment.NewLine +
                (notes.Count > 0 ? $"Avisos por muro: {notes.Count} (ver detalles)" + Environment.NewLine : string.Empty) +
                Environment.NewLine +
                "Las barras creadas quedan seleccionadas.";
            dialog.ExpandedContent = details.ToString();
            dialog.MainIcon = withIssues ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation;
            dialog.Show();
        }

        /// <summary>
        /// Preselected supported walls take priority and other selected elements are ignored;
        /// otherwise the user picks. The Cast&lt;Wall&gt; after IsSupported requires that check to
        /// admit only Wall elements.
        /// </summary>
        private static List<Wall> GetWalls(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<Wall> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(WallGeometry.IsSupported)
                .Cast<Wall>()
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            return uiDoc.Selection
                .PickObjects(ObjectType.Element, new WallFilter(), "Selecciona los muros de bloques a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(WallGeometry.IsSupported)
                .Cast<Wall>()
                .ToList();
        }

        /// <summary>
        /// At most 10 entries are listed plus a remainder line, e.g. 12 entries give 10 lines and
        /// "… y 2 más.". The method returns true only for Yes, the default button.
        /// </summary>
        private static bool ConfirmUnusable(int usableCount, List<string> unusable)
        {
            string list = string.Join(Environment.NewLine, unusable.Take(10));
            if (unusable.Count > 10)
            {
                list = list + Environment.NewLine + $"• … y {unusable.Count - 10} más.";
            }

            var dialog = new TaskDialog(Titulo);
            dialog.MainInstruction = "Hay muros que no se pueden armar";
            dialog.MainContent =
                $"{unusable.Count} muro(s) seleccionado(s) no se armarán:" +
                Environment.NewLine + Environment.NewLine +
                list +
                Environment.NewLine + Environment.NewLine +
                $"¿Continuar con los otros {usableCount} muro(s)?";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.Yes;
            return dialog.Show() == TaskDialogResult.Yes;
        }

        private static string WallName(Document doc, Wall wall)
        {
            // Prefers the WallType name, then the type element's name, then the wall's own name,
            // giving text like "Muro básico : <type>  (Id 123456)".
            string typeName = wall.WallType?.Name
                ?? doc.GetElement(wall.GetTypeId())?.Name
                ?? wall.Name;
            return $"Muro básico : {typeName}  (Id {wall.Id.Value})";
        }

        /// <summary>
        /// Builds one option per RebarBarType, with diameters converted from internal feet to
        /// millimetres; the list is empty when the document has none.
        /// </summary>
        private static List<RebarOption> ReadBarTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .Select(t => new RebarOption(
                    t.Name,
                    UnitUtils.ConvertFromInternalUnits(t.BarNominalDiameter, UnitTypeId.Millimeters),
                    t.Id.Value,
                    UnitUtils.ConvertFromInternalUnits(t.StirrupTieBendDiameter, UnitTypeId.Millimeters)))
                .ToList();
        }

        /// <summary>
        /// Rounds to one decimal place using .NET's default midpoint-to-even rule, e.g. 2999.96
        /// becomes 3000.0.
        /// </summary>
        private static double Round(double millimeters)
        {
            return Math.Round(millimeters, 1);
        }

        /// <summary>
        /// Only elements that IsSupported accepts can be picked, and sub-element references are
        /// refused.
        /// </summary>
        private sealed class WallFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return WallGeometry.IsSupported(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
