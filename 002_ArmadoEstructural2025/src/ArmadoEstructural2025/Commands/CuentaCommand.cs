using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licenciamiento;

namespace ArmadoEstructural2025.Commands;

/// <summary>Muestra en pantalla el estado de la licencia.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class CuentaCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Runs without a license check so the license status can always be seen.
        Licencia.MostrarCuenta(Producto.Pro, commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }
}

/// <summary>Esta informacion debe verse siempre, incluso sin licencia.</summary>
public class CuentaSiempreDisponible : IExternalCommandAvailability
{
    /// <summary>
    /// Availability is always true, even with no document open or no license.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
