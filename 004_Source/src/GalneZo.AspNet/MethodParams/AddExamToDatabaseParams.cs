/*
 * Maps positional JSON keys Param0–Param7 onto the fields of an exam to add: provider, category,
 * procedure code, optional custom template id, template, exam name, exam date and patient id.
 * ExamDate arrives as a nullable long, and any key left out deserializes to null.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddExamToDatabaseParams
{
    [JsonPropertyName("Param0")]
    public string? ProviderId { get; set; }

    [JsonPropertyName("Param1")]
    public string? Category { get; set; }

    [JsonPropertyName("Param2")]
    public string? ProcedureCode { get; set; }

    [JsonPropertyName("Param3")]
    public long? CustomTemplateId { get; set; }

    [JsonPropertyName("Param4")]
    public string? Template { get; set; }

    [JsonPropertyName("Param5")]
    public string? ExamName { get; set; }

    [JsonPropertyName("Param6")]
    public long? ExamDate { get; set; }

    [JsonPropertyName("Param7")]
    public string? PatientId { get; set; }
}
