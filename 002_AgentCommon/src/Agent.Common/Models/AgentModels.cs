/*
 * Plain data classes carried between the agents and their callers. AgentMessage pairs a message
 * name with a Data string that a behavior deserializes into one of the other classes, for example
 * ShareImage for "CacheImage" or AutoUpdateUrl for "AutoUpdateUrl". The device attribute and
 * device classes add fields through inheritance.
 */
namespace Agent.Common.Models
{
    public class AgentMessage
    {
        public string Message { get; set; }
        public string Data { get; set; }
    }

    public class AgentErrorMessage : AgentMessage
    {
        public string ErrorMessage { get; set; }
        public string ErrorDetail { get; set; }
    }

    public class AcquisitionParameters
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string PreferredPatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DateOfBirth { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// Starts as an empty array, so an object built without teeth holds none rather than null.
        /// </summary>
        public int[] ToothNumbers { get; set; } = new int[0];
        public bool IsSingleAcquisition { get; set; }
        public bool IsImageAcquisition { get; set; }
    }

    public class DeviceAttributes
    {
        public string SerialNumber { get; set; }
        /// <summary>
        /// Left at 0 when not set, as with the empty attributes that image recovery sends.
        /// </summary>
        public double PixelSpacing { get; set; }
    }

    public class SimulationDeviceAttributes : DeviceAttributes
    {
        public string Gender { get; set; }
        public string Category { get; set; }
        public int[] ToothNumbers { get; set; }
    }

    public class SoftwareBridgeDeviceAttributes : DeviceAttributes
    {
        public int[] BridgeTeeth { get; set; }
        public string BridgeKey { get; set; }
        public bool PerformAutoRotate { get; set; }
    }

    public class ShareDevice
    {
        public string Name { get; set; }
        public string Endpoint { get; set; }
        /// <summary>
        /// Empty by default, so a device listed without categories offers none.
        /// </summary>
        public string[] Categories { get; set; } = new string[0];
    }

    public class AgentDevice : ShareDevice
    {
        public bool ModelSnapshotOption { get; set; }
        public bool VolumeSnapshotOption { get; set; }
    }

    public class ShareImage
    {
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public string URL { get; set; }
        public string PreferredPatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DateOfBirth { get; set; }
        public string PatientSex { get; set; }
        public string VolumeDirectory { get; set; }
        public string[] VolumePaths { get; set; }
    }

    public class OpenImage
    {
        public string Name { get; set; }
        public string BridgeKey { get; set; }
        public string PreferredPatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DateOfBirth { get; set; }
        public string Gender { get; set; }
    }

    public class AutoUpdateUrl
    {
        /// <summary>
        /// BaseUrl and Signature are checked together by AutoUpdate.VerifyAndDecodeUrl; an empty
        /// result clears the stored address.
        /// </summary>
        public string BaseUrl { get; set; }
        public string Signature { get; set; }
    }
}
