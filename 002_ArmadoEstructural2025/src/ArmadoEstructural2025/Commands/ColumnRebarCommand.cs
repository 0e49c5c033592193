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
using ColumnGeometry = RevitRebarColumns2025.Models.ColumnGeometry;
using RevitRebarColumns2025.Services;

namespace ArmadoEstructural2025.Commands
{
    /// <summary>
    /// Comando que arma las columnas de hormigón seleccionadas, todas de la misma sección, tramo a
    /// tramo entre los niveles que atraviesan.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ColumnRebarCommand : IExternalCommand
    {
        private const string Titulo = "Armado Estructural";

        /// <summary>Secciones que difieren menos de esto (mm) se tratan como iguales.</summary>
        private const double SectionToleranceMm = 1.0;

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
            List<FamilyInstance> columns = GetColumns(uiDoc);
            if (columns.Count == 0)
            {
                return Result.Cancelled;
            }

            var geometries = new Dictionary<ElementId, ColumnGeometry>();
            var unusable = new List<string>();
            foreach (FamilyInstance column in columns)
            {
                if (!RebarHostData.IsValidHost(column))
                {
                    unusable.Add($"• Id {column.Id.Value}: no puede alojar armadura (comprueba que su material estructural sea hormigón).");
                }
                else if (!ColumnGeometryReader.TryRead(column, out ColumnGeometry geometry, out string reason))
                {
                    unusable.Add($"• Id {column.Id.Value}: {reason.TrimEnd('.')}.");
                }
                else
                {
                    geometries[column.Id] = geometry;
                }
            }

            // Circular columns need a lapped-circle hoop shape; without it they are dropped or the
            // command stops, before the dialog opens.
            int circularCount = geometries.Values.Count(g => g.IsCircular);
            if (circularCount > 0 && CircularHoopShape.Find(doc) == null)
            {
                int rectangularCount = geometries.Count - circularCount;
                var missing = new TaskDialog(Titulo)
                {
                    MainInstruction = "Falta la forma de aro circular (M_T3)",
                    MainContent = CircularHoopShape.MissingMessage
                                  + (rectangularCount > 0 ? "\n\n¿Armar ahora solo las " + rectangularCount + " columna(s) rectangular(es)?" : ""),
                    MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                    CommonButtons = rectangularCount > 0 ? TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No : TaskDialogCommonButtons.Close
                };
                if (rectangularCount == 0)
                {
                    missing.Show();
                    return Result.Cancelled;
                }

                if (missing.Show() != TaskDialogResult.Yes)
                {
                    return Result.Cancelled;
                }

                foreach (ElementId id in geometries.Where(p => p.Value.IsCircular).Select(p => p.Key).ToList())
                {
                    unusable.Add($"• Id {id.Value}: circular, falta la forma de aro M_T3.");
                    geometries.Remove(id);
                }
            }

            // The dialog shows one section, so only columns of the first usable column's section
            // are armed; the others are listed.
            ColumnGeometry reference = columns.Where(c => geometries.ContainsKey(c.Id)).Select(c => geometries[c.Id]).FirstOrDefault();
            foreach (FamilyInstance column in columns.Where(c => geometries.ContainsKey(c.Id)).ToList())
            {
                ColumnGeometry g = geometries[column.Id];
                if (g.IsCircular != reference.IsCircular
                    || Math.Abs(ToMm(g.Width) - ToMm(reference.Width)) > SectionToleranceMm
                    || Math.Abs(ToMm(g.Depth) - ToMm(reference.Depth)) > SectionToleranceMm)
                {
                    unusable.Add($"• Id {column.Id.Value}: su sección {SectionText(g)} no es la de la primera columna ({SectionText(reference)}).");
                    geometries.Remove(column.Id);
                }
            }

            List<FamilyInstance> usable = columns.Where(c => geometries.ContainsKey(c.Id)).ToList();
            if (usable.Count == 0)
            {
                TaskDialog.Show(Titulo,
                    "No se puede armar ninguna de las columnas seleccionadas:" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, unusable.Take(10)));
                return Result.Cancelled;
            }

