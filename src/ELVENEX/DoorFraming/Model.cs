/*
 * Data handed between Core, MappingForm, ReportForm and NativeBridge: one row per wall type with
 * its layers and doors, the user's choice per wall type, and the report row per door. Lengths of
 * walls and layers are in feet, as Revit gives them; report sizes are in millimetres.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ELVENEX.DoorFraming;

public sealed class WallRow
{
    public long Id { get; set; }
    public string Name { get; set; }
    public double Width { get; set; }
    public double Core { get; set; }
    public List<Layer> Layers { get; } = new();
    public List<FamilyInstance> Doors { get; } = new();
}

public sealed record Layer(int Index, string Function, string Material, double Width)
{
    /// <summary>The text the layer lists show, which MappingForm maps back to the layer.</summary>
    public override string ToString() => $"{Index + 1}. {Function} - {Material} - {Width * 304.8:0.#} mm";
}

public sealed record Choice(int LayerIndex, string TypeName, bool WallCentre, double SideMm, double TopMm);

public sealed class FrameResult
{
    public long DoorId { get; set; }
    public long WallId { get; set; }
    public string Level { get; set; }
    public string WallType { get; set; }
    public string DoorType { get; set; }
    public double DoorWidthMm { get; set; }
    public double DoorHeightMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public string TypeName { get; set; }
    public double SideMm { get; set; }
    public double TopMm { get; set; }
    public bool WallCentre { get; set; }
    public string Status { get; set; }
    public string Reason { get; set; }
    public long FrameId { get; set; }
}
