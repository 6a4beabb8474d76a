/*
 * One service of a device, identified by Id, that lists its characteristics asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObviVik.Devices.Internals
{
    public interface IDeviceService
    {
        string Id { get; }
        
        Task<List<IDeviceCharacteristic>> GetCharacteristics();
    }
}
