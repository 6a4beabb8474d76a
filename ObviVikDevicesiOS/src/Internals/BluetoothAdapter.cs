/*
 * Wraps a CoreBluetooth central manager as the shared adapter. Scans start and stop on it, and its
 * power state maps to On or Off. Each discovered peripheral becomes a Device carrying its signal
 * strength, which is passed on through OnDeviceFound.
 */
using System;
using CoreBluetooth;
using CoreFoundation;
using ObviVik.Devices.Internals;
using static ObviVik.Devices.Internals.BluetoothAdapterState;

namespace ObviVik.Devices.iOS.Internals
{
	public class BluetoothAdapter : BaseBluetoothAdapter
	{
		/// <summary>
		/// Created on the queue that is current at construction, so its events arrive on that
		/// queue.
		/// </summary>
		private readonly CBCentralManager _adapter = new CBCentralManager(DispatchQueue.CurrentQueue);

		
		public BluetoothAdapter()
		{
			_adapter.DiscoveredPeripheral += AdapterOnDiscoveredPeripheral;
			_adapter.UpdatedState += AdapterOnUpdatedState;
			RefreshBluetoothAdapterState();
		}

		protected override void InternalStartScan()
		{
			_adapter.ScanForPeripherals(new CBUUID[0]);
		}

		protected override void InternalStopScan()
		{
			_adapter.StopScan();
		}
	
		private void RefreshBluetoothAdapterState()
		{
			// Every state other than PoweredOn, such as Unknown, Resetting or Unauthorized, counts
			// as Off.
			State = _adapter.State == CBCentralManagerState.PoweredOn ? On : Off;
		}

		private void AdapterOnUpdatedState(object sender, EventArgs args)
		{
			RefreshBluetoothAdapterState();
		}

		private void AdapterOnDiscoveredPeripheral(object sender, CBDiscoveredPeripheralEventArgs args)
		{
			if (args.Peripheral == null)
				return;
			
			// Each discovery event builds a new Device, and that Device subscribes to this shared
			// manager's events.
			var device = new Device(args.Peripheral, _adapter) {
				Rssi = args.RSSI.Int32Value
			};
			
			OnDeviceFound(device);
		}
	}
}
