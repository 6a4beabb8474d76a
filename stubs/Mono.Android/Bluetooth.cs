// Stand-in for Xamarin.Android's Mono.Android: the Android.Bluetooth members that
// ObviVikDevicesDroidInternals calls. It plays the phone's Bluetooth stack and the devices that
// the caller puts in SimulatedWorld; every BluetoothGattCallback call comes after the call that
// caused it has returned, in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
	/// <summary>
	/// What the stand-in simulates; a test or the example sets it before it makes a scanner.
	/// </summary>
	public static class SimulatedWorld
	{
		public static List<ScanResult> InRange { get; } = new List<ScanResult>();
		public static State State { get; set; } = State.On;
	}

	/// <summary>
	/// Runs the stack's callbacks one after another, each after the call that caused it.
	/// </summary>
	static class CallbackThread
	{
		private static readonly object Lock = new object();
		private static Task _tail = Task.CompletedTask;

		internal static bool Post(Action callback)
		{
			lock (Lock)
				_tail = _tail.ContinueWith(_ => callback(), TaskScheduler.Default);
			return true;
		}
	}

	public enum State
	{
		Off,
		TurningOn,
		On,
		TurningOff
	}

	public enum GattStatus
	{
		Success = 0,
		Failure = 257
	}

	public enum ProfileState
	{
		Disconnected,
		Connecting,
		Connected,
		Disconnecting
	}

	[Flags]
	public enum GattProperty
	{
		Read = 0x02,
		WriteNoResponse = 0x04,
		Write = 0x08,
		Notify = 0x10
	}

	[Flags]
	public enum GattDescriptorPermission
	{
		Read = 0x01,
		Write = 0x10
	}

	public class BluetoothAdapter
	{
		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		public State State => SimulatedWorld.State;
		public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();
	}

	/// <summary>
	/// A simulated device: its name, its address and its GATT services.
	/// </summary>
	public class BluetoothDevice
	{
		private readonly BluetoothGattService[] _services;

		public string Name { get; }
		public string Address { get; }

		public BluetoothDevice(string name, string address, params BluetoothGattService[] services)
		{
			Name = name;
			Address = address;
			_services = services;
		}

		public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
			=> new BluetoothGatt(this, callback, _services);
	}

	public class BluetoothGatt
	{
		private readonly BluetoothDevice _device;
		private readonly BluetoothGattCallback _callback;
		private readonly IList<BluetoothGattService> _services;

		/// <summary>
		/// Empty until the services are discovered.
		/// </summary>
		public IList<BluetoothGattService> Services { get; private set; } = new List<BluetoothGattService>();

		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback, IList<BluetoothGattService> services)
		{
			_device = device;
			_callback = callback;
			_services = services;
		}

		/// <summary>
		/// Connects to a device in range; an attempt on one out of range fails.
		/// </summary>
		public bool Connect() => CallbackThread.Post(() =>
		{
			if (SimulatedWorld.InRange.Any(result => result.Device == _device))
				_callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
			else
				_callback.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected);
		});

		public void Disconnect()
			=> CallbackThread.Post(() => _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));

		public bool DiscoverServices() => CallbackThread.Post(() =>
		{
			Services = _services;
			_callback.OnServicesDiscovered(this, GattStatus.Success);
		});

		public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => CallbackThread.Post(() =>
		{
			characteristic.Answer();
			_callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
		});

		/// <summary>
		/// The characteristic keeps the value set on it before the write.
		/// </summary>
		public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
			=> CallbackThread.Post(() => _callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success));

		/// <summary>
		/// The simulated device sends no notifications.
		/// </summary>
		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => true;

		public bool ReadDescriptor(BluetoothGattDescriptor descriptor)
			=> CallbackThread.Post(() => _callback.OnDescriptorRead(this, descriptor, GattStatus.Success));

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
			=> CallbackThread.Post(() => _callback.OnDescriptorWrite(this, descriptor, GattStatus.Success));
	}

	public abstract class BluetoothGattCallback
	{
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
		}

		public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
		{
		}

		public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
		}

		public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
		{
		}

		public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
		{
		}
	}

	public class BluetoothGattService
	{
		public UUID Uuid { get; }
		public IList<BluetoothGattCharacteristic> Characteristics { get; }

		public BluetoothGattService(UUID uuid, params BluetoothGattCharacteristic[] characteristics)
		{
			Uuid = uuid;
			Characteristics = characteristics;
			foreach (var characteristic in characteristics)
				characteristic.Service = this;
		}
	}

	public class BluetoothGattCharacteristic
	{
		private readonly ConcurrentQueue<byte[]> _replies = new ConcurrentQueue<byte[]>();
		private byte[] _value;

		public UUID Uuid { get; }
		public GattProperty Properties { get; }
		public BluetoothGattService Service { get; internal set; }
		/// <summary>
		/// The simulated device has no descriptors.
		/// </summary>
		public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();

		public BluetoothGattCharacteristic(UUID uuid, GattProperty properties)
		{
			Uuid = uuid;
			Properties = properties;
		}

		public bool SetValue(byte[] value)
		{
			_value = value;
			return true;
		}

		/// <summary>
		/// The last value set, written or read.
		/// </summary>
		public byte[] GetValue() => _value;

		/// <summary>
		/// Queues the device's answers to the next reads, one a read; the last one read stays as
		/// the value and answers every read after it.
		/// </summary>
		public void QueueReplies(params byte[][] replies)
		{
			foreach (var reply in replies)
				_replies.Enqueue(reply);
		}

		internal void Answer()
		{
			if (_replies.TryDequeue(out var reply))
				_value = reply;
		}
	}

	public class BluetoothGattDescriptor
	{
		private byte[] _value;

		public static IList<byte> EnableNotificationValue { get; } = new byte[] { 0x01, 0x00 };
		public static IList<byte> DisableNotificationValue { get; } = new byte[] { 0x00, 0x00 };

		public UUID Uuid { get; }
		public GattDescriptorPermission Permissions { get; }
		public BluetoothGattCharacteristic Characteristic { get; }

		public bool SetValue(byte[] value)
		{
			_value = value;
			return true;
		}

		public byte[] GetValue() => _value;
	}
}
