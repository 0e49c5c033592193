// Stand-in for the Revit 2025 API (RevitAPIUI.dll), written for this project from its callers.
// The ribbon only records what the add-ins put on it; its images are WPF types.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        private readonly HashSet<string> _tabs = new HashSet<string>();

        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName))
                throw new Exceptions.ArgumentException("A tab with this name already exists.");
        }

        /// <summary>
        /// Panel names are not checked here: a second panel of the same name on a tab is simply
        /// added, whereas Revit throws an ArgumentException for a panel name already on that tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName))
                throw new Exceptions.ArgumentException("The tab does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }

        public string Tab { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData data ? new PushButton(data) : new RibbonItem();
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text, assemblyName, className) { }

        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        public string ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
        {
            Data = data;
            ToolTip = data.ToolTip;
            LargeImage = data.LargeImage;
            Image = data.Image;
        }

        public PushButtonData Data { get; }
    }
}
