// Stand-in for the programs that the Acquisition Agent's bridges reach over HTTP, each on its own loopback port
// with its own state in memory, every image generated when it is taken:
//   4433  the DTX Studio Bridge, with a DEXIS sensor and a DEXIS camera. An acquire makes the device arm, get
//         exposed and deliver a new image through the long poll. A device type (IOSENSOR or IOCAMERA) typed on the
//         input takes an image outside any acquisition, which the bridge keeps pending for the next client, who
//         reserves the device with it. FINISH and a device type: its next acquisition ends with acquireFinished
//         carrying the image, in place of imageReady.
//   4435  the DTX Studio "OPP" Web API: the patients sent to it, and a new image for the patient after an acquire.
//   --shadewave-port (default 4436)  the Shadewave service: a session whose page, once opened, gets a shade photo.
//   --update-port (default 4437)  the agent's update server: the files of the folder --update-folder (Version.txt,
//         the installer).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

// Runs one ASP.NET Core app that listens on four loopback ports. RequireHost sends each request to
// the bridge, the OPP API, Shadewave or a file download from the update folder, according to the
// port in its Host header. A background task reads console lines and passes them to the bridge: a
// FINISH line flags a device, and any other line adds a pending image. When input ends, the task
// stops reading but the app keeps running. Both DTX services derive from DtxService, which handles
// the connect route and token checks, stores each image Pictures.Make generates under the next
// number, and leaves each operation to the subclass's Handle.
var builder = WebApplication.CreateBuilder(args);
var shadewavePort = builder.Configuration.GetValue("shadewave-port", 4436);
var updatePort = builder.Configuration.GetValue("update-port", 4437);
var updateFolder = Path.GetFullPath(builder.Configuration.GetValue("update-folder", "."));
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var port in new[] { 4433, 4435, shadewavePort, updatePort })
    {
        kestrel.Listen(IPAddress.Loopback, port);
    }
});
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var bridge = new DtxBridge();
bridge.Map(app.MapGroup("/").RequireHost("*:4433"));
new OppWebApi().Map(app.MapGroup("/").RequireHost("*:4435"));
new Shadewave().Map(app.MapGroup("/").RequireHost("*:" + shadewavePort));
app.MapGroup("/").RequireHost("*:" + updatePort).MapGet("/{file}", (string file) =>
    File.Exists(Path.Combine(updateFolder, file)) ? Results.File(Path.Combine(updateFolder, file), "application/octet-stream") : Results.NotFound());
_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line.StartsWith("FINISH ", StringComparison.Ordinal))
        {
            bridge.FinishWithImages(line.Substring(7).Trim());
            continue;
        }

        bridge.TakePendingImage(line.Trim());
    }
});
app.Run();

// What both DTX Studio services share: a challenge whose answer, md5(key + challenge) in hex, is the bearer token of
// every later call; every request a PUT of {header, message{contract, operation, ...}} to the message URL, answered in
// the same envelope with a returnCode; and the images they took, downloaded with the token.
abstract class DtxService
{
    private readonly string _key;
    private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
    private readonly ConcurrentDictionary<string, byte[]> _images = new ConcurrentDictionary<string, byte[]>();
    private int _lastImage;

    protected DtxService(string key, string url)
    {
        _key = key;
        Url = url;
    }

    protected string Url { get; }

    public void Map(IEndpointRouteBuilder routes)
    {
        routes.MapPut("/connect", (HttpRequest request, JsonElement body) => Connect(request, body.GetProperty("message")));
        routes.MapPut("/message", (HttpRequest request, JsonElement body) => IsAuthorized(request) ? Handle(request, body.GetProperty("message")) : Results.Unauthorized());
        routes.MapGet("/images/{id}", (HttpRequest request, string id) =>
            !IsAuthorized(request) ? Results.Unauthorized() : _images.TryGetValue(id, out var png) ? Results.File(png, "image/png") : Results.NotFound());
        MapMore(routes);
    }

    protected virtual void MapMore(IEndpointRouteBuilder routes)
    {
    }

    protected abstract IResult Handle(HttpRequest request, JsonElement message);

    // Keeps a new generated image; its URL is Url/images/<id>.
    protected string Take(bool colour)
    {
        var id = Interlocked.Increment(ref _lastImage).ToString(CultureInfo.InvariantCulture);
        _images[id] = Pictures.Make(640, 480, colour);
        return id;
    }

