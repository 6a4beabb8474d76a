// Stand-in for Xamarin.iOS's CoreFoundation: the members that ObviVikDevicesiOS calls.
using System;
using System.Threading.Tasks;

namespace CoreFoundation
{
	/// <summary>
	/// Serial queue: each action runs after the ones dispatched before it, never inside the call
	/// that dispatches it.
	/// </summary>
	public class DispatchQueue
	{
		private readonly object _lock = new object();
		private Task _tail = Task.CompletedTask;

		public static DispatchQueue CurrentQueue { get; } = new DispatchQueue();

		public void DispatchAsync(Action action)
		{
			lock (_lock)
				_tail = _tail.ContinueWith(_ => action(), TaskScheduler.Default);
		}
	}
}
