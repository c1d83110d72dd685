/*
 * Binds a four-argument JSON call by position: template text, optional custom template id, name
 * and an integer order array.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddCustomTemplateOrderToDatabaseParams
{
    [JsonPropertyName("Param0")]
    public string? Template { get; set; }

    [JsonPropertyName("Param1")]
    public long? CustomTemplateId { get; set; }

    [JsonPropertyName("Param2")]
    public string? Name { get; set; }

    [JsonPropertyName("Param3")]
    public int[]? CustomOrder { get; set; }
}