    protected static string Token(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : null;
    }

    protected bool IsAuthorized(HttpRequest request)
    {
        return Token(request) is string token && _tokens.ContainsKey(token);
    }

    protected static string Operation(JsonElement message)
    {
        return message.GetProperty("operation").GetString();
    }

    protected static IResult Answer(JsonElement message, int returnCode = 0, string returnMessage = "OK", Dictionary<string, object> fields = null)
    {
        fields ??= new Dictionary<string, object>();
        fields["contract"] = message.GetProperty("contract").GetString();
        fields["operation"] = Operation(message).Replace(".request", ".response");
        fields["returnCode"] = returnCode;
        fields["returnMessage"] = returnMessage;
        return Results.Json(new { header = new { version = 1 }, message = fields });
    }

    private IResult Connect(HttpRequest request, JsonElement message)
    {
        if (Operation(message) == "challenge.request")
        {
            var challenge = Guid.NewGuid().ToString("N");
            _tokens[Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(_key + challenge)))] = true;
            return Answer(message, fields: new Dictionary<string, object> { ["challenge"] = challenge });
        }

        return IsAuthorized(request) ? Answer(message, fields: new Dictionary<string, object> { ["messageURL"] = Url + "/message" }) : Results.Unauthorized();
    }
}

// The DTX Studio Bridge with one DEXIS intraoral sensor and one DEXIS intraoral camera, each reserved by one client at a time.
sealed class DtxBridge : DtxService
{
    private readonly Device[] _devices =
    {
        new Device("sensor-1", "IOSENSOR", "DEXIS Platinum", "DXP-20931", 0.039),
        new Device("camera-1", "IOCAMERA", "DEXIS DexCAM 4", "DC4-11872", 0.05)
    };

    public DtxBridge() : base("<DTX_BRIDGE_SECRET_KEY>", "http://localhost:4433")
    {
    }

    public void TakePendingImage(string deviceType)
    {
        var device = _devices.FirstOrDefault(d => d.Type == deviceType);
        if (device == null)
        {
            Console.WriteLine("DTX Studio Bridge: no device of type " + deviceType);
            return;
        }

        lock (device)
        {
            device.Pending.Add(new { image = Image2D(device) });
        }

        Console.WriteLine($"DTX Studio Bridge: the {device.Model} took an image, kept pending");
    }

    public void FinishWithImages(string deviceType)
    {
        var device = _devices.First(d => d.Type == deviceType);
        device.FinishWithImages = true;
        Console.WriteLine($"DTX Studio Bridge: the next acquisition of the {device.Model} ends with its images");
    }

    protected override void MapMore(IEndpointRouteBuilder routes)
    {
        routes.MapGet("/devices/{id}/poll", async (HttpRequest request, string id, CancellationToken aborted) =>
        {
            var device = _devices.FirstOrDefault(d => d.Id == id);
            if (!IsAuthorized(request) || device == null)
            {
                return Results.NotFound();
            }

            try
            {
                return Results.Json(await device.Notifications.Reader.ReadAsync(aborted));
            }
            catch (OperationCanceledException)
            {
                return Results.Empty;
            }
        });
    }

