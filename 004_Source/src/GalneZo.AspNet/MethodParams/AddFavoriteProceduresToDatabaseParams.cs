/*
 * Binds three parallel arrays by position: names, procedure codes and nullable custom template
 * ids, one entry per favorite.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddFavoriteProceduresToDatabaseParams
{
    [JsonPropertyName("Param0")]
    public string[]? Names { get; set; }

    [JsonPropertyName("Param1")]
    public string[]? ProcedureCodes { get; set; }

    [JsonPropertyName("Param2")]
    public long?[]? CustomTemplateIds { get; set; }
}
