// Stand-in for Xamarin.Android's Mono.Android: the Android.App, Android.Content and Java.Util
// members that ObviVikDevicesDroidInternals calls.
using System;

namespace Android.Content
{
	public class Context
	{
	}
}

namespace Android.App
{
	public static class Application
	{
		public static Android.Content.Context Context { get; } = new Android.Content.Context();
	}
}

namespace Java.Util
{
	public class UUID
	{
		private readonly Guid _uuid;

		private UUID(Guid uuid)
		{
			_uuid = uuid;
		}

		public static UUID FromString(string name) => new UUID(Guid.Parse(name));

		public override string ToString() => _uuid.ToString();
	}
}
