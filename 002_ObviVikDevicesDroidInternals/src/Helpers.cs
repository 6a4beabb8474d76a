using System;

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
    }
}
