/*
 * Gives a host connector two commands that work on the active Revit document. One reports, for the
 * given door ids, each wall type with its layers, each door's eligibility and the available
 * framing types. The other previews or places framing by applying per-wall-type mappings. Both
 * read JSON arguments from the Request and pass a single-door flag to Licence.Check before
 * touching any elements. They then validate the elements, delegate to Core and echo the request id
 * in their Reply. The framing command also keeps its last results per document in Commands.Last.
 */
namespace TORNERA.Connector;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ELVENEX.DoorFraming;

public static class NativeBridge
{
    /// <summary>
    /// Builds new command instances on each call, and both capture the same UIApplication.
    /// </summary>
    public static IEnumerable<ICommand> Create(UIApplication ui) =>
        [new DoorCommand(ui), new OptionsCommand(ui)];

    private sealed class OptionsCommand(UIApplication ui) : ICommand
    {
        /// <summary>
        /// The schema JSON is cloned so the element stays valid after the parsed JsonDocument is
        /// released.
        /// </summary>
        public CommandInfo Info => new(Strings.StringTable.GetString451(),
            Strings.StringTable.GetString452(), false, JsonDocument.Parse(Strings.StringTable.GetString453()).RootElement.Clone());

        public Reply Execute(Request request)
        {
            // Duplicate ids collapse in the HashSet, so [7, 7] counts as one door for the licence
            // flag.
            HashSet<long> ids = request.Arguments.GetProperty(Strings.StringTable.GetString454()).EnumerateArray()
                .Select(x => x.GetInt64()).ToHashSet();
            Document doc = ui.ActiveUIDocument?.Document ??
                throw new InvalidOperationException(Strings.StringTable.GetString472());
            if (!Licence.Check(ids.Count == 1, out string licence))
            {
                return new Reply(request.RequestId, Strings.StringTable.GetString455(), licence);
            }
            foreach (long id in ids)
            {
                // Every id must resolve to a door FamilyInstance before any preview work starts.
                // The first id that does not resolve throws, so nothing is returned for the other
                // ids.
                if (doc.GetElement(new ElementId(id)) is not FamilyInstance instance ||
                    instance.Category?.Id.Value != (long)BuiltInCategory.OST_Doors)
                {
                    throw new ArgumentException($"{Strings.StringTable.GetString456()}{id}{Strings.StringTable.GetString457()}");
                }
            }
            // Revit reports lengths in feet, and multiplying by 304.8 gives millimetres; a 0.5 ft
            // layer becomes 152.4 mm.
            object rows = Core.Preview(doc, ids).Select(w => new
            {
                wallTypeId = w.Id,
                name = w.Name,
                widthMm = w.Width * 304.8,
                layers = w.Layers.Select(l => new
                {
                    index = l.Index,
                    function = l.Function,
                    material = l.Material,
                    widthMm = l.Width * 304.8,
                }),
                doors = w.Doors.Select(d => new
                {
                    id = d.Id.Value,
                    eligibility = Core.Eligible(d) ?? Strings.StringTable.GetString521(),
                }),
            }).ToArray();
            return new Reply(request.RequestId, Strings.StringTable.GetString458(), Strings.StringTable.GetString459(), new
            {
                walls = rows,
                types = Core.Catalog(doc.Application),
            });
        }
    }

    /// <summary>
    /// Maps one wall type to a layer index in its compound structure and a framing type name.
    /// SideMm and TopMm default to 0 when omitted.
    /// </summary>
    private sealed record Mapping(
        long WallTypeId, int LayerIndex, string TypeName, bool WallCentre,
        double SideMm = 0, double TopMm = 0);

    private sealed record Args(long[] Ids, Mapping[] Mappings);

    private sealed class DoorCommand(UIApplication ui) : ICommand
    {
        public CommandInfo Info => new(Strings.StringTable.GetString466(),
            Strings.StringTable.GetString467(), true, JsonDocument.Parse(Strings.StringTable.GetString468()).RootElement.Clone());

