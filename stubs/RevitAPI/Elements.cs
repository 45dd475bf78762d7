/*
 * Stand-in for Revit's element types: parameters, walls with compound structures, family symbols
 * and instances, levels, phases, materials, categories and the filtered element collector. Every
 * change goes through Document.Change so that transactions can roll it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter { INVALID = -1, SYMBOL_NAME_PARAM = -1002002, DOOR_WIDTH = -1001302, DOOR_HEIGHT = -1001301 }

    public enum BuiltInCategory { INVALID = -1, OST_Doors = -2000023, OST_Walls = -2000011, OST_GenericModel = -2000151, OST_StructuralFraming = -2001320 }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public enum WallCrossSection { Vertical, SingleSlanted, Tapered }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public enum FamilyPlacementType { OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, Adaptive, Invalid }

    public sealed class ForgeTypeId
    {
        internal ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public sealed class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// This always returns the length spec, whatever the parameter holds. Revit returns each
        /// parameter's own data type.
        /// </summary>
        public ForgeTypeId GetDataType() => SpecTypeId.Length;
    }

    public sealed class Category
    {
        /// <summary>
        /// The name comes from the enum name without its "OST_" prefix, so it reads "Doors" or
        /// "GenericModel", not Revit's localized category names such as "Generic Models".
        /// </summary>
        internal Category(BuiltInCategory category) { Id = new ElementId((long)category); Name = category.ToString().Substring(4); }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public sealed class Parameter
    {
        readonly Element owner;
        object value;
        internal Parameter(Element owner, string name, object value, bool readOnly = false)
        {
            this.owner = owner; this.value = value; Definition = new Definition(name); IsReadOnly = readOnly;
            // In this stub a parameter is only ever String or Double storage. Revit also has
            // Integer and ElementId parameters, and this code never produces them.
            StorageType = value is string ? StorageType.String : StorageType.Double;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => value != null;
        public double AsDouble() => value is double d ? d : 0;
        public string AsString() => value as string;
        public bool Set(double newValue)
        {
            if (IsReadOnly || StorageType != StorageType.Double) return false;
            object old = value;
            owner.Document.Change(() => value = old);
            value = newValue;
            return true;
        }
    }

    public class Element
    {
        internal readonly Dictionary<BuiltInParameter, Parameter> builtIn = new Dictionary<BuiltInParameter, Parameter>();
        internal readonly Dictionary<string, Parameter> named = new Dictionary<string, Parameter>();
        readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        internal ElementId created = ElementId.InvalidElementId, demolished = ElementId.InvalidElementId;

        internal Element(Document document, long id, string name)
        {
            Document = document; Id = new ElementId(id); Name = name; UniqueId = document.Episode + "-" + id.ToString("x8");
        }
        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; }
        public string Name { get; }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption { get; internal set; }
        public Location Location { get; internal set; }
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public Parameter get_Parameter(BuiltInParameter parameter) => builtIn.TryGetValue(parameter, out Parameter p) ? p : null;
        public Parameter LookupParameter(string name) => named.TryGetValue(name, out Parameter p) ? p : null;
        /// <summary>
        /// Only walls return a box in this stub. Revit gives a bounding box for most elements that
        /// have geometry, including family instances.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;
        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[0]);
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.Element == this ? reference.Geometry : null;

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out Entity e) ? e : new Entity();
        public void SetEntity(Entity entity)
        {
            Guid key = entity.Schema.GUID;
            bool had = entities.TryGetValue(key, out Entity old);
            Document.Change(() => { if (had) entities[key] = old; else entities.Remove(key); });
            entities[key] = entity.Copy();
        }

        public virtual bool HasPhases() => false;
        public ElementId CreatedPhaseId { get => created; set => SetPhase(value, true); }
        public ElementId DemolishedPhaseId { get => demolished; set => SetPhase(value, false); }
        void SetPhase(ElementId value, bool isCreated)
        {
            if (!HasPhases() || !(value == ElementId.InvalidElementId || Document.GetElement(value) is Phase)) throw new ArgumentException("The phase is not valid for this element.");
            ElementId old = isCreated ? created : demolished;
            Document.Change(() => { if (isCreated) created = old; else demolished = old; });
            if (isCreated) created = value; else demolished = value;
        }
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, long id, string name) : base(document, id, name)
        {
            builtIn[BuiltInParameter.SYMBOL_NAME_PARAM] = new Parameter(this, "Type Name", name, true);
        }
    }

    public sealed class Level : Element
    {
        internal Level(Document document, long id, string name, double elevation) : base(document, id, name) { Elevation = elevation; }
        public double Elevation { get; }
    }

    public sealed class Material : Element
    {
        internal Material(Document document, long id, string name) : base(document, id, name) { }
    }

    public sealed class Phase : Element
    {
        internal Phase(Document document, long id, string name) : base(document, id, name) { }
    }

    public sealed class DesignOption : Element
    {
        internal DesignOption(Document document, long id, string name) : base(document, id, name) { }
    }

    public sealed class CompoundStructureLayer
    {
        internal CompoundStructureLayer(MaterialFunctionAssignment function, ElementId materialId, double width) { Function = function; MaterialId = materialId; Width = width; }
        public MaterialFunctionAssignment Function { get; }
        public ElementId MaterialId { get; }
        public double Width { get; }
    }

    public sealed class CompoundStructure
    {
        readonly List<CompoundStructureLayer> layers;
        readonly int firstCore, lastCore;
        internal CompoundStructure(List<CompoundStructureLayer> layers, int firstCore, int lastCore) { this.layers = layers; this.firstCore = firstCore; this.lastCore = lastCore; }
        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
        public int LayerCount => layers.Count;
        public int GetFirstCoreLayerIndex() => firstCore;
        public int GetLastCoreLayerIndex() => lastCore;
        /// <summary>Layers here run the full height of the wall, so every structure is homogeneous.</summary>
        public bool IsVerticallyHomogeneous() => true;
        public double GetWidth() => layers.Sum(l => l.Width);
    }

    public sealed class WallType : ElementType
    {
        readonly CompoundStructure structure;
        internal WallType(Document document, long id, string name, WallKind kind, CompoundStructure structure) : base(document, id, name)
        {
            Kind = kind; this.structure = structure; Category = new Category(BuiltInCategory.OST_Walls);
        }
        public WallKind Kind { get; }
        public double Width => structure?.GetWidth() ?? 0;
        public CompoundStructure GetCompoundStructure() => structure;
    }

    public class HostObject : Element
    {
        internal HostObject(Document document, long id, string name) : base(document, id, name) { }
    }

    /// <summary>A straight wall whose location line runs along its centre, from base to base plus height.</summary>
    public sealed class Wall : HostObject
    {
        readonly double baseZ, height;
        internal Wall(Document document, long id, WallType type, Level level, XYZ start, XYZ end, double height, WallCrossSection crossSection) : base(document, id, type.Name)
        {
            TypeId = type.Id; LevelId = level.Id; baseZ = level.Elevation; this.height = height; CrossSection = crossSection;
            Category = new Category(BuiltInCategory.OST_Walls);
            Location = new LocationCurve(Line.CreateBound(new XYZ(start.X, start.Y, baseZ), new XYZ(end.X, end.Y, baseZ)));
        }
        public WallType WallType => (WallType)Document.GetElement(TypeId);
        public WallCrossSection CrossSection { get; }
        /// <summary>Points to the exterior side, to the right of the location line's direction.</summary>
        public XYZ Orientation => ((Line)((LocationCurve)Location).Curve).Direction.CrossProduct(XYZ.BasisZ);
        public override bool HasPhases() => true;

        XYZ[] Corners(bool exterior)
        {
            Curve line = ((LocationCurve)Location).Curve;
            XYZ shift = Orientation.Multiply((exterior ? 1 : -1) * WallType.Width / 2), up = XYZ.BasisZ.Multiply(height);
            XYZ a = line.GetEndPoint(0) + shift, b = line.GetEndPoint(1) + shift;
            return new[] { a, b, a + up, b + up };
        }
        internal PlanarFace SideFace(bool exterior) => new PlanarFace(Corners(exterior)[0], Orientation.Multiply(exterior ? 1 : -1), Corners(exterior));
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ[] all = Corners(true).Concat(Corners(false)).ToArray();
            return new BoundingBoxXYZ { Min = new XYZ(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)), Max = new XYZ(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)) };
        }
    }

    /// <summary>The names of the instance or type length parameters that size a family's box.</summary>
    internal sealed class BoxRule
    {
        public string Width { get; set; }
        public string Height { get; set; }
        public string Depth { get; set; }
        public string Offset { get; set; }
    }

    public sealed class Family : Element
    {
        internal Family(Document document, long id, string name, FamilyPlacementType placement, BuiltInCategory category) : base(document, id, name)
        {
            FamilyPlacementType = placement; FamilyCategory = new Category(category);
        }
        public FamilyPlacementType FamilyPlacementType { get; }
        public Category FamilyCategory { get; }
        internal List<(string Name, bool Formula)> InstanceParameters { get; } = new List<(string, bool)>();
        internal BoxRule Box { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public sealed class FamilySymbol : ElementType
    {
        bool active;
        internal FamilySymbol(Document document, long id, string name, Family family, bool active) : base(document, id, name)
        {
            Family = family; this.active = active; Category = family.FamilyCategory;
        }
        public Family Family { get; }
        public string FamilyName => Family.Name;
        public bool IsActive => active;
        public void Activate()
        {
            Document.Change(() => active = false);
            active = true;
        }
    }

    public sealed class FamilyInstance : Element
    {
        Transform transform;
        List<GeometryObject> geometry = new List<GeometryObject>();
        internal FamilyInstance(Document document, long id, FamilySymbol symbol, Element host, XYZ point, Transform transform) : base(document, id, symbol.Name)
        {
            TypeId = symbol.Id; Host = host; Category = symbol.Category; LevelId = host?.LevelId ?? ElementId.InvalidElementId;
            Location = new LocationPoint(point); this.transform = transform;
            foreach (var (name, formula) in symbol.Family.InstanceParameters) named[name] = new Parameter(this, name, 0.0, formula);
        }
        public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TypeId);
        public Element Host { get; }
        /// <summary>
        /// This is always null in this stub. Revit returns the parent instance for a nested family
        /// instance.
        /// </summary>
        public FamilyInstance SuperComponent => null;
        public Transform GetTransform() => transform;
        public override bool HasPhases() => true;
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(geometry);

        /// <summary>Rebuilds the box of the family's rule: width along x centred on the point, height
        /// up along y, depth along the host face normal, centred at minus the offset.</summary>
        internal void Regenerate()
        {
            BoxRule box = Symbol.Family.Box;
            geometry = new List<GeometryObject>();
            if (box == null) return;
            double Value(string name) => (LookupParameter(name) ?? Symbol.LookupParameter(name))?.AsDouble() ?? 0;
            double w = Value(box.Width), h = Value(box.Height), d = Value(box.Depth), o = Value(box.Offset);
            XYZ[] corners = Enumerable.Range(0, 8).Select(i => transform.OfPoint(new XYZ(
                (i & 1) == 0 ? -w / 2 : w / 2, (i & 2) == 0 ? 0 : h, ((i & 4) == 0 ? -d / 2 : d / 2) - o))).ToArray();
            geometry.Add(new Solid(corners, Math.Abs(w * h * d)));
        }
    }

    public sealed class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> elements = new List<Element>();
        public void Insert(Element element) => elements.Add(element);
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document document) { items = document.Elements; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { items = items.Where(e => e.Category?.Id.Value == (long)category); return this; }
        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { items = items.Where(e => !(e is ElementType)); return this; }
        /// <summary>
        /// The list is built each time the collector is enumerated, so elements added after the
        /// filters were chained still appear. In Revit, a collector is tied to the document state
        /// when it is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
