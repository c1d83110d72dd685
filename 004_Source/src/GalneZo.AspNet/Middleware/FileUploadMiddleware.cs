/*
 * Stores an uploaded image and its thumbnail for a patient under the configured StoragePath.
 * Invoke checks the query string and the form files, then builds relative paths with
 * GetRelativeFilePaths and resolves them with MapPath. Finally it writes the first form file as
 * the image and the second as the thumbnail. MapPath is public and static, and the image and
 * thumbnail middlewares reuse it to find the same files again.
 */
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.Common;

namespace GalneZo.AspNet.Middleware;

public class FileUploadMiddleware
{
    private readonly ILogger<FileUploadMiddleware> _logger;
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// The next delegate is not kept, so Invoke always ends the pipeline. On success it writes no
    /// body and the status stays the default 200.
    /// </summary>
    public FileUploadMiddleware(RequestDelegate next,
        ILogger<FileUploadMiddleware> logger, IWebHostEnvironment webHostEnvironment,
        IConfiguration configuration)
    {
        _logger = logger;
        _webHostEnvironment = webHostEnvironment;
        _configuration = configuration;
    }

    public async Task Invoke(HttpContext context)
    {
        _logger.LogDebug("FileUpload middleware called.");

        // Parse Request

        if (string.IsNullOrEmpty(context.Request.Query["ImageContentType"]) ||
            string.IsNullOrEmpty(context.Request.Query["ThumbContentType"]))
        {
            _logger.LogWarning("ContentTypes not passed to FileUpload middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        if (string.IsNullOrEmpty(context.Request.Query["Guid"]) ||
            !Guid.TryParse(context.Request.Query["Guid"], out Guid guid))
        {
            _logger.LogWarning("Invalid guid passed to FileUpload middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        if (string.IsNullOrEmpty(context.Request.Query["PatientId"]) ||
            !long.TryParse(context.Request.Query["PatientId"], out long patientId))
        {
            _logger.LogWarning("Invalid patient id passed to FileUpload middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        // Exactly two files are required because their order carries meaning: index 0 is saved as
        // the image and index 1 as the thumbnail.
        if (context.Request.Form.Files.Count != 2)
        {
            _logger.LogWarning("Invalid amount of files passed to FileUpload middleware.");
            context.Response.StatusCode = 400;
            return;
        }

        // Determine where to save images

        string imagePath;
        string thumbnailPath;
        // Yields paths of the form "{patientId}/Images/{guid}{ext}" and
        // "{patientId}/Thumbnails/{guid}{ext}". The extension for each comes from its own content
        // type.
        GetRelativeFilePaths(patientId, guid, context.Request.Query["ImageContentType"],
            context.Request.Query["ThumbContentType"], out imagePath, out thumbnailPath);

        // The null-forgiving operator assumes StoragePath is configured; if it is missing, MapPath
        // fails when it dereferences it.
        var storagePath = _configuration.GetValue<string>("StoragePath")!;
        var contentRootPath = _webHostEnvironment.ContentRootPath;

        imagePath = MapPath(storagePath, contentRootPath, imagePath);
        thumbnailPath = MapPath(storagePath, contentRootPath, thumbnailPath);

        // Save image

        var dirPath = Path.GetDirectoryName(imagePath);
        // Path.GetDirectoryName returns null only for a root path, which a mapped file path cannot
        // normally be.
        if (dirPath == null) throw new NullReferenceException();

        if (!Directory.Exists(dirPath))
            Directory.CreateDirectory(dirPath);

        // File.Create overwrites any file already at this path, so uploading again with the same
        // guid replaces the earlier image.
        await using (var output = File.Create(imagePath))
        {
            await context.Request.Form.Files[0].CopyToAsync(output);
        }

        // Save thumbnail

        var dirThumbnailPath = Path.GetDirectoryName(thumbnailPath);
        if (dirThumbnailPath == null) throw new NullReferenceException();

        if (!Directory.Exists(dirThumbnailPath))
            Directory.CreateDirectory(dirThumbnailPath);

        await using (var output = File.Create(thumbnailPath))
        {
            await context.Request.Form.Files[1].CopyToAsync(output);
        }

        _logger.LogDebug("Files saved in FileUpload middleware.");
    }

    /// <summary>
    /// Builds the same pair of names keyed by organization instead of patient. It always joins with
    /// "/" whatever the operating system, and leaves out the storage root.
    /// </summary>
    public static void GetRelativeCloudPaths(int organizationId, Guid g, string imageContentType,
        string thumbnailContentType, out string imagePath, out string thumbnailPath)
    {
        var orgId = organizationId.ToString(CultureInfo.InvariantCulture);

        var imageExtension =
            GalneZo.Common.Extensions.FromContentTypeToExtension(imageContentType);

        var thumbnailExtension =
            GalneZo.Common.Extensions.FromContentTypeToExtension(thumbnailContentType);

        imagePath = $"{orgId}/Images/{g}{imageExtension}";
        thumbnailPath = $"{orgId}/Thumbnails/{g}{thumbnailExtension}";
    }

    public static void GetRelativeFilePaths(long patientId, Guid g, string imageContentType,
        string thumbnailContentType, out string imagePath, out string thumbnailPath)
    {
        var pid = patientId.ToString(CultureInfo.InvariantCulture);

        var imageExtension =
            GalneZo.Common.Extensions.FromContentTypeToExtension(imageContentType);

        var thumbnailExtension =
            GalneZo.Common.Extensions.FromContentTypeToExtension(thumbnailContentType);

        // The extension is appended straight after the guid's default hyphenated text.
        // Path.Combine joins with the platform separator, giving for example
        // "42\Images\{guid}.png" on Windows.
        imagePath = Path.Combine(pid, "Images", g + imageExtension);
        thumbnailPath = Path.Combine(pid, "Thumbnails", g + thumbnailExtension);
    }

    /// <summary>
    /// Resolves a stored relative path to a disk path. A StoragePath that starts with "/" is
    /// treated as relative to the content root, and any other StoragePath is used as given.
    /// </summary>
    public static string MapPath(string storagePath, string contentRootPath, string path)
    {
        string combined =
            storagePath.Replace('/', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + path;
        // For example, with storagePath "/App_Data/Storage" on Windows and content root "C:\app",
        // the path "42\Images\g.png" maps to "C:\app\App_Data\Storage\42\Images\g.png". A
        // storagePath of "D:\store" would give "D:\store\42\Images\g.png".
        if (storagePath.StartsWith("/"))
        {
            return contentRootPath + combined;
        }

        return combined;
    }
}
