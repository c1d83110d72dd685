namespace Agent.Common
{
    public static class AgentCategory
    {
        public const string DigitalSensor = "DigitalSensor";
        public const string Panoramic = "Panoramic";
        public const string Cephalometric = "Cephalometric";
        public const string PhosphorPlate = "PhosphorPlate";
        public const string IntraoralCamera = "IntraoralCamera";
        public const string ThreeDeeModel = "ThreeDeeModel";
        public const string ThreeDeeVolume = "ThreeDeeVolume";

        /// <summary>
        /// X-ray categories are grayscale; camera pictures and model snapshots keep their colour.
        /// </summary>
        public static bool IsGrayscale(string category)
        {
            switch (category)
            {
                case DigitalSensor:
                case Panoramic:
                case Cephalometric:
                case PhosphorPlate:
                case ThreeDeeVolume:
                    return true;
                default:
                    return false;
            }
        }
    }

    public static class DeviceNames
    {
        /// <summary>
        /// The device name of images sent again from the recovery folder.
        /// </summary>
        public const string Recovery = "Recovery";
    }
}
