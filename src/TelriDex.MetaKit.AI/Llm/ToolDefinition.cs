using System.Text.Json.Nodes;

namespace TelriDex.MetaKit.AI.Llm;

/// <summary>A function tool offered to the model: name, description and the JSON schema of its arguments.</summary>
public sealed record ToolDefinition(string Name, string Description, JsonObject Parameters)
{
    /// <summary>
    /// The schema text must parse to a JSON object. Invalid JSON or a non-object schema throws
    /// here.
    /// </summary>
    public static ToolDefinition Create(string name, string description, string parametersSchema) =>
        new(name, description, JsonNode.Parse(parametersSchema)!.AsObject());
}
