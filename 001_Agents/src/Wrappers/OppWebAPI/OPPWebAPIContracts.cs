/*
 * Builds the request objects sent to the OPP Web API and defines the shapes its replies are read
 * into. Every public factory goes through GetRequest, which sets header version 1 and the
 * message's contract and operation names, plus patientId when one is given. A few factories then
 * fill the extra fields imageId, patient and silent, which stay null otherwise. Replies share a
 * Header and a ResponseMessage carrying returnCode and returnMessage. Each reply kind swaps in a
 * message subclass that adds its payload, such as the challenge string, a messageURL, or lists of
 * images and scans.
 */
using System.Collections.Generic;

namespace Acquisition_Agent.Wrappers.OppWebAPI
{
    /// <summary>
    /// Requests and responses of the DTX Studio OPP Web API, in the envelope the DTX Studio Bridge uses.
    /// </summary>
    public static class OPPWebAPIContracts
    {
        /// <summary>
        /// Uses the connect contract with no patient, so patientId stays null; the challenge and
        /// connect requests differ only in their operation name.
        /// </summary>
        public static Request GetChallengeRequest()
        {
            return GetRequest("connect", "challenge.request");
        }

        public static Request GetConnectRequest()
        {
            return GetRequest("connect", "connect.request");
        }

        /// <summary>
        /// The patient GUID travels as message.patientId; the images, CT data and 3D surfaces
        /// requests are all built this way under the patient contract and differ only in operation.
        /// </summary>
        public static Request GetImagesRequest(string patientGuid)
        {
            return GetRequest("patient", "images.request", patientGuid);
        }

        public static Request GetCTDataRequest(string patientGuid)
        {
            return GetRequest("patient", "ctData.request", patientGuid);
        }

        public static Request GetThreeDeeSurfacesRequest(string patientGuid)
        {
            return GetRequest("patient", "threeDeeSurfaces.request", patientGuid);
        }

        /// <summary>
        /// Uses the viewer contract and is the only factory that sets imageId, which goes beside
        /// the patient id in the same message.
        /// </summary>
        public static Request GetViewDataRequest(string patientGuid, string imageGuid)
        {
            var request = GetRequest("viewer", "viewData.request", patientGuid);
            request.message.imageId = imageGuid;
            return request;
        }

        /// <summary>
        /// Takes patientId from the patient itself, so a null patient fails at patient.id before
        /// anything is built; the whole patient object and the silent flag ride in the message.
        /// </summary>
        public static Request GetUpdatePatientRequest(DTXPatient patient, bool silent)
        {
            var request = GetRequest("patient", "updatePatient.request", patient.id);
            request.message.patient = patient;
            request.message.silent = silent;
            return request;
        }

        /// <summary>
        /// The guid given here is stored as patientId under the acquisition contract, the same
        /// field the patient requests use.
        /// </summary>
        public static Request GetAcquireRequest(string guid)
        {
            return GetRequest("acquisition", "acquire.request", guid);
        }

        /// <summary>
        /// Shared builder for every request: the header version is fixed at 1, and patientId
        /// defaults to null for the two connect requests.
        /// </summary>
        private static Request GetRequest(string contract, string operation, string patientId = null)
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new RequestMessage
                {
                    contract = contract,
                    operation = operation,
                    patientId = patientId
                }
            };
        }

        public class Header
        {
            public int version { get; set; }
        }

        /// <summary>
        /// One message shape serves all requests; fields that a request does not use remain null.
        /// </summary>
        public class RequestMessage
        {
            public string contract { get; set; }
            public string operation { get; set; }
            public string patientId { get; set; }
            public string imageId { get; set; }
            public DTXPatient patient { get; set; }
            /// <summary>
            /// Nullable so that requests other than updatePatient carry null here instead of false.
            /// </summary>
            public bool? silent { get; set; }
        }

        public class Request
        {
            public Header header { get; set; }
            public RequestMessage message { get; set; }
        }

        public class DTXPatient
        {
            public string id { get; set; }
            public string birthdate { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string gender { get; set; }
        }

        /// <summary>
        /// Common reply fields: returnCode and returnMessage report the outcome, and every typed
        /// message below inherits them.
        /// </summary>
        public class ResponseMessage
        {
            public string contract { get; set; }
            public string operation { get; set; }
            public int returnCode { get; set; }
            public string returnMessage { get; set; }
        }

        public class Response
        {
            public Header header { get; set; }
            public ResponseMessage message { get; set; }
        }

        public class ChallengeMessage : ResponseMessage
        {
            public string challenge { get; set; }
        }

        /// <summary>
        /// Each typed reply repeats Header and swaps in its own message subclass, so the payload is
        /// read alongside the common fields.
        /// </summary>
        public class ChallengeResponse
        {
            public Header header { get; set; }
            public ChallengeMessage message { get; set; }
        }

        public class ConnectMessage : ResponseMessage
        {
            public string messageURL { get; set; }
        }

        public class ConnectResponse
        {
            public Header header { get; set; }
            public ConnectMessage message { get; set; }
        }

        public class PatientImage
        {
            public string id { get; set; }
            public string URL { get; set; }
            public int[] toothNumbers { get; set; }
        }

        public class ImageResponseMessage : ResponseMessage
        {
            public IEnumerable<PatientImage> images { get; set; }
        }

        public class ImageResponse
        {
            public Header header { get; set; }
            public ImageResponseMessage message { get; set; }
        }

        /// <summary>
        /// Both the CT data reply and the 3D surfaces reply list items of this type, each with a
        /// preview URL and the teeth it covers.
        /// </summary>
        public class Scan
        {
            public string id { get; set; }
            public string previewURL { get; set; }
            public int[] toothNumbers { get; set; }
        }

        public class CTDataResponseMessage : ResponseMessage
        {
            public IEnumerable<Scan> scans { get; set; }
        }

        public class CTDataResponse
        {
            public Header header { get; set; }
            public CTDataResponseMessage message { get; set; }
        }

        public class ThreeDeeSurfacesResponseMessage : ResponseMessage
        {
            public IEnumerable<Scan> scans { get; set; }
        }

        public class ThreeDeeSurfaceResponse
        {
            public Header header { get; set; }
            public ThreeDeeSurfacesResponseMessage message { get; set; }
        }
    }
}
