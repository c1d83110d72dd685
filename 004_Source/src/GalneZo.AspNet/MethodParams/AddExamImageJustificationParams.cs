/*
 * Binds a two-argument JSON call: exam image id in Param0 and justification text in Param1.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddExamImageJustificationParams
{
    [JsonPropertyName("Param0")]
    public long ExamImageId { get; set; }

    [JsonPropertyName("Param1")]
    public string? Justification { get; set; }
}
