using System.Threading;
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
			var pending = _readValueTcs;
			if (pending != null)
				return pending.Task;

			var tcs = _readValueTcs = new TaskCompletionSource<byte[]>();
			// The stack refuses a read while it is busy: the task then fails, and the next Read asks
			// again.
			if (!_gatt.ReadDescriptor(_descriptor))
				OnValueRead(null, GattStatus.Failure);
			return tcs.Task;
		}

		public Task Write(byte[] data)
		{
			_descriptor.SetValue(data);

			// Replaces any pending write task; only the latest one is completed by the next write
			// callback.
			_writeValueTcs = new TaskCompletionSource<bool>();
			// The stack refuses a write while it is busy: the task then fails.
			if (!_gatt.WriteDescriptor(_descriptor))
				OnValueWrote(GattStatus.Failure);
			return _writeValueTcs.Task;
		}

		internal void OnValueRead(byte[] value, GattStatus status)
		{
			Interlocked.Exchange(ref _readValueTcs, null).Complete(value, status);
		}

		internal void OnValueWrote(GattStatus status)
		{
			_writeValueTcs.Complete(true, status);
		}
	}
}
