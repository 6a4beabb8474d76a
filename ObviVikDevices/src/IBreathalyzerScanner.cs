/*
 * Declares scanning control, a Bluetooth-enabled flag and the current device, with change
 * notification, plus a call that starts scanning and awaits a device.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObviVik.Devices
{
    public interface IBreathalyzerScanner : INotifyPropertyChanged
    {
        IBreathalyzerDevice Device { get; }
        bool IsBluetoothEnabled { get; }

        void Start();
        void Stop();
        
        Task<IBreathalyzerDevice> StartAndGetDevice();
    }
}
