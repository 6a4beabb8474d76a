// Stand-in for Xamarin.iOS's CoreBluetooth: the members that ObviVikDevicesiOS calls. It plays
// the phone's Bluetooth stack and the peripherals that the caller puts in SimulatedWorld; every
// event is raised on the central's queue after the call that caused it has returned.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CoreFoundation;
using Foundation;

namespace CoreBluetooth
{
	/// <summary>
	/// What the stand-in simulates; a test or the example sets it before it makes a scanner.
	/// </summary>
	public static class SimulatedWorld
	{
		public static List<CBPeripheral> Peripherals { get; } = new List<CBPeripheral>();
		public static CBCentralManagerState State { get; set; } = CBCentralManagerState.PoweredOn;
	}

	public enum CBCentralManagerState
	{
		PoweredOff,
		PoweredOn
	}

	public enum CBPeripheralState
	{
		Disconnected,
		Connecting,
		Connected,
		Disconnecting
	}

	[Flags]
	public enum CBCharacteristicProperties
	{
		Read = 0x02,
		WriteWithoutResponse = 0x04,
		Write = 0x08,
		Notify = 0x10
	}

	public enum CBCharacteristicWriteType
	{
		WithResponse,
		WithoutResponse
	}

	public class CBUUID
	{
		private readonly string _id;

		private CBUUID(string id)
		{
			_id = id;
		}

		public static CBUUID FromString(string id) => new CBUUID(id);

		public override string ToString() => _id;
	}

	public class CBCentralManager
	{
		private readonly DispatchQueue _queue;
		private bool _scanning;

		public CBCentralManagerState State => SimulatedWorld.State;

		public event EventHandler UpdatedState;
		public event EventHandler<CBDiscoveredPeripheralEventArgs> DiscoveredPeripheral;
		public event EventHandler<CBPeripheralEventArgs> ConnectedPeripheral;
		public event EventHandler<CBPeripheralErrorEventArgs> DisconnectedPeripheral;
		public event EventHandler<CBPeripheralErrorEventArgs> FailedToConnectPeripheral;

		public CBCentralManager(DispatchQueue queue)
		{
			_queue = queue;
			// Like CoreBluetooth, a new central reports its state once it is made.
			_queue.DispatchAsync(() => UpdatedState?.Invoke(this, EventArgs.Empty));
		}

		/// <summary>
		/// Reports each peripheral in range, while the central is powered on and until StopScan.
		/// </summary>
		public void ScanForPeripherals(CBUUID[] serviceUuids)
		{
			_scanning = true;
			_queue.DispatchAsync(() =>
			{
				foreach (var peripheral in SimulatedWorld.Peripherals.ToList())
				{
					if (!_scanning || State != CBCentralManagerState.PoweredOn)
						return;

					peripheral.Queue = _queue;
					DiscoveredPeripheral?.Invoke(this, new CBDiscoveredPeripheralEventArgs(peripheral, new NSNumber(peripheral.Rssi)));
				}
			});
		}

		public void StopScan() => _scanning = false;

		/// <summary>
		/// The peripheral turns Connecting at once, unless it is connected; then it connects if it
		/// is in range, and else the attempt fails.
		/// </summary>
		public void ConnectPeripheral(CBPeripheral peripheral)
		{
			if (peripheral.State != CBPeripheralState.Connected)
				peripheral.State = CBPeripheralState.Connecting;
			_queue.DispatchAsync(() =>
			{
				if (SimulatedWorld.Peripherals.Contains(peripheral))
				{
					peripheral.State = CBPeripheralState.Connected;
					ConnectedPeripheral?.Invoke(this, new CBPeripheralEventArgs(peripheral));
				}
				else
				{
					peripheral.State = CBPeripheralState.Disconnected;
					FailedToConnectPeripheral?.Invoke(this, new CBPeripheralErrorEventArgs(peripheral));
				}
			});
		}

		public void CancelPeripheralConnection(CBPeripheral peripheral) => _queue.DispatchAsync(() =>
		{
			peripheral.State = CBPeripheralState.Disconnected;
			DisconnectedPeripheral?.Invoke(this, new CBPeripheralErrorEventArgs(peripheral));
		});
	}

	/// <summary>
	/// A simulated peripheral: its name, the RSSI it is seen with and its GATT services.
	/// </summary>
	public class CBPeripheral
	{
		private readonly CBService[] _services;

		/// <summary>
		/// The queue of the central that found it.
		/// </summary>
		internal DispatchQueue Queue { get; set; }
		internal int Rssi { get; }

		public string Name { get; }
		public Guid Identifier { get; } = Guid.NewGuid();
		public CBPeripheralState State { get; internal set; }
		/// <summary>
		/// Null until the services are discovered.
		/// </summary>
		public CBService[] Services { get; private set; }

