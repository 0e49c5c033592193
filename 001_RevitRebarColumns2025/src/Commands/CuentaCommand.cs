/*
 * Shows the account and licence state for Producto.Basico, with Revit's main window as the parent
 * window. It also defines an availability class whose check returns true in every case.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licenciamiento;

namespace RevitRebarColumns2025.Commands
{
    /// <summary>
    /// Muestra la cuenta y el estado de licencia.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CuentaCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Licencia.MostrarCuenta(Producto.Basico, commandData.Application.MainWindowHandle);
            // The command returns Succeeded whatever the dialog showed. Because the command is
            // ReadOnly, it never starts a transaction.
            return Result.Succeeded;
        }
    }

    public class CuentaSiempreDisponible : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
