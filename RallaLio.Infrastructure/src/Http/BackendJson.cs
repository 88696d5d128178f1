/*
 * Builds web-default JSON options whose resolver applies FlexibleInt32Converter only to the
 * context_version property of ChatDto and MessageDto.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RallaLio.Application.Contracts;

namespace RallaLio.Infrastructure.Http;

internal static class BackendJson
{
    public static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(ChatDto) && info.Type != typeof(MessageDto))
            {
                return;
            }

            foreach (var property in info.Properties)
            {
                // Name here is the JSON name after any naming policy or attribute has been
                // applied, not the C# member name.
                if (property.Name == "context_version")
                {
                    property.CustomConverter = new FlexibleInt32Converter();
                }
            }
        });

        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            TypeInfoResolver = resolver
        };
    }
}
