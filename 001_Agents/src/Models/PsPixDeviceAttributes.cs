/*
 * Device attributes that add Size and Resolution, both stored as strings.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class PsPixDeviceAttributes : DeviceAttributes
    {
        public string Size { get; set; }
        public string Resolution { get; set; }
    }
}
