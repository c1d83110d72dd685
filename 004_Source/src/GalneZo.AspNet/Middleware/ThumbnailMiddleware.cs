/*
 * Serves an exam image's thumbnail by id, following the same steps as ImageMiddleware but using
 * ThumbnailPath and ThumbnailFormat. It validates the Id, answers 304 from If-Modified-Since
 * against the acquisition date trimmed to whole seconds, and sets a 15-minute private cache. It
 * then streams the mapped file, or returns 404 if the file is missing. Thumbnails never get a
 * Content-Encoding header.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Middleware;

public class ThumbnailMiddleware
{
    private readonly ILogger<ThumbnailMiddleware> _logger;
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly IConfiguration _configuration;

    public ThumbnailMiddleware(RequestDelegate next,
        ILogger<ThumbnailMiddleware> logger, IWebHostEnvironment webHostEnvironment,
        IConfiguration configuration)
    {
        _logger = logger;
        _webHostEnvironment = webHostEnvironment;
        _configuration = configuration;
    }

    public async Task Invoke(HttpContext context)
    {
        _logger.LogDebug("Thumbnail middleware called.");

        if (string.IsNullOrEmpty(context.Request.Query["Id"]) ||
            !long.TryParse(context.Request.Query["Id"], out long imageId))
        {
            _logger.LogWarning("Invalid Id passed to Thumbnail middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        ExamImage? image = new ExamImage(imageId);
        DateTime lastModified =
            image.AcquisitionDate.AddMilliseconds(-image.AcquisitionDate
                .Millisecond); // Chrome does not send milliseconds in If-Modified-Since header

        // A 304 is returned only when the header parses and the trimmed acquisition time is at or
        // before it; anything else gets the full file.
        if (context.Request.Headers.TryGetValue("If-Modified-Since", out var ifModifiedSinceHeader) &&
            DateTime.TryParse(ifModifiedSinceHeader, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ifModifiedSince) &&
            lastModified <= ifModifiedSince)
        {
            context.Response.StatusCode = 304;
            return;
        }

        context.Response.Headers.Add("Cache-Control", "private,max-age=900");
        context.Response.Headers.Add("Last-Modified", lastModified.ToString("R", CultureInfo.InvariantCulture));

        // Only the content type changes with format here, because no format gets a
        // Content-Encoding header for thumbnails.
        context.Response.ContentType = GalneZo.Common.Extensions.FromFormatToContentType(image.ThumbnailFormat);

        var storagePath = _configuration.GetValue<string>("StoragePath")!;
        var contentRootPath = _webHostEnvironment.ContentRootPath;

        // The stored relative path is resolved the same way the upload wrote it, so both must see
        // the same StoragePath and content root.
        var thumbnailPath = FileUploadMiddleware.MapPath(storagePath, contentRootPath, image.ThumbnailPath);

        if (!File.Exists(thumbnailPath))
        {
            context.Response.StatusCode = 404;
            return;
        }

        var data = await File.ReadAllBytesAsync(thumbnailPath);
        await context.Response.Body.WriteAsync(data);

        _logger.LogDebug("Bitmap streamed from Thumbnail middleware.");
    }
}
