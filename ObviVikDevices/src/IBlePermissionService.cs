/*
 * Declares one asynchronous permission request whose boolean result reports the outcome.
 */
using System.Threading.Tasks;

namespace ObviVik.Devices
{
    public interface IBlePermissionService
    {
        Task<bool> RequestBlePermissions();
    }
}
