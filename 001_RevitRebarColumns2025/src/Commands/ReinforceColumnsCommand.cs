/*
 * Adds reinforcement to selected structural columns, one column at a time, and reports how many
 * were built. It requires at least one bar type and one hook type in the project. Candidate
 * columns come from the selection or from a pick and are filtered by rebar-host validity and
 * readable geometry. Circular columns need a circular tie shape; when that shape is missing, the
 * user can either build only the rectangular columns or cancel. Each column is built in its own
 * sub-transaction inside one transaction, and skipped columns are listed with their reasons.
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
    /// Manual mode is required because Execute manages its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReinforceColumnsCommand : IExternalCommand
    {
        private const string Title = "Armado de columnas";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed license check ends the command before anything else runs.
            if (!Licencia.Verificar(Producto.Basico, commandData.Application.MainWindowHandle))
                return Result.Cancelled;

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            List<RebarBarType> barTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .OrderBy(b => b.BarModelDiameter)
                .ToList();

            // Hook types of every style are collected, sorted by name.
            List<RebarHookType> hookTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .OrderBy(h => h.Name)
                .ToList();

            // The command needs at least one bar type and at least one hook type.
            if (barTypes.Count == 0 || hookTypes.Count == 0)
            {
                TaskDialog.Show(Title, "El proyecto no tiene tipos de barra o de gancho de refuerzo cargados.");
                return Result.Cancelled;
            }

            List<FamilyInstance> columns = GetColumns(uiDoc);
            if (columns == null)
                return Result.Cancelled;
            if (columns.Count == 0)
            {
                TaskDialog.Show(Title, "No hay columnas estructurales seleccionadas.");
                return Result.Cancelled;
            }

            var buildable = new List<KeyValuePair<FamilyInstance, ColumnGeometry>>();
            var skipped = new List<string>();
            foreach (FamilyInstance column in columns)
            {
                // A column that fails the host check is skipped before its geometry is read.
                string label = "Columna " + column.Id.Value;
                if (!RebarHostData.GetRebarHostData(column).IsValidHost())
                {
                    skipped.Add(label + ": no es un host válido para refuerzo.");
                    continue;
                }

                ColumnGeometry geometry;
                string reason;
                if (!ColumnGeometryReader.TryRead(column, out geometry, out reason))
                    skipped.Add(label + ": " + reason);
                else
                    buildable.Add(new KeyValuePair<FamilyInstance, ColumnGeometry>(column, geometry));
            }

            if (buildable.Count == 0)
            {
                TaskDialog.Show(Title, "Ninguna columna se puede armar:\n\n• " + string.Join("\n• ", skipped));
                return Result.Cancelled;
            }

            // The tie-shape check runs only when at least one circular column is buildable, and
            // before the settings dialog opens.
            int circularCount = buildable.Count(p => p.Value.IsCircular);
            if (circularCount > 0 && !ColumnRebarBuilder.HasCircularTieShape(doc))
            {
                // With rectangular columns present, the warning asks Yes/No about building only
                // those; otherwise it offers only Close.
                int rectangularCount = buildable.Count - circularCount;
                var missing = new TaskDialog(Title)
                {
                    MainInstruction = "Falta la forma de aro circular (M_T3)",
                    MainContent = "El proyecto no tiene una forma de aro circular (como M_T3), necesaria para los aros de las columnas circulares.\n\n"
                                  + "Cárgala y vuelve a intentarlo:\n"
                                  + "• Insertar → Cargar familia de Autodesk, busca «M_T3» (formas de armadura), o\n"
                                  + "• Insertar → Cargar familia, desde la carpeta de formas de armadura de la biblioteca de Revit.\n\n"
                                  + "Los proyectos creados con la plantilla estructural de Revit ya la incluyen."
                                  + (rectangularCount > 0 ? "\n\n¿Armar ahora solo las " + rectangularCount + " columna(s) rectangular(es)?" : ""),
                    MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                    CommonButtons = rectangularCount > 0 ? TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No : TaskDialogCommonButtons.Close
                };

                // When every column is circular, the warning is shown and the command stops.
                if (rectangularCount == 0)
                {
                    missing.Show();
                    return Result.Cancelled;
                }

                // Any answer other than Yes cancels the command.
                if (missing.Show() != TaskDialogResult.Yes)
                    return Result.Cancelled;

                // ToList takes a copy because buildable is modified inside the loop; removing
                // items from the list being enumerated would throw.
                foreach (KeyValuePair<FamilyInstance, ColumnGeometry> item in buildable.Where(p => p.Value.IsCircular).ToList())
                {
                    skipped.Add("Columna " + item.Key.Id.Value + ": circular, falta la forma de aro M_T3.");
                    buildable.Remove(item);
                }

                // All circular columns were removed, so the dialog is told there are none.
                circularCount = 0;
            }

            // The dialog receives the rectangular count (buildable minus circular) and the
            // circular count.
            var dialog = new ColumnRebarDialog(buildable.Count - circularCount, circularCount, barTypes, hookTypes);
            if (!dialog.ShowDialog().GetValueOrDefault())
                return Result.Cancelled;

            var builder = new ColumnRebarBuilder(doc, dialog.Settings);
            int built = 0;

            using (var transaction = new Transaction(doc, "Armar columnas"))
            {
                transaction.Start();
                foreach (KeyValuePair<FamilyInstance, ColumnGeometry> item in buildable)
                {
                    FamilyInstance column = item.Key;
                    ColumnGeometry geometry = item.Value;
                    string label = "Columna " + column.Id.Value;

                    // A SubTransaction per column lets a failing column be rolled back while the
                    // others are kept.
                    using (var subTransaction = new SubTransaction(doc))
                    {
                        subTransaction.Start();
                        try
                        {
                            // Build's return value is not used; only success or an exception
                            // matters.
                            builder.Build(column, geometry);
                            subTransaction.Commit();
                            built++;
                        }
                        catch (System.Exception ex)
                        {
                            // The rollback removes this column's partial rebar, and the exception
                            // message is recorded as its skip reason.
                            subTransaction.RollBack();
                            skipped.Add(label + ": " + ex.Message);
                        }
                    }
                }

                // If nothing was built, the outer transaction is rolled back, leaving the document
                // unchanged.
                if (built > 0)
                    transaction.Commit();
                else
                    transaction.RollBack();
            }

            var summary = new System.Text.StringBuilder();
            // The denominator counts every selected column, including those skipped at any stage.
            summary.AppendLine(built + " de " + columns.Count + " columnas armadas.");
            if (skipped.Count > 0)
            {
                summary.AppendLine();
                foreach (string line in skipped)
                    summary.AppendLine("• " + line);
            }

            TaskDialog.Show(Title, summary.ToString());
            // Succeeded is returned once the summary is shown, even if no column was built.
            return Result.Succeeded;
        }

        private static List<FamilyInstance> GetColumns(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            // Ids that are not family instances become null and are dropped by IsStructuralColumn;
            // any preselected column skips the pick prompt.
            List<FamilyInstance> preSelected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as FamilyInstance)
                .Where(IsStructuralColumn)
                .ToList();
            if (preSelected.Count > 0)
                return preSelected;

            try
            {
                // The filter limits picking to structural columns; cancelling the pick throws
                // OperationCanceledException.
                return uiDoc.Selection.PickObjects(ObjectType.Element, new ColumnSelectionFilter(),
                        "Selecciona las columnas y pulsa Finalizar")
                    .Select(r => doc.GetElement(r) as FamilyInstance)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>Ejemplar de familia de la categoría Pilares estructurales.</summary>
        private static bool IsStructuralColumn(Element e)
        {
            // The category id is compared with the built-in Structural Columns category converted
            // to long; elements without a category are rejected.
            return e is FamilyInstance
                   && e.Category != null
                   && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralColumns;
        }

        private class ColumnSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsStructuralColumn(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Rejecting references means only whole elements can be picked.
                return false;
            }
        }
    }
}
