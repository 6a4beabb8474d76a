/*
 * Wraps an Android BluetoothDevice so it can connect over GATT, discover services and route GATT
 * callbacks to the wrapper objects that made each request. Connect and GetServices each return a
 * task that a local handler completes. That handler listens on PropertyChanged, which the nested
 * GattCallback triggers when it sets a new ConnectionState or Services list. Read, write and
 * notification callbacks walk the Services list by short ids to find the DeviceCharacteristic or
 * DeviceDescriptor they belong to, so services must be discovered first. GetServices uses the
 * BluetoothGatt that Connect opens, and every service, characteristic and descriptor built from it
 * shares that same handle.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.Droid.Internals
{
	public class Device : BaseBluetoothObject, IDevice
	{
		/// <summary>
		/// Supplies Name and Uuid; Uuid returns the device's Bluetooth address, not a UUID.
		/// </summary>
		private readonly BluetoothDevice _device;
		private readonly Context _applicationContext;
		/// <summary>
		/// Null until the first Connect opens it, then reused for every later call; while it is
		/// null, Disconnect does nothing.
		/// </summary>
		private BluetoothGatt _gatt;
        private DeviceConnectionState _connectionState;
        /// <summary>
        /// Null until the first discovery callback sets it.
        /// </summary>
        private List<DeviceService> _services;

        public DeviceConnectionState ConnectionState
        {
            get => _connectionState;
            protected set
            {
                SetProperty(ref _connectionState, value);
            }
        }

        public List<DeviceService> Services
        {
            get => _services;
            protected set
            {
                SetProperty(ref _services, value);
            }
        }

        public string Name => _device.Name;
        public string Uuid => _device.Address;
		/// <summary>
		/// Signal strength passed in at construction and fixed for the object's lifetime.
		/// </summary>
		public int Rssi { get; }

		public Device(BluetoothDevice device, Context applicationContext, int rssi)
		{
			_device = device;
			_applicationContext = applicationContext;
			Rssi = rssi;
		}

		public Task<bool> Connect()
		{
			// With autoConnect false the stack makes a direct attempt; keeping the handle means a
			// later Connect reuses it rather than opening another client.
			if (_gatt == null)
				_gatt = _device.ConnectGatt(_applicationContext, false, new GattCallback(this));
			// ConnectGatt can return null; the task then completes with false and ConnectionState
			// is left unchanged.
			if (_gatt == null)
				return Task.FromResult(false);

			var tcs = new TaskCompletionSource<bool>();

			void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Connected completes the task with true, and Disconnected, a failed attempt or a
				// dropped link, with false; the states between leave it pending.
				if (e.PropertyName == nameof(ConnectionState) && (ConnectionState == DeviceConnectionState.Connected || ConnectionState == DeviceConnectionState.Disconnected))
				{
					PropertyChanged -= OnPropertyChanged;
					tcs.TrySetResult(ConnectionState == DeviceConnectionState.Connected);
				}
			}

			// Subscribing before the state changes and before Connect is issued means a callback
			// that arrives at once is not missed.
			PropertyChanged += OnPropertyChanged;
			// A link already open completes the task at once; otherwise the state turns Connecting,
			// so that a failed attempt, reported as Disconnected, is a change.
			if (ConnectionState == DeviceConnectionState.Connected)
				OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(ConnectionState)));
			else
				ConnectionState = DeviceConnectionState.Connecting;

			// The call's own result is ignored; the outcome arrives only through
			// GattCallback.OnConnectionStateChange.
			_gatt.Connect();
			return tcs.Task;
		}

		public void Disconnect()
		{
			if (_gatt == null)
				return;

			// The result arrives later as Disconnected through the callback, which also completes
			// any pending Connect task with false.
			_gatt.Disconnect();
		}

		public Task<List<IDeviceService>> GetServices()
		{
			// Discovery results are cached, so services are only discovered once per Device unless
			// Services is replaced; the empty list of a failed discovery is not kept.
			if (Services?.Count > 0)
				return Task.FromResult(Services.Cast<IDeviceService>().ToList());

			var tcs = new TaskCompletionSource<List<IDeviceService>>();

			void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(Services))
				{
					PropertyChanged -= OnPropertyChanged;
					tcs.TrySetResult(Services.Cast<IDeviceService>().ToList());
				}
			}

			// Subscribed before DiscoverServices for the same reason as in Connect: a fast
			// callback must find the handler in place.
			PropertyChanged += OnPropertyChanged;

			// The task stays pending until OnServiceDiscovered assigns Services; if the gatt
			// reports no services list, nothing is assigned and the task keeps waiting.
			_gatt.DiscoverServices();
			return tcs.Task;
		}

		/// <summary>
		/// Any ProfileState outside the four known values counts as Disconnected, which completes a
		/// waiting Connect with false.
		/// </summary>
		void OnConnectionStateChanged(ProfileState state)
			=> ConnectionState = state switch
			   {
				   ProfileState.Connected => DeviceConnectionState.Connected,
				   ProfileState.Connecting => DeviceConnectionState.Connecting,
				   ProfileState.Disconnecting => DeviceConnectionState.Disconnecting,
				   ProfileState.Disconnected => DeviceConnectionState.Disconnected,
				   _ => DeviceConnectionState.Disconnected
			   };

		void OnServiceDiscovered(GattStatus status)
		{
			// Services are read from the gatt handle rather than passed in by the callback; each
			// one becomes a DeviceService sharing _gatt, which in turn builds its characteristics
			// and descriptors.
			var services = _gatt.Services;

			if (services == null)
				return;

			// A failed discovery hands the waiting GetServices an empty list, so the next call
			// discovers again.
			Services = status == GattStatus.Success
				? services.Select(service => new DeviceService(_gatt, service)).ToList()
				: new List<DeviceService>();
		}

		/// <summary>
		/// Both read replies and notifications end here with the characteristic's current value, so
		/// a notification also completes a pending Read on that characteristic and raises
		/// ValueChanged.
		/// </summary>
		void OnCharacteristicRead(BluetoothGattCharacteristic characteristic, bool fromNotification = false, GattStatus status = GattStatus.Success)
			=> GetCharacteristic(characteristic)?.OnValueRead(characteristic.GetValue(), status);

		void OnCharacteristicWrite(BluetoothGattCharacteristic characteristic, GattStatus status)
			=> GetCharacteristic(characteristic)?.OnValueWrote(status);

		void OnDescriptorRead(BluetoothGattDescriptor descriptor, GattStatus status)
			=> GetDescriptor(descriptor)?.OnValueRead(descriptor.GetValue(), status);

		void OnDescriptorWrite(BluetoothGattDescriptor descriptor, GattStatus status)
			=> GetDescriptor(descriptor)?.OnValueWrote(status);

		/// <summary>
		/// Matches first the service and then the characteristic by short id, and the first match
		/// wins; a UUID of 0000180D-0000-1000-8000-00805F9B34FB compares as 180D. Null means no
		/// match, and the callers then drop the callback through their ?. calls.
		/// </summary>
		DeviceCharacteristic GetCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			// A characteristic with no parent service gives a null id, and no service can match it
			// because AsBluetoothId never returns null.
			var serviceId = characteristic.Service?.Uuid.AsBluetoothId();
			var service = Services.FirstOrDefault(x => x.Id == serviceId);

			if (service == null)
				return null;

			var characteristicId = characteristic.Uuid.AsBluetoothId();

			return service.Characteristics.FirstOrDefault(x => x.Id == characteristicId);
		}

		DeviceDescriptor GetDescriptor(BluetoothGattDescriptor descriptor)
		{
			// A descriptor is found only through its parent characteristic, so a descriptor whose
			// characteristic is unknown is dropped.
			var characteristic = GetCharacteristic(descriptor.Characteristic);
			if (characteristic == null)
				return null;

			var descriptorId = descriptor.Uuid.AsBluetoothId();

			return characteristic.Descriptors.FirstOrDefault(x => x.Id == descriptorId);
		}

		/// <summary>
		/// Each override calls the base method and then forwards to Device; as a nested class it
		/// can reach Device's private handlers.
		/// </summary>
		class GattCallback : BluetoothGattCallback
		{
			private readonly Device _device;

			public GattCallback(Device device)
			{
				_device = device;
			}

			public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
			{
				// The GATT status is not needed here: a failed attempt is reported as Disconnected.
				base.OnConnectionStateChange(gatt, status, newState);
				_device.OnConnectionStateChanged(newState);
			}

			public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
			{
				base.OnServicesDiscovered(gatt, status);
				_device.OnServiceDiscovered(status);
			}

			public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
			{
				base.OnCharacteristicRead(gatt, characteristic, status);
				_device.OnCharacteristicRead(characteristic, status: status);
			}

			public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
			{
				base.OnCharacteristicWrite(gatt, characteristic, status);
				_device.OnCharacteristicWrite(characteristic, status);
			}

			public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
			{
				base.OnCharacteristicChanged(gatt, characteristic);
				// Notifications carry no status, so the default Success applies and the value is
				// always delivered.
				_device.OnCharacteristicRead(characteristic, true);
			}

			public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
			{
				base.OnDescriptorRead(gatt, descriptor, status);
				_device.OnDescriptorRead(descriptor, status);
			}

			public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
			{
				base.OnDescriptorWrite(gatt, descriptor, status);
				_device.OnDescriptorWrite(descriptor, status);
			}
		}
	}
}
