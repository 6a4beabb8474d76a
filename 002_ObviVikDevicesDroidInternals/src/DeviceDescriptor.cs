using System.Threading.Tasks;
using Android.Bluetooth;

namespace ObviVik.Devices.Droid.Internals
{
	/// <summary>
	/// Descriptor counterpart of DeviceCharacteristic, with the same single pending read and
	/// last-write-wins task rules.
	/// </summary>
	public class DeviceDescriptor
	{
		private readonly BluetoothGatt _gatt;
		private readonly BluetoothGattDescriptor _descriptor;

		private TaskCompletionSource<byte[]> _readValueTcs;
		private TaskCompletionSource<bool> _writeValueTcs;

		public string Id { get; }
		public bool CanRead { get; }
		public bool CanWrite { get; }

		public DeviceDescriptor(BluetoothGatt gatt, BluetoothGattDescriptor descriptor)
		{
			_gatt = gatt;
			_descriptor = descriptor;

			Id = _descriptor.Uuid.AsBluetoothId();

			// Uses the descriptor's permission flags, which the platform may report as empty for
			// remote descriptors.
			CanRead = _descriptor.Permissions.HasFlag(GattDescriptorPermission.Read);
			CanWrite = _descriptor.Permissions.HasFlag(GattDescriptorPermission.Write);
		}

		public Task<byte[]> Read()
		{
			if (_readValueTcs != null)
				return _readValueTcs.Task;

			_readValueTcs = new TaskCompletionSource<byte[]>();
			_gatt.ReadDescriptor(_descriptor);
			return _readValueTcs.Task;
		}

		public Task Write(byte[] data)
		{
			_descriptor.SetValue(data);

			// Replaces any pending write task; only the latest one is completed by the next write
			// callback.
			_writeValueTcs = new TaskCompletionSource<bool>();
			_gatt.WriteDescriptor(_descriptor);
			return _writeValueTcs.Task;
		}

		internal void OnValueRead(byte[] value)
		{
			_readValueTcs?.TrySetResult(value);
			_readValueTcs = null;
		}

		internal void OnValueWrote()
		{
			_writeValueTcs?.TrySetResult(true);
		}
	}
}
