/*
 * Arms selected concrete beams with one shared reinforcement plan. Execute checks the licence and
 * hands Arm to CommandDialogs.Run. Arm takes beams from the preselection or a pick and keeps those
 * matching the first readable beam's section within a millimetre. It shows the dialog once for
 * that section. On acceptance it builds a plan per kept beam for its own length, places all of
 * them in one PlaceMany call, then saves the configuration, selects the created rebar and shows a
 * report.
 */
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

namespace ArmadoEstructural2025.Commands
{
    /// <summary>
    /// Comando que arma las vigas de hormigón seleccionadas, todas de la misma sección.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BeamRebarCommand : IExternalCommand
    {
        private const string Titulo = "Armado Estructural";

        /// <summary>Secciones que difieren menos de esto (mm) se tratan como iguales.</summary>
        private const double SectionToleranceMm = 1.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed licence check cancels before any selection or dialog, so the model is left
            // untouched.
            if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
            {
                return Result.Cancelled;
            }

            return CommandDialogs.Run(commandData.Application, ref message, Arm);
        }

        private static Result Arm(UIApplication uiApp, UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            List<FamilyInstance> beams = GetBeams(uiDoc);
            // A selection or pick yielding no beams cancels without any message.
            if (beams.Count == 0)
            {
                return Result.Cancelled;
            }

            // The dialog shows one section, so only beams of the first readable beam's section
            // are armed; the others are listed.
            var geometries = new Dictionary<ElementId, BeamGeometry>();
            var unusable = new List<string>();
            BeamGeometry reference = null;
            foreach (FamilyInstance beam in beams)
            {
                BeamGeometry geometry = BeamGeometry.TryRead(beam, out string reason);
                // The comparison only starts once a reference exists, so the first readable beam
                // is never rejected for its section; against 300 × 500 mm, a beam of 300 × 501.5
                // mm differs by 1.5 > 1.0 and is set aside.
                if (geometry != null && reference != null
                    && (Math.Abs(geometry.WidthMm - reference.WidthMm) > SectionToleranceMm
                        || Math.Abs(geometry.DepthMm - reference.DepthMm) > SectionToleranceMm))
                {
                    reason = $"su sección {Round(geometry.WidthMm)} × {Round(geometry.DepthMm)} mm no es la de la primera viga " +
                             $"({Round(reference.WidthMm)} × {Round(reference.DepthMm)} mm)";
                    geometry = null;
                }

                // A null geometry, from an unreadable beam or a section mismatch, lists the beam
                // with its reason and skips it.
                if (geometry == null)
                {
                    unusable.Add($"• Id {beam.Id.Value}: {reason}.");
                    continue;
                }

                // Only the first usable beam sets the reference; every later beam is compared
                // against it, not against the others.
                reference ??= geometry;
                geometries[beam.Id] = geometry;
            }

            // Filtering the original list keeps the selection order, so usable[0] is the beam that
            // became the reference.
            List<FamilyInstance> usable = beams.Where(b => geometries.ContainsKey(b.Id)).ToList();
            if (usable.Count == 0)
            {
                // Only the first ten reasons are shown; any further ones are dropped from the
                // message.
                TaskDialog.Show(Titulo,
                    "No se puede armar ninguna de las vigas seleccionadas:" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, unusable.Take(10)));
                return Result.Cancelled;
            }

            // With some beams unusable the user must confirm going on with the rest; declining
            // cancels before the dialog opens.
            if (unusable.Count > 0 && !CommandDialogs.ConfirmUnusable("Hay vigas que no se pueden armar", "viga(s)",
                    "seleccionada(s)", $"las otras {usable.Count} viga(s) de la misma sección", unusable))
            {
                return Result.Cancelled;
            }

