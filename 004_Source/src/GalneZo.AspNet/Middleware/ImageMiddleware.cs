/*
 * Serves a stored exam image by id, with conditional-GET support. It builds an ExamImage from the
 * query Id and answers 304 when the client's If-Modified-Since is not older than the acquisition
 * date. Otherwise it sets cache and content headers and streams the file found by
 * FileUploadMiddleware.MapPath. The pipeline ends here either way.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Middleware;

public class ImageMiddleware
{
    private readonly ILogger<ImageMiddleware> _logger;
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly IConfiguration _configuration;

    public ImageMiddleware(RequestDelegate next,
        ILogger<ImageMiddleware> logger, IWebHostEnvironment webHostEnvironment,
        IConfiguration configuration)
    {
        _logger = logger;
        _webHostEnvironment = webHostEnvironment;
        _configuration = configuration;
    }

    public async Task Invoke(HttpContext context)
    {
        _logger.LogDebug("Image middleware called.");

        if (string.IsNullOrEmpty(context.Request.Query["Id"]) ||
            !long.TryParse(context.Request.Query["Id"], out long imageId))
        {
            _logger.LogWarning("Invalid Id passed to Image middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        ExamImage? image = new ExamImage(imageId);
        // Trims the value to whole seconds, because HTTP dates carry no fractions. For example,
        // 10:15:30.750 becomes 10:15:30.000, which then compares equal to the header the browser
        // echoes back.
        DateTime lastModified =
            image.AcquisitionDate.AddMilliseconds(-image.AcquisitionDate
                .Millisecond); // Chrome does not send milliseconds in If-Modified-Since header

        // The 304 is sent only if the header exists, parses and is at or after lastModified. A
        // missing or malformed header falls through to a full response.
        if (context.Request.Headers.TryGetValue("If-Modified-Since", out var ifModifiedSinceHeader) &&
            DateTime.TryParse(ifModifiedSinceHeader, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ifModifiedSince) &&
            lastModified <= ifModifiedSince)
        {
            context.Response.StatusCode = 304;
            return;
        }

        // Lets the browser reuse the response privately for 900 seconds, which is 15 minutes,
        // before it revalidates.
        context.Response.Headers.Add("Cache-Control", "private,max-age=900");
        // The "R" format writes the RFC 1123 date form that If-Modified-Since will later send
        // back.
        context.Response.Headers.Add("Last-Modified", lastModified.ToString("R", CultureInfo.InvariantCulture));

        context.Response.ContentType = GalneZo.Common.Extensions.FromFormatToContentType(image.ImageFormat);
        switch (image.ImageFormat)
        {
            case Format.PNG:
            case Format.Raw:
                // The file bytes are sent unchanged, so for PNG and Raw the stored file must
                // already be gzip data for the browser to decode it.
                context.Response.Headers.Append("Content-Encoding", "gzip");
                break;
        }

        var storagePath = _configuration.GetValue<string>("StoragePath")!;
        var contentRootPath = _webHostEnvironment.ContentRootPath;

        var imagePath = FileUploadMiddleware.MapPath(storagePath, contentRootPath, image.ImagePath);

        // All headers are set before this check, so a 404 still carries the cache and content-type
        // headers.
        if (!File.Exists(imagePath))
        {
            context.Response.StatusCode = 404;
            return;
        }

        // The whole file is loaded into memory before it is written to the response.
        var data = await File.ReadAllBytesAsync(imagePath);
        await context.Response.Body.WriteAsync(data);

        _logger.LogDebug("Bitmap streamed from Image middleware.");
    }
}
