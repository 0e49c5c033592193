// Stand-in for the Revit 2025 API (RevitAPIUI.dll), written for this project from its callers.
// Plain shells: they hold what they are given and open no window.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    /// <summary>Shows nothing: Show answers the dialog's default button, else Close.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public TaskDialogIcon MainIcon { get; set; }

        public TaskDialogResult Show() => DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Close;

        public static TaskDialogResult Show(string title, string mainInstruction) => TaskDialogResult.Close;
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>Holds the preselection; a pick returns the references a test set, or is cancelled.</summary>
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public List<Reference> PickResult { get; set; }

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();

        /// <summary>
        /// The object type, filter and prompt are ignored: PickResult comes back whole, even
        /// references the filter would refuse, whereas Revit lets the user pick only what the
        /// filter allows.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (PickResult is null)
                throw new Exceptions.OperationCanceledException("The user cancelled the selection.");
            return PickResult.ToList();
        }
    }
}
