/*
 * Configures services, prepares the database through DataStore, then builds the request pipeline
 * and runs it. A VistaDB file is created when missing, and the schema is laid when a probe query
 * throws. The Cassette, image, thumbnail and upload branches come before session and
 * authentication, so requests on those paths end in their branch without either.
 */
using System.Data.Common;
using GalneZo.AspNet;
using GalneZo.AspNet.HealthChecks;
using GalneZo.AspNet.HealthChecks.Version;
using GalneZo.AspNet.Middleware;
using GalneZo.Common.DataAccess;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;

var builder = WebApplication.CreateBuilder(args);
// Added after the default sources, so its keys override appsettings, environment variables and
// command-line values; a missing file is skipped.
builder.Configuration.AddJsonFile(Path.Combine(builder.Environment.ContentRootPath, "offline.json"), optional: true);

// A null policy keeps the C# property names in JSON instead of camelCase.
builder.Services.AddRazorPages().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
// Essential, so the session cookie is sent even when a cookie-consent policy would hold back
// non-essential cookies.
builder.Services.AddSession(options => options.Cookie.IsEssential = true);
builder.Services.AddScoped<SessionVariables>();
builder.Services.AddHealthChecks().AddVersion();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
{
    // The pages call their handlers from script: a refusal answers 403 instead of redirecting to a login page.
    options.Events.OnRedirectToAccessDenied = context =>
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    };
});

DataStore.SetConnectionString(builder.Configuration.GetConnectionString("GalneZo"), builder.Configuration.GetValue<DataProvider>("DataProvider"));
if (DataStore.DataProvider == DataProvider.VistaDB && !File.Exists(DataStore.GetVistaDbDatabasePath()))
{
    Directory.CreateDirectory(Path.GetDirectoryName(DataStore.GetVistaDbDatabasePath())!);
    DataStore.CreateVistaDbDatabase(DataStore.GetVistaDbDatabasePath());
}

try
{
    // Only whether this throws matters; exceptions other than DbException still end startup.
    Organization.DoesOrganizationExist(0);
}
catch (DbException)
{
    // The database has no tables yet: lay the schema that ships with GalneZo.Common.
    foreach (var error in DataStore.RunSqlScript(Path.Combine(AppContext.BaseDirectory, "Schema.sql")))
    {
        Console.Error.WriteLine(error);
    }
}

var app = builder.Build();

app.UseStaticFiles();
app.MapWhen(context => context.Request.Path.StartsWithSegments("/cassette.axd"), branch => branch.UseCassette());
app.Map("/Image", branch => branch.UseImage());
app.Map("/Thumbnail", branch => branch.UseThumbnail());
app.Map("/FileUpload", branch => branch.UseFileUpload());
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapHealthChecks("/health", new HealthCheckOptions { ResponseWriter = HealthCheckResponseWriter.WriteResponse });
app.MapRazorPages();
app.MapGet("/", () => Results.Redirect("/Gallery"));

app.Run();

public partial class Program
{
}