            FamilyInstance first = usable[0];
            // The order matters: the beam's name and rounded section are loaded first, the saved
            // configuration is restored over them, and the concrete strength read from the model
            // is applied last.
            var viewModel = new BeamRebarViewModel(ConcreteWallRebarCommand.ReadBarTypes(doc));
            viewModel.LoadBeam(BeamName(first), Round(reference.WidthMm), Round(reference.DepthMm), Round(reference.LengthMm));
            viewModel.BeamCount = usable.Count;
            viewModel.TryRestoreLastConfiguration();
            viewModel.SetConcreteStrengthFromModel(ConcreteWallRebarCommand.ReadConcreteStrength(doc, first));

            var window = new BeamWindow(viewModel);
            var helper = new WindowInteropHelper(window);
            helper.Owner = uiApp.MainWindowHandle;
            // Anything but an explicit true, including closing the window, cancels with no rebar
            // placed.
            if (window.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // Every beam gets the same section plan over its own length between faces.
            List<BeamJob> jobs = usable
                .Select(b => new BeamJob(b, viewModel.BuildPlan(Round(geometries[b.Id].LengthMm)), $"Viga {b.Id.Value}"))
                .ToList();

            // Each job's plan was built from that beam's own length rounded to 0.1 mm; the single
            // result carries the created ids and the counts used by the report.
            PlacementResult result = BeamRebarPlacer.PlaceMany(doc, jobs);

            try
            {
                viewModel.SaveAsLastConfiguration();
                // Ids whose element is no longer in the document are dropped before selecting.
                uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());
                ShowReport(viewModel, result);
            }
            catch (Exception)
            {
                // El armado ya está creado; un fallo en el informe no lo invalida.
            }

            return Result.Succeeded;
        }

        private static void ShowReport(BeamRebarViewModel viewModel, PlacementResult result)
        {
            // Beams armed and skipped come from ColumnsReinforced and ColumnsSkipped; the warnings
            // list passed under Avisos is empty here.
            CommandDialogs.ShowReport(
                $"Vigas armadas: {result.ColumnsReinforced}" +
                (result.ColumnsSkipped > 0 ? $" (omitidas: {result.ColumnsSkipped})" : string.Empty) +
                Environment.NewLine +
                $"Barras longitudinales: {result.LongitudinalBars}" +
                Environment.NewLine +
                $"Conjuntos de estribos: {result.StirrupSets}" +
                Environment.NewLine +
                $"Conjuntos de grapas: {result.TieSets}",
                viewModel.BuildSummary(), "Avisos", new List<string>(), result);
        }

        /// <summary>
        /// A preselection containing beams is used directly; otherwise the user picks.
        /// </summary>
        private static List<FamilyInstance> GetBeams(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            // Non-beam elements in the preselection are ignored rather than rejecting the whole
            // selection.
            List<FamilyInstance> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(IsBeam)
                .Cast<FamilyInstance>()
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            // The filter limits picking to beams, and IsBeam is applied again to the returned
            // references.
            return uiDoc.Selection
                .PickObjects(ObjectType.Element, new BeamFilter(), "Selecciona las vigas a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(IsBeam)
                .Cast<FamilyInstance>()
                .ToList();
        }

        /// <summary>Ejemplar de Armazón estructural colocado como viga.</summary>
        private static bool IsBeam(Element element)
        {
            // Category is checked for null before its built-in category is read; framing instances
            // with a structural type other than Beam are excluded.
            return element is FamilyInstance instance
                && instance.Category != null
                && instance.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming
                && instance.StructuralType == StructuralType.Beam;
        }

        private static string BeamName(FamilyInstance beam)
        {
            FamilySymbol symbol = beam.Symbol;
            // With no symbol, the family and type parts print empty, giving " :   (Id …)".
            return $"{symbol?.FamilyName} : {symbol?.Name}  (Id {beam.Id.Value})";
        }

        private static double Round(double millimeters)
        {
            // Rounds to one decimal, e.g. 5999.96 mm becomes 6000.0; the section check itself uses
            // the unrounded values.
            return Math.Round(millimeters, 1);
        }

        private sealed class BeamFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsBeam(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
