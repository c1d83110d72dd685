/*
 * Binds a two-argument JSON call: exam image id and filter level, both defaulting to zero when
 * absent.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams;

public class AddExamImageCustomFilterLevelParams
{
    [JsonPropertyName("Param0")]
    public long ExamImageId { get; set; }

    [JsonPropertyName("Param1")]
    public int FilterLevel { get; set; }
}
