/*
 * Maps positional JSON keys Param0–Param7 onto a new patient's name parts, title, suffix, gender
 * and date of birth. DateOfBirth is a non-nullable long, so a missing Param7 leaves it 0.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddPatientToDatabaseMethodParams
{
    [JsonPropertyName("Param0")]
    public string? FirstName { get; set; }

    [JsonPropertyName("Param1")]
    public string? MiddleName { get; set; }

    [JsonPropertyName("Param2")]
    public string? LastName { get; set; }

    [JsonPropertyName("Param3")]
    public string? PreferredName { get; set; }

    [JsonPropertyName("Param4")]
    public string? Title { get; set; }

    [JsonPropertyName("Param5")]
    public string? NameSuffix { get; set; }

    [JsonPropertyName("Param6")]
    public string? Gender { get; set; }

    [JsonPropertyName("Param7")]
    public long DateOfBirth { get; set; }
}
