// Stand-in for Xamarin.iOS's Foundation: the members that ObviVikDevicesiOS calls.
using System;

namespace Foundation
{
	public class NSData
	{
		private readonly byte[] _bytes;

		private NSData(byte[] bytes)
		{
			_bytes = bytes;
		}

		public static NSData FromArray(byte[] bytes) => new NSData((byte[])bytes.Clone());

		public byte[] ToArray() => (byte[])_bytes.Clone();
	}

	public class NSNumber
	{
		public int Int32Value { get; }

		public NSNumber(int value)
		{
			Int32Value = value;
		}
	}

	/// <summary>
	/// The simulated peripherals report no errors, so none is ever made.
	/// </summary>
	public class NSError
	{
	}

	public class NSErrorEventArgs : EventArgs
	{
	}
}
