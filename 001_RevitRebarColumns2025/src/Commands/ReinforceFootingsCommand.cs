/*
 * Reinforces the structural foundations the user selects. It checks the license and requires
 * loaded bar types, then takes footings from the current selection or from an interactive pick.
 * Each footing is checked as a rebar host and its geometry is read with FootingGeometryReader;
 * footings that fail are set aside with a reason instead of stopping the command. After the user
 * sets options in FootingRebarDialog, FootingRebarBuilder builds each remaining footing in its own
 * sub-transaction inside one outer transaction. Skipped and failed footings, plus a note when the
 * builder had to drop the chosen leg shape, are reported in one final dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitRebarColumns2025.Services;
using RevitRebarColumns2025.UI;

namespace RevitRebarColumns2025.Commands;

/// <summary>
/// Manual mode means Revit opens no transaction for the command, so Execute must start and close
/// its own before changing the document.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ReinforceFootingsCommand : IExternalCommand
{
    private const string Title = "Armado de zapatas";

    /// <summary>Segmentos de la forma de las patas.</summary>
    private const int LegShapeSegments = 3;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!Licenciamiento.Licencia.Verificar(
                Licenciamiento.Producto.Basico, commandData.Application.MainWindowHandle))
        {
            return Result.Cancelled;
        }

        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;

        // Sorting by BarModelDiameter hands the dialog its bar types from thinnest to thickest.
        var barTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .OrderBy(b => b.BarModelDiameter)
            .ToList();
        if (barTypes.Count == 0)
        {
            TaskDialog.Show(Title, "El proyecto no tiene tipos de barra de refuerzo cargados.");
            return Result.Cancelled;
        }

        // Null means the pick was cancelled and ends silently, while an empty list gets a message.
        List<Element>? footings = GetFootings(uiDoc);
        if (footings == null)
        {
            return Result.Cancelled;
        }
        if (footings.Count == 0)
        {
            TaskDialog.Show(Title,
                "No hay cimentaciones (zapatas, cimentaciones de muro o losas de cimentación) " +
                "seleccionadas.");
            return Result.Cancelled;
        }

        // Se separan las válidas de refuerzo y las que no se pueden armar: una cimentación
        // que falla no aborta el resto.
        var buildable = new List<KeyValuePair<Element, Models.FootingGeometry>>();
        var skipped = new List<string>();
        foreach (Element footing in footings)
        {
            // The element id is the only label used to identify a footing in the skipped and
            // failed lines.
            string name = "Cimentación " + footing.Id.Value.ToString();
            // The host check runs before the geometry read, so a footing that cannot take rebar
            // never has its geometry read.
            if (!RebarHostData.GetRebarHostData(footing).IsValidHost())
            {
                skipped.Add(name + ": no es un host válido para refuerzo.");
                continue;
            }
            if (!FootingGeometryReader.TryRead(footing, out Models.FootingGeometry geometry, out string problem))
            {
                skipped.Add(name + ": " + problem);
                continue;
            }
            buildable.Add(new KeyValuePair<Element, Models.FootingGeometry>(footing, geometry));
        }
        if (buildable.Count == 0)
        {
            TaskDialog.Show(Title,
                "Ninguna cimentación se puede armar:\n\n• " + string.Join("\n• ", skipped));
            return Result.Cancelled;
        }

        // The dialog only gets the count of footings that can be built, not the elements
        // themselves.
        var dialog = new FootingRebarDialog(buildable.Count, barTypes, GetLegShapes(doc));
        if (dialog.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        var builder = new FootingRebarBuilder(doc, dialog.Settings);
        int built = 0;
        using (var transaction = new Transaction(doc, "Armar cimentaciones"))
        {
            transaction.Start();
            foreach (KeyValuePair<Element, Models.FootingGeometry> item in buildable)
            {
                string name = "Cimentación " + item.Key.Id.Value.ToString();
                // Rolling back the sub-transaction removes only this footing's partial rebar;
                // footings already built stay inside the outer transaction.
                using var subTransaction = new SubTransaction(doc);
                subTransaction.Start();
                try
                {
                    builder.Build(item.Key, item.Value);
                    subTransaction.Commit();
                    built++;
                }
                catch (Exception ex)
                {
                    subTransaction.RollBack();
                    skipped.Add(name + ": " + ex.Message);
                }
            }
            // If every build failed, the outer transaction is rolled back and the document stays
            // unchanged.
            if (built > 0)
            {
                transaction.Commit();
            }
            else
            {
                transaction.RollBack();
            }
        }

        var summary = new System.Text.StringBuilder();
        // The total counts every selected footing, including those skipped before the dialog; for
        // example, 5 selected, 1 invalid host and 1 failed build gives "3 de 5".
        summary.AppendLine(built + " de " + footings.Count + " cimentaciones armadas.");
        // The builder sets this flag during Build, so it is read only after the loop and reflects
        // all footings.
        if (builder.ShapeFallbackUsed)
        {
            summary.AppendLine();
            summary.AppendLine(
                "Nota: las curvas no calzaron con la forma \"" + dialog.Settings.LegShape!.Name +
                "\" en alguna barra; Revit la dedujo de las curvas.");
        }
        if (skipped.Count > 0)
        {
            summary.AppendLine();
            foreach (string line in skipped)
            {
                summary.AppendLine("• " + line);
            }
        }
        TaskDialog.Show(Title, summary.ToString());
        // Succeeded is returned even when no footing was built, because the summary has already
        // reported the outcome.
        return Result.Succeeded;
    }

    /// <summary>
    /// Formas estándar de tres segmentos, entre las que se escoge la forma de las patas en el
    /// diálogo.
    /// </summary>
    private static List<RebarShape> GetLegShapes(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(RebarShape))
            .Cast<RebarShape>()
            .Where(s => s.RebarStyle == RebarStyle.Standard)
            .Where(s => s.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments def
                        && def.NumberOfSegments == LegShapeSegments)
            .ToList();

    /// <summary>
    /// Cimentaciones de la selección actual; si no hay ninguna, se pide seleccionarlas.
    /// Devuelve null si se cancela la selección.
    /// </summary>
    private static List<Element>? GetFootings(UIDocument uiDoc)
    {
        Document doc = uiDoc.Document;

        // Selected elements that are not footings are dropped without notice; the pick prompt
        // appears only when no selected element is a footing.
        List<Element> ids = uiDoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .Where(IsFooting)
            .ToList();
        if (ids.Count > 0)
        {
            return ids;
        }

        // Pressing Esc makes PickObjects throw OperationCanceledException, which is turned into
        // null here.
        try
        {
            return uiDoc.Selection.PickObjects(
                    ObjectType.Element, new FootingSelectionFilter(),
                    "Selecciona las cimentaciones y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The element must be in the Structural Foundation category and be a family instance, wall
    /// foundation or floor, covering isolated footings, wall footings and foundation slabs.
    /// </summary>
    private static bool IsFooting(Element? e) =>
        e != null
        && e.Category != null
        && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFoundation
        && (e is FamilyInstance || e is WallFoundation || e is Floor);

    private class FootingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => IsFooting(elem);

        /// <summary>
        /// Only whole elements can be picked; references to faces or edges are always rejected.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