            if (unusable.Count > 0 && !CommandDialogs.ConfirmUnusable("Hay columnas que no se pueden armar", "columna(s)",
                    "seleccionada(s)", $"las otras {usable.Count} columna(s) de la misma sección", unusable))
            {
                return Result.Cancelled;
            }

            // Each column is armed story by story between the levels it crosses.
            Dictionary<ElementId, List<LevelMark>> levels = usable.ToDictionary(c => c.Id, c =>
                ConcreteWallRebarCommand.ReadLevels(doc, c, geometries[c.Id].BaseCenter.Z,
                    geometries[c.Id].BaseCenter.Z + geometries[c.Id].Height));

            FamilyInstance first = usable[0];
            var viewModel = new ColumnRebarViewModel(ConcreteWallRebarCommand.ReadBarTypes(doc));
            // Width runs along the family X, as the placer's section frame does.
            viewModel.LoadColumn(ColumnName(first), Round(reference.Width), Round(reference.Depth), levels[first.Id], reference.IsCircular);
            viewModel.ColumnCount = usable.Count;
            // The saved file depends on the section shape, so it is restored after loading the column.
            viewModel.TryRestoreLastConfiguration();
            viewModel.SetConcreteStrengthFromModel(ConcreteWallRebarCommand.ReadConcreteStrength(doc, first));

            var window = new MainWindow(viewModel);
            var helper = new WindowInteropHelper(window);
            helper.Owner = uiApp.MainWindowHandle;
            if (window.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            List<ColumnJob> jobs = usable
                .Select(c => new ColumnJob(c, viewModel.BuildPlan(levels[c.Id]), $"Columna {c.Id.Value}"))
                .ToList();

            PlacementResult result = ColumnRebarPlacer.PlaceMany(doc, jobs);

            try
            {
                viewModel.SaveAsLastConfiguration();
                uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());
                CommandDialogs.ShowReport(
                    $"Columnas armadas: {result.ColumnsReinforced}" +
                    (result.ColumnsSkipped > 0 ? $" (omitidas: {result.ColumnsSkipped})" : string.Empty) +
                    Environment.NewLine +
                    $"Barras longitudinales: {result.LongitudinalBars}" +
                    Environment.NewLine +
                    $"Conjuntos de estribos: {result.StirrupSets}" +
                    Environment.NewLine +
                    $"Conjuntos de grapas: {result.TieSets}",
                    viewModel.BuildSummary(), "Avisos", new List<string>(), result);
            }
            catch (Exception)
            {
                // El armado ya está creado; un fallo en el informe no lo invalida.
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// A preselection containing structural columns is used directly; otherwise the user picks.
        /// </summary>
        private static List<FamilyInstance> GetColumns(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<FamilyInstance> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(WallGeometry.IsStructuralColumn)
                .Cast<FamilyInstance>()
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            return uiDoc.Selection
                .PickObjects(ObjectType.Element, new ColumnFilter(), "Selecciona las columnas a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(WallGeometry.IsStructuralColumn)
                .Cast<FamilyInstance>()
                .ToList();
        }

        private static string ColumnName(FamilyInstance column)
        {
            FamilySymbol symbol = column.Symbol;
            return $"{symbol?.FamilyName} : {symbol?.Name}  (Id {column.Id.Value})";
        }

        private static string SectionText(ColumnGeometry g) =>
            g.IsCircular ? $"Ø {Round(g.Width)} mm" : $"{Round(g.Width)} × {Round(g.Depth)} mm";

        private static double ToMm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        /// <summary>
        /// Feet to millimetres, rounded to one decimal as the other commands do.
        /// </summary>
        private static double Round(double feet) => Math.Round(ToMm(feet), 1);

        private sealed class ColumnFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return WallGeometry.IsStructuralColumn(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
