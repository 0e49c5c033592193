/*
 * Reinforces foundation slabs. It takes slabs from the current selection or from an interactive
 * pick, reads each one's geometry and, once the user agrees to skip any unreadable ones, fills a
 * view model from the first readable slab and the document's bar types. After the modal window is
 * accepted, that view model builds one plan per slab from the slab's own outline, and
 * SlabRebarPlacer places every plan in one call. The settings are then saved for the next run, the
 * new bars are selected and a report is shown.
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
    /// Comando que arma las losas de cimentación seleccionadas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SlabRebarCommand : IExternalCommand
    {
        private const string Titulo = "Armado Estructural";

        /// <summary>
        /// This command uses manual transaction mode, so Revit opens no transaction for it and
        /// model changes happen in transactions opened by the called code. Early exits and user
        /// cancellations return Cancelled. Once placement returns, the result is Succeeded even if
        /// the report afterwards fails.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
            {
                return Result.Cancelled;
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // ActiveUIDocument is null when no project is open.
            if (uiDoc == null)
            {
                TaskDialog.Show(Titulo, "Abre un proyecto de Revit antes de usar esta herramienta.");
                return Result.Cancelled;
            }

            try
            {
                Document doc = uiDoc.Document;
                List<Element> slabs = GetSlabs(uiDoc);
                // The list is empty when nothing suitable was preselected and the pick returned no
                // slabs; no message is shown in that case.
                if (slabs.Count == 0)
                {
                    return Result.Cancelled;
                }

                // Geometry is read once per slab and kept by id for both the preview and the
                // plans. A failed read adds a line such as "• Id 123456: <reason>.".
                var geometries = new Dictionary<ElementId, SlabGeometry>();
                var unreadable = new List<string>();
                foreach (Element slab in slabs)
                {
                    SlabGeometry geometry = SlabGeometry.TryRead(slab, out string reason);
                    if (geometry != null)
                    {
                        geometries[slab.Id] = geometry;
                    }
                    else
                    {
                        unreadable.Add($"• Id {slab.Id.Value}: {reason}.");
                    }
                }

                // Filtering the original list instead of the dictionary keeps readable slabs in
                // selection order.
                List<Element> readable = slabs.Where(s => geometries.ContainsKey(s.Id)).ToList();
                if (readable.Count == 0)
                {
                    TaskDialog.Show(Titulo,
                        "No se puede armar ninguna de las losas seleccionadas:" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, unreadable.Take(10)));
                    return Result.Cancelled;
                }

                // A partly readable selection needs Yes to continue; No ends the command before
                // anything is placed.
                if (unreadable.Count > 0 && !ConfirmUnreadable(readable.Count, unreadable))
                {
                    return Result.Cancelled;
                }

                // The window previews only the first readable slab; the count tells it how many
                // slabs share these settings.
                Element first = readable[0];
                var viewModel = new SlabRebarViewModel(ReadBarTypes(doc));
                viewModel.LoadSlab(SlabName(doc, first), geometries[first.Id].Outline);
                viewModel.SlabCount = readable.Count;
                viewModel.TryRestoreLastConfiguration();

                var window = new SlabWindow(viewModel);
                // Making Revit's main window the owner of the WPF window keeps the modal dialog
                // above Revit.
                var helper = new WindowInteropHelper(window);
                helper.Owner = uiApp.MainWindowHandle;
                // ShowDialog returns a nullable bool, so closing the window counts as cancelling.
                if (window.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }

                // The shared settings are applied to each slab's own outline, and each job is
                // labelled "Losa <id>" for its notes.
                List<SlabJob> jobs = readable
                    .Select(s => new SlabJob(s, viewModel.BuildPlan(geometries[s.Id].Outline), $"Losa {s.Id.Value}"))
                    .ToList();

                PlacementResult result = SlabRebarPlacer.PlaceMany(doc, jobs, "losa de cimentación", "losas de cimentación");

                try
                {
                    // Saving only after placement returned without throwing keeps a failed run
                    // from becoming the remembered configuration.
                    viewModel.SaveAsLastConfiguration();
                    // Ids that no longer resolve to an element are left out of the selection.
                    uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());

                    // The label prefix is added only when there are several slabs, e.g. "Losa
                    // 123456: <note>"; the notes of a single slab stay bare.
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
                // PickObjects throws this when the user presses Escape, so cancelling the pick
                // ends the command quietly.
                return Result.Cancelled;
            }
            catch (InvalidOperationException ex)
            {
                // The exception's message is shown to the user and the command returns Cancelled
                // rather than Failed.
                TaskDialog.Show(Titulo, "No se creó el armado." + Environment.NewLine + Environment.NewLine + ex.Message);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = "Error inesperado al crear el armado: " + ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// The details hold the view model summary, then notes and placement problems, each capped
        /// at 15 lines plus a remainder line, then at most 10 Revit warnings. For example, 20 notes
        /// give 15 bullets and "… y 5 más.".
        /// </summary>
        private static void ShowReport(SlabRebarViewModel viewModel, PlacementResult result, List<string> notes)
        {
            var details = new StringBuilder();
            details.AppendLine(viewModel.BuildSummary());

            if (notes.Count > 0)
            {
                details.AppendLine();
                details.AppendLine($"Avisos por losa ({notes.Count}):");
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

            // Revit warnings alone leave the heading and icon in their plain success form.
            bool withIssues = result.Problems.Count > 0 || notes.Count > 0;

            var dialog = new TaskDialog(Titulo);
            dialog.MainInstruction = withIssues ? "Armado creado con incidencias" : "Armado creado";
            // The slab counts come from ColumnsReinforced and ColumnsSkipped, and the skipped part
            // appears only when it is non-zero.
            dialog.MainContent =
                $"Losas armadas: {result.ColumnsReinforced}" +
                (result.ColumnsSkipped > 0 ? $" (omitidas: {result.ColumnsSkipped})" : string.Empty) +
                Environment.NewLine +
                $"Conjuntos de barras: {result.LongitudinalBars}" +
                Environment.NewLine +
                (notes.Count > 0 ? $"Avisos por losa: {notes.Count} (ver detalles)" + Environment.NewLine : string.Empty) +
                Environment.NewLine +
                "Las barras creadas quedan seleccionadas.";
            dialog.ExpandedContent = details.ToString();
            dialog.MainIcon = withIssues ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation;
            dialog.Show();
        }

        /// <summary>
        /// Preselected foundation slabs take priority and other selected elements are ignored. Only
        /// when none are preselected does the user pick, and IsSlab is checked again on the picked
        /// elements.
        /// </summary>
        private static List<Element> GetSlabs(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<Element> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(IsSlab)
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            return uiDoc.Selection
                .PickObjects(ObjectType.Element, new SlabFilter(), "Selecciona las losas de cimentación a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(IsSlab)
                .ToList();
        }

        private static bool IsSlab(Element element)
        {
            return element != null && SlabGeometry.IsFoundationSlab(element);
        }

        /// <summary>
        /// At most 10 entries are shown plus a remainder line, e.g. 13 entries give 10 lines and "…
        /// y 3 más.". The method returns true only for Yes, which is also the default button.
        /// </summary>
        private static bool ConfirmUnreadable(int readableCount, List<string> unreadable)
        {
            string list = string.Join(Environment.NewLine, unreadable.Take(10));
            if (unreadable.Count > 10)
            {
                list = list + Environment.NewLine + $"• … y {unreadable.Count - 10} más.";
            }

            var dialog = new TaskDialog(Titulo);
            dialog.MainInstruction = "Hay losas que no se pueden armar";
            dialog.MainContent =
                $"{unreadable.Count} losa(s) seleccionada(s) no se armarán:" +
                Environment.NewLine + Environment.NewLine +
                list +
                Environment.NewLine + Environment.NewLine +
                $"¿Continuar con las otras {readableCount} losa(s)?";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.Yes;
            return dialog.Show() == TaskDialogResult.Yes;
        }

        private static string SlabName(Document doc, Element slab)
        {
            // The instance name is used when the type element is missing, giving text like "Losa
            // de cimentación : <type>  (Id 123456)".
            string typeName = doc.GetElement(slab.GetTypeId())?.Name ?? slab.Name;
            return $"Losa de cimentación : {typeName}  (Id {slab.Id.Value})";
        }

        /// <summary>
        /// Builds one option per RebarBarType in the document, with both diameters converted from
        /// internal feet to millimetres, e.g. 0.0393701 ft becomes about 12 mm. The list is empty
        /// when the document has no bar types.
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
        /// Only elements that pass IsSlab can be picked, and AllowReference returning false refuses
        /// sub-element references.
        /// </summary>
        private sealed class SlabFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsSlab(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
