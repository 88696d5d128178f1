/*
 * Checks a body's serialized size against the limit and compares two design contents by their JSON
 * trees.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Infrastructure.SystemDesign;

public sealed class JsonSystemDesignContractCodec : ISystemDesignContractCodec
{
    public void ValidateBody(object body, DesignLimits limits)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(body).Length > limits.MaxBodyBytes)
        {
            throw new ArgumentException("Документ слишком большой. Уменьшите его размер.");
        }
    }

    public bool ContentEquals(DesignContent left, DesignContent right)
    {
        // Contents that serialize to equal JSON count as equal, even when they are different
        // objects.
        return JsonNode.DeepEquals(
            JsonSerializer.SerializeToNode(left),
            JsonSerializer.SerializeToNode(right));
    }
}