    protected override IResult Handle(HttpRequest request, JsonElement message)
    {
        if (Operation(message) == "deviceList.request")
        {
            var devices = _devices.Select(d => new { deviceType = d.Type, id = d.Id, manufacturerName = "DEXIS", modelName = d.Model, serialNumber = d.Serial });
            return Answer(message, fields: new Dictionary<string, object> { ["devices"] = devices });
        }

        var device = _devices.FirstOrDefault(d => message.TryGetProperty("deviceId", out var id) && d.Id == id.GetString());
        if (device == null)
        {
            return Answer(message, 1, "Unknown device");
        }

        var client = Token(request);
        var poll = new Dictionary<string, object> { ["pollURL"] = $"{Url}/devices/{device.Id}/poll" };
        lock (device)
        {
            switch (Operation(message))
            {
                case "reserve.request":
                    if (device.ReservedBy != null && device.ReservedBy != client)
                    {
                        return Answer(message, 2, "Reserved by another client", poll);
                    }

                    if (device.Pending.Count > 0)
                    {
                        device.ReservedBy = client;
                        return Answer(message, 3, "Pending images", poll);
                    }

                    device.ReservedBy = client;
                    device.Notifications = Channel.CreateUnbounded<object>();
                    Console.WriteLine($"DTX Studio Bridge: the {device.Model} reserved");
                    return Answer(message, fields: poll);
                case "pendingImages.request":
                    var pending = device.Pending.ToArray();
                    device.Pending.Clear();
                    Console.WriteLine($"DTX Studio Bridge: {pending.Length} pending image(s) of the {device.Model} collected");
                    return Answer(message, fields: new Dictionary<string, object> { ["images"] = pending });
                case "acquire.request":
                    if (device.ReservedBy != client)
                    {
                        return Answer(message, 2, "Not reserved");
                    }

                    device.Acquisition = new CancellationTokenSource();
                    _ = Expose(device, message.GetProperty("contract").GetString(), device.Notifications.Writer, device.Acquisition.Token);
                    return Answer(message);
                case "release.request":
                    device.ReservedBy = null;
                    device.Acquisition?.Cancel();
                    Console.WriteLine($"DTX Studio Bridge: the {device.Model} released");
                    return Answer(message);
            }
        }

        return Results.BadRequest();
    }

    // The device arms, is exposed and delivers its image, half a second apart, unless it is released first.
    private async Task Expose(Device device, string contract, ChannelWriter<object> notifications, CancellationToken released)
    {
        try
        {
            foreach (var state in new[] { "armed", "exposed", "imageReady" })
            {
                await Task.Delay(500, released);
                var image = state == "imageReady" ? Image2D(device) : null;
                if (image != null && device.FinishWithImages)
                {
                    device.FinishWithImages = false;
                    notifications.TryWrite(new { header = new { version = 1 }, message = new { contract, operation = "acquireFinished.notification", returnCode = 0, images = new[] { image } } });
                    break;
                }

                notifications.TryWrite(new { header = new { version = 1 }, message = new { contract, operation = state + ".notification", returnCode = 0, image } });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private object Image2D(Device device)
    {
        var id = Take(device.Type == "IOCAMERA");
        return new { id, deviceId = device.Id, size = new { width = 640, height = 480 }, imagerPixelSpacing = new { row = device.Spacing, column = device.Spacing }, URL = Url + "/images/" + id };
    }

    private sealed record Device(string Id, string Type, string Model, string Serial, double Spacing)
    {
        public string ReservedBy { get; set; }
        public List<object> Pending { get; } = new List<object>();
        public Channel<object> Notifications { get; set; } = Channel.CreateUnbounded<object>();
        public CancellationTokenSource Acquisition { get; set; }
        public bool FinishWithImages { get; set; }
    }
}

// The DTX Studio "OPP" Web API: the patients sent to it, each with the 2-D images taken for them; an acquire takes a new
// one half a second later. This DTX Studio has taken no CT scans or surfaces.
sealed class OppWebApi : DtxService
{
    private readonly ConcurrentDictionary<string, List<PatientImage>> _patients = new ConcurrentDictionary<string, List<PatientImage>>();

    public OppWebApi() : base("<DTX_STUDIO_CLIENT_KEY>", "http://localhost:4435")
    {
    }

    protected override IResult Handle(HttpRequest request, JsonElement message)
    {
        var patientId = message.GetProperty("patientId").GetString();
        if (Operation(message) == "updatePatient.request")
        {
            _patients.TryAdd(patientId, new List<PatientImage>());
            var patient = message.GetProperty("patient");
            if (!message.GetProperty("silent").GetBoolean())
            {
                Console.WriteLine($"DTX Studio shows patient {patientId}: {patient.GetProperty("lastName")}, {patient.GetProperty("firstName")}");
            }

            return Answer(message);
        }

        if (patientId == null || !_patients.TryGetValue(patientId, out var images))
        {
            return Answer(message, 1, "Unknown patient");
        }

        lock (images)
        {
            switch (Operation(message))
            {
                case "images.request":
                    return Answer(message, fields: new Dictionary<string, object> { ["images"] = images.ToArray() });
                case "ctData.request":
                case "threeDeeSurfaces.request":
                    return Answer(message, fields: new Dictionary<string, object> { ["scans"] = Array.Empty<object>() });
                case "acquire.request":
                    Console.WriteLine("DTX Studio acquires for patient " + patientId);
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        var id = Take(false);
                        lock (images)
                        {
                            images.Add(new PatientImage(id, Url + "/images/" + id, new[] { 11 + images.Count % 8 }));
                        }
                    });
                    return Answer(message);
                case "viewData.request":
                    var imageId = message.GetProperty("imageId").GetString();
                    if (images.All(image => image.id != imageId))
                    {
                        return Answer(message, 1, "Unknown image");
                    }

                    Console.WriteLine($"DTX Studio shows image {imageId} of patient {patientId}");
                    return Answer(message);
            }
        }

        return Results.BadRequest();
    }

    private sealed record PatientImage(string id, string URL, int[] toothNumbers);
}

// The Shadewave service: a session for a patient, whose page, once opened, takes a shade photo half a second later as
// a case of its own. Until then the session's images answer ErrorCode "1".
sealed class Shadewave
{
    private readonly ConcurrentDictionary<string, List<object>> _sessions = new ConcurrentDictionary<string, List<object>>();
    private readonly ConcurrentDictionary<string, byte[]> _cases = new ConcurrentDictionary<string, byte[]>();

