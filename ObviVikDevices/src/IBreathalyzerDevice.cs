/*
 * Describes a breathalyzer as a client sees it: connection, serial number, battery, use count,
 * preheating progress, measure, error and state as properties with change notification, plus async
 * calls to connect, read values, start a test and disconnect.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObviVik.Devices
{
    public interface IBreathalyzerDevice : INotifyPropertyChanged
    {
        bool WithApiCalibration { get; }
        bool IsConnected { get; }
        string SerialNumber { get; }
        bool IsBatteryTooLow { get; }
        int BatteryLevel { get; }
        int? UsedCount { get; }

        bool HasPreheatingProgress { get; }
        float PreheatingPercentage { get; }
        float? Measure { get; }     
        Errors Error { get; }
        States State { get; }
        string Brand { get; }

        Task<bool> Connect();
        Task<string> GetSerialNumber();
        Task<int?> ReadUseCount();
        Task<bool> CheckBatteryLevel();
        Task StartBreathalyzerProcess();
        
        Task Disconnect();
    }
}
