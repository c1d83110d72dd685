/*
 * Builds the request objects an agent sends over a device bridge and declares the classes that
 * replies are read into. Every request is a Header carrying a version plus a message naming a
 * contract and an operation. Device-scoped requests also carry a deviceId and take their contract
 * from the device type through one shared mapping. Each reply type pairs a Header with a message
 * subclass that adds operation-specific fields to the shared return code and text. Each factory
 * call returns a new instance, so a caller can change one request without affecting another.
 */
namespace Acquisition_Agent.Wrappers.DtxStudioBridge
{
    public static class DtxContracts
    {
        /// <summary>
        /// Asks for a challenge under the "connect" contract; ChallengeResponse is the declared
        /// type with a challenge string for reading a reply of this kind.
        /// </summary>
        public static Request GetChallengeRequest()
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new RequestMessage
                {
                    contract = "connect",
                    operation = "challenge.request",
                }
            };
        }

        /// <summary>
        /// Uses the same contract and fixed version as the challenge request and differs only in
        /// operation; ConnectResponse adds a messageURL string to the common reply fields.
        /// </summary>
        public static Request GetConnectRequest()
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new RequestMessage
                {
                    contract = "connect",
                    operation = "connect.request"
                }
            };
        }

        /// <summary>
        /// This is the only factory whose header version comes from the caller rather than being
        /// fixed at 1. It targets the "deviceManager" contract and sends no device id.
        /// </summary>
        public static Request GetDeviceListRequest(int version)
        {
            return new Request
            {
                header = new Header
                {
                    version = version
                },
                message = new RequestMessage
                {
                    contract = "deviceManager",
                    operation = "deviceList.request"
                }
            };
        }

        /// <summary>
        /// Puts the id in a DeviceRequestMessage and picks the contract from deviceType. For
        /// example, reserving an "IOCAMERA" device yields contract "device.iocamera" with operation
        /// "reserve.request".
        /// </summary>
        public static Request GetReserveRequest(string deviceId, string deviceType)
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new DeviceRequestMessage
                {
                    contract = DeviceTypeToContract(deviceType),
                    operation = "reserve.request",
                    deviceId = deviceId
                }
            };
        }

        /// <summary>
        /// Builds the same shape as GetReserveRequest with operation "release.request"; both
        /// arguments pass through unchecked, so a null id stays null in the message.
        /// </summary>
        public static Request GetReleaseRequest(string deviceId, string deviceType)
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new DeviceRequestMessage
                {
                    contract = DeviceTypeToContract(deviceType),
                    operation = "release.request",
                    deviceId = deviceId
                }
            };
        }

        /// <summary>
        /// PendingImagesResponse is the declared reply shape for this operation: an array of
        /// PendingImage, each wrapping one Image2D.
        /// </summary>
        public static Request GetPendingImagesRequest(string deviceId, string deviceType)
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new DeviceRequestMessage
                {
                    contract = DeviceTypeToContract(deviceType),
                    operation = "pendingImages.request",
                    deviceId = deviceId
                }
            };
        }

        /// <summary>
        /// Differs from the reserve, release and pending-images factories only in its operation
        /// string, "acquire.request".
        /// </summary>
        public static Request GetAcquireRequest(string deviceId, string deviceType)
        {
            return new Request
            {
                header = new Header
                {
                    version = 1
                },
                message = new DeviceRequestMessage
                {
                    contract = DeviceTypeToContract(deviceType),
                    operation = "acquire.request",
                    deviceId = deviceId
                }
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so only "IOCAMERA" selects the camera contract.
        /// "IOSENSOR", any other string such as "iocamera", and null all fall through to
        /// "device.iosensor".
        /// </summary>
        private static string DeviceTypeToContract(string deviceType)
        {
            return deviceType switch
            {
                "IOSENSOR" => "device.iosensor",
                "IOCAMERA" => "device.iocamera",
                _ => "device.iosensor",
            };
        }

        public class Header
        {
            public int version { get; set; }
        }

        public class RequestMessage
        {
            public string contract { get; set; }
            public string operation { get; set; }
        }

        /// <summary>
        /// message is declared as the base RequestMessage so that one envelope can hold either a
        /// plain message or a DeviceRequestMessage.
        /// </summary>
        public class Request
        {
            public Header header { get; set; }
            public RequestMessage message { get; set; }
        }

        /// <summary>
        /// Base for every reply message here: each specific reply inherits contract, operation,
        /// returnCode and returnMessage and adds only its own payload.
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

        public class Device
        {
            public string deviceType { get; set; }
            public string id { get; set; }
            public string manufacturerName { get; set; }
            public string modelName { get; set; }
            public string serialNumber { get; set; }
        }

        public class DeviceListMessage : ResponseMessage
        {
            public Device[] devices { get; set; }
        }

        public class DeviceListResponse
        {
            public Header header { get; set; }
            public DeviceListMessage message { get; set; }
        }
        
        /// <summary>
        /// Width and height are whole numbers, unlike the spacing values below, which are doubles
        /// and can be fractional.
        /// </summary>
        public class Size2D
        {
            public int width { get; set; }
            public int height { get; set; }
        }
        public class PixelSpacing2D
        {
            public double row { get; set; }
            public double column { get; set; }
        }

        /// <summary>
        /// Describes one captured image: its id, the id of the device it belongs to, its pixel size
        /// and spacing, and a URL string.
        /// </summary>
        public class Image2D
        {
            public string id { get; set; }
            public string deviceId { get; set; }
            public Size2D size { get; set; }
            public PixelSpacing2D imagerPixelSpacing { get; set; }
            public string URL { get; set; }
        }

        public class PendingImage
        {
            public Image2D image { get; set; }
        }

        public class DeviceRequestMessage : RequestMessage
        {
            public string deviceId { get; set; }
        }

        /// <summary>
        /// Beyond the common fields, a reserve reply carries only a pollURL string.
        /// </summary>
        public class ReserveResponseMessage : ResponseMessage
        {
            public string pollURL { get; set; }
        }
        

        public class ReserveResponse
        {
            public Header header { get; set; }
            public ReserveResponseMessage message { get; set; }
        }

        public class PendingImagesResponseMessage : ResponseMessage
        {
            public PendingImage[] images { get; set; }
        }

        public class PendingImagesResponse
        {
            public Header header { get; set; }
            public PendingImagesResponseMessage message { get; set; }
        }

        /// <summary>
        /// Declares both a single image and an array of images; a reader has to check both, since
        /// either stays null unless it is set.
        /// </summary>
        public class NotificationResponseMessage : ResponseMessage
        {
            public Image2D image { get; set; }
            public Image2D[] images { get; set; }
        }

        public class NotificationResponse
        {
            public Header header { get; set; }
            public NotificationResponseMessage message { get; set; }
        }
    }
}
