/*
 * Reinforces structural beams. After a licence check, it loads the project's bar types by diameter
 * and hook types by name. It takes beams from the current selection or from an interactive pick,
 * and keeps the ones that are valid rebar hosts with geometry that BeamGeometryReader can read.
 * BeamRebarDialog collects settings for those beams. BeamRebarBuilder then builds each beam inside
 * its own SubTransaction, all within one outer transaction. Every rejected or failed beam is
 * collected with its reason and reported in a final summary.
 */
using System.Text;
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
    [Transaction(TransactionMode.Manual)]
    public class ReinforceBeamsCommand : IExternalCommand
    {
        private const string Title = "Armado de vigas";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // A failed licence check ends the command as Cancelled before the document is read.
            if (!Licencia.Verificar(Producto.Basico, commandData.Application.MainWindowHandle)) return Result.Cancelled;

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Bar types are sorted by model diameter, so the list runs from the smallest to the
            // largest bar.
            List<RebarBarType> barTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .OrderBy(b => b.BarModelDiameter)
                .ToList();
            List<RebarHookType> hookTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .OrderBy(h => h.Name)
                .ToList();

            // If either list is empty, nothing can be chosen in the dialog, so the command stops
            // here.
            if (barTypes.Count == 0 || hookTypes.Count == 0)
            {
                TaskDialog.Show(Title,
                    "El proyecto no tiene tipos de barra o de gancho de refuerzo cargados.");
                return Result.Cancelled;
            }

            List<FamilyInstance> beams = GetBeams(uiDoc);
            // Null means the user cancelled the pick, so the command ends quietly. An empty list
            // is reported to the user instead.
            if (beams == null) return Result.Cancelled;
            if (beams.Count == 0)
            {
                TaskDialog.Show(Title, "No hay vigas estructurales seleccionadas.");
                return Result.Cancelled;
            }

            List<KeyValuePair<FamilyInstance, BeamGeometry>> validBeams =
                new List<KeyValuePair<FamilyInstance, BeamGeometry>>();
            List<string> notArmed = new List<string>();

            foreach (FamilyInstance beam in beams)
            {
                string label = "Viga " + beam.Id.Value;

                // A beam that Revit rejects as a rebar host is recorded with a reason and skipped,
                // and the remaining beams are still processed.
                if (!RebarHostData.GetRebarHostData(beam).IsValidHost())
                {
                    notArmed.Add(label + ": no es un host válido para refuerzo.");
                    continue;
                }

                BeamGeometry geometry;
                string geometryMessage;
                // On failure, TryRead fills geometryMessage, and that text becomes the beam's line
                // in the report.
                if (BeamGeometryReader.TryRead(beam, out geometry, out geometryMessage))
                    validBeams.Add(new KeyValuePair<FamilyInstance, BeamGeometry>(beam, geometry));
                else
                    notArmed.Add(label + ": " + geometryMessage);
            }

            if (validBeams.Count == 0)
            {
                TaskDialog.Show(Title, "Ninguna viga se puede armar:\n\n• " + string.Join("\n• ", notArmed));
                return Result.Cancelled;
            }

            // The dialog receives only the count of beams that passed both checks. Closing it
            // without a true result cancels with no model change.
            BeamRebarDialog dialog = new BeamRebarDialog(validBeams.Count, barTypes, hookTypes);
            if (dialog.ShowDialog() != true) return Result.Cancelled;

            BeamRebarBuilder builder = new BeamRebarBuilder(doc, dialog.Settings);
            int built = 0;

            // There is one outer transaction and a SubTransaction for each beam. An exception from
            // Build rolls back only that beam's partial rebar, and the loop moves on to the next
            // beam.
            using (Transaction tx = new Transaction(doc, "Armar vigas"))
            {
                tx.Start();

                foreach (KeyValuePair<FamilyInstance, BeamGeometry> pair in validBeams)
                {
                    string label = "Viga " + pair.Key.Id.Value;

                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            builder.Build(pair.Key, pair.Value);
                            sub.Commit();
                            built++;
                        }
                        catch (Exception ex)
                        {
                            sub.RollBack();
                            notArmed.Add(label + ": " + ex.Message);
                        }
                    }
                }

                // If no beam was built, the whole transaction is rolled back and nothing is
                // committed.
                if (built > 0) tx.Commit();
                else tx.RollBack();
            }

            StringBuilder summary = new StringBuilder();
            // The count is out of every selected beam, not only the valid ones. For example, 3
            // beams with 1 invalid host and 1 build error gives "1 de 3 vigas armadas.".
            summary.AppendLine(built + " de " + beams.Count + " vigas armadas.");
            if (notArmed.Count > 0)
            {
                summary.AppendLine();
                foreach (string line in notArmed) summary.AppendLine("• " + line);
            }

            TaskDialog.Show(Title, summary.ToString());
            // Succeeded is returned even when built is zero, because the summary has already
            // listed each reason.
            return Result.Succeeded;
        }

        /// <summary>
        /// Restricts the interactive pick to elements that pass IsStructuralBeam. References to
        /// sub-element geometry are refused.
        /// </summary>
        private class BeamSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsStructuralBeam(elem as FamilyInstance);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the current selection, filtered to structural beams. Only when none qualify does
        /// it prompt with PickObjects. Returns null when the user cancels the prompt.
        /// </summary>
        private static List<FamilyInstance> GetBeams(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<FamilyInstance> beams = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as FamilyInstance)
                .Where(IsStructuralBeam)
                .ToList();
            if (beams.Count > 0) return beams;

            try
            {
                // The picks already passed BeamSelectionFilter, which admits only FamilyInstances,
                // so the cast is not checked again.
                return uiDoc.Selection
                    .PickObjects(ObjectType.Element, new BeamSelectionFilter(),
                        "Selecciona las vigas y pulsa Finalizar")
                    .Select(r => doc.GetElement(r) as FamilyInstance)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// A structural beam is a FamilyInstance in Structural Framing whose StructuralType is
        /// Beam. A null instance or a null category yields false, so other elements in the
        /// selection are dropped.
        /// </summary>
        private static bool IsStructuralBeam(FamilyInstance e)
        {
            return e != null && e.Category != null
                && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming
                && e.StructuralType == StructuralType.Beam;
        }
    }
}
