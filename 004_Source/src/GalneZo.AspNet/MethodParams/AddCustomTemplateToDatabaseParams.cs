/*
 * Maps positional JSON keys Param0–Param4 to a custom template's name, procedure code, category,
 * procedure options and template text; each may be null.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddCustomTemplateToDatabaseParams
{
    [JsonPropertyName("Param0")]
    public string? Name { get; set; }

    [JsonPropertyName("Param1")]
    public string? ProcedureCode { get; set; }

    [JsonPropertyName("Param2")]
    public string? Category { get; set; }

    [JsonPropertyName("Param3")]
    public string? ProcedureOptions { get; set; }

    [JsonPropertyName("Param4")]
    public string? Template { get; set; }
}
