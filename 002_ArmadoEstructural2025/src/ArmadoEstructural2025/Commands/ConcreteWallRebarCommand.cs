/*
 * Reinforces a set of Revit walls and wall-shaped structural columns that share one thickness,
 * after a license check. Execute takes hosts from the preselection or from an interactive pick and
 * reads each one's geometry through ConcreteWallRebarPlacer.TryReadHost. The user can then drop
 * the unreadable hosts and those whose thickness differs from the first readable one. That first
 * host fills the dialog's view model with its dimensions, level marks and concrete strength. Once
 * the dialog is accepted, every remaining wall gets its own plan from the same settings and
 * PlaceMany creates the bars. Saving the configuration, selecting the new bars and reporting come
 * afterwards, and any failure among them is swallowed.
 */
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.UI;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Commands;

/// <summary>Arma muros de hormigón (y columnas estructurales con forma de muro) del mismo espesor.</summary>
[Transaction(TransactionMode.Manual)]
public class ConcreteWallRebarCommand : IExternalCommand
{
    /// <summary>1 mm, expresado en pies.</summary>
    private const double ToleranceFeet = 0.0032808398950131233;

    /// <summary>
    /// Thicknesses are compared after rounding to 0.1 mm, so hosts up to 1 mm apart count as equal:
    /// 200.0 and 200.9 match, but 200.0 and 201.1 do not.
    /// </summary>
    private const double ThicknessToleranceMm = 1.0;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A failed license check ends the command as Cancelled before any document is read.
        if (!Licenciamiento.Licencia.Verificar(Licenciamiento.Producto.Pro, commandData.Application.MainWindowHandle))
        {
            return Result.Cancelled;
        }

        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc == null)
        {
            TaskDialog.Show("Armado Estructural", "Abre un proyecto de Revit antes de usar esta herramienta.");
            return Result.Cancelled;
        }

        try
        {
            Document doc = uiDoc.Document;
            // An empty list ends the command silently; cancelling the interactive pick throws
            // OperationCanceledException instead, which the outer handler turns into Cancelled.
            List<Element> hosts = GetHosts(uiDoc);
            if (hosts.Count == 0)
            {
                return Result.Cancelled;
            }

            Dictionary<ElementId, WallGeometry> geometries = new();
            List<string> unusable = new();

            foreach (Element wall in hosts)
            {
                if (ConcreteWallRebarPlacer.TryReadHost(wall, out WallGeometry geometry, out string problem))
                {
                    // Keyed by element Id so that every later step looks geometry up instead of
                    // reading the host again.
                    geometries[wall.Id] = geometry;
                }
                else
                {
                    // The placer's "; se omitió." suffix is stripped and a period appended, so
                    // each entry reads as one bullet with the element Id.
                    unusable.Add($"• Id {wall.Id.Value}: {problem.Replace("; se omitió.", string.Empty)}.");
                }
            }

            // Keeps the selection order, which decides which host becomes the reference below.
            List<Element> hostsWithGeometry = hosts.Where(w => geometries.ContainsKey(w.Id)).ToList();
            if (hostsWithGeometry.Count == 0)
            {
                // Only the first ten reasons are listed here, with no count of the rest.
                TaskDialog.Show("Armado Estructural", "No se puede armar ninguno de los muros seleccionados:"
                                                      + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, unusable.Take(10)));
                return Result.Cancelled;
            }

            // Answering No cancels the whole command before anything is placed.
            if (unusable.Count > 0 && !ConfirmUnusable(hostsWithGeometry.Count, unusable))
            {
                return Result.Cancelled;
            }

            // El espesor manda: se hace referencia al espesor del primer muro elegido y se arman todos los que coinciden.
            Element reference = hostsWithGeometry[0];
            WallGeometry referenceGeometry = geometries[reference.Id];
            // The reference thickness gets the same 0.1 mm rounding as every candidate in the
            // comparison that follows.
            double referenceThickness = Round(referenceGeometry.ThicknessMm);

            // The reference always matches itself, so sameThickness is never empty.
            List<Element> sameThickness = hostsWithGeometry
                .Where(w => Math.Abs(Round(geometries[w.Id].ThicknessMm) - referenceThickness) <= ThicknessToleranceMm).ToList();
            List<Element> differentThickness = hostsWithGeometry.Except(sameThickness).ToList();

            if (differentThickness.Count > 0 && !ConfirmDifferentThickness(referenceThickness, sameThickness.Count, differentThickness, geometries))
            {
                return Result.Cancelled;
            }

            // Levels are read only for hosts that will be reinforced, each over its own base and
            // top.
            Dictionary<ElementId, List<LevelMark>> levels = sameThickness.ToDictionary(w => w.Id, w => ReadLevels(doc, w, geometries[w.Id]));
            ConcreteWallRebarViewModel viewModel = new(ReadBarTypes(doc));
            // The dialog shows only the reference host's dimensions, openings and levels; the
            // other walls appear only through WallCount.
            viewModel.LoadWall(HostName(doc, reference), Round(referenceGeometry.LengthMm), referenceThickness,
                Round(referenceGeometry.HeightMm), referenceGeometry.Openings, levels[reference.Id]);
            viewModel.WallCount = sameThickness.Count;
            // The order is wall data, then the saved configuration, then the model's concrete
            // strength, which is null when it cannot be read.
            viewModel.TryRestoreLastConfiguration();
            viewModel.SetConcreteStrengthFromModel(ReadConcreteStrength(doc, reference));

            ConcreteWallWindow window = new(viewModel);
            // Setting Revit's main window as owner keeps the WPF dialog in front of Revit while it
            // is shown.
            WindowInteropHelper helper = new(window);
            helper.Owner = uiApp.MainWindowHandle;
            if (window.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // Every wall gets a plan from the same dialog settings, but with its own rounded
            // length and height, its own openings and its own level marks.
            List<ConcreteWallJob> jobs = sameThickness.Select(w =>
            {
                WallGeometry g = geometries[w.Id];
                return new ConcreteWallJob(w, viewModel.BuildPlan(Round(g.LengthMm), Round(g.HeightMm), g.Openings, levels[w.Id]), HostLabel(w));
            }).ToList();

            PlacementResult result = ConcreteWallRebarPlacer.PlaceMany(doc, jobs);

            // An exception here would otherwise reach the outer handlers and turn a completed
            // placement into a Cancelled or Failed result.
            try
            {
                viewModel.SaveAsLastConfiguration();
                // Ids that no longer resolve to an element are dropped before selecting.
                uiDoc.Selection.SetElementIds(result.CreatedIds.Where(id => doc.GetElement(id) != null).ToList());
                // Notes are prefixed with the host label only when several jobs exist, for example
                // "Muro 12345: …".
                List<string> notes = jobs.SelectMany(j => j.Plan.Notes.Select(n => jobs.Count > 1 ? $"{j.Label}: {n}"
                                                                                               : n)).ToList();
                ShowReport(viewModel, result, notes);
            }
            catch (Exception)
            {
                // El informe sobre lo creado nunca debe revertirlo.
            }

            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Sin selección.
            return Result.Cancelled;
        }
        catch (InvalidOperationException ex)
        {
            TaskDialog.Show("Armado Estructural", "No se creó el armado." + Environment.NewLine + Environment.NewLine + ex.Message);
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            // Revit shows this message to the user because the result is Failed.
            message = "Error inesperado al crear el armado: " + ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// The expanded section lists at most 15 notes and 15 problems, each followed by an "… y N más"
    /// line when longer. Revit warnings are cut at 10 with no such line.
    /// </summary>
    private static void ShowReport(ConcreteWallRebarViewModel viewModel, PlacementResult result, List<string> notes)
    {
        StringBuilder content = new();
        content.AppendLine(viewModel.BuildSummary());
        if (notes.Count > 0)
        {
            content.AppendLine();
            content.AppendLine($"Avisos por muro ({notes.Count}):");
            foreach (string note in notes.Take(15))
            {
                content.AppendLine("• " + note);
            }

            if (notes.Count > 15)
            {
                content.AppendLine($"• … y {notes.Count - 15} más.");
            }
        }

        if (result.Problems.Count > 0)
        {
            content.AppendLine();
            content.AppendLine($"Elementos no creados ({result.Problems.Count}):");
            foreach (string problem in result.Problems.Take(15))
            {
                content.AppendLine("• " + problem);
            }

            if (result.Problems.Count > 15)
            {
                content.AppendLine($"• … y {result.Problems.Count - 15} más.");
            }
        }

        if (result.RevitWarnings.Count > 0)
        {
            content.AppendLine();
            content.AppendLine("Advertencias de Revit:");
            foreach (string warning in result.RevitWarnings.Take(10))
            {
                content.AppendLine("• " + warning);
            }
        }

        // Revit warnings alone do not switch the dialog to the warning title and icon.
        bool hasProblems = result.Problems.Count > 0 || notes.Count > 0;
        TaskDialog dialog = new("Armado Estructural")
        {
            MainInstruction = hasProblems ? "Armado creado con incidencias" : "Armado creado",
            MainContent = $"Muros armados: {result.ColumnsReinforced}" + (result.ColumnsSkipped > 0
                              ? $" (omitidos: {result.ColumnsSkipped})" : string.Empty) + Environment.NewLine +
                          $"Conjuntos de barras: {result.LongitudinalBars}" + Environment.NewLine +
                          $"Conjuntos de estribos: {result.StirrupSets}" + Environment.NewLine +
                          $"Conjuntos de grapas: {result.TieSets}" + Environment.NewLine +
                          (notes.Count > 0 ? $"Avisos por muro: {notes.Count} (ver detalles)" + Environment.NewLine : string.Empty) +
                          Environment.NewLine + "Las barras creadas quedan seleccionadas.",
            ExpandedContent = content.ToString(),
            MainIcon = hasProblems ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation
        };
        dialog.Show();
    }

    /// <summary>Muros y columnas estructurales con forma de muro ya seleccionados, o los que se elijan clicando uno a uno hasta pulsar Finalizar.</summary>
    private static List<Element> GetHosts(UIDocument uiDoc)
    {
        Document doc = uiDoc.Document;
        // If any preselected element qualifies, no pick is offered and the preselected elements
        // that do not qualify are ignored.
        List<Element> preselected = uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
            .Where(ConcreteWallRebarPlacer.IsCandidate).ToList();
        if (preselected.Count > 0)
        {
            return preselected;
        }

        // Picked elements are checked with IsCandidate again after HostFilter.
        return uiDoc.Selection.PickObjects(ObjectType.Element, new HostFilter(),
                "Selecciona los muros de hormigón (o columnas estructurales con forma de muro) a armar, del mismo espesor, y pulsa Finalizar")
            .Select(r => doc.GetElement(r)).Where(ConcreteWallRebarPlacer.IsCandidate).ToList();
    }

    private static bool IsColumn(Element element) => WallGeometry.IsStructuralColumn(element);

    /// <summary>
    /// Yields, for example, "Columna-muro 12345" or "Muro 12345".
    /// </summary>
    private static string HostLabel(Element element) => $"{(IsColumn(element) ? "Columna-muro" : "Muro")} {element.Id.Value}";

    private static bool ConfirmUnusable(int usableCount, List<string> unusable)
    {
        // With 13 unusable hosts this lists 10 entries and then "… y 3 más.".
        string summary = string.Join(Environment.NewLine, unusable.Take(10));
        if (unusable.Count > 10)
        {
            summary += Environment.NewLine + $"• … y {unusable.Count - 10} más.";
        }

        TaskDialog dialog = new("Armado Estructural")
        {
            MainInstruction = "Hay muros que no se pueden armar",
            MainContent = $"{unusable.Count} muro(s) seleccionado(s) no se armarán:" + Environment.NewLine + Environment.NewLine + summary +
                          Environment.NewLine + Environment.NewLine + $"¿Continuar con los otros {usableCount} muro(s)?",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.Yes
        };
        // Only an explicit Yes continues; any other dialog result counts as No.
        return dialog.Show() == TaskDialogResult.Yes;
    }

    private static bool ConfirmDifferentThickness(double referenceThickness, int sameCount, List<Element> different,
        Dictionary<ElementId, WallGeometry> geometries)
    {
        // Each listed host shows its thickness rounded to 0.1 mm, formatted without a trailing
        // zero.
        string summary = string.Join(Environment.NewLine, different.Take(10).Select(w => $"• Id {w.Id.Value}: espesor {Round(geometries[w.Id].ThicknessMm):0.#} mm"));
        if (different.Count > 10)
        {
            summary += Environment.NewLine + $"• … y {different.Count - 10} más.";
        }

        TaskDialog dialog = new("Armado Estructural")
        {
            MainInstruction = "Hay muros con otro espesor",
            MainContent = $"El muro de referencia tiene {referenceThickness:0.#} mm de espesor. {different.Count} muro(s) seleccionado(s) tienen otro espesor y no se armarán:" +
                          Environment.NewLine + Environment.NewLine + summary + Environment.NewLine + Environment.NewLine +
                          $"¿Continuar solo con los {sameCount} muro(s) del mismo espesor?",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.Yes
        };
        return dialog.Show() == TaskDialogResult.Yes;
    }

    private static string HostName(Document doc, Element host)
    {
        // Any FamilyInstance is labelled as a wall-shaped column from its family and type names; a
        // null symbol leaves both names blank.
        if (host is FamilyInstance column)
        {
            FamilySymbol? symbol = column.Symbol;
            return $"Columna-muro {symbol?.FamilyName} : {symbol?.Name}  (Id {column.Id.Value})";
        }

        // The type name falls back from the wall type, to the element's type, to the element's own
        // name.
        string typeName = (host as Wall)?.WallType?.Name ?? doc.GetElement(host.GetTypeId())?.Name ?? host.Name;
        return $"Muro básico : {typeName}  (Id {host.Id.Value})";
    }

    /// <summary>
    /// Every RebarBarType in the document becomes an option holding its name, its Id value, and its
    /// nominal and stirrup/tie bend diameters converted to millimetres.
    /// </summary>
    internal static List<RebarOption> ReadBarTypes(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Select(t => new RebarOption(t.Name,
                UnitUtils.ConvertFromInternalUnits(t.BarNominalDiameter, UnitTypeId.Millimeters),
                t.Id.Value,
                UnitUtils.ConvertFromInternalUnits(t.StirrupTieBendDiameter, UnitTypeId.Millimeters)))
            .ToList();

    /// <summary>
    /// The span runs from the geometry origin's Z up to that Z plus the height, both in feet.
    /// </summary>
    private static List<LevelMark> ReadLevels(Document doc, Element wall, WallGeometry geometry)
        => ReadLevels(doc, wall, geometry.Origin.Z, geometry.Origin.Z + geometry.HeightFt);

    /// <summary>Marks of the levels from <paramref name="baseZ"/> to <paramref name="topZ"/> (feet) of a wall or a structural column.</summary>
    internal static List<LevelMark> ReadLevels(Document doc, Element wall, double baseZ, double topZ)
    {
        // Columns and walls store their base and top levels in different built-in parameters.
        bool column = IsColumn(wall);

        // El armado se calcula en cotas reales; en pantalla se muestran en la convención de Revit.
        Level? bottomLevel = GetLevel(doc, wall, column ? BuiltInParameter.STRUCTURAL_BASE_LEVEL_PARAM : BuiltInParameter.WALL_BASE_CONSTRAINT);
        Level? topLevel = GetLevel(doc, wall, column ? BuiltInParameter.STRUCTURAL_TOP_LEVEL_PARAM : BuiltInParameter.WALL_HEIGHT_TYPE);
        List<Level> allLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        // Without a base level, the first level in the document sets the display offset; with no
        // levels at all the offset is zero.
        Level? reference = bottomLevel ?? allLevels.FirstOrDefault();
        // Each mark keeps both a display value and a real value. If the reference level has
        // Elevation 0 ft and ProjectElevation 3 ft, the shift is −3 ft, so z = 3 ft displays as 0
        // mm but is stored as 914.4 mm real.
        double displayShift = reference != null ? reference.Elevation - reference.ProjectElevation : 0;

        LevelMark Mark(string name, double z) => new(name, ToMm(z + displayShift), ToMm(z));
        List<LevelMark> marks = new();
        marks.Add(Mark(bottomLevel?.Name ?? "Base del muro", baseZ));
        // Only levels more than 1 mm inside the span are added, sorted upwards, so a level at the
        // base or top never duplicates an end mark.
        marks.AddRange(allLevels.Where(l => l.ProjectElevation > baseZ + ToleranceFeet && l.ProjectElevation < topZ - ToleranceFeet)
            .OrderBy(l => l.ProjectElevation).Select(l => Mark(l.Name, l.ProjectElevation)));
        marks.Add(Mark(topLevel?.Name ?? "Tope del muro", topZ));
        return marks;
    }

    private static Level? GetLevel(Document doc, Element element, BuiltInParameter parameter)
    {
        ElementId? id = element.get_Parameter(parameter)?.AsElementId();
        // Yields null when the parameter is missing, holds an invalid id, or points to an element
        // that is not a Level.
        return id != null && id != ElementId.InvalidElementId ? doc.GetElement(id) as Level : null;
    }

    /// <summary>Resistencia del concreto del muro o del material estructural de su tipo.</summary>
    internal static double? ReadConcreteStrength(Document doc, Element host)
    {
        try
        {
            // Starts invalid; each later fallback runs only while the id is still null or invalid.
            ElementId? materialId = ElementId.InvalidElementId;
            Wall? wall = host as Wall;
            if (host is FamilyInstance column)
            {
                materialId = column.StructuralMaterialId;
                if (materialId == null || materialId == ElementId.InvalidElementId)
                {
                    materialId = column.Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
                }
            }
            else
            {
                CompoundStructure? compound = wall?.WallType?.GetCompoundStructure();
                if (compound != null)
                {
                    // A negative structural material index falls back to the first core layer, and
                    // the index is bounds-checked before reading its material.
                    int index = compound.StructuralMaterialIndex;
                    if (index < 0)
                    {
                        index = compound.GetFirstCoreLayerIndex();
                    }

                    if (index >= 0 && index < compound.LayerCount)
                    {
                        materialId = compound.GetMaterialId(index);
                    }
                }
            }

            if (materialId == null || materialId == ElementId.InvalidElementId)
            {
                // The wall type's parameter is consulted only when the host has no such parameter
                // at all, not when that parameter holds an invalid id.
                materialId = host.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId()
                    ?? wall?.WallType?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
            }

            // A missing material, or a material without a structural asset element, gives null.
            if (doc.GetElement(materialId ?? ElementId.InvalidElementId) is not Material material
                || doc.GetElement(material.StructuralAssetId) is not PropertySetElement propertySet)
            {
                return null;
            }

            StructuralAsset? asset = propertySet.GetStructuralAsset();
            // Only assets of the concrete class supply a strength.
            if (asset == null || asset.StructuralAssetClass != StructuralAssetClass.Concrete)
            {
                return null;
            }

            double mpa = UnitUtils.ConvertFromInternalUnits(asset.ConcreteCompression, UnitTypeId.Megapascals);
            // Values outside the open range 1–200 MPa give null, so 0 MPa or 250 MPa are not
            // reported.
            return mpa is > 1 and < 200 ? mpa : null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Revit API exceptions give null; any other exception propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Converts and rounds to 0.1 mm; for example, 1 ft gives 304.8.
    /// </summary>
    private static double ToMm(double feet) => Math.Round(UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters), 1);

    private static double Round(double millimeters) => Math.Round(millimeters, 1);

    /// <summary>Admite muros y columnas estructurales con forma de muro que se pueden armar.</summary>
    private sealed class HostFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => ConcreteWallRebarPlacer.IsCandidate(elem);

        /// <summary>
        /// Rejecting every reference means that only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
