/*
 * Serializes a health report into a small indented JSON object with the overall status and one
 * entry's description, then sends it as the UTF-8 JSON response body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks {
    public static class HealthCheckResponseWriter {

        /// <summary>
        /// Extension method for writing the health check response
        /// https://docs.microsoft.com/en-us/aspnet/core/host-and-deploy/health-checks?view=aspnetcore-6.0#customize-output
        /// </summary>
        /// <param name="context"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static Task WriteResponse(HttpContext context, HealthReport result) {
            context.Response.ContentType = "application/json; charset=utf-8";

            using var stream = new System.IO.MemoryStream();
            // Disposing the writer at the end of this block flushes its buffered output into the
            // stream, so ToArray below sees the complete JSON.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true })) {
                // Only the first entry's description is written; other checks add nothing here,
                // though Status aggregates all of them.
                var entry = result.Entries.FirstOrDefault().Value;
                writer.WriteStartObject();
                writer.WriteString("Status", result.Status.ToString());
                writer.WriteString("Description", entry.Description);
                writer.WriteEndObject();
            }

            var json = Encoding.UTF8.GetString(stream.ToArray());

            return context.Response.WriteAsync(json);
        }
    }
}
