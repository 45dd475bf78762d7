/*
 * Stand-in for Revit's application and its files. A model or family file here is a plain JSON
 * format of this stand-in's own, with lengths in millimetres (see the README):
 * - model: levels, phases, materials, wallTypes (kind, layers, core), walls (type, level, start,
 *   end, height), doorTypes (family, name, parameters) and doors (type, host, at, phase,
 *   parameters). A parameter key that names a BuiltInParameter sets that one, else a named one.
 * - family: placement, category, parameters (name, instance, formula), types (name, values) and
 *   box, the parameters that size the placed instance's box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public sealed class Application
    {
        internal List<Document> Opened { get; } = new List<Document>();
        public IEnumerable<Document> Documents => Opened.ToList();
        public string VersionNumber => "2026";
        public Document OpenDocumentFile(string path)
        {
            Document document = ModelFile.Open(this, Path.GetFullPath(path));
            Opened.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.ApplicationServices;

    internal static class ModelFile
    {
        const double Mm = 304.8;

        static XYZ Point(JsonElement e) => new XYZ(e[0].GetDouble() / Mm, e[1].GetDouble() / Mm, 0);
        static long Id(JsonElement e, string name) => e.GetProperty(name).GetInt64();
        static string Text(JsonElement e, string name) => e.GetProperty(name).GetString();
        static JsonElement? Optional(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) ? v : (JsonElement?)null;
        static IEnumerable<JsonElement> List(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

        static void SetParameters(Element element, JsonElement e, string key = "parameters")
        {
            if (Optional(e, key) is JsonElement parameters)
                foreach (JsonProperty p in parameters.EnumerateObject())
                    if (Enum.TryParse(p.Name, out BuiltInParameter builtIn)) element.builtIn[builtIn] = new Parameter(element, p.Name, p.Value.GetDouble() / Mm);
                    else element.named[p.Name] = new Parameter(element, p.Name, p.Value.GetDouble() / Mm);
        }

        internal static Document Open(Application application, string path)
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = json.RootElement;
            Document doc = new Document(application, path, Path.GetFileNameWithoutExtension(path));
            if (root.TryGetProperty("placement", out _))
            {
                doc.OwnerFamily = doc.Register(ReadFamily(doc, root, doc.Title));
                doc.FamilyManager = new FamilyManager(
                    List(root, "parameters").Select(p => new FamilyParameter(Text(p, "name"), Optional(p, "instance")?.GetBoolean() ?? false, Optional(p, "formula")?.GetBoolean() ?? false)).ToList(),
                    List(root, "types").Select(t => new FamilyType(Text(t, "name"), t.GetProperty("values").EnumerateObject().ToDictionary(v => v.Name, v => v.Value.GetDouble() / Mm))).ToList());
                return doc;
            }
            foreach (JsonElement e in List(root, "levels")) doc.Register(new Level(doc, Id(e, "id"), Text(e, "name"), e.GetProperty("elevation").GetDouble() / Mm));
            foreach (JsonElement e in List(root, "phases")) doc.Register(new Phase(doc, Id(e, "id"), Text(e, "name")));
            foreach (JsonElement e in List(root, "materials")) doc.Register(new Material(doc, Id(e, "id"), Text(e, "name")));
            foreach (JsonElement e in List(root, "wallTypes"))
            {
                List<CompoundStructureLayer> layers = List(e, "layers").Select(l => new CompoundStructureLayer(
                    (MaterialFunctionAssignment)Enum.Parse(typeof(MaterialFunctionAssignment), Text(l, "function")),
                    new ElementId(Id(l, "material")), l.GetProperty("width").GetDouble() / Mm)).ToList();
                JsonElement? core = Optional(e, "core");
                doc.Register(new WallType(doc, Id(e, "id"), Text(e, "name"),
                    Optional(e, "kind") is JsonElement kind ? (WallKind)Enum.Parse(typeof(WallKind), kind.GetString()) : WallKind.Basic,
                    layers.Count == 0 ? null : new CompoundStructure(layers, core?[0].GetInt32() ?? 0, core?[1].GetInt32() ?? layers.Count - 1)));
            }
            foreach (JsonElement e in List(root, "walls"))
                doc.Register(new Wall(doc, Id(e, "id"), (WallType)doc.GetElement(new ElementId(Id(e, "type"))), (Level)doc.GetElement(new ElementId(Id(e, "level"))),
                    Point(e.GetProperty("start")), Point(e.GetProperty("end")), e.GetProperty("height").GetDouble() / Mm,
                    Optional(e, "crossSection") is JsonElement section ? (WallCrossSection)Enum.Parse(typeof(WallCrossSection), section.GetString()) : WallCrossSection.Vertical));
            foreach (JsonElement e in List(root, "doorTypes"))
            {
                string familyName = Text(e, "family");
                Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == familyName)
                    ?? doc.Register(new Family(doc, doc.NewId(), familyName, FamilyPlacementType.OneLevelBasedHosted, BuiltInCategory.OST_Doors));
                SetParameters(doc.Register(new FamilySymbol(doc, Id(e, "id"), Text(e, "name"), family, true)), e);
            }
            foreach (JsonElement e in List(root, "doors"))
            {
                Wall wall = (Wall)doc.GetElement(new ElementId(Id(e, "host")));
                Line line = (Line)((LocationCurve)wall.Location).Curve;
                XYZ point = line.GetEndPoint(0) + line.Direction.Multiply(e.GetProperty("at").GetDouble() / Mm);
                FamilyInstance door = doc.Register(new FamilyInstance(doc, Id(e, "id"), (FamilySymbol)doc.GetElement(new ElementId(Id(e, "type"))), wall, point,
                    new Transform(point, line.Direction, XYZ.BasisZ.CrossProduct(line.Direction), XYZ.BasisZ)));
                SetParameters(door, e);
                if (Optional(e, "phase") is JsonElement phase) door.created = new ElementId(phase.GetInt64());
            }
            return doc;
        }

        static Family ReadFamily(Document doc, JsonElement root, string name)
        {
            Family family = new Family(doc, doc.NewId(), name,
                (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), Text(root, "placement")),
                (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), Text(root, "category")));
            foreach (JsonElement p in List(root, "parameters").Where(p => Optional(p, "instance")?.GetBoolean() == true))
                family.InstanceParameters.Add((Text(p, "name"), Optional(p, "formula")?.GetBoolean() ?? false));
            if (Optional(root, "box") is JsonElement box)
                family.Box = new BoxRule { Width = Text(box, "width"), Height = Text(box, "height"), Depth = Text(box, "depth"), Offset = Text(box, "offset") };
            return family;
        }

        /// <summary>Loads a family file into a project inside its open transaction: the family and one symbol per type.</summary>
        internal static Family LoadFamily(Document doc, string path, string name)
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
            Family family = doc.Add(ReadFamily(doc, json.RootElement, name));
            foreach (JsonElement t in List(json.RootElement, "types"))
                SetParameters(doc.Add(new FamilySymbol(doc, doc.NewId(), Text(t, "name"), family, false)), t, "values");
            return family;
        }
    }
}