    public void Map(IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/session", (HttpRequest request, JsonElement body) =>
        {
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = new List<object>();
            Console.WriteLine($"Shadewave: session for patient {body.GetProperty("PatientId")}");
            return Results.Json(new { ErrorCode = "0", Data = new { Url = $"{BaseUrl(request)}/session/{token}", Token = token } });
        });
        routes.MapGet("/session/{token}", (HttpRequest request, string token) =>
        {
            if (!_sessions.TryGetValue(token, out var photos))
            {
                return Results.NotFound();
            }

            var baseUrl = BaseUrl(request);
            Task.Delay(500).ContinueWith(_ =>
            {
                var id = Guid.NewGuid().ToString("N");
                _cases[id] = Pictures.Make(640, 480, true);
                lock (photos)
                {
                    photos.Add(new { Url = $"{baseUrl}/images/{id}", CaseUrl = $"{baseUrl}/case/{id}" });
                }
            });
            return Results.Content("<html><body><h1>Shadewave</h1><p>Take a shade photo.</p></body></html>", "text/html");
        });
        routes.MapGet("/api/session/{token}/images", (string token) =>
        {
            if (!_sessions.TryGetValue(token, out var photos))
            {
                return Results.NotFound();
            }

            lock (photos)
            {
                return photos.Count == 0 ? Results.Json(new { ErrorCode = "1" }) : Results.Json(new { ErrorCode = "0", Data = new { ImageList = photos.ToArray() } });
            }
        });
        routes.MapGet("/images/{id}", (string id) => _cases.TryGetValue(id, out var photo) ? Results.File(photo, "image/png") : Results.NotFound());
        routes.MapGet("/case/{id}", (string id) =>
            _cases.ContainsKey(id) ? Results.Content($"<html><body><h1>Shadewave case {id}</h1><img src=\"/images/{id}\"></body></html>", "text/html") : Results.NotFound());
    }

    private static string BaseUrl(HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}";
    }
}

// Generated pictures of a row of teeth, a random number of them at a random place: bright on dark like an X-ray, or
// in colour like a photo.
static class Pictures
{
    public static byte[] Make(int width, int height, bool colour)
    {
        var toothWidth = width / (double)Random.Shared.Next(2, 5);
        var shift = Random.Shared.Next(width / 4);
        using (var image = new Image<Rgb24>(width, height))
        using (var stream = new MemoryStream())
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var u = (x + shift) % toothWidth / toothWidth - 0.5;
                    var v = (y - height / 2.0) / (height * 0.4);
                    var tooth = u * u / 0.16 + v * v < 1;
                    var shade = (byte)(50 * y / height);
                    image[x, y] = tooth ? new Rgb24(225, 220, 200) : colour ? new Rgb24((byte)(160 + shade), 80, 90) : new Rgb24((byte)(30 + shade), (byte)(30 + shade), (byte)(30 + shade));
                }
            }

            image.SaveAsPng(stream, new PngEncoder { ColorType = colour ? PngColorType.Rgb : PngColorType.Grayscale });
            return stream.ToArray();
        }
    }
}
