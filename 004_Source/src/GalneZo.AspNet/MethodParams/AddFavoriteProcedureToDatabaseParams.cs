/*
 * Binds a three-argument JSON call by position: name, procedure code and an optional custom
 * template id for one favorite.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddFavoriteProcedureToDatabaseParams
{
    [JsonPropertyName("Param0")]
    public string? Name { get; set; }

    [JsonPropertyName("Param1")]
    public string? ProcedureCode { get; set; }

    [JsonPropertyName("Param2")]
    public long? CustomTemplateId { get; set; }
}
