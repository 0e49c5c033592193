// Stand-in for the Revit 2025 API, written for this project from its callers (not the real RevitAPI.dll).
// A document is an element registry with an undo log: transactions undo what was created or deleted in them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private readonly List<(Element element, bool added)> _log = new List<(Element, bool)>();
        private long _nextId = 1000;

        public View ActiveView { get; set; }

        /// <summary>Fixture: registers an element and gives it the next id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            element.IsValidObject = true;
            _elements[element.Id] = element;
            _log.Add((element, true));
            return element;
        }

        public IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value);

        public Element GetElement(ElementId id) =>
            id is not null && _elements.TryGetValue(id, out Element e) ? e : null;

        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        /// <summary>
        /// Deletes with no open transaction needed and returns only the given id; Revit throws when
        /// a document is changed outside a transaction and also returns the ids of elements deleted
        /// along with it.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            Element element = GetElement(id);
            if (element is null)
                throw new Exceptions.ArgumentException("The element does not exist in the document.");
            _elements.Remove(id);
            element.IsValidObject = false;
            _log.Add((element, false));
            return new List<ElementId> { id };
        }

        /// <summary>
        /// Does nothing in this stub, while Revit's Regenerate brings geometry and parameters up to
        /// date with pending changes.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Fixture: a warning Revit will post in the next transaction, handed to its preprocessor on commit.</summary>
        public void PostWarning(string text) => PendingWarnings.Add(text);

        internal List<string> PendingWarnings { get; } = new List<string>();

        internal int LogMark => _log.Count;

        /// <summary>Undoes every creation and deletion logged since the mark.</summary>
        internal void UndoTo(int mark)
        {
            for (int i = _log.Count - 1; i >= mark; i--)
            {
                (Element element, bool added) = _log[i];
                if (added)
                {
                    _elements.Remove(element.Id);
                    element.IsValidObject = false;
                }
                else
                {
                    _elements[element.Id] = element;
                    element.IsValidObject = true;
                }
            }
            _log.RemoveRange(mark, _log.Count - mark);
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool Passes(Element element) => element.Category is not null && _categories.Contains(element.Category.BuiltInCategory);
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        internal override bool Passes(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box is null)
                return false;
            XYZ min = _outline.MinimumPoint, max = _outline.MaximumPoint;
            return box.Min.X <= max.X && box.Max.X >= min.X
                && box.Min.Y <= max.Y && box.Max.Y >= min.Y
                && box.Min.Z <= max.Z && box.Max.Z >= min.Z;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _conditions = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _doc = document; }

        public FilteredElementCollector OfClass(Type type)
        {
            _conditions.Add(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _conditions.Add(filter.Passes);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _conditions.Add(e => e is not ElementType);
            return this;
        }

        /// <summary>
        /// Enumerates every element in the document when no condition was added; Revit throws if a
        /// collector is iterated without a filter applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.Elements.Where(e => _conditions.All(c => c(e))).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly string _text;
        internal FailureMessageAccessor(string text) { _text = text; }
        /// <summary>
        /// Always reports a warning in this stub, whatever text was posted; Revit gives each
        /// failure its own severity.
        /// </summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
        public string GetDescriptionText() => _text;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;
        internal FailuresAccessor(IEnumerable<string> warnings) { _messages = warnings.Select(w => new FailureMessageAccessor(w)).ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message) => _messages.Remove(message);
        internal int Remaining => _messages.Count;
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        /// <summary>
        /// Starts without checking for another open transaction on the document, which Revit
        /// refuses with an exception.
        /// </summary>
        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Exceptions.ApplicationException("The transaction has already been started.");
            _mark = _doc.LogMark;
            return _status = TransactionStatus.Started;
        }

        /// <summary>Hands the warnings posted meanwhile to the preprocessor, then keeps the changes.</summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.ApplicationException("The transaction is not active.");
            // The preprocessor's result is ignored and any warnings it leaves are dropped; in
            // Revit, ProceedWithRollBack rolls the transaction back and remaining warnings go on
            // to the user.
            if (_options.Preprocessor is not null && _doc.PendingWarnings.Count > 0)
                _options.Preprocessor.PreprocessFailures(new FailuresAccessor(_doc.PendingWarnings));
            _doc.PendingWarnings.Clear();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.ApplicationException("The transaction is not active.");
            _doc.UndoTo(_mark);
            _doc.PendingWarnings.Clear();
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document; }

        /// <summary>
        /// Starts even with no enclosing transaction, whereas Revit requires a transaction to be
        /// open before a sub-transaction starts.
        /// </summary>
        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Exceptions.ApplicationException("The sub-transaction has already been started.");
            _mark = _doc.LogMark;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.ApplicationException("The sub-transaction is not active.");
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.ApplicationException("The sub-transaction is not active.");
            _doc.UndoTo(_mark);
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(string typeId, double perInternalUnit) { TypeId = typeId; PerInternalUnit = perInternalUnit; }
        public string TypeId { get; }
        /// <summary>How many of this unit make one internal unit.</summary>
        internal double PerInternalUnit { get; }
    }

    public static class UnitTypeId
    {
        /// <summary>Internal length is the foot: 304.8 mm.</summary>
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters", 304.8);
        /// <summary>Internal stress is kg/(ft·s²): 1 MPa = 10⁶ kg/(m·s²) = 304 800 internal units.</summary>
        public static ForgeTypeId Megapascals { get; } = new ForgeTypeId("autodesk.unit.unit:megapascals", 1.0 / 304800.0);
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / unit.PerInternalUnit;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit.PerInternalUnit;
    }
}
