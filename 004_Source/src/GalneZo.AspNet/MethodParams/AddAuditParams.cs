/*
 * Binds a three-argument JSON call: keys Param0–Param2 carry patient id, action and description.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddAuditParams
{
    [JsonPropertyName("Param0")]
    public string? PatientId { get; set; }

    [JsonPropertyName("Param1")]
    public string? Action { get; set; }

    [JsonPropertyName("Param2")]
    public string? Description { get; set; }
}
