/*
 * Talks to the Shadewave service over HTTP for one patient. CreateSession posts the patient's id
 * and names as JSON and returns the session data with its token. GetImages is then called with
 * that token until the reply holds the images. Both calls block on the async HttpClient methods
 * through .Result, throw when the status code is not a success, and share one static HttpClient.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Acquisition_Agent.Wrappers.Shadewave
{
    /// <summary>
    /// Calls the Shadewave web service at the ShadewaveURL setting: a session for a patient, whose
    /// images are then polled until the user has taken them.
    /// </summary>
    public static class ShadewaveWrapper
    {
        /// <summary>
        /// Milliseconds, as WaitOne takes them: a reply meaning no images yet holds the caller for
        /// up to one second.
        /// </summary>
        private const int PollInterval = 1000;

        /// <summary>
        /// One client instance for all calls, so repeated polls reuse it instead of creating a new
        /// one each time.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public static ShadewaveContracts.CreateSessionResponse CreateSession(string preferredPatientId, string firstName, string lastName, CancellationToken cancellationToken)
        {
            var request = new ShadewaveContracts.CreateSessionRequest
            {
                PatientId = preferredPatientId,
                FirstName = firstName,
                LastName = lastName
            };

            using (var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
            using (var response = HttpClient.PostAsync(AgentSettings.ShadewaveURL + "/api/session", content, cancellationToken).Result)
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<ShadewaveContracts.CreateSessionResponse>(response.Content.ReadAsStringAsync(cancellationToken).Result);
            }
        }

        /// <summary>
        /// Asks for the images of the session; ErrorCode "1" means none yet, after a pause so that callers can poll.
        /// </summary>
        public static ShadewaveContracts.GetImagesResponse GetImages(string token, CancellationToken cancellationToken)
        {
            // The token is percent-escaped so that characters such as '/' cannot split the path;
            // for example, a/b becomes a%2Fb.
            var url = AgentSettings.ShadewaveURL + "/api/session/" + Uri.EscapeDataString(token) + "/images";
            using (var response = HttpClient.GetAsync(url, cancellationToken).Result)
            {
                response.EnsureSuccessStatusCode();
                var imagesResponse = JsonConvert.DeserializeObject<ShadewaveContracts.GetImagesResponse>(response.Content.ReadAsStringAsync(cancellationToken).Result);
                if (imagesResponse.ErrorCode == "1")
                {
                    // Waits on the token's handle, so a cancellation ends the pause at once
                    // instead of after the full interval; the reply is returned either way.
                    cancellationToken.WaitHandle.WaitOne(PollInterval);
                }

                return imagesResponse;
            }
        }
    }

    public static class ShadewaveContracts
    {
        public class CreateSessionRequest
        {
            public string PatientId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
        }

        public class SessionData
        {
            public string Url { get; set; }
            public string Token { get; set; }
        }

        public class CreateSessionResponse
        {
            public string ErrorCode { get; set; }
            public SessionData Data { get; set; }
        }

        public class ShadewaveImage
        {
            public string Url { get; set; }
            public string CaseUrl { get; set; }
        }

        public class ImageListData
        {
            public ShadewaveImage[] ImageList { get; set; }
        }

        public class GetImagesResponse
        {
            public string ErrorCode { get; set; }
            public ImageListData Data { get; set; }
        }
    }
}
