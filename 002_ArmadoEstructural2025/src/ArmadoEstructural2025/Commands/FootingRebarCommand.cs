using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.UI;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;

namespace ArmadoEstructural2025.Commands
{
    /// <summary>
    /// Comando que arma las zapatas aisladas o corridas seleccionadas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FootingRebarCommand : IExternalCommand
    {
        private const string Titulo = "Armado Estructural";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
            {
                return Result.Cancelled;
            }

            return CommandDialogs.Run(commandData.Application, ref message, Arm);
        }

        private static Result Arm(UIApplication uiApp, UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            List<Element> footings = GetFootings(uiDoc);
            if (footings.Count == 0)
            {
                return Result.Cancelled;
            }

            // The dialog takes one kind of footing, so a run arms the kind of the first usable
            // footing and lists the others.
            var geometries = new Dictionary<ElementId, FootingGeometry>();
            var unusable = new List<string>();
            FootingKind? kind = null;
            foreach (Element footing in footings)
            {
                FootingKind footingKind = footing is WallFoundation ? FootingKind.Wall : FootingKind.Isolated;
                string reason = null;
                if (!RebarHostData.IsValidHost(footing))
                {
                    reason = "no puede alojar armadura (comprueba que sea estructural y que su material estructural sea hormigón)";
                }
                else if (!FootingGeometryReader.TryRead(footing, out FootingGeometry geometry, out string problem))
                {
                    reason = problem.TrimEnd('.');
                }
                else if (kind != null && kind != footingKind)
                {
                    reason = $"es una zapata {(footingKind == FootingKind.Wall ? "corrida" : "aislada")}; cada vez se arma un solo tipo de zapata";
                }
                else
                {
                    kind = footingKind;
                    geometries[footing.Id] = geometry;
                }

                if (reason != null)
                {
                    unusable.Add($"• Id {footing.Id.Value}: {reason}.");
                }
            }

            List<Element> usable = footings.Where(f => geometries.ContainsKey(f.Id)).ToList();
            if (usable.Count == 0)
            {
                TaskDialog.Show(Titulo,
                    "No se puede armar ninguna de las zapatas seleccionadas:" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, unusable.Take(10)));
                return Result.Cancelled;
            }

            if (unusable.Count > 0 && !CommandDialogs.ConfirmUnusable("Hay zapatas que no se pueden armar", "zapata(s)",
                    "seleccionada(s)", $"las otras {usable.Count} zapata(s)", unusable))
            {
                return Result.Cancelled;
            }

            // L runs along the long axis (along the wall for a wall footing), B across it.
            Element first = usable[0];
            FootingGeometry firstGeometry = geometries[first.Id];
            var viewModel = new FootingRebarViewModel(ConcreteWallRebarCommand.ReadBarTypes(doc));
            viewModel.LoadFooting(kind.Value, FootingName(doc, first), Round(firstGeometry.LengthLong),
                Round(firstGeometry.LengthShort), Round(firstGeometry.Height));
            viewModel.FootingCount = usable.Count;
            // The saved file depends on the kind, so it is restored after loading the footing.
            viewModel.TryRestoreLastConfiguration();

            var window = new FootingWindow(viewModel);
            var helper = new WindowInteropHelper(window);
            helper.Owner = uiApp.MainWindowHandle;
            if (window.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // Each footing gets a plan for its own size, with the settings of the dialog.
            List<FootingJob> jobs = usable
                .Select(f =>
                {
                    FootingGeometry g = geometries[f.Id];
                    return new FootingJob(f, viewModel.BuildPlan(Round(g.LengthLong), Round(g.LengthShort), Round(g.Height)), $"Zapata {f.Id.Value}");
                })
                .ToList();

            PlacementResult result = FootingRebarPlacer.PlaceMany(doc, jobs);

            try
            {
                viewModel.SaveAsLastConfiguration();
                uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());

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

        private static void ShowReport(FootingRebarViewModel viewModel, PlacementResult result, List<string> notes)
        {
            CommandDialogs.ShowReport(
                $"Zapatas armadas: {result.ColumnsReinforced}" +
                (result.ColumnsSkipped > 0 ? $" (omitidas: {result.ColumnsSkipped})" : string.Empty) +
                Environment.NewLine +
                $"Conjuntos de barras: {result.LongitudinalBars}",
                viewModel.BuildSummary(), "Avisos por zapata", notes, result);
        }

        /// <summary>
        /// A preselection containing footings is used directly; otherwise the user picks.
        /// Foundation slabs (floors) are armed with the slab tool.
        /// </summary>
        private static List<Element> GetFootings(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<Element> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(IsFooting)
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            return uiDoc.Selection
                .PickObjects(ObjectType.Element, new FootingFilter(), "Selecciona las zapatas a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(IsFooting)
                .ToList();
        }

        private static bool IsFooting(Element element)
        {
            return (element is FamilyInstance || element is WallFoundation)
                && element.Category != null
                && element.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation;
        }

        private static string FootingName(Document doc, Element footing)
        {
            if (footing is FamilyInstance instance && instance.Symbol != null)
            {
                return $"{instance.Symbol.FamilyName} : {instance.Symbol.Name}  (Id {footing.Id.Value})";
            }

            string typeName = doc.GetElement(footing.GetTypeId())?.Name ?? footing.Name;
            return $"Zapata corrida : {typeName}  (Id {footing.Id.Value})";
        }

        /// <summary>
        /// Feet to millimetres, rounded to one decimal as the other commands do.
        /// </summary>
        private static double Round(double feet)
        {
            return Math.Round(UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters), 1);
        }

        private sealed class FootingFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsFooting(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
