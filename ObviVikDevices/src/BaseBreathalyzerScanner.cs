/*
 * Finds the first breathalyzer that the adapter reports and publishes it as Device. The
 * constructor subscribes to the adapter's events and reads its state once, so IsBluetoothEnabled
 * is correct before any adapter change arrives. A reported device whose name matches becomes an
 * OcigoDevice and stops the scan, and any other is disposed. StartAndGetDevice turns the Device
 * change into a task.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ObviVik.Devices.Implementations;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices
{
    /// <summary>
    /// Scans through a platform adapter; the first breathalyzer found becomes Device and stops the
    /// scan, and every other device found is disposed.
    /// </summary>
    public abstract class BaseBreathalyzerScanner : BaseBluetoothObject, IBreathalyzerScanner
    {
        private readonly BaseBluetoothAdapter _adapter;
        private IBreathalyzerDevice _device;
        private bool _isBluetoothEnabled;

        public IBreathalyzerDevice Device
        {
            get => _device;
            private set => SetProperty(ref _device, value);
        }

        public bool IsBluetoothEnabled
        {
            get => _isBluetoothEnabled;
            private set => SetProperty(ref _isBluetoothEnabled, value);
        }

        protected BaseBreathalyzerScanner(BaseBluetoothAdapter adapter)
        {
            _adapter = adapter;
            _adapter.DeviceFound += AdapterOnDeviceFound;
            _adapter.PropertyChanged += AdapterOnPropertyChanged;
            // Null event args are fine here, since the handler ignores them and reads the
            // adapter's State itself.
            AdapterOnPropertyChanged(_adapter, null);
        }

        public void Start() => _adapter.StartScan();

        public void Stop() => _adapter.StopScan();

        public Task<IBreathalyzerDevice> StartAndGetDevice()
        {
            // A device already found is returned at once, without starting another scan.
            if (Device != null)
                return Task.FromResult(Device);

            var tcs = new TaskCompletionSource<IBreathalyzerDevice>();
            // Handler attached before the scan starts so the Device change cannot be missed.
            PropertyChanged += OnPropertyChanged;
            Start();
            return tcs.Task;

            void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // IsBluetoothEnabled changes arrive on the same event and must not complete the
                // task.
                if (e.PropertyName != nameof(Device))
                    return;

                PropertyChanged -= OnPropertyChanged;
                tcs.TrySetResult(Device);
            }
        }

        private void AdapterOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsBluetoothEnabled = _adapter.State == BluetoothAdapterState.On;
        }

        private void AdapterOnDeviceFound(object sender, IDevice device)
        {
            // The name matches anywhere, ignoring case. A null name lifts the comparison to null,
            // which is false, so that device is disposed.
            if (device.Name?.IndexOf(OcigoDevice.NAME, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Stop();
                Device = new OcigoDevice(device);
            }
            else
            {
                device.Dispose();
            }
        }
    }
}
