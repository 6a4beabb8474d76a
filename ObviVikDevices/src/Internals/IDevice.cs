/*
 * Abstracts one Bluetooth peripheral: identity, signal strength and connection state with change
 * notification, connect and disconnect calls, and a listing of its services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObviVik.Devices.Internals
{
    public interface IDevice : INotifyPropertyChanged, IDisposable
    {
        string Name { get; }
        string Uuid { get; }
        int Rssi { get; }
        DeviceConnectionState ConnectionState { get; }

        Task<bool> Connect();
        void Disconnect();

        Task<List<IDeviceService>> GetServices();        
    }
}
