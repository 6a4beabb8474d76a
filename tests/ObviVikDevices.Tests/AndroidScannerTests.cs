using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Java.Util;
using ObviVik.Devices.Droid;
using Xunit;
using static ObviVik.Devices.Tests.Ocigo;

namespace ObviVik.Devices.Tests
{
    public class AndroidScannerTests
    {
        static UUID Id(string shortId) => UUID.FromString($"0000{shortId}-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// Puts a keyboard and then an Ocigo in range of an adapter in the given state; the Ocigo
        /// answers 0x1A 0x2B on 2A23 and the frames, in order, on FFF2.
        /// </summary>
        static void PutOcigoInRange(State state, params byte[][] frames)
        {
            var serialNumber = new BluetoothGattCharacteristic(Id("2A23"), GattProperty.Read);
            serialNumber.QueueReplies(new byte[] { 0x1A, 0x2B });
            var data = new BluetoothGattCharacteristic(Id("FFF2"), GattProperty.Read);
            data.QueueReplies(frames);
            var ocigo = new BluetoothDevice("OCIGO", "00:11:22:33:44:66",
                new BluetoothGattService(Id("180A"), serialNumber),
                new BluetoothGattService(Id("FFF0"), new BluetoothGattCharacteristic(Id("FFF1"), GattProperty.Write), data));

            SimulatedWorld.State = state;
            SimulatedWorld.InRange.Clear();
            SimulatedWorld.InRange.Add(new ScanResult(new BluetoothDevice("Keyboard", "00:11:22:33:44:55"), -40));
            SimulatedWorld.InRange.Add(new ScanResult(ocigo, -50));
        }

        [Fact]
        public async Task RunsEveryJobThroughTheAndroidScanner()
        {
            PutOcigoInRange(State.On, Frame(0x00, 0x30), Frame(0x00, MouthpieceIn | 0x43), Frame(0x00, MouthpieceIn | 0x44, 0xF4, 0x01));
            var scanner = new BreathalyzerScanner();

            var device = await scanner.StartAndGetDevice();
            Assert.True(scanner.IsBluetoothEnabled);
            Assert.Equal("OCIGO", device.Brand);

            await device.Connect();
            Assert.True(device.IsConnected);
            Assert.Equal("1A2B", await device.GetSerialNumber());
            Assert.True(await device.CheckBatteryLevel());
            Assert.Equal(66, device.BatteryLevel);

            await device.StartBreathalyzerProcess();
            await Until(device, () => device.State == States.Result);
            Assert.Equal(0.5f, device.Measure);

            await device.Disconnect();
            Assert.False(device.IsConnected);
        }

        [Fact]
        public void BluetoothIsNotEnabledWhileTheAdapterIsOff()
        {
            PutOcigoInRange(State.Off);

            Assert.False(new BreathalyzerScanner().IsBluetoothEnabled);
        }
    }
}
