using System;
using System.Threading.Tasks;
using CoreBluetooth;
using Foundation;

namespace ObviVik.Devices.iOS.Internals
{
	public static class Helpers
	{
		public static string AsBluetoothId(this CBUUID id)
		{
			// Null maps to an empty string, which equals the id computed for a null service.
			if (id == null)
				return "";
			
			var idAsString = id.ToString().ToUpperInvariant();
			// Takes characters 4 to 7, e.g. "0000180D-0000-1000-8000-00805F9B34FB" gives "180D";
			// short forms like "180D" pass through.
			return (idAsString.Length >= 8)
				? idAsString.Substring(4, 4)
				: idAsString;
		}

		public static string AsLongBluetoothId(this CBUUID id)
		{
			if (id == null)
				return "";
			
			return AsLongBluetoothId(id.ToString().ToUpperInvariant());
		}
		
		public static string AsLongBluetoothId(this string part)
		{
			// A short id is left-padded, e.g. "180D" becomes
			// "0000180D-0000-1000-8000-00805F9B34FB"; a full 128-bit id is returned as it is.
			if (part.Length > 8)
				return part;

			var devicePart = part.PadLeft(8, '0');
			var commonPart = "-0000-1000-8000-00805F9B34FB";
			return devicePart + commonPart;
		}

		/// <summary>
		/// Completes an operation's pending task with its value, or fails it when CoreBluetooth
		/// reports an error.
		/// </summary>
		internal static void Complete<T>(this TaskCompletionSource<T> tcs, T value, NSError error)
		{
			if (error == null)
				tcs?.TrySetResult(value);
			else
				tcs?.TrySetException(new InvalidOperationException($"The GATT operation failed: {error}"));
		}
	}
}
