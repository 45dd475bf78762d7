/*
 * What a host connector and its commands share: a command's description and its call, the
 * request and the reply, the JSON options of arguments and replies, and the last framing results
 * per document.
 */
namespace TORNERA.Connector;

using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;
using ELVENEX.DoorFraming;

public interface ICommand
{
    CommandInfo Info { get; }
    Reply Execute(Request request);
}

/// <summary>Schema is the JSON schema of the command's arguments.</summary>
public sealed record CommandInfo(string Name, string Description, bool ModifiesModel, JsonElement Schema);

public sealed record Request(string RequestId, JsonElement Arguments, bool Preview = false);

public sealed record Reply(string Id, string Status, string Message, object? Payload = null);

public static class Wire
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}

public static class Commands
{
    public static readonly Dictionary<Document, List<FrameResult>> Last = new();
}
