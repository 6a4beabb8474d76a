/*
 * Wraps one discovered service of a peripheral and discovers its characteristics on demand.
 * GetCharacteristics returns the cached list, or requests discovery and completes when
 * CharacteristicsDiscovered sets Characteristics. The owning Device calls
 * CharacteristicsDiscovered from the peripheral's callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreBluetooth;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.iOS.Internals
{
	public class DeviceService : BaseBluetoothObject, IDeviceService
	{
		private readonly CBPeripheral _device;
		private readonly CBService _service;
		
		private List<DeviceCharacteristic> _characteristics;
	
		public string Id { get; }

		public List<DeviceCharacteristic> Characteristics
		{
			get => _characteristics;
			private set => SetProperty(ref _characteristics, value);
		}

		public DeviceService(CBPeripheral device, CBService service)
		{
			_device = device;
			_service = service;
			Id = _service.UUID.AsBluetoothId();
		}
		
		public Task<List<IDeviceCharacteristic>> GetCharacteristics()
		{
			// Unlike Device.GetServices, an empty list counts as cached, so a discovery that found
			// nothing or failed is never retried.
			if (Characteristics != null)
				return Task.FromResult(Characteristics.Cast<IDeviceCharacteristic>().ToList());
			
			var tcs = new TaskCompletionSource<List<IDeviceCharacteristic>>();
			PropertyChanged += OnDevicePropertyChanged;
			_device.DiscoverCharacteristics(_service);
			return tcs.Task;

			void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != "Characteristics")
					return;
				
				PropertyChanged -= OnDevicePropertyChanged;
				tcs.TrySetResult(Characteristics.Cast<IDeviceCharacteristic>().ToList());
			}
		}

		internal void CharacteristicsDiscovered()
		{
			// A null list from the service becomes empty so that a pending GetCharacteristics
			// still completes.
			Characteristics = _service.Characteristics?.Select(x => new DeviceCharacteristic(_device, x)).ToList() ?? new List<DeviceCharacteristic>();
		}
	}
}
