/*
 * Binds a JSON call by position: exam image id in Param0, then grade and comment strings.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddExamImageGradeParams
{
    [JsonPropertyName("Param0")]
    public long ExamImageId { get; set; }

    [JsonPropertyName("Param1")]
    public string? Grade { get; set; }

    [JsonPropertyName("Param2")]
    public string? Comment { get; set; }
}
