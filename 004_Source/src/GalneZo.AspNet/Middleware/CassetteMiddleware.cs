/*
 * Answers every request it sees with a redirect that moves a version tag from the file name into a
 * query string. It never calls the next delegate, so the pipeline ends here.
 */
using Microsoft.AspNetCore.Http;

namespace GalneZo.AspNet.Middleware;

public class CassetteMiddleware
{
    public CassetteMiddleware(RequestDelegate next)
    {
    }

    public async Task Invoke(HttpContext context)
    {
        await Task.Run(() =>
        {
            string fullPath = context.Request.Path;
            fullPath = fullPath.Replace("/cassette.axd/file/", "/");
            fullPath = "/" + fullPath.TrimStart('/');
            var lastDash = fullPath.LastIndexOf("-", StringComparison.InvariantCulture);
            var lastDot = fullPath.LastIndexOf(".", StringComparison.InvariantCulture);
            // For "/cassette.axd/file/Scripts/app-abc123.js", the path becomes
            // "/Scripts/app-abc123.js" and the text between the last "-" and the last "." gives
            // version "abc123". The request is then redirected to "/Scripts/app.js?v=abc123".
            var version = fullPath.Substring(lastDash + 1, lastDot - lastDash - 1);
            var newPath = fullPath.Substring(0, lastDash) + fullPath.Substring(lastDot, fullPath.Length - lastDot);
            context.Response.Redirect(newPath + "?v=" + version);
        });
    }
}
