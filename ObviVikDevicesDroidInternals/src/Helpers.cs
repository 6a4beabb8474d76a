using System;
using System.Threading.Tasks;
using Android.Bluetooth;

namespace ObviVik.Devices.Droid.Internals
{
	public static class Helpers
	{
		/// <summary>
		/// Returns an empty string for a null UUID.
		/// </summary>
		public static string AsBluetoothId(this Java.Util.UUID uuid)
		{
			if (uuid == null)
				return "";

			var id = uuid.ToString().ToUpperInvariant();

			// Keep the 16-bit short id
			if (id.Length >= 8)
				id = id.Substring(4, 4);

			return id;
		}

		/// <summary>
		/// Completes an operation's pending task with its value, or fails it when the stack refuses
		/// the operation or reports a failed status.
		/// </summary>
		internal static void Complete<T>(this TaskCompletionSource<T> tcs, T value, GattStatus status)
		{
			if (status == GattStatus.Success)
				tcs?.TrySetResult(value);
			else
				tcs?.TrySetException(new InvalidOperationException($"The GATT operation failed: {status}"));
		}
    }
}
