/*
 * Wraps one GATT characteristic and turns Android's callback-based reads and writes into tasks.
 * Each request stores a TaskCompletionSource, issues the call on the shared BluetoothGatt, and
 * waits until Device's callback routing calls OnValueRead or OnValueWrote. Those complete the
 * stored task through Helpers.Complete. Concurrent Read calls share one pending task, while each
 * Write replaces the stored write task. SetupNotifications turns on local notification delivery
 * and then writes the matching enable or disable value to the descriptor with short id 2902.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.Droid.Internals
{
	public class DeviceCharacteristic : IDeviceCharacteristic
	{
		private readonly BluetoothGatt _gatt;
		private readonly BluetoothGattCharacteristic _characteristic;

		/// <summary>
		/// Null when no read is in flight; Read sets it and OnValueRead clears it.
		/// </summary>
		private TaskCompletionSource<byte[]> _readValueTcs;
		/// <summary>
		/// Holds only the most recent write's task, so a write callback completes whichever Write
		/// was called last.
		/// </summary>
		private TaskCompletionSource<bool> _writeValueTcs;

		public string Id { get; }
		public bool CanRead { get; }
		public bool CanWrite { get; }
		public bool HasNotification { get; }
		public List<DeviceDescriptor> Descriptors { get; }

		public event EventHandler<CharacteristicValueChangedArgs> ValueChanged;

		public DeviceCharacteristic(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
			_gatt = gatt;
			_characteristic = characteristic;

			Id = characteristic.Uuid.AsBluetoothId();

			var properties = _characteristic.Properties;
			CanRead = properties.HasFlag(GattProperty.Read);
			// Writes with and without response both count as writable.
			CanWrite = properties.HasFlag(GattProperty.Write) || properties.HasFlag(GattProperty.WriteNoResponse);
			// Only the Notify property is checked; a characteristic that offers only Indicate
			// reports false.
			HasNotification = properties.HasFlag(GattProperty.Notify);

			// A null descriptor list gives an empty one, so Descriptors is never null.
			Descriptors = characteristic.Descriptors?.Select(x => new DeviceDescriptor(_gatt, x))?.ToList() ?? new List<DeviceDescriptor>();
		}

		public Task<byte[]> Read()
		{
			// A second caller during an outstanding read gets the same task and receives the same
			// value or failure.
			var pending = _readValueTcs;
			if (pending != null)
				return pending.Task;

			var tcs = _readValueTcs = new TaskCompletionSource<byte[]>();
			// The stack refuses a read while another GATT operation is in flight: the task then
			// fails, and the next Read asks again.
			if (!_gatt.ReadCharacteristic(_characteristic))
				OnValueRead(null, GattStatus.Failure);
			return tcs.Task;
		}

		public Task Write(byte[] data)
		{
			// The value is stored on the characteristic first because WriteCharacteristic sends
			// whatever value the object holds.
			_characteristic.SetValue(data);

			_writeValueTcs = new TaskCompletionSource<bool>();
			// The stack refuses a write while another GATT operation is pending: the task then fails.
			if (!_gatt.WriteCharacteristic(_characteristic))
				OnValueWrote(GattStatus.Failure);
			return _writeValueTcs.Task;
		}

		public async Task SetupNotifications(bool state)
		{
			// If local delivery cannot be switched, the descriptor is not written and the method
			// returns without error.
			if (!_gatt.SetCharacteristicNotification(_characteristic, state))
				return;

			var descriptor = Descriptors.FirstOrDefault(x => x.Id == "2902");

			var value = state ? BluetoothGattDescriptor.EnableNotificationValue : BluetoothGattDescriptor.DisableNotificationValue;
			if (value == null || descriptor == null)
				return;

			// Awaiting the descriptor write lets a failed status surface from this method as an
			// InvalidOperationException.
			await descriptor.Write(value.ToArray());
		}

		public void Dump()
		{
			foreach (var descriptor in Descriptors)
			{
				var operations = Enumerable.Repeat('-', 2).ToArray();
				if (descriptor.CanRead)
					operations[0] = 'R';

				if (descriptor.CanWrite)
					operations[1] = 'W';
			}
		}

		internal void OnValueRead(byte[] value, GattStatus status)
		{
			// Cleared, in one step, before completion so the next Read issues a fresh request.
			Interlocked.Exchange(ref _readValueTcs, null).Complete(value, status);
			// A failed read changes no value.
			if (status == GattStatus.Success)
				ValueChanged?.Invoke(this, new CharacteristicValueChangedArgs(this, value));
		}

		internal void OnValueWrote(GattStatus status)
		{
			// A successful write completes the task with true; any other status fails it.
			_writeValueTcs.Complete(true, status);
		}
	}
}
