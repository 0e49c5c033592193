using System.Reflection;
using System.Windows.Media.Imaging;
using ArmadoEstructural2025.Commands;
using ArmadoEstructural2025.UI;
using Autodesk.Revit.UI;
using Licenciamiento;

namespace ArmadoEstructural2025;

/// <summary>
/// Puts the full add-in on its own ribbon tab: one button per command and the account button.
/// </summary>
public class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        // Its own tab: creating a tab whose name exists fails in whichever add-in starts second.
        string tab = "Armado Estructural";
        application.CreateRibbonTab(tab);

        // One panel and button per command. The first button that fails ends startup as failed, so
        // later panels and the licence check never run; panels already created stay on the tab.
        var buttons = new (string Panel, string Id, string Text, System.Type Command, string ToolTip,
            System.Func<BitmapSource> LargeIcon, System.Func<BitmapSource> SmallIcon)[]
        {
            ("Muros de bloques", "WallRebarButton", "Armado\nMuro de bloques", typeof(WallRebarCommand),
                "Coloca el refuerzo vertical, las filas horizontales, la viga de coronación, los dinteles y los alféizares en muros de bloques.",
                RibbonIcons.MasonryWallLarge, RibbonIcons.MasonryWallSmall),
            ("Muros de hormigón", "ConcreteWallRebarButton", "Armado\nMuro de hormigón", typeof(ConcreteWallRebarCommand),
                "Coloca los elementos de borde, las mallas del alma, los estribos y las grapas en muros de hormigón y en columnas con forma de muro.",
                RibbonIcons.ConcreteWallLarge, RibbonIcons.ConcreteWallSmall),
            ("Columnas", "ColumnRebarButton", "Armado\nColumna", typeof(ColumnRebarCommand),
                "Coloca las barras longitudinales, los estribos por zonas y las grapas en columnas de hormigón rectangulares o circulares, tramo a tramo entre niveles.",
                RibbonIcons.ColumnLarge, RibbonIcons.ColumnSmall),
            ("Vigas", "BeamRebarButton", "Armado\nViga", typeof(BeamRebarCommand),
                "Coloca las barras superiores, inferiores y de piel, los estribos por zonas y las grapas en vigas de hormigón de la misma sección.",
                RibbonIcons.BeamLarge, RibbonIcons.BeamSmall),
            ("Zapatas", "FootingRebarButton", "Armado\nZapata", typeof(FootingRebarCommand),
                "Coloca las parrillas inferior y, opcionalmente, superior con sus patas en zapatas aisladas y corridas.",
                RibbonIcons.FootingLarge, RibbonIcons.FootingSmall),
            ("Losa de cimentación", "SlabRebarButton", "Armado\nLosa de cimentación", typeof(SlabRebarCommand),
                "Coloca las parrillas inferior y superior en losas de cimentación de cualquier contorno, con huecos y empalmes.",
                RibbonIcons.SlabLarge, RibbonIcons.SlabSmall),
            ("Losas en una dirección", "OneWaySlabRebarButton", "Losa en\nuna dirección", typeof(OneWaySlabRebarCommand),
                "Arma losas macizas en una dirección apoyadas en vigas o muros: barras principales, repartición, bastones y empalmes.",
                RibbonIcons.OneWaySlabLarge, RibbonIcons.OneWaySlabSmall),
            ("Losas en dos direcciones", "TwoWaySlabRebarButton", "Losa en\ndos direcciones", typeof(TwoWaySlabRebarCommand),
                "Arma losas macizas en dos direcciones apoyadas en vigas o muros: parrillas, bastones, esquinas y empalmes.",
                RibbonIcons.TwoWaySlabLarge, RibbonIcons.TwoWaySlabSmall),
        };
        foreach (var button in buttons)
        {
            if (!AddButton(application, tab, button.Panel, button.Id, button.Text, button.Command, button.ToolTip,
                    button.LargeIcon, button.SmallIcon))
            {
                return Result.Failed;
            }
        }

        RibbonPanel cuentaPanel = application.CreateRibbonPanel(tab, "Cuenta");
        PushButtonData cuentaData = new PushButtonData(
            "ArmadoEstructuralCuentaButton",
            "Cuenta",
            Assembly.GetExecutingAssembly().Location,
            typeof(CuentaCommand).FullName)
        {
            // Este botón siempre está disponible, sin importar qué elementos haya seleccionados.
            AvailabilityClassName = typeof(CuentaSiempreDisponible).FullName,
            ToolTip = "Inicia sesión, revisa tu licencia o cierra sesión."
        };
        // A failure to draw the account icons is ignored so the account button is still added,
        // just without images.
        try
        {
            cuentaData.LargeImage = IconoCuenta.Crear(32);
            cuentaData.Image = IconoCuenta.Crear(16);
        }
        catch
        {
        }

        cuentaPanel.AddItem(cuentaData);

        // The licence check runs only after every panel exists, so the buttons are on the ribbon
        // whatever the check decides.
        Licencia.ComprobarAlIniciar(Producto.Pro);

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
        System.Func<BitmapSource> largeIcon,
        System.Func<BitmapSource> smallIcon)
    {
        RibbonPanel panel = application.CreateRibbonPanel(tabName, panelName);
        // Revit finds the command through this assembly's path and the command's full class name.
        PushButtonData data = new PushButtonData(
            id,
            text,
            Assembly.GetExecutingAssembly().Location,
            command.FullName);

        // Anything other than a push button cannot take the tooltip and icons, so it is reported
        // as a failure.
        if (panel.AddItem(data) is not PushButton button)
        {
            return false;
        }

        button.ToolTip = toolTip;
        button.LargeImage = largeIcon();
        button.Image = smallIcon();
        return true;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }
}
