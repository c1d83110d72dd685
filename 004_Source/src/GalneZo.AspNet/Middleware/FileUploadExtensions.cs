/*
 * Adds an extension so startup code can register FileUploadMiddleware with a single UseFileUpload
 * call.
 */
using Microsoft.AspNetCore.Builder;

namespace GalneZo.AspNet.Middleware;

public static class FileUploadExtensions
{
    public static IApplicationBuilder UseFileUpload(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<FileUploadMiddleware>();
    }
}
