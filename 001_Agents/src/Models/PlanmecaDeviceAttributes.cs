/*
 * Device attributes with an integer software version and binning mode.
 */
using Agent.Common.Models;

namespace Acquisition_Agent.Models
{
	public class PlanmecaDeviceAttributes : DeviceAttributes
	{
		public int SoftwareVersion { get; set; }
		public int BinningMode { get; set; }
	}
}
