/*
 * Builds the serializer options for system design payloads: web defaults plus a resolver modifier
 * that attaches a custom converter to DesignGeneration's "progress" property, matched by its JSON
 * name. That converter parses the value through DesignProtocol.ReadGenerationProgress and also
 * receives JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Infrastructure.SystemDesign;

internal static class SystemDesignJson
{
    public static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(DesignGeneration)) return;
            foreach (var property in info.Properties)
            {
                if (property.Name == "progress")
                {
                    property.CustomConverter = new OptionalDesignGenerationProgressConverter();
                }
            }
        });
        return new JsonSerializerOptions(JsonSerializerDefaults.Web) { TypeInfoResolver = resolver };
    }
}

internal sealed class OptionalDesignGenerationProgressConverter : JsonConverter<DesignGenerationProgress>
{
    /// <summary>
    /// Makes the serializer pass JSON null to Read as well, so DesignProtocol decides how null
    /// progress is handled.
    /// </summary>
    public override bool HandleNull => true;

    public override DesignGenerationProgress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return DesignProtocol.ReadGenerationProgress(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, DesignGenerationProgress? value, JsonSerializerOptions options)
    {
        // This does not loop back into the converter, because the converter is bound to the
        // property rather than to the DesignGenerationProgress type.
        JsonSerializer.Serialize(writer, value, options);
    }
}
