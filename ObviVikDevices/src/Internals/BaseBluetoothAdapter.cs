/*
 * Base of the platform adapters: publishes the adapter State as an observable property and
 * forwards scan start and stop to the platform's implementation.
 */
using System;

namespace ObviVik.Devices.Internals
{
    /// <summary>
    /// Platform adapter: scans for peripherals and hands each one found to DeviceFound.
    /// </summary>
    public abstract class BaseBluetoothAdapter : BaseBluetoothObject
    {
        private BluetoothAdapterState _state;

        public event EventHandler<IDevice> DeviceFound;

        public BluetoothAdapterState State
        {
            get => _state;
            protected set => SetProperty(ref _state, value);
        }

        public void StartScan() => InternalStartScan();

        public void StopScan() => InternalStopScan();

        protected abstract void InternalStartScan();

        protected abstract void InternalStopScan();

        /// <summary>
        /// With no DeviceFound subscriber, a found device is dropped and not disposed.
        /// </summary>
        protected void OnDeviceFound(IDevice device) => DeviceFound?.Invoke(this, device);
    }
}
