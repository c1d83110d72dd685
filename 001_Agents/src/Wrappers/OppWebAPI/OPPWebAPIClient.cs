/*
 * Client for a local HTTP JSON service: each call PUTs a serialized request and gets back a
 * message with a return code, and any nonzero code becomes an exception. Connect must succeed
 * first: it sends a challenge request, derives a bearer token from the returned challenge, then
 * sends a connect request whose reply gives the MessageUrl that later requests go to. The token
 * and URL are stored on the instance and attached through the shared HttpClient's default headers,
 * so every call after Connect carries the same token. GetImage is the only GET and decodes the
 * returned bytes with ImageSharp.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Image = SixLabors.ImageSharp.Image;

namespace Acquisition_Agent.Wrappers.OppWebAPI
{
    public class OPPWebAPIClient : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Status of the most recent PUT, recorded before the success check so it can still be read
        /// after a failed request throws.
        /// </summary>
        public HttpStatusCode LastHttpStatusCode { get; private set; }

        /// <summary>
        /// Set only after both handshake steps succeed; it stops Connect from running the handshake
        /// a second time.
        /// </summary>
        private bool Connected { get; set; }

        private string Endpoint { get; }

        private string AuthorizationToken { get; set; }

        private string MessageUrl { get; set; }

        public OPPWebAPIClient()
        {
            Endpoint = "http://localhost:4435";
        }

        public async Task Connect()
        {
            if (Connected)
            {
                return;
            }

            try
            {
                var json = await Put(Endpoint + "/connect",
                                             OPPWebAPIContracts.GetChallengeRequest(),
                                             CancellationToken.None).ConfigureAwait(false);
                var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.ChallengeResponse>(json);
                CheckResponseMessage(response.message);

                // The token must be set before the second PUT, because Put adds the Authorization
                // header only once a token exists.
                AuthorizationToken = ComputeToken(response.message.challenge);

                json = await Put(Endpoint + "/connect", OPPWebAPIContracts.GetConnectRequest(), CancellationToken.None);
                var connectResponse = JsonConvert.DeserializeObject<OPPWebAPIContracts.ConnectResponse>(json);
                CheckResponseMessage(connectResponse.message);

                // The request, view, update and acquire calls all send to this URL, so each needs
                // a completed Connect.
                MessageUrl = connectResponse.message.messageURL;
                Connected = true;
            }
            catch (HttpRequestException ex)
            {
                // Only transport failures are wrapped here; a nonzero return code or unreadable
                // JSON propagates as it was thrown.
                throw new Exception("Could not connect to the DTX Studio service. Error: " + ex.Message, ex);
            }
        }

        public void Disconnect()
        {
            // Clears local state only; no request is sent, and the next Connect repeats the whole
            // handshake.
            AuthorizationToken = string.Empty;
            MessageUrl = string.Empty;
            Connected = false;
        }

        public async Task<OPPWebAPIContracts.ImageResponseMessage> RequestImages(string patientGuid, CancellationToken cancellationToken)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetImagesRequest(patientGuid), cancellationToken);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.ImageResponse>(json);
            CheckResponseMessage(response.message);

            return response.message;
        }

        public async Task<OPPWebAPIContracts.CTDataResponseMessage> RequestCTData(string patientGuid, CancellationToken cancellationToken)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetCTDataRequest(patientGuid), cancellationToken);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.CTDataResponse>(json);
            CheckResponseMessage(response.message);

            return response.message;
        }

        public async Task<OPPWebAPIContracts.ThreeDeeSurfacesResponseMessage> RequestThreeDeeSurfaces(string patientGuid, CancellationToken cancellationToken)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetThreeDeeSurfacesRequest(patientGuid), cancellationToken);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.ThreeDeeSurfaceResponse>(json);
            CheckResponseMessage(response.message);

            return response.message;
        }


        public async Task<Image> GetImage(string url, CancellationToken cancellationToken)
        {
            // Sets the header here because this GET does not go through Put.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthorizationToken);

            using (var response = await _httpClient.GetAsync(url, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                byte[] data = await response.Content.ReadAsByteArrayAsync();

                // The returned Image is disposable and belongs to the caller.
                var image = Image.Load(data);

                return image;
            }
        }

        public async Task ViewImage(string patientGuid, string imageGuid)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetViewDataRequest(patientGuid, imageGuid), CancellationToken.None).ConfigureAwait(false);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(json);
            CheckResponseMessage(response.message);
        }

        public async Task UpdatePatient(OPPWebAPIContracts.DTXPatient patient, bool silent)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetUpdatePatientRequest(patient, silent), CancellationToken.None).ConfigureAwait(false);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(json);
            CheckResponseMessage(response.message);
        }

        public async Task Acquire(string guid)
        {
            var json = await Put(MessageUrl, OPPWebAPIContracts.GetAcquireRequest(guid), CancellationToken.None).ConfigureAwait(false);
            var response = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(json);
            CheckResponseMessage(response.message);
        }

        private async Task<string> Put(string endPoint, OPPWebAPIContracts.Request request, CancellationToken cancellationToken)
        {
            var requestJson = JsonConvert.SerializeObject(request);

            // Skipped during the challenge step, when no token exists yet.
            if (!string.IsNullOrEmpty(AuthorizationToken))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthorizationToken);
            }

            using (var content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PutAsync(endPoint, content, cancellationToken).ConfigureAwait(false))
            {
                LastHttpStatusCode = response.StatusCode;
                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return result;
            }
        }

        private void CheckResponseMessage(OPPWebAPIContracts.ResponseMessage responseMessage)
        {
            var message =
                $"{responseMessage.contract} operation {responseMessage.operation} returned {responseMessage.returnCode}:{responseMessage.returnMessage}";

            // For example, contract C, operation O, returnCode 5 and returnMessage X throw "C
            // operation O returned 5:X", while returnCode 0 passes.
            if (responseMessage.returnCode != 0)
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// The token is the lowercase hex MD5 of a fixed key with the challenge appended, encoded
        /// as ASCII; the 16-byte hash becomes a 32-character string, two hex digits per byte.
        /// </summary>
        private static string ComputeToken(string challenge)
        {
            const string digitalToothString = "<DTX_STUDIO_CLIENT_KEY>";
            var tokenText = digitalToothString + challenge;
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.ASCII.GetBytes(tokenText));
            }

            var result = new StringBuilder();
            foreach (var b in hash)
            {
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }


        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
