/*
 * Wraps one CoreBluetooth peripheral as a device whose connection state, services and signal
 * strength raise property-change notifications. Connect, GetServices and the discovery callbacks
 * meet through those notifications. Each async call subscribes a local handler, starts a
 * CoreBluetooth request, and completes its task when the matching property changes. Manager
 * connect callbacks re-read the peripheral's state, and peripheral callbacks rebuild Services.
 * Characteristic events are routed to the matching DeviceService or DeviceCharacteristic by their
 * short ids, and Dispose unhooks every handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreBluetooth;
using ObviVik.Devices.Internals;
using static ObviVik.Devices.Internals.DeviceConnectionState;

namespace ObviVik.Devices.iOS.Internals
{
	public class Device : BaseBluetoothObject, IDevice
	{
		private readonly CBPeripheral _peripheral;
		private readonly CBCentralManager _adapter;

		private DeviceConnectionState _connectionState;
		private List<DeviceService> _services;
		private int _rssi;

		public string Name => _peripheral.Name;
		public string Uuid
		{
			get
			{
				// The identifier is upper-cased, and if it contains a space only the text after
				// the last space is kept, so "X Y" gives "Y".
				var uuid = _peripheral.Identifier.ToString().ToUpperInvariant();
				if (uuid.Contains(" "))
					uuid = uuid.Split(' ').Last();
				return uuid;
			}
		}
		
		public int Rssi
		{
			get => _rssi;
			set => SetProperty(ref _rssi, value);
		}
		
		public DeviceConnectionState ConnectionState
		{
			get => _connectionState;
			protected set => SetProperty(ref _connectionState, value);
		}

		public List<DeviceService> Services
		{
			get => _services;
			protected set => SetProperty(ref _services, value);
		}

		public Device(CBPeripheral peripheral, CBCentralManager adapter)
		{
			_peripheral = peripheral;
			_adapter = adapter;
			
			// These handlers sit on the shared manager, so every Device hears every peripheral's
			// connect and disconnect. Each one only re-reads its own peripheral's state.
			_adapter.ConnectedPeripheral += AdapterOnConnectedPeripheral;
			_adapter.DisconnectedPeripheral += AdapterOnDisconnectedPeripheral;
			_adapter.FailedToConnectPeripheral += AdapterOnFailedToConnectPeripheral;

			_peripheral.DiscoveredService += PeripheralOnDiscoveredService;
			_peripheral.UpdatedCharacterteristicValue += PeripheralOnReadCharacteristicValue;
			_peripheral.WroteCharacteristicValue += PeripheralOnWroteCharacteristicValue;
			_peripheral.DiscoveredCharacteristic += PeripheralOnDiscoveredCharacteristic;
			
			// Sets the starting state from the peripheral, since no callback has run yet.
			RefreshConnectionState();
		}

		/// <summary>
		/// Removes exactly the handlers the constructor added; until then the shared manager's
		/// events keep this Device reachable.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_adapter.ConnectedPeripheral -= AdapterOnConnectedPeripheral;
				_adapter.DisconnectedPeripheral -= AdapterOnDisconnectedPeripheral;
				_adapter.FailedToConnectPeripheral -= AdapterOnFailedToConnectPeripheral;

				_peripheral.DiscoveredService -= PeripheralOnDiscoveredService;	
				_peripheral.UpdatedCharacterteristicValue -= PeripheralOnReadCharacteristicValue;
				_peripheral.WroteCharacteristicValue -= PeripheralOnWroteCharacteristicValue;
				_peripheral.DiscoveredCharacteristic -= PeripheralOnDiscoveredCharacteristic;				
			}
			
			base.Dispose(disposing);
		}

		public Task<bool> Connect()
		{
			var tcs = new TaskCompletionSource<bool>();
			try
			{
				// The handler is attached before the connect request so that no state change
				// caused by it can be missed.
				PropertyChanged += OnDevicePropertyChanged;
				
				_adapter.ConnectPeripheral(_peripheral);
				// The peripheral turns Connecting at once, so that a failed attempt, reported as
				// Disconnected, is a change; a link already open completes the task at once.
				RefreshConnectionState();
				if (ConnectionState == DeviceConnectionState.Connected)
					OnDevicePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ConnectionState"));
				
				void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
				{
					if (e.PropertyName != "ConnectionState")
						return;

					// Intermediate states are ignored; Connected completes the task with true, and
					// Disconnected, a failed attempt or a dropped link, with false.
					if (ConnectionState != DeviceConnectionState.Connected && ConnectionState != DeviceConnectionState.Disconnected)
						return;
					
					PropertyChanged -= OnDevicePropertyChanged;
					tcs.TrySetResult(ConnectionState == DeviceConnectionState.Connected);
				}
			}
			catch (Exception)
			{
				// An exception while starting the request yields a task completed with false
				// rather than a faulted one.
				return Task.FromResult(false);
			}
			
			return tcs.Task;
		}

		/// <summary>
		/// Exceptions from the cancel request are swallowed; the resulting state change arrives
		/// through the disconnect callback.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				_adapter.CancelPeripheralConnection(_peripheral);
			}
			catch (Exception)
			{
			}
		}

		public Task<List<IDeviceService>> GetServices()
		{
			// Cached after first discovery; later calls never rediscover, unless it failed and left
			// an empty list.
			if (Services?.Count > 0)
				return Task.FromResult(Services.Cast<IDeviceService>().ToList());

			var tcs = new TaskCompletionSource<List<IDeviceService>>();
			
			// Completes on the next Services change, which PeripheralOnDiscoveredService makes
			// after each discovery; concurrent calls each attach a handler and issue their own
			// discovery.
			PropertyChanged += OnDevicePropertyChanged;
			
			_peripheral.DiscoverServices();
			
			return tcs.Task;

			void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != "Services")
					return;
			
				PropertyChanged -= OnDevicePropertyChanged;
				tcs.TrySetResult(Services.Cast<IDeviceService>().ToList());
			}
		}

		/// <summary>
		/// Maps the peripheral's state one to one onto the shared enum, and any unlisted value
		/// counts as Disconnected.
		/// </summary>
		void RefreshConnectionState()
		{
			ConnectionState = _peripheral.State switch
			{
				CBPeripheralState.Connecting => Connecting,
				CBPeripheralState.Connected => Connected,
				CBPeripheralState.Disconnecting => Disconnecting,
				CBPeripheralState.Disconnected => Disconnected,
				_ => Disconnected
			};
		}
		#region Discovering
		
		private void PeripheralOnDiscoveredService(object sender, Foundation.NSErrorEventArgs e)
		{
			// A failed discovery yields a null list, which becomes empty so that a pending
			// GetServices still completes.
			Services = _peripheral.Services?.Select(service => new DeviceService(_peripheral, service)).ToList() ?? new List<DeviceService>();
		}

		private void PeripheralOnDiscoveredCharacteristic(object sender, CBServiceEventArgs args)
		{
			// Routes the event to the service with the same short id, which then builds its
			// characteristic list and so completes its pending GetCharacteristics.
			var serviceId = args.Service?.UUID.AsBluetoothId();
			// Services is null on a wrapper that shares the peripheral but never discovered it.
			var service = Services?.FirstOrDefault(x => x.Id == serviceId);
			
			service?.CharacteristicsDiscovered();
		}
		#endregion
		
		#region Reading 

		private void PeripheralOnReadCharacteristicValue(object sender, CBCharacteristicEventArgs args)
		{
			// Read results and notifications both arrive here, and a null value is passed on as an
			// empty array.
			var characteristic = GetCharacteristic(args.Characteristic);
			characteristic?.OnValueRead(args.Characteristic.Value?.ToArray() ?? new byte[0], args.Error);
		}

		private void PeripheralOnWroteCharacteristicValue(object sender, CBCharacteristicEventArgs args)
		{
			var characteristic = GetCharacteristic(args.Characteristic);
			characteristic?.OnValueWrote(args.Error);
		}

		private DeviceCharacteristic GetCharacteristic(CBCharacteristic characteristic)
		{
			// Ids are compared through AsBluetoothId, which keeps characters 4 to 7 of an
			// upper-cased id of 8 or more characters and otherwise the whole string. A null result
			// means Services is unset, no service matched, or no characteristic matched.
			var serviceId = characteristic.Service?.UUID.AsBluetoothId();
			var service = Services?.FirstOrDefault(x => x.Id == serviceId);
			if (service == null)
				return null;
			
			var characteristicId = characteristic.UUID.AsBluetoothId();
			return service.Characteristics.FirstOrDefault(x => x.Id == characteristicId);
		}

		#endregion		
		#region Adapter callbacks

		private void AdapterOnFailedToConnectPeripheral(object sender, CBPeripheralErrorEventArgs e)
		{
			// Re-reading the state after a failure lets a pending Connect see Disconnected and
			// complete with false.
			RefreshConnectionState();
		}

		private void AdapterOnDisconnectedPeripheral(object sender, CBPeripheralErrorEventArgs e)
		{
			RefreshConnectionState();
		}

		private void AdapterOnConnectedPeripheral(object sender, CBPeripheralEventArgs e)
		{
			RefreshConnectionState();
		}

		#endregion
	}
}
