/*
 * Grants BLE permission at once: the returned task is already complete with true.
 */
using System.Threading.Tasks;
using ObviVik.Devices;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.iOS
{
	public class BlePermissionService : IBlePermissionService
	{
		public Task<bool> RequestBlePermissions()
		{
			return Task.FromResult(true);
		}
	}
}
