/*
 * Holds construction types with stud and channel heights in millimetres, plus stateless rules. The
 * rules match a needed height to one type, size an opening and place a door along a wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strings;

namespace ELVENEX.DoorFraming;

public record FrameType(string Name, double StudMm, double ChannelMm);

public static class Rules
{
    public const string SkipType = "(skip / no action)";

    public static bool IsSkipped(string? name)
    {
        return string.IsNullOrWhiteSpace(name) || name == StringTable.GetString297() || name == StringTable.GetString447();
    }

    /// <summary>Suggest an existing construction type whose channel or stud steel
    /// height equals the needed height (millimetres). Returns the type name, or
    /// null when the type must be created or chosen manually.</summary>
    public static string? Suggest(double mm, IEnumerable<FrameType> types)
    {
        var list = types.ToList();
        // Channel height wins, within 0.2 mm. Two or more channel matches return null without
        // checking studs, and only zero channel matches fall back to stud height. E.g. 100 picks a
        // type with channel 100.1 over one with stud 100.
        var by = list.Where(t => Math.Abs(t.ChannelMm - mm) <= 0.2).ToList();
        if (by.Count == 1) return by[0].Name;
        if (by.Count > 1) return null;
        var studs = list.Where(t => Math.Abs(t.StudMm - mm) <= 0.2).ToList();
        return studs.Count == 1 ? studs[0].Name : null;
    }

    /// <summary>Return (overall width, header height) for a desired opening.</summary>
    public static (double width, double height) Opening(double width, double height, double side, double top)
    {
        // Side and top may be zero: 900 by 2100 with side 10 and top 15 gives (920, 2115).
        if (new[] { width, height, side, top }.Any(v => !double.IsFinite(v)) || width <= 0 || height <= 0 || side < 0 || top < 0)
            throw new ArgumentException(StringTable.GetString448());
        var openingWidth = width + 2 * side;
        var openingHeight = height + top;
        // Finite inputs can still sum to infinity, hence this second check.
        if (!double.IsFinite(openingWidth) || !double.IsFinite(openingHeight))
            throw new ArgumentException(StringTable.GetString449());
        return (openingWidth, openingHeight);
    }

    /// <summary>How far a door is from the wall start: up to its own centre (opening origin)
    /// or to the middle of the wall (wall centre).</summary>
    public static double Offset(IList<double> widths, int index, bool wallCentre)
    {
        // An empty list always throws, since no index is valid.
        if (index < 0 || index >= widths.Count || widths.Any(w => w < 0)) throw new ArgumentException(StringTable.GetString450());
        // Widths 800, 900, 1000 at index 1 give 800 + 450 = 1250, or 1350 in wall-centre mode for
        // every index.
        return wallCentre ? widths.Sum() / 2 : widths.Take(index).Sum() + widths[index] / 2;
    }
}
