/*
 * Extends DeviceAttributes with a settable import path string.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
    public class FileImportDeviceAttributes : DeviceAttributes
    {
        public string ImportPath { get; set; }
    }
}
