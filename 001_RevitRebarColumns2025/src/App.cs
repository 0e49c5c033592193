/*
 * Builds the add-in's ribbon when Revit starts. It creates one tab with four panels, each holding
 * a button for one reinforcement command. It then adds an account panel and runs the startup
 * license check. Every button points at this assembly's file and the command type's full name, so
 * Revit loads each command class from the same DLL.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using Licenciamiento;
using RevitRebarColumns2025.Commands;
using RevitRebarColumns2025.UI;

namespace RevitRebarColumns2025;

public class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        string tab = "Acero Refuerzo";
        // The tab has to exist before any panel can be created under it.
        application.CreateRibbonTab(tab);

        // The buttons are added in order. The first one that fails returns Failed and skips the
        // remaining buttons, the account panel and the license check.
        if (!AddButton(application, tab, "Columnas", "ReinforceColumnsButton",
                "Armar\nColumnas", typeof(ReinforceColumnsCommand),
                "Coloca acero longitudinal y estribos en columnas rectangulares de concreto.",
                RibbonIcons.Column))
        {
            return Result.Failed;
        }

        if (!AddButton(application, tab, "Vigas", "ReinforceBeamsButton",
                "Armar\nVigas", typeof(ReinforceBeamsCommand),
                "Coloca acero superior, inferior, lateral y estribos en vigas rectangulares de concreto (Armazón estructural).",
                RibbonIcons.Beam))
        {
            return Result.Failed;
        }

        if (!AddButton(application, tab, "Zapatas", "ReinforceFootingsButton",
                "Armar\nZapatas", typeof(ReinforceFootingsCommand),
                "Coloca la malla inferior y, opcionalmente, la superior (con patas en U) en zapatas, cimentaciones de muro y losas de cimentación rectangulares.",
                RibbonIcons.Footing))
        {
            return Result.Failed;
        }

        if (!AddButton(application, tab, "Muros de block", "ReinforceBlockWallsButton",
                "Armado de\nmuros de blocks", typeof(ReinforceBlockWallsCommand),
                "Coloca bastones (barras verticales) y serpentinas (barras horizontales) en muros de block rectos, con ganchos opcionales.",
                RibbonIcons.BlockWall))
        {
            return Result.Failed;
        }

        RibbonPanel cuentaPanel = application.CreateRibbonPanel(tab, "Cuenta");
        PushButtonData cuentaData = new PushButtonData(
            "CuentaButton",
            "Cuenta",
            Assembly.GetExecutingAssembly().Location,
            typeof(CuentaCommand).FullName)
        {
            // Este botón siempre está disponible, sin importar qué elementos haya seleccionados.
            AvailabilityClassName = typeof(CuentaSiempreDisponible).FullName,
            ToolTip = "Inicia sesión, revisa tu licencia o cierra sesión."
        };
        // If icon creation throws, the exception is swallowed, so the account button is still
        // added without images.
        try
        {
            cuentaData.LargeImage = IconoCuenta.Crear(32);
            cuentaData.Image = IconoCuenta.Crear(16);
        }
        catch
        {
        }

        cuentaPanel.AddItem(cuentaData);

        // This runs only after all four command buttons were added successfully.
        Licencia.ComprobarAlIniciar(Producto.Basico);

        return Result.Succeeded;
    }

    private static bool AddButton(
        UIControlledApplication application,
        string tabName,
        string panelName,
        string id,
        string text,
        System.Type command,
        string toolTip,
        System.Func<int, System.Windows.Media.Imaging.BitmapSource>? icon = null)
    {
        // Every call creates a separate panel, so each panelName must be different within the tab.
        RibbonPanel panel = application.CreateRibbonPanel(tabName, panelName);
        PushButtonData data = new PushButtonData(
            id,
            text,
            Assembly.GetExecutingAssembly().Location,
            command.FullName);

        RibbonItem item = panel.AddItem(data);
        // AddItem returns a general RibbonItem, and any result that is not a PushButton counts as
        // failure.
        if (item is not PushButton button)
        {
            return false;
        }

        button.ToolTip = toolTip;
        if (icon is not null)
        {
            // The icon factory is called with 32 for the large image and 16 for the small one.
            // Unlike the account icon, an exception here is not caught.
            button.LargeImage = icon(32);
            button.Image = icon(16);
        }
        return true;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }
}
