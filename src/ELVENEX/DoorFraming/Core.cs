/*
 * Places a work-plane-based frame family instance on the exterior side face of each eligible
 * door's host wall. It sizes the frame from the door's dimensions and a per-wall-type choice, then
 * tags it with extensible-storage data that links it to the door and wall. Run drives the flow: it
 * filters doors by scope, builds a report row per door with Describe, and skips doors already
 * linked by Existing or rejected by Eligible. It then checks the licence, loads the family if
 * needed and calls Place once per door inside a transaction group. Preview and Catalog supply the
 * choices, and lengths convert between internal feet and millimetres by 304.8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Licensing;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Strings;

namespace ELVENEX.DoorFraming
{
    /// Revit logic for door hosting.
    public static class Core
    {
        /// <summary>
        /// Store tags frames with this schema id and Existing finds them by it, so changing it
        /// would hide earlier frames and their doors would be framed again.
        /// </summary>
        public static readonly Guid SchemaId = new Guid(StringTable.GetString219());
        public static string Folder => Path.GetDirectoryName(typeof(Core).Assembly.Location);
        /// <summary>
        /// Shared static state: it starts from a table default and each successful Catalog call
        /// overwrites it with the family's category name.
        /// </summary>
        public static string CatalogCategory { get; private set; } = StringTable.GetString220();
        /// <summary>
        /// Resolved relative to the assembly's folder, and used as the default path by both Catalog
        /// and Run.
        /// </summary>
        public static string FamilyPath => Path.Combine(Folder, StringTable.GetString141(), StringTable.GetString161());

        /// <summary>
        /// Falls back to Element.Name when the parameter is missing or holds no string. Run keys
        /// its symbol dictionary with this, so a Choice.TypeName must match it.
        /// </summary>
        public static string Name(Element e) =>
            e.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? e.Name;
        /// <summary>
        /// Yields null unless the named parameter exists, stores a double and has a value, so
        /// callers can read null as absent.
        /// </summary>
        public static double? Number(Element e, string name)
        {
            Parameter p = e.LookupParameter(name);
            return p != null && p.StorageType == StorageType.Double && p.HasValue ? p.AsDouble() : (double?)null;
        }
        /// <summary>
        /// Checks the instance first, then its type, and on each the built-in parameter before the
        /// named alias. Only positive values count. If none is found it throws with the alias
        /// appended, which Eligible turns into a skip reason. The result is in feet.
        /// </summary>
        public static double DoorDimension(FamilyInstance d, BuiltInParameter bip, string alias)
        {
            foreach (Element elem in new Element[] { d, d.Symbol })
            {
                Parameter p = elem.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
                double? value = Number(elem, alias);
                if (value > 0) return value.Value;
            }
            throw new InvalidOperationException(StringTable.GetString162() + alias);
        }
        /// <summary>
        /// Ordering by element id keeps report rows in a stable order between runs.
        /// </summary>
        public static List<FamilyInstance> Doors(Document doc) =>
            new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType().OfType<FamilyInstance>().OrderBy(x => x.Id.Value).ToList();
        /// <summary>
        /// Returns null when the door can be framed, otherwise the reason of the first failing
        /// check. The order is nested door, non-wall host, non-basic wall, curved or missing
        /// location line, non-vertical cross section, missing or non-homogeneous layers, non-point
        /// location, design option, then missing size.
        /// </summary>
        public static string Eligible(FamilyInstance d)
        {
            if (d.SuperComponent != null) return StringTable.GetString163();
            if (!(d.Host is Wall w)) return StringTable.GetString164();
            if (w.WallType.Kind != WallKind.Basic) return StringTable.GetString165();
            if (!(w.Location is LocationCurve curve) || !(curve.Curve is Line)) return StringTable.GetString166();
            if (w.CrossSection != WallCrossSection.Vertical) return StringTable.GetString167();
            CompoundStructure cs = w.WallType.GetCompoundStructure();
            if (cs == null || !cs.IsVerticallyHomogeneous()) return StringTable.GetString168();
            if (!(d.Location is LocationPoint)) return StringTable.GetString169();
            if (d.DesignOption != null) return StringTable.GetString170();
            // Called only for the exception, and the values are discarded; the exception's message
            // becomes the skip reason.
            try { DoorDimension(d, BuiltInParameter.DOOR_WIDTH, StringTable.GetString171()); DoorDimension(d, BuiltInParameter.DOOR_HEIGHT, StringTable.GetString172()); }
            catch (Exception ex) { return ex.Message; }
            return null;
        }
        /// <summary>
        /// Builds one row per wall type id, created at the type's first door. Doors with non-wall
        /// hosts are dropped, but Eligible is not applied, so a row can list doors that Run will
        /// skip.
        /// </summary>
        public static List<WallRow> Preview(Document doc, HashSet<long> scope = null)
        {
            Dictionary<long, WallRow> result = new Dictionary<long, WallRow>();
            foreach (FamilyInstance d in Doors(doc).Where(x => scope == null || scope.Contains(x.Id.Value)))
            {
                if (!(d.Host is Wall w)) continue;
                long id = w.GetTypeId().Value;
                if (!result.TryGetValue(id, out WallRow row))
                {
                    row = new WallRow { Id = id, Name = Name(w.WallType), Width = w.WallType.Width };
                    result[id] = row;
                    CompoundStructure cs = w.WallType.GetCompoundStructure();
                    if (cs != null)
                    {
                        IList<CompoundStructureLayer> layers = cs.GetLayers();
                        for (int i = 0; i < layers.Count; i++)
                            row.Layers.Add(new Layer(i, layers[i].Function.ToString(), doc.GetElement(layers[i].MaterialId)?.Name ?? StringTable.GetString173(), layers[i].Width));
                        // Core thickness sums the layers from the first to the last core index
                        // inclusive; with core indices 1 to 2 and widths 0.05 and 0.3 it gives
                        // 0.35 feet.
                        row.Core = layers.Skip(cs.GetFirstCoreLayerIndex()).Take(cs.GetLastCoreLayerIndex() - cs.GetFirstCoreLayerIndex() + 1).Sum(x => x.Width);
                    }
                }
                row.Doors.Add(d);
            }
            return result.Values.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Reuses an already open document whose path matches case-insensitively. Only a document
        /// this method opened is closed, without saving, so a family the user has open stays open.
        /// </summary>
        public static List<FrameType> Catalog(Application app, string path = null)
        {
            path = path ?? FamilyPath;
            if (!File.Exists(path)) throw new FileNotFoundException(StringTable.GetString174(), path);
            Document doc = app.Documents.Cast<Document>().FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
            bool open = doc == null;
            if (open) doc = app.OpenDocumentFile(path);
            try
            {
                // A work-plane-based family is required because Place hosts the instance on a wall
                // face reference.
                if (!doc.IsFamilyDocument || doc.OwnerFamily.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased) throw new InvalidOperationException(StringTable.GetString175());
                CatalogCategory = doc.OwnerFamily.FamilyCategory?.Name ?? StringTable.GetString176();
                FamilyManager m = doc.FamilyManager;
                // These four instance length parameters must be directly writable, because Place
                // sets them with Set; a formula-driven or type parameter would fail there.
                foreach (string name in new[] { StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString179(), StringTable.GetString180() })
                {
                    FamilyParameter p = m.get_Parameter(name);
                    if (p == null || !p.IsInstance || p.IsDeterminedByFormula || p.StorageType != StorageType.Double || p.Definition.GetDataType() != SpecTypeId.Length) throw new InvalidOperationException(name + StringTable.GetString181());
                }
                // These two type-level length parameters supply each catalog entry's sizes.
                FamilyParameter stud = m.get_Parameter(StringTable.GetString182()), channel = m.get_Parameter(StringTable.GetString183());
                if (stud == null || channel == null || stud.IsInstance || channel.IsInstance ||
                    stud.StorageType != StorageType.Double || channel.StorageType != StorageType.Double ||
                    stud.Definition.GetDataType() != SpecTypeId.Length || channel.Definition.GetDataType() != SpecTypeId.Length)
                    throw new InvalidOperationException(StringTable.GetString184());
                // Values are converted from feet to millimetres, and a type with no value reports
                // 0. Entries are sorted by stud size ascending.
                return m.Types.Cast<FamilyType>().Select(t => new FrameType(t.Name, t.AsDouble(stud).GetValueOrDefault() * 304.8, t.AsDouble(channel).GetValueOrDefault() * 304.8)).OrderBy(t => t.StudMm).ToList();
            }
            finally { if (open) doc.Close(false); }
        }
        /// <summary>
        /// Reuses a registered schema, otherwise builds it with three string fields. Store is its
        /// only caller, so it is created on the first placement.
        /// </summary>
        static Schema Schema()
        {
            Schema s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            if (s != null) return s;
            SchemaBuilder b = new SchemaBuilder(SchemaId);
            b.SetSchemaName(StringTable.GetString185());
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            foreach (string name in new[] { StringTable.GetString186(), StringTable.GetString187(), StringTable.GetString188() }) b.AddSimpleField(name, typeof(string));
            return b.Finish();
        }
        /// <summary>
        /// Returns the door UniqueIds stored on tagged frames. When the schema is not registered it
        /// returns an empty set without scanning.
        /// </summary>
        public static HashSet<string> Existing(Document doc)
        {
            Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
            HashSet<string> ids = new HashSet<string>();
            if (schema == null) return ids;
            foreach (FamilyInstance frame in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                Entity e = frame.GetEntity(schema);
                if (e.IsValid()) ids.Add(e.Get<string>(schema.GetField(StringTable.GetString186())));
            }
            return ids;
        }
        /// <summary>
        /// The first field holds the door UniqueId that Existing reads back, and the second holds
        /// the wall's.
        /// </summary>
        static void Store(FamilyInstance frame, FamilyInstance door, Wall wall)
        {
            Schema schema = Schema();
            Entity e = new Entity(schema);
            e.Set(schema.GetField(StringTable.GetString186()), door.UniqueId);
            e.Set(schema.GetField(StringTable.GetString187()), wall.UniqueId);
            e.Set(schema.GetField(StringTable.GetString188()), StringTable.GetString189());
            frame.SetEntity(e);
        }
        /// <summary>
        /// Any write failure throws with the parameter name, which aborts Place so Run rolls back
        /// that door's transaction.
        /// </summary>
        static void Set(FamilyInstance frame, string name, double value)
        {
            Parameter p = frame.LookupParameter(name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double || !p.Set(value)) throw new InvalidOperationException(name + StringTable.GetString190());
        }
        /// <summary>
        /// Gathers triangulated vertices of all non-empty solids at fine detail, nested instance
        /// geometry included, and throws when there are none.
        /// </summary>
        static List<XYZ> Solid(FamilyInstance frame)
        {
            List<XYZ> points = new List<XYZ>();
            Collect(frame.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), points);
            if (points.Count == 0) throw new InvalidOperationException(StringTable.GetString191());
            return points;
        }
        /// <summary>
        /// Midpoint of the frame's extent along the normal; projections running from 2.0 to 2.4
        /// give 2.2.
        /// </summary>
        static double Offset(FamilyInstance frame, XYZ normal)
        {
            double[] projection = Solid(frame).Select(p => p.DotProduct(normal)).ToArray();
            return (projection.Min() + projection.Max()) / 2.0;
        }
        /// <summary>
        /// Must run inside an open transaction because it creates and regenerates elements. It
        /// hosts the frame on the exterior face nearest the door point, sizes it, calibrates the
        /// depth parameter against the real geometry, verifies the result and tags the frame.
        /// </summary>
        static FamilyInstance Place(Document doc, FamilyInstance door, FamilySymbol symbol, Choice choice)
        {
            Wall wall = (Wall)door.Host;
            XYZ point = ((LocationPoint)door.Location).Point;
            List<(Reference r, PlanarFace f, XYZ p, double d)> faces = new List<(Reference, PlanarFace, XYZ, double)>();
            foreach (Reference r in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
            {
                PlanarFace f = wall.GetGeometryObjectFromReference(r) as PlanarFace;
                // Only faces with a horizontal normal, meaning vertical faces, are considered.
                if (f == null || Math.Abs(f.FaceNormal.Z) >= 0.00001) continue;
                // d is the signed distance from the door point to the face plane, and the stored
                // point is the door point projected onto that face.
                double d = (point - f.Origin).DotProduct(f.FaceNormal);
                faces.Add((r, f, point - f.FaceNormal.Multiply(d), Math.Abs(d)));
            }
            if (faces.Count == 0) throw new InvalidOperationException(StringTable.GetString192());
            var host = faces.OrderBy(f => f.d).First();
            // basisX lies horizontally along the face, so the frame's local Y axis should point
            // up; this is checked after creation.
            XYZ normal = host.f.FaceNormal.Normalize(), basisX = XYZ.BasisZ.CrossProduct(normal).Normalize();
            // A symbol has to be active before an instance can be created from it.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
            FamilyInstance frame = doc.Create.NewFamilyInstance(host.r, host.p, basisX, symbol);
            doc.Regenerate();
            if (frame.GetTransform().BasisY.DotProduct(XYZ.BasisZ) < 0.999) throw new InvalidOperationException(StringTable.GetString193());

            double opening = DoorDimension(door, BuiltInParameter.DOOR_WIDTH, StringTable.GetString171());
            double height = DoorDimension(door, BuiltInParameter.DOOR_HEIGHT, StringTable.GetString172());
            // Rules.Opening takes the door size in millimetres plus the side and top allowances
            // and returns the target width and height, which are converted back to feet.
            var target = Rules.Opening(opening * 304.8, height * 304.8, choice.SideMm, choice.TopMm);
            opening = target.width / 304.8; height = target.height / 304.8;
            Set(frame, StringTable.GetString180(), 0); Set(frame, StringTable.GetString177(), opening); Set(frame, StringTable.GetString178(), height);
            // level is the height from the door's point to the wall's top. A wall without a
            // bounding box throws.
            double level = wall.get_BoundingBox(null)?.Max.Z - point.Z ?? throw new InvalidOperationException(StringTable.GetString194());
            // The space above the door base must hold the frame height plus the symbol's optional
            // extra value, which counts as 0 when absent.
            if (level < height + (Number(symbol, StringTable.GetString195()) ?? 0)) throw new InvalidOperationException(StringTable.GetString196());
            if (frame.LookupParameter(StringTable.GetString197()) != null) Set(frame, StringTable.GetString197(), level);
            Set(frame, StringTable.GetString179(), 0); doc.Regenerate();
            // Calibration: the frame's midpoint along the normal is measured with the depth
            // parameter at 0 and at 10 mm. scale is geometric movement per unit of parameter,
            // expected to be plus or minus 1; a 10 mm change that moves the frame by -10 mm gives
            // -1.
            double p0 = Offset(frame, normal); double sensitivity = 10.0 / 304.8;
            Set(frame, StringTable.GetString179(), sensitivity); doc.Regenerate();
            double scale = (Offset(frame, normal) - p0) / sensitivity;
            // A deviation above 2 percent means the parameter does not move the frame one-to-one,
            // so placement stops.
            if (Math.Abs(Math.Abs(scale) - 1) > 0.02) throw new InvalidOperationException(StringTable.GetString198());
            List<double> widths = wall.WallType.GetCompoundStructure().GetLayers().Select(l => l.Width).ToList();
            // targetOffset is the face plane's position along the normal minus the depth
            // Rules.Offset derives from the layer widths and the chosen layer or wall centre.
            double targetOffset = host.f.Origin.DotProduct(normal) - Rules.Offset(widths, choice.LayerIndex, choice.WallCentre);
            // Solves the linear relation for the parameter; with p0 1.0, targetOffset 0.8 and
            // scale -1 it sets 0.2.
            Set(frame, StringTable.GetString179(), (targetOffset - p0) / scale); doc.Regenerate();
            // The result must land within half a millimetre of the target.
            if (Math.Abs(Offset(frame, normal) - targetOffset) > 0.5 / 304.8) throw new InvalidOperationException(StringTable.GetString199());
            // The frame's location point must still sit at the height of the host point.
            if (!(frame.Location is LocationPoint p) || Math.Abs(p.Point.Z - host.p.Z) > 0.5 / 304.8)
                throw new InvalidOperationException(StringTable.GetString200());
            // Confirms the written sizes and the zeroed parameter kept their values after
            // regeneration.
            if (Math.Abs(Number(frame, StringTable.GetString177()).Value - opening) > 1e-7 || Math.Abs(Number(frame, StringTable.GetString178()).Value - height) > 1e-7) throw new InvalidOperationException(StringTable.GetString201());
            if (Math.Abs(Number(frame, StringTable.GetString180()).Value) > 1e-7) throw new InvalidOperationException(StringTable.GetString202());
            // Copying the door's phases makes the frame appear, and where set be demolished,
            // together with the door.
            if (frame.HasPhases())
            {
                frame.CreatedPhaseId = door.CreatedPhaseId;
                if (door.DemolishedPhaseId != ElementId.InvalidElementId) frame.DemolishedPhaseId = door.DemolishedPhaseId;
            }
            // Tagging comes last, so a frame is linked only after every check has passed.
            Store(frame, door, wall);
            return frame;
        }
        /// <summary>
        /// choices is keyed by wall type id. scope limits the run to the given door ids.
        /// </summary>
        public static List<FrameResult> Run(Document doc, Dictionary<long, Choice> choices, bool dryRun = false,
            string path = null, HashSet<long> scope = null, bool allowSingleTrial = false)
        {
            // Null choices and those whose type name Rules.IsSkipped flags are dropped, so doors
            // of those wall types are reported as skipped.
            choices = (choices ?? new Dictionary<long, Choice>()).Where(x => x.Value != null && !Rules.IsSkipped(x.Value.TypeName)).ToDictionary(x => x.Key, x => x.Value);
            var doors = Doors(doc).Where(d => scope == null || scope.Contains(d.Id.Value)).ToList();
            var report = new List<FrameResult>();
            var ready = new List<(FamilyInstance d, Choice c, FrameResult r)>();
            // Read once before any placement; within a run each door is handled only once.
            HashSet<string> links = Existing(doc);
            foreach (FamilyInstance d in doors)
            {
                FrameResult r = Describe(d);
                report.Add(r);
                Choice c = d.Host is Wall w && choices.TryGetValue(w.GetTypeId().Value, out Choice value) ? value : null;
                // The already-linked check comes before Eligible, so its reason wins.
                string reason = links.Contains(d.UniqueId) ? StringTable.GetString203() : Eligible(d);
                // Without a choice the reason is a default text, otherwise it is the link or
                // eligibility reason.
                if (c == null || reason != null) { r.Status = StringTable.GetString204(); r.Reason = reason ?? StringTable.GetString205(); continue; }
                r.TypeName = c.TypeName; r.SideMm = c.SideMm; r.TopMm = c.TopMm; r.WallCentre = c.WallCentre; ready.Add((d, c, r));
            }
            // Returns with no licence check and no transaction when nothing is ready.
            if (ready.Count == 0) return report;
            // Dry runs do not check the licence. Otherwise, unless allowSingleTrial is set,
            // exactly one door is in scope and the trial check passes, Licence.Check must succeed
            // or the run throws before any change.
            if (!dryRun && !(allowSingleTrial && doors.Count == 1 && LicenceClient.TryCheckLicence(StringTable.GetString20(), Licence.DeviceId, out _, false)))
            { if (!Licence.Check(out string licenceMessage)) throw new InvalidOperationException(licenceMessage); }
            path = path ?? FamilyPath;
            using (TransactionGroup group = new TransactionGroup(doc, StringTable.GetString82()))
            {
                group.Start();
                try
                {
                    // The loaded family is matched by a name equal to the file name without
                    // extension, and it is loaded in its own transaction when missing.
                    Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == Path.GetFileNameWithoutExtension(path));
                    if (family == null) using (Transaction t = new Transaction(doc, StringTable.GetString206())) { t.Start(); if (!doc.LoadFamily(path, out family) || t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(StringTable.GetString207()); }
                    // ToDictionary throws on duplicate type names, and the outer catch then fails
                    // every ready door.
                    Dictionary<string, FamilySymbol> types = family.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).ToDictionary(Name);
                    foreach (var item in ready)
                    {
                        // One transaction per door, so a failure rolls back only that door's
                        // frame.
                        using (Transaction t = new Transaction(doc, StringTable.GetString208() + item.d.Id.Value.ToString()))
                        {
                            t.Start();
                            FailureCollector m = new FailureCollector();
                            // The collector records every warning and error, and an error forces a
                            // rollback, so Commit does not return Committed and the messages
                            // become the reason.
                            t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(m).SetClearAfterRollback(true));
                            try
                            {
                                if (!types.TryGetValue(item.c.TypeName, out FamilySymbol symbol)) throw new InvalidOperationException(StringTable.GetString209());
                                long id = Place(doc, item.d, symbol, item.c).Id.Value;
                                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(string.Join(StringTable.GetString210(), m.Messages));
                                // A dry run reports FrameId 0 because the group rollback removes
                                // the element.
                                item.r.Status = dryRun ? StringTable.GetString212() : StringTable.GetString211(); item.r.FrameId = dryRun ? 0 : id;
                                // Width adds the side allowance on both sides and height adds the
                                // top allowance once; a 900 mm door with 50 mm sides reports 1000
                                // mm.
                                item.r.WidthMm = item.r.DoorWidthMm + 2 * item.c.SideMm; item.r.HeightMm = item.r.DoorHeightMm + item.c.TopMm;
                                // Warnings are kept as the reason even when placement succeeds.
                                item.r.Reason = string.Join(StringTable.GetString210(), m.Messages);
                            }
                            catch (Exception ex) { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); item.r.Status = StringTable.GetString213(); item.r.Reason = ex.Message; }
                        }
                    }
                    // Rolled back for a dry run or when nothing was placed; otherwise merged into
                    // a single undo step.
                    if (dryRun || !report.Any(r => r.Status == StringTable.GetString211())) group.RollBack();
                    else if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException(StringTable.GetString214());
                }
                catch (Exception ex)
                {
                    // A group-level failure marks every ready door failed and clears FrameId,
                    // including doors already placed, because the rollback removes their frames.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    foreach (var item in ready) { item.r.Status = StringTable.GetString213(); item.r.FrameId = 0; item.r.Reason = StringTable.GetString215() + ex.Message; }
                }
            }
            return report;
        }

        /// <summary>
        /// Recurses into instance geometry, and the volume threshold excludes empty solids.
        /// </summary>
        static void Collect(GeometryElement e, List<XYZ> points)
        {
            foreach (GeometryObject o in e)
                if (o is GeometryInstance i) Collect(i.GetInstanceGeometry(), points);
                else if (o is Solid s && s.Volume > 0.0000000001)
                    foreach (Face f in s.Faces) points.AddRange(f.Triangulate().Vertices);
        }

        /// Builds the report row for a door with its wall, level, type and size.
        public static FrameResult Describe(FamilyInstance door)
        {
            Wall wall = door.Host as Wall;
            // Uses the door's own level and falls back to the host wall's level.
            Level level = door.Document.GetElement(door.LevelId) as Level ?? (wall == null ? null :
                door.Document.GetElement(wall.LevelId) as Level);

            FrameResult row = new FrameResult
            {
                DoorId = door.Id.Value,
                WallId = wall?.Id.Value ?? 0,
                Level = level?.Name ?? StringTable.GetString216(),
                WallType = wall == null ? StringTable.GetString217() : Name(wall.WallType),
                DoorType = door.Symbol.FamilyName + StringTable.GetString218() + Name(door.Symbol),
            };
            // Size errors are swallowed so the row still reaches the report; Eligible supplies the
            // reason, and the sizes keep their defaults.
            try
            {
                row.DoorWidthMm = DoorDimension(door, BuiltInParameter.DOOR_WIDTH, StringTable.GetString171()) * 304.8;
                row.DoorHeightMm = DoorDimension(door, BuiltInParameter.DOOR_HEIGHT, StringTable.GetString172()) * 304.8;
                // The frame size starts equal to the door size, and Run overwrites it after a
                // successful placement.
                row.WidthMm = row.DoorWidthMm; row.HeightMm = row.DoorHeightMm;
            }
            catch { }
            return row;
        }

        /// <summary>
        /// Preprocesses a transaction's failures, collecting every message for the report.
        /// </summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            public readonly List<string> Messages = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool error = false;
                foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
                {
                    Messages.Add(message.GetDescriptionText());
                    if (message.GetSeverity() == FailureSeverity.Error) error = true;
                }
                // Continue lets warnings through and the commit proceeds, while any error forces a
                // rollback.
                return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
}
