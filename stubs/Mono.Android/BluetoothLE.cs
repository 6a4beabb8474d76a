// Stand-in for Xamarin.Android's Mono.Android: the Android.Bluetooth.LE members that
// ObviVikDevicesDroidInternals calls. Scanning reports the devices in SimulatedWorld.
using System.Linq;

namespace Android.Bluetooth.LE
{
	public enum ScanCallbackType
	{
		AllMatches
	}

	public class ScanResult
	{
		public BluetoothDevice Device { get; }
		public int Rssi { get; }

		public ScanResult(BluetoothDevice device, int rssi)
		{
			Device = device;
			Rssi = rssi;
		}
	}

	public abstract class ScanCallback
	{
		internal bool Scanning { get; set; }

		public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
		{
		}
	}

	public class BluetoothLeScanner
	{
		/// <summary>
		/// Reports each device in range, while the adapter is on and until StopScan.
		/// </summary>
		public void StartScan(ScanCallback callback)
		{
			callback.Scanning = true;
			CallbackThread.Post(() =>
			{
				foreach (var result in SimulatedWorld.InRange.ToList())
				{
					if (!callback.Scanning || SimulatedWorld.State != State.On)
						return;

					callback.OnScanResult(ScanCallbackType.AllMatches, result);
				}
			});
		}

		public void StopScan(ScanCallback callback) => callback.Scanning = false;
	}
}