		public event EventHandler<NSErrorEventArgs> DiscoveredService;
		public event EventHandler<CBServiceEventArgs> DiscoveredCharacteristic;
		public event EventHandler<CBCharacteristicEventArgs> UpdatedCharacterteristicValue;
		public event EventHandler<CBCharacteristicEventArgs> WroteCharacteristicValue;

		public CBPeripheral(string name, int rssi, params CBService[] services)
		{
			Name = name;
			Rssi = rssi;
			_services = services;
		}

		public void DiscoverServices() => Queue.DispatchAsync(() =>
		{
			Services = _services;
			DiscoveredService?.Invoke(this, new NSErrorEventArgs());
		});

		public void DiscoverCharacteristics(CBService service) => Queue.DispatchAsync(() =>
		{
			service.Characteristics = service.AllCharacteristics;
			DiscoveredCharacteristic?.Invoke(this, new CBServiceEventArgs(service));
		});

		public void ReadValue(CBCharacteristic characteristic) => Queue.DispatchAsync(() =>
		{
			characteristic.Answer();
			UpdatedCharacterteristicValue?.Invoke(this, new CBCharacteristicEventArgs(characteristic));
		});

		/// <summary>
		/// The characteristic keeps the value; only a write with response is confirmed.
		/// </summary>
		public void WriteValue(NSData data, CBCharacteristic characteristic, CBCharacteristicWriteType type) => Queue.DispatchAsync(() =>
		{
			characteristic.Value = data;
			if (type == CBCharacteristicWriteType.WithResponse)
				WroteCharacteristicValue?.Invoke(this, new CBCharacteristicEventArgs(characteristic));
		});

		/// <summary>
		/// The simulated peripheral sends no notifications.
		/// </summary>
		public void SetNotifyValue(bool enabled, CBCharacteristic characteristic)
		{
		}
	}

	public class CBService
	{
		internal CBCharacteristic[] AllCharacteristics { get; }

		public CBUUID UUID { get; }
		/// <summary>
		/// Null until the characteristics are discovered.
		/// </summary>
		public CBCharacteristic[] Characteristics { get; internal set; }

		public CBService(CBUUID uuid, params CBCharacteristic[] characteristics)
		{
			UUID = uuid;
			AllCharacteristics = characteristics;
			foreach (var characteristic in characteristics)
				characteristic.Service = this;
		}
	}

	public class CBCharacteristic
	{
		private readonly ConcurrentQueue<NSData> _replies = new ConcurrentQueue<NSData>();

		public CBUUID UUID { get; }
		public CBCharacteristicProperties Properties { get; }
		public CBService Service { get; internal set; }
		/// <summary>
		/// The last value written or read.
		/// </summary>
		public NSData Value { get; internal set; }

		public CBCharacteristic(CBUUID uuid, CBCharacteristicProperties properties)
		{
			UUID = uuid;
			Properties = properties;
		}

		/// <summary>
		/// Queues the device's answers to the next reads, one a read; the last one read stays as
		/// Value and answers every read after it.
		/// </summary>
		public void QueueReplies(params byte[][] replies)
		{
			foreach (var reply in replies)
				_replies.Enqueue(NSData.FromArray(reply));
		}

		internal void Answer()
		{
			if (_replies.TryDequeue(out var reply))
				Value = reply;
		}
	}

	public class CBDiscoveredPeripheralEventArgs : EventArgs
	{
		public CBPeripheral Peripheral { get; }
		public NSNumber RSSI { get; }

		public CBDiscoveredPeripheralEventArgs(CBPeripheral peripheral, NSNumber rssi)
		{
			Peripheral = peripheral;
			RSSI = rssi;
		}
	}

	public class CBPeripheralEventArgs : EventArgs
	{
		public CBPeripheral Peripheral { get; }

		public CBPeripheralEventArgs(CBPeripheral peripheral)
		{
			Peripheral = peripheral;
		}
	}

	public class CBPeripheralErrorEventArgs : CBPeripheralEventArgs
	{
		public CBPeripheralErrorEventArgs(CBPeripheral peripheral) : base(peripheral)
		{
		}
	}

	public class CBServiceEventArgs : EventArgs
	{
		public CBService Service { get; }

		public CBServiceEventArgs(CBService service)
		{
			Service = service;
		}
	}

	public class CBCharacteristicEventArgs : EventArgs
	{
		public CBCharacteristic Characteristic { get; }
		/// <summary>
		/// Always null: the simulated peripherals report no errors.
		/// </summary>
		public NSError Error { get; }

		public CBCharacteristicEventArgs(CBCharacteristic characteristic)
		{
			Characteristic = characteristic;
		}
	}
}
