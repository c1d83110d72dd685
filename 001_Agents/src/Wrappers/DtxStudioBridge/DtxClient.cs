/*
 * Reserves one sensor through a local HTTP bridge service on localhost port 4433, arms it and
 * hands each acquired image to a caller-supplied callback. Connect must run first: it answers a
 * challenge with a derived bearer token and learns the message endpoint that Reserve, Acquire and
 * Release send JSON PUT requests to. Reserve chooses the device and stores it together with the
 * poll URL. Acquire then long-polls that URL for notifications, downloading each announced image
 * and rotating it 270 degrees. The reservation flag is shared state: Reserve sets it, Release
 * clears it, and the poll loop keeps running only while it is set.
 */
using Agent.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Acquisition_Agent.Wrappers.DtxStudioBridge.DtxContracts;

namespace Acquisition_Agent.Wrappers.DtxStudioBridge
{
    public class DtxClient
    {
        /// <summary>
        /// Only the connect handshake uses this base address; every later request goes to a URL
        /// returned by the service.
        /// </summary>
        private const string Url = "http://localhost:4433";

        /// <summary>
        /// Stays null until the first connect response is processed; Put adds the bearer header
        /// only when this is non-empty, so the first handshake request goes out without one.
        /// </summary>
        private string _authorizationToken;
        private string _messageEndPoint;
        /// <summary>
        /// Set at the end of Reserve; Acquire and Release read its id and type, so they must follow
        /// a successful Reserve.
        /// </summary>
        private Device _device;
        private string _pollUrl;
        /// <summary>
        /// Set when the reserve return code is 0 or 3 and cleared by Release; the poll loop exits
        /// once this turns false.
        /// </summary>
        private bool _isReserved;

        /// <summary>
        /// Probes by opening a TCP connection; any exception during connect yields false, and the
        /// using declaration closes the socket on both paths.
        /// </summary>
        public static bool IsServiceAvailable()
        {
            using var tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect("localhost", 4433);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two ordered requests to the same URL: the first returns a challenge that becomes the
        /// token, and the second carries that token and returns the message endpoint. Any failure
        /// is rethrown with the original exception as the inner one.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                string responseContent;
                responseContent = await Put($"{Url}/connect", GetChallengeRequest());
                var challengeResponse = MessageBroker.Deserialize<ChallengeResponse>(responseContent);
                _authorizationToken = ComputeToken(challengeResponse.message.challenge);

                responseContent = await Put($"{Url}/connect", GetConnectRequest());
                var connectResponse = MessageBroker.Deserialize<ConnectResponse>(responseContent);
                _messageEndPoint = connectResponse.message.messageURL;
            }
            catch (Exception e)
            {
                throw new Exception("Could not connect to the DTX Studio Bridge service. Error: " + e.Message, e);
            }
        }

