/*
 * Wraps one discovered GATT service and builds a DeviceCharacteristic for each of its
 * characteristics at construction, all sharing the connection's BluetoothGatt. GetCharacteristics
 * returns an already completed task holding a new list of that fixed set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.Droid.Internals
{
	public class DeviceService : IDeviceService
	{
		private readonly BluetoothGattService _service;
		public string Id { get; }

        public List<DeviceCharacteristic> Characteristics { get; } 

		public DeviceService(BluetoothGatt gatt, BluetoothGattService service)
		{
			_service = service;
			
			Id = _service.Uuid.AsBluetoothId();
			Characteristics = service.Characteristics?.Select(x => new DeviceCharacteristic(gatt, x))?.ToList() ?? new List<DeviceCharacteristic>();
		}

        public Task<List<IDeviceCharacteristic>> GetCharacteristics()
	        => Task.FromResult(Characteristics?.Cast<IDeviceCharacteristic>().ToList());
	}
}