        public Reply Execute(Request request)
        {
            Args args = JsonSerializer.Deserialize<Args>(request.Arguments, Wire.Json) ??
                throw new ArgumentException(Strings.StringTable.GetString469());
            // Requires 1 to 500 ids, all positive and distinct. For example, [12, 12] fails the
            // distinct check.
            if (args.Ids is null || args.Ids.Length is < 1 or > 500 ||
                args.Ids.Any(x => x <= 0) || args.Ids.Distinct().Count() != args.Ids.Length)
            {
                throw new ArgumentException(Strings.StringTable.GetString470());
            }
            if (args.Mappings is null || args.Mappings.Length == 0)
            {
                throw new ArgumentException(Strings.StringTable.GetString471());
            }
            Document doc = ui.ActiveUIDocument?.Document ??
                throw new InvalidOperationException(Strings.StringTable.GetString472());
            // The run is refused for family documents, read-only documents, and documents that are
            // already modifiable because a transaction is open.
            if (doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable)
            {
                throw new InvalidOperationException(Strings.StringTable.GetString473());
            }
            // The same single-door flag is passed to both the licence check and Core.Run.
            bool force = args.Ids.Length == 1;
            if (!Licence.Check(force, out string licenceError))
            {
                return new Reply(request.RequestId, Strings.StringTable.GetString455(), licenceError);
            }
            // The order of the input ids is kept, and any id that is not a FamilyInstance throws.
            FamilyInstance[] selected = args.Ids.Select(id => doc.GetElement(new ElementId(id)) is FamilyInstance d
                ? d : throw new ArgumentException($"{Strings.StringTable.GetString456()}{id}{Strings.StringTable.GetString457()}")).ToArray();
            foreach (FamilyInstance instance in selected)
            {
                if (instance.Category?.Id.Value != (long)BuiltInCategory.OST_Doors)
                    throw new ArgumentException($"{Strings.StringTable.GetString474()}{instance.Id.Value}{Strings.StringTable.GetString475()}");
                string? reason = Core.Eligible(instance);
                // Ineligible doors abort the whole request with Core's reason appended, so no door
                // is framed partially.
                if (reason is not null) throw new ArgumentException($"{Strings.StringTable.GetString456()}{instance.Id.Value}{Strings.StringTable.GetString355()}{reason}");
            }
            Dictionary<long, Choice> choices = [];
            foreach (Mapping mapping in args.Mappings)
            {
                if (string.IsNullOrWhiteSpace(mapping.TypeName) ||
                    !double.IsFinite(mapping.SideMm) || !double.IsFinite(mapping.TopMm) ||
                    mapping.SideMm < 0 || mapping.TopMm < 0)
                    throw new ArgumentException(Strings.StringTable.GetString476());
                // A wall type without a compound structure counts as 0 layers, so every LayerIndex
                // for it is rejected.
                int layers = (doc.GetElement(new ElementId(mapping.WallTypeId)) as WallType ??
                    throw new ArgumentException(Strings.StringTable.GetString477())).GetCompoundStructure()?.LayerCount ?? 0;
                if (mapping.LayerIndex < 0 || mapping.LayerIndex >= layers)
                    throw new ArgumentException(Strings.StringTable.GetString478());
                // Dictionary.Add throws ArgumentException if two mappings name the same wall type.
                choices.Add(mapping.WallTypeId, new Choice(mapping.LayerIndex,
                    mapping.TypeName, mapping.WallCentre, mapping.SideMm, mapping.TopMm));
            }
            // Each selected door's host wall type needs a mapping. Otherwise a reply is returned
            // before anything runs.
            if (selected.Any(d => !choices.ContainsKey(((Wall)d.Host).GetTypeId().Value)))
                return new Reply(request.RequestId, Strings.StringTable.GetString479(),
                    Strings.StringTable.GetString480());
            List<FrameResult> results = Core.Run(doc, choices, request.Preview,
                scope: args.Ids.ToHashSet(), allowSingleTrial: force);
            // Overwrites any earlier results stored for this document.
            Commands.Last[doc] = results;
            // Any result with the special status takes precedence. Otherwise the reply status
            // depends only on whether this was a preview.
            return new Reply(request.RequestId,
                results.Any(x => x.Status == Strings.StringTable.GetString213()) ? Strings.StringTable.GetString482()
                : request.Preview ? Strings.StringTable.GetString481() : Strings.StringTable.GetString458(),
                request.Preview ? Strings.StringTable.GetString484() : Strings.StringTable.GetString483(), results);
        }
    }
}