        public async Task Reserve(string deviceType, bool isSingleAcquisition, Action<Device, Image2D, Image> onImageReceived)
        {
            string responseContent;
            try
            {
                // Put throws on a non-success status, which is what triggers the fallback to the
                // version 1 device list.
                responseContent = await Put(_messageEndPoint, GetDeviceListRequest(version: 2));
            }
            catch (Exception)
            {
                responseContent = await Put(_messageEndPoint, GetDeviceListRequest(version: 1));
            }
            var deviceManagerResponse = MessageBroker.Deserialize<DeviceListResponse>(responseContent);
            // Example: with devices typed "A" and "", a request for "A" picks the first; a request
            // for "B" matches nothing and falls back to the untyped device.
            var devices = deviceManagerResponse.message.devices.Where(d => d.deviceType == deviceType).ToArray();
            if (devices.Length == 0)
            {
                // Assume the device type doesn't exist yet because it hasn't been used, use empty device
                devices = deviceManagerResponse.message.devices.Where(d => string.IsNullOrEmpty(d.deviceType)).ToArray();
            }
            if (devices.Length == 0)
            {
                throw new Exception($"No sensors are connected.");
            }
            if (devices.Length > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }

            var device = devices.First();

            // Allows one release-and-retry when the device is already reserved; a second code 2
            // throws instead of looping forever.
            var callbackRelease = false;
            ReserveResponse reserveResponse;
            // Return codes: 0 reserves, 1 throws, 2 releases and retries, 3 reserves and first
            // delivers images still pending on the device. Any other code leaves the loop without
            // setting the flag, yet the device is still stored.
            while (true)
            {
                responseContent = await Put(_messageEndPoint, GetReserveRequest(device.id, device.deviceType));
                reserveResponse = MessageBroker.Deserialize<ReserveResponse>(responseContent);
                if (reserveResponse.message.returnCode == 0)
                {
                    _isReserved = true;
                }

                if (reserveResponse.message.returnCode == 1)
                {
                    throw new Exception("Unable to reserve device. Unknown device.");
                }

                if (reserveResponse.message.returnCode == 2)
                {
                    if (callbackRelease)
                    {
                        throw new Exception("Unable to reserve device after release request. Device is still reserved. Please try again.");
                    }

                    responseContent = await Put(_messageEndPoint, GetReleaseRequest(device.id, device.deviceType));
                    var releaseResponse = MessageBroker.Deserialize<Response>(responseContent);
                    if (releaseResponse.message.returnCode == 1)
                    {
                        throw new Exception("Unable to release device. Unknown device.");
                    }

                    callbackRelease = true;
                    continue;
                }

                if (reserveResponse.message.returnCode == 3)
                {
                    _isReserved = true;
                    responseContent = await Put(_messageEndPoint, GetPendingImagesRequest(device.id, device.deviceType));
                    var pendingResponse = MessageBroker.Deserialize<PendingImagesResponse>(responseContent);
                    if (pendingResponse.message.returnCode != 0)
                    {
                        throw new Exception("Unable to retrieve pending images. Unknown device.");
                    }

                    // Single-acquisition mode fetches and delivers only the first pending image.
                    if (isSingleAcquisition)
                    {
                        var image = await GetImage(pendingResponse.message.images[0].image.URL);
                        // Every delivery path in this class applies the same 270-degree rotation
                        // before invoking the callback.
                        image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                        onImageReceived(device, pendingResponse.message.images[0].image, image);
                    }
                    else
                    {
                        foreach (var pendingImage in pendingResponse.message.images)
                        {
                            var image = await GetImage(pendingImage.image.URL);
                            image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                            onImageReceived(device, pendingImage.image, image);
                        }
                    }
                }

                break;
            }

            _device = device;
            // Taken from the last reserve response, the one that ended the loop.
            _pollUrl = reserveResponse.message.pollURL;
        }

        public async Task Acquire(bool isSingleAcquisition, CancellationToken cancellationToken, Action<string> onStateChanged, Action<Device, Image2D, Image> onImageReceived)
        {
            // The poll is started before the arm request, so it is already listening when
            // notifications arrive.
            var longPollTask = StartLongPoll(isSingleAcquisition, cancellationToken, onStateChanged, onImageReceived);

            var responseContent = await Put(_messageEndPoint, GetAcquireRequest(_device.id, _device.deviceType));
            var response = MessageBroker.Deserialize<Response>(responseContent);
            if (response.message.returnCode != 0)
            {
                throw new Exception("Unable to arm device. Unknown device or arm failed.");
            }
            
            // Blocks the calling thread until polling ends. Cancelling the token makes Wait throw
            // OperationCanceledException, and a faulted poll task surfaces as AggregateException.
            longPollTask.Wait(cancellationToken);
        }

        public async Task Release()
        {
            if (!_isReserved)
            {
                return;
            }

            // Cleared before the request, so a running poll loop stops at its next check and a
            // repeated Release returns at once. Only return code 1 is treated as an error.
            _isReserved = false;
            var responseContent = await Put(_messageEndPoint, GetReleaseRequest(_device.id, _device.deviceType));
            var response = MessageBroker.Deserialize<Response>(responseContent);
            if (response.message.returnCode == 1)
            {
                throw new Exception("Unable to release the device: Unknown device.");
            }
        }

