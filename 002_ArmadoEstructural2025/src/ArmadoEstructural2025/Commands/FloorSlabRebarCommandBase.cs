/*
 * Implements a Revit external command that places the same slab reinforcement configuration on one
 * or more floor slabs, with subclasses choosing one-way or two-way through Kind. Execute checks
 * the licence, collects slabs from the current selection or an interactive pick, then reads each
 * slab's geometry and supports before any window opens. Slabs that cannot host rebar or whose
 * geometry fails to read are listed, and the user may continue with the rest. The first readable
 * slab seeds the dialog's view model, and the confirmed settings are turned into one plan per slab
 * from that slab's own outline. The plans are placed together, the created bars are selected and a
 * summary report is shown.
 */
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.UI;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Commands
{
    /// <summary>
    /// Base comun de las dos herramientas de losa maciza. Selecciona una o VARIAS losas y arma
    /// la misma configuracion en todas. El usuario selecciona ANTES de insertar, pero no es
    /// obligatorio: si no hay nada seleccionado se puede tambien elegir la losa al vuelo.
    /// </summary>
    public abstract class FloorSlabRebarCommandBase : IExternalCommand
    {
        /// <summary>Que tipo de losa arma esta herramienta (una o dos direcciones).</summary>
        protected abstract FloorSlabKind Kind { get; }

        /// <summary>
        /// Singular label of the slab kind, passed to the placer together with the plural form
        /// below.
        /// </summary>
        private string KindName =>
            Kind == FloorSlabKind.OneWay ? "losa maciza en una dirección"
                                             : "losa maciza en dos direcciones";

        private string KindPlural =>
            Kind == FloorSlabKind.OneWay ? "losas macizas en una dirección"
                                             : "losas macizas en dos direcciones";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // If the licence check for the Pro product returns false, the command ends as
            // Cancelled before it touches the document.
            if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
                return Result.Cancelled;

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // ActiveUIDocument is null when no project is open, so the command stops here with a
            // message.
            if (uiDoc == null)
            {
                TaskDialog.Show("Armado Estructural",
                    "Abre un proyecto de Revit antes de usar esta herramienta.");
                return Result.Cancelled;
            }

            try
            {
                Document doc = uiDoc.Document;
                // An empty list means nothing was pre-selected or picked, and the command ends
                // without a message.
                List<Element> slabs = GetSlabs(uiDoc);
                if (slabs.Count == 0) return Result.Cancelled;

                // Se lee todo ANTES de mostrar nada: geometria, recubrimiento, apoyos y luces.
                Dictionary<ElementId, SlabGeometry> geometries = new Dictionary<ElementId, SlabGeometry>();
                List<string> unreadable = new List<string>();
                foreach (Element slab in slabs)
                {
                    // The host check runs first, so slabs that cannot take rebar are listed with a
                    // hint and never reach the geometry reader.
                    if (!RebarHostData.IsValidHost(slab))
                    {
                        unreadable.Add($"• Id {slab.Id.Value}: no puede alojar armadura (marca la losa como "
                                       + "«Estructural» y usa un material estructural de clase hormigón).");
                        continue;
                    }
                    // TryRead returns null on failure and puts the reason in why, which becomes
                    // that slab's line in the unreadable list.
                    SlabGeometry geom = SlabGeometry.TryRead(slab, out string why);
                    if (geom == null) { unreadable.Add($"• Id {slab.Id.Value}: {why}."); continue; }

                    // The support reader is given the geometry before it is stored, so the map
                    // only holds entries that went through it.
                    FloorSlabSupportReader.Read(doc, (Floor)slab, geom);
                    geometries[slab.Id] = geom;
                }

                // Keeps the original selection order, so readable[0] is the first usable slab and
                // becomes the reference for the dialog.
                List<Element> readable = slabs.Where(s => geometries.ContainsKey(s.Id)).ToList();
                if (readable.Count == 0)
                {
                    // Only the first ten reasons are listed here; unlike ConfirmUnreadable, no
                    // "and N more" line is added.
                    TaskDialog.Show("Armado Estructural",
                        "No se puede armar ninguna de las losas seleccionadas:" + Environment.NewLine
                        + Environment.NewLine + string.Join(Environment.NewLine, unreadable.Take(10)));
                    return Result.Cancelled;
                }
                // With a mix of good and bad slabs the user must confirm; a No cancels the whole
                // command, including the readable slabs.
                if (unreadable.Count > 0 && !ConfirmUnreadable(readable.Count, unreadable))
                    return Result.Cancelled;

                // El panel se configura para la primera y se aplica a todas.
                Element reference = readable[0];
                // The bar type list comes from every RebarBarType in the document, so all slabs
                // share the same options.
                FloorSlabRebarViewModel viewModel = new FloorSlabRebarViewModel(Kind, ReadBarTypes(doc));
                // The dialog shows only the reference slab's name and outline; SlabCount tells it
                // how many slabs will get the plan.
                viewModel.LoadSlab(SlabName(doc, reference), geometries[reference.Id].Outline);
                // Passes null when no user-defined concrete strength is found; see
                // ReadConcreteStrength.
                viewModel.SetConcreteStrengthFromModel(ReadConcreteStrength(doc, (Floor)reference));
                viewModel.SlabCount = readable.Count;

                // Ultima configuracion usada, salvo la geometria propia de cada losa.
                viewModel.TryRestoreLastConfiguration();

                // Setting the Revit main window as owner keeps the modal WPF window in front of
                // Revit.
                FloorSlabWindow window = new FloorSlabWindow(viewModel);
                new WindowInteropHelper(window) { Owner = uiApp.MainWindowHandle };
                // ShowDialog returns a nullable bool, so both closing the window and cancelling
                // give a non-true value and leave the model unchanged.
                if (window.ShowDialog() != true) return Result.Cancelled;

                // El MISMO plan, con la MISMA geometria de cada losa (su borde puede no ser un
                // rectangulo alineado: angulado, circular, con rampas de soporte...).
                List<SlabJob> jobs = readable.Select(s =>
                    new SlabJob(s, viewModel.BuildPlan(geometries[s.Id].Outline), $"Losa {s.Id.Value}")).ToList();

                // All jobs go to one placement call, which reports created ids, problems and Revit
                // warnings in a single result.
                PlacementResult result = SlabRebarPlacer.PlaceMany(doc, jobs, KindName, KindPlural);

                try
                {
                    // The configuration is saved only after placement has returned, so a cancelled
                    // dialog or a thrown placement error does not overwrite the saved settings.
                    viewModel.SaveAsLastConfiguration();
                    // Ids whose element can no longer be found in the document are dropped before
                    // they are selected.
                    uiDoc.Selection.SetElementIds(
                        result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());

                    // Los avisos son del plan de cada losa: se unen sin repetirlos.
                    List<string> notes = jobs.SelectMany(j => j.Plan.Notes.Select(n =>
                        jobs.Count > 1 ? j.Label + ": " + n : n)).ToList();
                    // Notes are prefixed with the job label only when there are several slabs,
                    // e.g. "Losa 12345: note" for two slabs, but just "note" for one.
                    ShowReport(viewModel, result, notes);
                }
                catch (Exception)
                {
                }
                // Succeeded is returned once placement has run, whatever happens in the report
                // step above.
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (System.InvalidOperationException ex)
            {
                // InvalidOperationException is shown to the user as a plain message and counts as
                // a cancel, not a failure.
                TaskDialog.Show("Armado Estructural",
                    "No se creó el armado." + Environment.NewLine + Environment.NewLine + ex.Message);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception is written to message, and returning Failed lets Revit show
                // it.
                message = "Error inesperado al crear el armado: " + ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the expandable details in three capped sections: slab notes, elements not created
        /// and Revit warnings.
        /// </summary>
        private static void ShowReport(FloorSlabRebarViewModel viewModel, PlacementResult result,
            List<string> notes)
        {
            StringBuilder expanded = new StringBuilder();
            expanded.AppendLine(viewModel.BuildSummary());

            if (notes.Count > 0)
            {
                expanded.AppendLine();
                expanded.AppendLine($"Avisos por losa ({notes.Count}):");
                // Lists at most 15 notes; with 20 notes the last line reads "… y 5 más".
                foreach (string n in notes.Take(15)) expanded.AppendLine("• " + n);
                if (notes.Count > 15) expanded.AppendLine($"• … y {notes.Count - 15} más.");
            }

            if (result.Problems.Count > 0)
            {
                expanded.AppendLine();
                expanded.AppendLine($"Elementos no creados ({result.Problems.Count}):");
                foreach (string p in result.Problems.Take(15)) expanded.AppendLine("• " + p);
                if (result.Problems.Count > 15) expanded.AppendLine($"• … y {result.Problems.Count - 15} más.");
            }

            if (result.RevitWarnings.Count > 0)
            {
                expanded.AppendLine();
                expanded.AppendLine("Advertencias de Revit:");
                // Warnings are capped at ten, with no count of the rest.
                foreach (string w in result.RevitWarnings.Take(10)) expanded.AppendLine("• " + w);
            }

            // Revit warnings alone do not change the heading or icon; only placement problems or
            // slab notes mark the result as having issues.
            bool withIssues = result.Problems.Count > 0 || notes.Count > 0;
            TaskDialog td = new TaskDialog("Armado Estructural")
            {
                MainInstruction = withIssues ? "Armado creado con incidencias" : "Armado creado",
                MainContent = $"Losas armadas: {result.ColumnsReinforced}"
                            + (result.ColumnsSkipped > 0 ? $" (omitidas: {result.ColumnsSkipped})" : string.Empty)
                            + Environment.NewLine
                            + $"Conjuntos de barras: {result.LongitudinalBars}" + Environment.NewLine
                            + (notes.Count > 0 ? $"Avisos por losa: {notes.Count} (ver detalles)" + Environment.NewLine : string.Empty)
                            + Environment.NewLine + "Las barras creadas quedan seleccionadas.",
                ExpandedContent = expanded.ToString(),
                MainIcon = withIssues ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation
            };
            td.Show();
        }

        /// <summary>
        /// Pre-selected elements that are not elevated slabs are ignored; if none remain, the user
        /// is asked to pick instead.
        /// </summary>
        private static List<Element> GetSlabs(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            List<Element> selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(IsSlab)
                .ToList();
            if (selected.Count > 0) return selected;

            // Seleccion multiple en la ventana (mantener Ctrl para sumar) y Finalizar para confirmar.
            return uiDoc.Selection.PickObjects(ObjectType.Element, new SlabFilter(),
                    "Selecciona las losas macizas a armar y pulsa Finalizar")
                .Select(r => doc.GetElement(r))
                .Where(IsSlab).ToList();
        }

        /// <summary>
        /// Guards against ids that no longer resolve to an element before asking whether it is an
        /// elevated slab.
        /// </summary>
        private static bool IsSlab(Element element) => element != null && SlabGeometry.IsElevatedSlab(element);

        /// <summary>
        /// Returns true only when the user presses Yes, which is also the default button; with 12
        /// unreadable slabs ten are shown plus "… y 2 más".
        /// </summary>
        private static bool ConfirmUnreadable(int readableCount, List<string> unreadable)
        {
            string sample = string.Join(Environment.NewLine, unreadable.Take(10));
            if (unreadable.Count > 10) sample += Environment.NewLine + $"• … y {unreadable.Count - 10} más.";

            TaskDialog td = new TaskDialog("Armado Estructural")
            {
                MainInstruction = "Hay losas que no se pueden armar",
                MainContent = $"{unreadable.Count} losa(s) seleccionada(s) no se armarán:" + Environment.NewLine
                            + Environment.NewLine + sample + Environment.NewLine + Environment.NewLine
                            + $"¿Continuar con las otras {readableCount} losa(s)?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.Yes
            };
            return td.Show() == TaskDialogResult.Yes;
        }

        private static string SlabName(Document doc, Element slab)
        {
            // Falls back to the element's own name when its type cannot be found.
            string typeName = doc.GetElement(slab.GetTypeId())?.Name ?? slab.Name;
            return $"Suelo : {typeName}  (Id {slab.Id.Value})";
        }

        /// <summary>
        /// fc' de la losa, leido SOLO si el usuario lo definio: la propiedad compuesta del
        /// material y el parametro de tipo "Resistencia a compresión" (que SI lo llena el
        /// usuario, con o sin activo estructural). Nunca la compresion teorica por defecto
        /// del activo estructural de Revit (4 ksi), que no es un valor de diseno.
        /// </summary>
        private static double? ReadConcreteStrength(Document doc, Floor floor)
        {
            try
            {
                // The instance structural material parameter is checked first; when it is missing
                // or invalid, the structural layer of the floor type's compound structure is used.
                ElementId materialId = floor.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                if (materialId == null || materialId == ElementId.InvalidElementId)
                {
                    HostObjAttributes hostType = floor.FloorType;
                    var structure = hostType?.GetCompoundStructure();
                    // StructuralMaterialIndex is negative when the compound structure has no
                    // structural layer, in which case materialId is left as it was.
                    int structuralIndex = structure != null ? structure.StructuralMaterialIndex : -1;
                    if (structure != null && structuralIndex >= 0)
                        materialId = structure.GetMaterialId(structuralIndex);
                }

                Material material = doc.GetElement(materialId ?? ElementId.InvalidElementId) as Material;
                if (material == null) return null;

                // A material with no structural asset, or whose asset is not of the concrete
                // class, gives null rather than a guessed strength.
                PropertySetElement concrete = doc.GetElement(material.StructuralAssetId) as PropertySetElement;
                if (concrete == null) return null;

                StructuralAsset asset = concrete.GetStructuralAsset();
                if (asset == null || asset.StructuralAssetClass != StructuralAssetClass.Concrete)
                    return null;

                // ConcreteCompression is stored in internal units and is converted to megapascals.
                double fc = UnitUtils.ConvertFromInternalUnits(asset.ConcreteCompression,
                    UnitTypeId.Megapascals);
                // Only values strictly between 1 and 200 MPa are accepted, e.g. 28 MPa is returned
                // while 0 or 250 give null.
                return fc > 1.0 && fc < 200.0 ? fc : (double?)null;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        }

        /// <summary>
        /// Diameters are converted from internal units to millimetres for the dialog, and the
        /// element id value identifies the chosen type later.
        /// </summary>
        private static List<RebarOption> ReadBarTypes(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                .Select(t => new RebarOption(t.Name,
                    UnitUtils.ConvertFromInternalUnits(t.BarNominalDiameter, UnitTypeId.Millimeters),
                    t.Id.Value,
                    UnitUtils.ConvertFromInternalUnits(t.StirrupTieBendDiameter, UnitTypeId.Millimeters)))
                .ToList();

        /// <summary>Solo permite seleccionar losas macizas estructurales (cualquier cantidad).</summary>
        private sealed class SlabFilter : ISelectionFilter
        {
            /// <summary>
            /// Uses the same test as the pre-selection path, so picked and pre-selected slabs pass
            /// the same check.
            /// </summary>
            public bool AllowElement(Element elem) => IsSlab(elem);
            /// <summary>
            /// Returns false for every reference; the pick uses ObjectType.Element, so AllowElement
            /// is the test that decides what can be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
