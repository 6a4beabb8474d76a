/*
 * Abstracts one characteristic of a device service: capability flags, raw byte reads and writes,
 * notification setup, and a value-changed event for pushed data.
 */
using System;
using System.Threading.Tasks;

namespace ObviVik.Devices.Internals
{
    public interface IDeviceCharacteristic
    {
        event EventHandler<CharacteristicValueChangedArgs> ValueChanged;

        string Id { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool HasNotification { get; }

        Task<byte[]> Read();
        Task Write(byte[] data);
        
        Task SetupNotifications(bool state);
        
        void Dump();
    }
}
