/*
 * Keeps a breathalyzer's observable state and passes link and GATT work to the wrapped IDevice.
 * Each state property raises PropertyChanged through SetProperty only when its value changes, and
 * drivers fill these properties from characteristic reads. ConnectionState changes from the device
 * reach IsConnected through DeviceOnPropertyChanged and OnConnectionStateChanged. Disconnect waits
 * for that property to turn false.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices
{
    /// <summary>
    /// Base of the breathalyzer drivers: holds the observable state and goes to the BLE device for
    /// the link and its characteristics.
    /// </summary>
    public abstract class BreathalyzerDevice : BaseBluetoothObject, IBreathalyzerDevice
    {
        private readonly IDevice _device;
        private bool _isConnected;
        private string _serialNumber;
        private bool _isBatteryTooLow;
        private int _batteryLevel;
        private int? _usedCount;
        private bool _hasPreheatingProgress;
        private float _preheatingPercentage;
        /// <summary>
        /// Null until OnMeasureReceived or a driver sets it; the example waits for a value here
        /// after State turns Result.
        /// </summary>
        private float? _measure;
        private Errors _error;
        private States _state;

        public abstract bool WithApiCalibration { get; }
        public abstract string Brand { get; }

        public bool IsConnected
        {
            get => _isConnected;
            private set => SetProperty(ref _isConnected, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            protected set => SetProperty(ref _serialNumber, value);
        }

        public bool IsBatteryTooLow
        {
            get => _isBatteryTooLow;
            protected set => SetProperty(ref _isBatteryTooLow, value);
        }

        public int BatteryLevel
        {
            get => _batteryLevel;
            protected set => SetProperty(ref _batteryLevel, value);
        }

        public int? UsedCount
        {
            get => _usedCount;
            protected set => SetProperty(ref _usedCount, value);
        }

        public bool HasPreheatingProgress
        {
            get => _hasPreheatingProgress;
            protected set => SetProperty(ref _hasPreheatingProgress, value);
        }

        public float PreheatingPercentage
        {
            get => _preheatingPercentage;
            protected set => SetProperty(ref _preheatingPercentage, value);
        }

        public float? Measure
        {
            get => _measure;
            protected set => SetProperty(ref _measure, value);
        }

        public Errors Error
        {
            get => _error;
            protected set => SetProperty(ref _error, value);
        }

        public States State
        {
            get => _state;
            protected set => SetProperty(ref _state, value);
        }

        protected BreathalyzerDevice(IDevice device)
        {
            _device = device;
            // Subscribing here keeps IsConnected following the device from construction on.
            _device.PropertyChanged += DeviceOnPropertyChanged;
        }

        /// <summary>
        /// The bool is the device's own answer; IsConnected follows separately, through the
        /// device's ConnectionState change.
        /// </summary>
        public Task<bool> Connect() => _device.Connect();

        /// <summary>
        /// Completes once the device reports the link as down.
        /// </summary>
        public Task Disconnect()
        {
            // The link is already down, so returning at once avoids waiting for a false that is
            // already there and raises no change.
            if (!IsConnected)
                return Task.CompletedTask;

            var tcs = new TaskCompletionSource<bool>();
            // Attached before the request, so a change raised during _device.Disconnect is still
            // caught.
            PropertyChanged += OnPropertyChanged;
            _device.Disconnect();
            return tcs.Task;

            void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // IsConnected turning true, or a change to any other property, leaves the handler
                // attached and the task pending.
                if (e.PropertyName != nameof(IsConnected) || IsConnected)
                    return;

                PropertyChanged -= OnPropertyChanged;
                tcs.TrySetResult(true);
            }
        }

        public abstract Task<string> GetSerialNumber();
        public abstract Task<int?> ReadUseCount();
        public abstract Task<bool> CheckBatteryLevel();
        public abstract Task StartBreathalyzerProcess();

        /// <summary>
        /// An override that skips the base leaves IsConnected unchanged, and Disconnect would then
        /// not complete.
        /// </summary>
        protected virtual void OnConnectionStateChanged(bool isConnected)
        {
            IsConnected = isConnected;
        }

        protected void OnMeasureReceived(float measure)
        {
            Measure = measure;
        }

        /// <summary>
        /// Gives null when the service or the characteristic is missing.
        /// </summary>
        protected async Task<IDeviceCharacteristic> Characteristic(string serviceId, string characteristicId)
        {
            // GetServices is called on each lookup, and the first service whose Id equals
            // serviceId is taken; with no match the method gives null.
            var service = (await _device.GetServices()).FirstOrDefault(x => x.Id == serviceId);
            if (service == null)
                return null;

            // A service without the characteristic also gives null, from FirstOrDefault.
            return (await service.GetCharacteristics()).FirstOrDefault(x => x.Id == characteristicId);
        }

        private void DeviceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Connected maps to true and every other connection state to false.
            if (e.PropertyName == nameof(IDevice.ConnectionState))
                OnConnectionStateChanged(_device.ConnectionState == DeviceConnectionState.Connected);
        }
    }
}
