/*
 * Runs the shared breathalyzer scanning logic over a new iOS Bluetooth adapter for each scanner.
 */
using ObviVik.Devices;
using ObviVik.Devices.iOS.Internals;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.iOS
{
	public class BreathalyzerScanner : BaseBreathalyzerScanner
	{
		public BreathalyzerScanner() : base(new iOS.Internals.BluetoothAdapter())
		{
		}
	}
}
