// Does Revit's part on the stand-in, and no more: reads RevitRebar2025.addin, starts each App it lists and
// prints the ribbon; given a button's text (its line break read as a space), runs that button's command as a
// click does; then shuts the Apps down. Usage: RevitHost ["Armado Viga"]
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string folder = AppContext.BaseDirectory;
var ribbon = new UIControlledApplication();
var apps = new List<IExternalApplication>();

foreach (XElement addIn in XDocument.Load(Path.Combine(folder, "RevitRebar2025.addin")).Root!.Elements("AddIn"))
{
    if ((string?)addIn.Attribute("Type") != "Application")
    {
        continue;
    }

    string className = (string)addIn.Element("FullClassName")!;
    Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")!));
    var app = (IExternalApplication)assembly.CreateInstance(className)!;
    apps.Add(app);
    Console.WriteLine($"{className}.OnStartup: {app.OnStartup(ribbon)}");
}

foreach (RibbonPanel panel in ribbon.Panels)
{
    foreach (PushButton button in panel.Items.OfType<PushButton>())
    {
        Console.WriteLine($"  {panel.Tab} / {panel.Name} / {button.Data.Text.Replace('\n', ' ')}: {button.Data.ClassName}");
    }
}

if (args.Length > 0)
{
    PushButtonData? data = ribbon.Panels.SelectMany(panel => panel.Items.OfType<PushButton>())
        .Select(button => button.Data)
        .FirstOrDefault(button => button.Text.Replace('\n', ' ') == args[0]);
    if (data is null)
    {
        Console.WriteLine($"No button reads \"{args[0]}\".");
    }
    else
    {
        var command = (IExternalCommand)Assembly.LoadFrom(data.AssemblyName).CreateInstance(data.ClassName)!;
        var commandData = new ExternalCommandData
        {
            Application = new UIApplication { ActiveUIDocument = new UIDocument(new Document()) }
        };
        string message = string.Empty;
        Result result = command.Execute(commandData, ref message, new ElementSet());
        Console.WriteLine($"{data.ClassName}.Execute: {result} {message}");
    }
}

foreach (IExternalApplication app in apps)
{
    Console.WriteLine($"{app.GetType().FullName}.OnShutdown: {app.OnShutdown(ribbon)}");
}
