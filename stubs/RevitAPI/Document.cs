/*
 * Stand-in for Revit's document: an in-memory set of elements with an undo journal, so that
 * transactions and transaction groups really roll back, families loaded from family files,
 * family instances placed on a face, failure messages handed to a preprocessor, and the family
 * manager of a family document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public sealed class Document
    {
        readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        readonly List<Action> journal = new List<Action>();
        long nextId = 1;

        internal Document(Application application, string path, string title)
        {
            Application = application; PathName = path; Title = title; Create = new Creation.Document(this);
        }
        internal string Episode { get; } = Guid.NewGuid().ToString();
        internal IEnumerable<Element> Elements => elements.Values;
        internal Transaction OpenTransaction { get; set; }
        internal long NextId => nextId;
        internal int Mark => journal.Count;

        public Application Application { get; }
        public Creation.Document Create { get; }
        public string PathName { get; }
        public string Title { get; }
        public bool IsFamilyDocument => OwnerFamily != null;
        /// <summary>
        /// This is always false in this stub, unlike Revit, which reports true for a document
        /// opened read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsModifiable => OpenTransaction != null;
        public Family OwnerFamily { get; internal set; }
        public FamilyManager FamilyManager { get; internal set; }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out Element e) ? e : null;

        /// <summary>Adds an element read from a file, outside any transaction.</summary>
        internal T Register<T>(T element) where T : Element
        {
            elements[element.Id.Value] = element;
            nextId = Math.Max(nextId, element.Id.Value + 1);
            return element;
        }
        internal long NewId() => nextId++;
        internal T Add<T>(T element) where T : Element
        {
            Change(() => elements.Remove(element.Id.Value));
            return Register(element);
        }

        /// <summary>Records how to undo a change; changes need an open transaction, as in Revit.</summary>
        internal void Change(Action undo)
        {
            if (OpenTransaction == null) throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            journal.Add(undo);
        }
        internal void UndoTo(int mark)
        {
            for (int i = journal.Count - 1; i >= mark; i--) journal[i]();
            journal.RemoveRange(mark, journal.Count - mark);
            Regenerate();
        }

        public void Regenerate()
        {
            foreach (FamilyInstance instance in elements.Values.OfType<FamilyInstance>().ToList()) instance.Regenerate();
        }

        /// <summary>Warns, as Revit does, of each instance made since the given id that stands on another of the same type.</summary>
        internal List<FailureMessageAccessor> Failures(long firstNewId)
        {
            List<FamilyInstance> instances = elements.Values.OfType<FamilyInstance>().ToList();
            // Duplicate instances of one type at one point are the only failure this stub raises.
            // Revit posts many other warnings and errors, none of which occur here.
            return instances.Where(i => i.Id.Value >= firstNewId && instances.Any(o => o != i && o.GetTypeId() == i.GetTypeId() &&
                    ((LocationPoint)o.Location).Point.DistanceTo(((LocationPoint)i.Location).Point) < 1e-6))
                .Select(i => new FailureMessageAccessor(FailureSeverity.Warning, "There are identical instances in the same place. This will result in double counting in schedules."))
                .ToList();
        }

        public bool LoadFamily(string filename, out Family family)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (new FilteredElementCollector(this).OfClass(typeof(Family)).Any(f => f.Name == name)) return false;
            family = ModelFile.LoadFamily(this, filename, name);
            return true;
        }

        /// <summary>
        /// This stub ignores saveModified and never writes the file, unlike Revit, which saves the
        /// document first when asked. It only drops the document from the opened list and always
        /// returns true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            Application.Opened.Remove(this);
            return true;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public sealed class FailureMessageAccessor
    {
        readonly FailureSeverity severity;
        readonly string text;
        internal FailureMessageAccessor(FailureSeverity severity, string text) { this.severity = severity; this.text = text; }
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => text;
    }

    public sealed class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(List<FailureMessageAccessor> messages) { this.messages = messages; }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages;
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The flag is ignored and has no effect on rollback in this stub.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
    }

    public sealed class Transaction : IDisposable
    {
        readonly Document document;
        FailureHandlingOptions options = new FailureHandlingOptions();
        TransactionStatus status = TransactionStatus.Uninitialized;
        int mark;
        long firstNewId;

        public Transaction(Document document, string name) { this.document = document; }
        public TransactionStatus Start()
        {
            if (document.OpenTransaction != null) throw new InvalidOperationException("Another transaction is already open in the document.");
            document.OpenTransaction = this; mark = document.Mark; firstNewId = document.NextId;
            return status = TransactionStatus.Started;
        }
        /// <summary>Failures go to the preprocessor; an error, or its wish to roll back, rolls the transaction back.</summary>
        public TransactionStatus Commit()
        {
            List<FailureMessageAccessor> failures = document.Failures(firstNewId);
            FailureProcessingResult result = failures.Count == 0 || options.Preprocessor == null ? FailureProcessingResult.Continue
                : options.Preprocessor.PreprocessFailures(new FailuresAccessor(failures));
            if (result == FailureProcessingResult.ProceedWithRollBack || failures.Any(f => f.GetSeverity() >= FailureSeverity.Error)) return RollBack();
            document.OpenTransaction = null;
            return status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            document.UndoTo(mark);
            document.OpenTransaction = null;
            return status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public sealed class TransactionGroup : IDisposable
    {
        readonly Document document;
        TransactionStatus status = TransactionStatus.Uninitialized;
        int mark;

        public TransactionGroup(Document document, string name) { this.document = document; }
        public TransactionStatus Start()
        {
            if (document.OpenTransaction != null) throw new InvalidOperationException("A transaction group cannot start inside a transaction.");
            mark = document.Mark;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus RollBack()
        {
            document.UndoTo(mark);
            return status = TransactionStatus.RolledBack;
        }
        /// <summary>
        /// This stub only marks the group as committed and leaves the journal as it is. Revit
        /// merges the group's transactions into one undo step.
        /// </summary>
        public TransactionStatus Assimilate() => status = TransactionStatus.Committed;
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public sealed class FamilyParameter
    {
        internal FamilyParameter(string name, bool instance, bool formula) { Definition = new Definition(name); IsInstance = instance; IsDeterminedByFormula = formula; }
        public Definition Definition { get; }
        public bool IsInstance { get; }
        public bool IsDeterminedByFormula { get; }
        /// <summary>
        /// This is always Double in this stub, whereas a Revit family parameter can also store
        /// integers, strings or element ids.
        /// </summary>
        public StorageType StorageType => StorageType.Double;
    }

    public sealed class FamilyType
    {
        readonly Dictionary<string, double> values;
        internal FamilyType(string name, Dictionary<string, double> values) { Name = name; this.values = values; }
        public string Name { get; }
        public double? AsDouble(FamilyParameter parameter) => values.TryGetValue(parameter.Definition.Name, out double v) ? v : (double?)null;
    }

    public sealed class FamilyManager
    {
        readonly List<FamilyParameter> parameters;
        internal FamilyManager(List<FamilyParameter> parameters, List<FamilyType> types) { this.parameters = parameters; Types = types; }
        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IEnumerable<FamilyType> Types { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public sealed class Document
    {
        readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        /// <summary>Places a work-plane-based instance on a face: local z along the face normal,
        /// local x along the reference direction.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            if (symbol.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased || !(reference.Geometry is PlanarFace face))
                throw new ArgumentException("The family cannot be placed on this reference.");
            XYZ z = face.FaceNormal.Normalize(), x = referenceDirection.Normalize();
            FamilyInstance instance = document.Add(new FamilyInstance(document, document.NewId(), symbol, reference.Element, location, new Transform(location, x, z.CrossProduct(x), z)));
            instance.CreatedPhaseId = new FilteredElementCollector(document).OfClass(typeof(Phase)).LastOrDefault()?.Id ?? ElementId.InvalidElementId;
            instance.Regenerate();
            return instance;
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public sealed class Field
    {
        internal Field(string name) { FieldName = name; }
        public string FieldName { get; }
    }

    public sealed class Schema
    {
        static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        readonly Dictionary<string, Field> fields;
        internal Schema(Guid guid, string name, IEnumerable<string> fields)
        {
            GUID = guid; SchemaName = name; this.fields = fields.ToDictionary(f => f, f => new Field(f));
            registered[guid] = this;
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) => registered.TryGetValue(guid, out Schema s) ? s : null;
        public Field GetField(string name) => fields.TryGetValue(name, out Field f) ? f : null;
    }

    public sealed class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<string> fields = new List<string>();
        string name;
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string schemaName) => name = schemaName;
        /// <summary>
        /// Both access levels are discarded in this stub. Revit enforces them, so an entity with
        /// vendor or application access can be refused to other add-ins.
        /// </summary>
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        /// <summary>
        /// The field type is ignored here. Revit records it and checks it when a value is set or
        /// read, while in this stub any value goes in and Get only casts it.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) => fields.Add(fieldName);
        public Schema Finish() => new Schema(guid, name, fields);
    }

    public sealed class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => values[field.FieldName] = value;
        public T Get<T>(Field field) => values.TryGetValue(field.FieldName, out object v) ? (T)v : default;
        internal Entity Copy()
        {
            Entity copy = new Entity(Schema);
            foreach (var pair in values) copy.values[pair.Key] = pair.Value;
            return copy;
        }
    }
}
