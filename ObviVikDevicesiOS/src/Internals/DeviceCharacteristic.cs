/*
 * Wraps one characteristic of a peripheral, reading its capability flags once at construction.
 * Read and Write issue CoreBluetooth requests and return tasks that the owning Device completes by
 * calling OnValueRead or OnValueWrote when the peripheral's callbacks arrive. Notifications come
 * back through the same read path and surface through ValueChanged.
 */
using System;
using System.Threading.Tasks;
using CoreBluetooth;
using Foundation;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.iOS.Internals
{
	public class DeviceCharacteristic : IDeviceCharacteristic
	{
		private readonly CBPeripheral _device;
		private readonly CBCharacteristic _characteristic;
		private TaskCompletionSource<byte[]> _readValueTcs;
		private TaskCompletionSource<bool> _writeValueTcs;

		public event EventHandler<CharacteristicValueChangedArgs> ValueChanged;

		public string Id { get; }
		public bool CanRead { get; }
		public bool CanWrite { get; }
		public bool HasNotification { get; }
		
		public DeviceCharacteristic(CBPeripheral device, CBCharacteristic characteristic)
		{
			_device = device;
			_characteristic = characteristic;
			Id = characteristic.UUID.AsBluetoothId();

			var cbProperties = _characteristic.Properties;
			CanRead = cbProperties.HasFlag(CBCharacteristicProperties.Read);
			CanWrite = cbProperties.HasFlag(CBCharacteristicProperties.Write) || cbProperties.HasFlag(CBCharacteristicProperties.WriteWithoutResponse);
			HasNotification = cbProperties.HasFlag(CBCharacteristicProperties.Notify);
		}

		public Task<byte[]> Read()
		{
			// A read already in flight is shared, so callers before its callback get the same task
			// instead of a second request.
			if (_readValueTcs != null)
				return _readValueTcs.Task;

			_readValueTcs = new TaskCompletionSource<byte[]>();
			_device.ReadValue(_characteristic);
			return _readValueTcs.Task;
		}
		
	
		public Task Write(byte[] data)
		{
			// Prefers acknowledged writes when supported; without-response writes get no completion
			// callback, so they are done once handed on.
			var writeType = _characteristic.Properties.HasFlag(CBCharacteristicProperties.Write) ? CBCharacteristicWriteType.WithResponse : CBCharacteristicWriteType.WithoutResponse;
	
			// A new source is made for each write, and OnValueWrote completes whichever one is
			// current.
			_writeValueTcs = new TaskCompletionSource<bool>();
			_device.WriteValue(Foundation.NSData.FromArray(data), _characteristic, writeType);
			return writeType == CBCharacteristicWriteType.WithResponse ? _writeValueTcs.Task : Task.CompletedTask;
		}

		public Task SetupNotifications(bool state)
		{
			// Completes at once without waiting to learn whether the peripheral accepted the
			// change.
			_device.SetNotifyValue(state, _characteristic);
			return Task.CompletedTask;
		}
		

		public void Dump()
		{
			throw new NotImplementedException();
		}
	
		internal void OnValueRead(byte[] value, NSError error)
		{
			// For a notification no read is pending, so the source is null and Complete does
			// nothing. Clearing it makes the next Read issue a new request.
			_readValueTcs.Complete(value, error);
			_readValueTcs = null;
			
			// Raised for every value, whether read or notified; a failed read changes no value.
			if (error == null)
				ValueChanged?.Invoke(this, new CharacteristicValueChangedArgs(this, value));
		}

		internal void OnValueWrote(NSError error)
		{
			_writeValueTcs.Complete(true, error);
		}
	}
}
