using Android.Bluetooth;
using Android.Bluetooth.LE;
using CoreBluetooth;
using Java.Util;

namespace ObviVik.Devices.Example
{
    /// <summary>
    /// Puts one simulated Ocigo, and nothing else, in range of a platform's stand-in: service 180A
    /// with 2A23 answering the serial bytes, and service FFF0 with FFF1 writable (the poll request)
    /// and FFF2 answering the frames in order, the last one repeating. On iOS, FFF1 may take writes
    /// without response instead.
    /// </summary>
    public static class SimulatedOcigo
    {
        public static CBPeripheral PutInRangeOfIos(byte[] serial, byte[][] frames, CBCharacteristicProperties request = CBCharacteristicProperties.Write)
        {
            var serialNumber = new CBCharacteristic(CBUUID.FromString("2A23"), CBCharacteristicProperties.Read);
            serialNumber.QueueReplies(serial);
            var data = new CBCharacteristic(CBUUID.FromString("FFF2"), CBCharacteristicProperties.Read);
            data.QueueReplies(frames);
            var ocigo = new CBPeripheral("Ocigo 7", -50,
                new CBService(CBUUID.FromString("180A"), serialNumber),
                new CBService(CBUUID.FromString("FFF0"), new CBCharacteristic(CBUUID.FromString("FFF1"), request), data));

            CoreBluetooth.SimulatedWorld.Peripherals.Clear();
            CoreBluetooth.SimulatedWorld.Peripherals.Add(ocigo);
            return ocigo;
        }

        public static void PutInRangeOfAndroid(byte[] serial, byte[][] frames)
        {
            var serialNumber = new BluetoothGattCharacteristic(Id("2A23"), GattProperty.Read);
            serialNumber.QueueReplies(serial);
            var data = new BluetoothGattCharacteristic(Id("FFF2"), GattProperty.Read);
            data.QueueReplies(frames);
            var ocigo = new BluetoothDevice("OCIGO", "00:11:22:33:44:66",
                new BluetoothGattService(Id("180A"), serialNumber),
                new BluetoothGattService(Id("FFF0"), new BluetoothGattCharacteristic(Id("FFF1"), GattProperty.Write), data));

            Android.Bluetooth.SimulatedWorld.InRange.Clear();
            Android.Bluetooth.SimulatedWorld.InRange.Add(new ScanResult(ocigo, -50));
        }

        static UUID Id(string shortId) => UUID.FromString($"0000{shortId}-0000-1000-8000-00805F9B34FB");
    }
}
