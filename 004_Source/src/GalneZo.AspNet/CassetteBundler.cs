/*
 * Emits HTML that pulls in prebuilt asset files from a "cassette-cache" folder under baseFolder.
 * Stylesheets and scripts become link and script tags whose URLs are the file paths with
 * baseFolder stripped off. Templates are read and inlined as text. Each result is wrapped in
 * HtmlString, so Razor writes it unencoded.
 */
using Microsoft.AspNetCore.Html;

namespace GalneZo.AspNet;

public static class CassetteBundler
{
    /// <summary>
    /// The target folder must exist, or Directory.GetFiles throws. Only top-level *.css files are
    /// used, in the order Directory.GetFiles returns them.
    /// </summary>
    public static IHtmlContent RenderStyleSheets(string baseFolder, string styleFolder)
    {
        string stylePath = Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "stylesheet", "Styles", styleFolder));

        List<string> styles = new();
        foreach (var file in Directory.GetFiles(stylePath, "*.css", SearchOption.TopDirectoryOnly))
        {
            // Turns the full file path into a site URL by cutting out baseFolder and flipping
            // backslashes. For example, with baseFolder "C:\site", the file
            // "C:\site\cassette-cache\stylesheet\Styles\main\a.css" becomes
            // "/cassette-cache/stylesheet/Styles/main/a.css".
            string path = file.Replace(baseFolder, "").Replace("\\", "/");
            styles.Add("<link href=\"" + path + "\" type=\"text/css\" rel=\"stylesheet\" />");
        }
        // Tags are joined with CRLF and one more CRLF is added, so an empty folder yields just
        // "\r\n".
        return new HtmlString(string.Join("\r\n", styles) + "\r\n");
    }

    /// <summary>
    /// Unlike the other two methods, this one inlines each *.htm file's full content rather than
    /// linking to it, so the page carries the markup itself.
    /// </summary>
    public static IHtmlContent RenderTemplates(string baseFolder, string templateFolder)
    {
        string templatePath = Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "htmltemplate", "Templates", templateFolder));

        List<string> templates = new();
        foreach (var file in Directory.GetFiles(templatePath, "*.htm", SearchOption.TopDirectoryOnly))
        {
            templates.Add(File.ReadAllText(file));
        }
        return new HtmlString(string.Join("\r\n", templates) + "\r\n");
    }

    /// <summary>
    /// Scripts come from the folder itself and then its domains, services and views subfolders,
    /// always in that order, so earlier folders' scripts appear first on the page.
    /// </summary>
    public static IHtmlContent RenderScripts(string baseFolder, string scriptFolder)
    {
        string[] scriptPaths = new[]
        {
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder)),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "domains")),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "services")),
            Path.GetFullPath(Path.Combine(baseFolder, "cassette-cache", "script", "Scripts", scriptFolder, "views")),
        };

        List<string> scripts = new List<string>();
        foreach (string scriptPath in scriptPaths)
        {
            // A missing subfolder is skipped here, whereas the style and template methods require
            // their single folder to exist.
            if (!Directory.Exists(scriptPath))
                continue;
            foreach (var file in Directory.GetFiles(scriptPath, "*.js", SearchOption.TopDirectoryOnly))
            {
                string path = file.Replace(baseFolder, "").Replace("\\", "/");
                scripts.Add("<script src=\"" + path + "\" type=\"text/javascript\"></script>");
            }
        }
        return new HtmlString(string.Join("\r\n", scripts) + "\r\n");
    }
}
