/*
 * Carries the characteristic that produced a value and the raw bytes it read or notified; both are
 * fixed at construction for ValueChanged handlers.
 */
using System;

namespace ObviVik.Devices.Internals
{
    /// <summary>
    /// Value read or notified by a characteristic.
    /// </summary>
    public class CharacteristicValueChangedArgs : EventArgs
    {
        public IDeviceCharacteristic Characteristic { get; }
        public byte[] Value { get; }

        public CharacteristicValueChangedArgs(IDeviceCharacteristic characteristic, byte[] value)
        {
            Characteristic = characteristic;
            Value = value;
        }
    }
}