        /// <summary>
        /// Each call builds its own HttpClient; the request is serialized to UTF-8 JSON, and
        /// EnsureSuccessStatusCode turns any non-success status into HttpRequestException.
        /// </summary>
        private async Task<string> Put(string endPoint, Request request)
        {
            using var httpClient = new HttpClient();
            if (!string.IsNullOrEmpty(_authorizationToken))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authorizationToken);
            }

            using var content = new StringContent(MessageBroker.Serialize(request), Encoding.UTF8, "application/json");
            using var response = await httpClient.PutAsync(endPoint, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        private static string ComputeToken(string challenge)
        {
            // Secret key
            var key = "<DTX_BRIDGE_SECRET_KEY>";
            // The key is prefixed to the challenge, and the MD5 digest is taken over the ASCII
            // bytes of the combined string.
            var ss = key + challenge;
            byte[] hash;
            using (var md5Hash = MD5.Create())
            {
                hash = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(ss));
            }

            // Convert to hex string
            var sb = new StringBuilder();
            foreach (var t in hash)
            {
                // Each byte becomes two lowercase hex digits, giving a 32-character token; for
                // example, bytes 0x0A, 0xFF become "0aff".
                sb.Append(t.ToString("x2"));
            }

            return sb.ToString();
        }

        private async Task StartLongPoll(bool isSingleAcquisition, CancellationToken cancellationToken, Action<string> onStateChanged, Action<Device, Image2D, Image> onImageReceived)
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authorizationToken);
            // Each GET waits up to 30 seconds for a notification; HttpClient reports that timeout
            // as TaskCanceledException, which the catch below swallows so the poll is simply
            // repeated.
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            while (_isReserved && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var responseMessage = await httpClient.GetAsync(_pollUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    responseMessage.EnsureSuccessStatusCode();
                    var responseBody = await responseMessage.Content.ReadAsStringAsync();
                    var response = MessageBroker.Deserialize<NotificationResponse>(responseBody);
                    // Every notification's operation name is reported, including ones that need no
                    // image handling.
                    onStateChanged(response.message.operation);

                    if (response.message.operation == "imageReady.notification")
                    {
                        var image = await GetImage(response.message.image.URL);
                        image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                        onImageReceived(_device, response.message.image, image);
                        if (isSingleAcquisition)
                        {
                            break;
                        }
                    }
                    else if (response.message.operation == "acquireFinished.notification")
                    {
                        // A finished acquisition lists all of its images; single mode delivers the
                        // first, and the outer break ends polling either way.
                        foreach (var image2d in response.message.images)
                        {
                            var image = await GetImage(image2d.URL);
                            image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                            onImageReceived(_device, image2d, image);
                            if (isSingleAcquisition)
                            {
                                break;
                            }
                        }
                        break;
                    }
                }
                catch (TimeoutException)
                {
                    // Indefinitely retry on timeout
                }
                catch (TaskCanceledException)
                {
                    // Indefinitely retry on timeout
                }
            }

            // The device is released only on cancellation; a normal finish leaves it reserved
            // until the caller calls Release.
            if (cancellationToken.IsCancellationRequested)
            {
                await Release();
            }
        }

        private async Task<Image> GetImage(string url)
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authorizationToken);
            using var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            // The whole body is buffered before ImageSharp detects the format and decodes it; the
            // caller owns the returned Image and must dispose it.
            var bytes = await response.Content.ReadAsByteArrayAsync();
            using var ms = new System.IO.MemoryStream(bytes);
            var image = Image.Load(ms);
            return image;
        }

        public static double GetPixelSize(Image2D image)
        {
            // The row spacing is scaled by 1000 and then snapped to one of two fixed values based
            // on image size.
            var pixelSize = image.imagerPixelSpacing.row * 1000;
            var isLowDpi = image.size.width < 1000 && image.size.height < 1000 && pixelSize < 39;
            // Example: 800×600 at spacing 0.02 gives 20, which becomes 39; 1500×1200 at 0.025
            // gives 25, which becomes 19.5. A dimension of exactly 1000 matches neither rule, so
            // the computed value is kept.
            var isHighDpi = image.size.width > 1000 && image.size.height > 1000 && pixelSize > 19.5;
            if (isLowDpi)
            {
                // Low dpi sensors don't report a correct value due to firmware downscaling the image after sampling.
                pixelSize = 39;
            }
            else if (isHighDpi)
            {
                pixelSize = 19.5;
            }

            return pixelSize;
        }
    }
}
