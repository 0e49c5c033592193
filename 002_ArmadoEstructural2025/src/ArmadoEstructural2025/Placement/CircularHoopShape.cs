using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// El aro circular ("M_T3") que necesitan los estribos de las columnas
/// circulares. Se busca en el proyecto por forma (circular de traslape), no
/// se carga.
/// </summary>
public static class CircularHoopShape
{
    public const string PreferredName = "M_T3";

    /// <summary>
    /// Mensaje cuando el proyecto no tiene ninguna forma circular.
    /// </summary>
    public const string MissingMessage =
        "El proyecto no tiene una forma de aro circular (como M_T3), necesaria para los aros" +
        " de las columnas circulares.\n\n" +
        "Cárgala y vuelve a intentarlo:\n" +
        "• Insertar → Cargar familia de Autodesk, busca «M_T3» (formas de armadura), o\n" +
        "• Insertar → Cargar familia, desde la carpeta de formas de armadura de la biblioteca de Revit.\n\n" +
        "Los proyectos creados con la plantilla estructural de Revit ya la incluyen.";

    /// <summary>
    /// Busca la forma en el proyecto: preferencia por la de nombre M_T3 y, a
    /// falta de ella, por cualquier forma circular de traslape, primero las de
    /// estilo estribo. null cuando no hay ninguna.
    /// </summary>
    public static RebarShape? Find(Document doc)
    {
        // Only lapped-circle arc definitions qualify, so a shape merely named M_T3 with another
        // definition is never returned.
        var shapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
            .Cast<RebarShape>()
            .Where(IsLappedCircle)
            .OrderBy(s => s.RebarStyle == RebarStyle.StirrupTie ? 0 : 1)
            .ToList();
        // Any shape named M_T3 wins; otherwise the first lapped circle, and the sort puts
        // stirrup/tie styles ahead of standard ones. Empty list gives null.
        return shapes.FirstOrDefault(s => s.Name == PreferredName) ?? shapes.FirstOrDefault();
    }

    private static bool IsLappedCircle(RebarShape shape)
    {
        try
        {
            // Shapes defined by segments or by other arc types return false here.
            return shape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc arc &&
                   arc.Type == RebarShapeDefinitionByArcType.LappedCircle;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Formas cuya definición no se puede leer: no valen.
            return false;
        }
    }
}
