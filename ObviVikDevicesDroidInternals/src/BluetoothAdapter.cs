/*
 * Connects the default Android Bluetooth adapter to the shared adapter base: scans start and stop
 * on its low-energy scanner with one callback, each result is wrapped as a new Device and passed
 * to OnDeviceFound, and State is refreshed at construction and before each scan.
 */
using Android.App;
using Android.Bluetooth.LE;
using ObviVik.Devices.Internals;
using static ObviVik.Devices.Internals.BluetoothAdapterState;

namespace ObviVik.Devices.Droid.Internals
{
	public class BluetoothAdapter : BaseBluetoothAdapter
	{
		private readonly Android.Bluetooth.BluetoothAdapter _adapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
		private readonly ScanCallback _scanCallback;

		public BluetoothAdapter()
		{
			_scanCallback = new Callback(this);
			RefreshBluetoothAdapterState();
		}

		protected override void InternalStartScan()
		{
			RefreshBluetoothAdapterState();
			_adapter.BluetoothLeScanner.StartScan(_scanCallback);
		}

		protected override void InternalStopScan()
		{
			// Stopping identifies the scan by its callback, so the same instance used to start it
			// must be passed.
			_adapter.BluetoothLeScanner.StopScan(_scanCallback);
		}

		/// <summary>
		/// Any state other than the three named ones maps to Off.
		/// </summary>
		private void RefreshBluetoothAdapterState()
			=> State = _adapter.State switch
			   {
				   Android.Bluetooth.State.On => On,
				   Android.Bluetooth.State.TurningOn => PoweringOn,
				   Android.Bluetooth.State.TurningOff => PoweringOff,
				   _ => Off
			   };

		class Callback : ScanCallback
		{
			private readonly BluetoothAdapter _adapter;

			public Callback(BluetoothAdapter adapter)
			{
				_adapter = adapter;
			}

			public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
			{
				base.OnScanResult(callbackType, result);
				_adapter.OnDeviceFound(new Device(result.Device, Application.Context, result.Rssi));
			}
		}
	}
}
