/*
 * Drives one Android BreathalyzerScanner and the device it finds through every job in turn against
 * SimulatedWorld: scan, connect, serial number, battery check, breath test and disconnect. A
 * second test checks that IsBluetoothEnabled follows the adapter state.
 */
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using ObviVik.Devices.Droid;
using ObviVik.Devices.Example;
using Xunit;
using static ObviVik.Devices.Tests.Ocigo;

namespace ObviVik.Devices.Tests
{
    public class AndroidScannerTests
    {
        /// <summary>
        /// Puts a keyboard and then the simulated Ocigo, with serial bytes 0x1A 0x2B, in range of
        /// an adapter in the given state.
        /// </summary>
        static void PutOcigoInRange(State state, params byte[][] frames)
        {
            SimulatedOcigo.PutInRangeOfAndroid(new byte[] { 0x1A, 0x2B }, frames);
            SimulatedWorld.State = state;
            // Putting the keyboard at index 0 places it ahead of the Ocigo, so the scanner must
            // skip a result that is not a breathalyzer rather than take the first one.
            SimulatedWorld.InRange.Insert(0, new ScanResult(new BluetoothDevice("Keyboard", "00:11:22:33:44:55"), -40));
        }

        [Fact]
        public async Task RunsEveryJobThroughTheAndroidScanner()
        {
            // Status 0x30 is battery step 3, expected as 66. The last frame's measure bytes 0xF4
            // 0x01, low byte first, make 0x01F4 = 500 thousandths, the 0.5 asserted below.
            PutOcigoInRange(State.On, Frame(0x00, 0x30), Frame(0x00, MouthpieceIn | 0x43), Frame(0x00, MouthpieceIn | 0x44, 0xF4, 0x01));
            var scanner = new BreathalyzerScanner();

            var device = await scanner.StartAndGetDevice();
            Assert.True(scanner.IsBluetoothEnabled);
            Assert.Equal("OCIGO", device.Brand);

            await device.Connect();
            Assert.True(device.IsConnected);
            Assert.True(await device.Connect().WaitAsync(Timeout));
            Assert.Equal("1A2B", await device.GetSerialNumber());
            Assert.True(await device.CheckBatteryLevel());
            Assert.Equal(66, device.BatteryLevel);

            await device.StartBreathalyzerProcess();
            await Until(device, () => device.Measure.HasValue);
            Assert.Equal(0.5f, device.Measure);

            await device.Disconnect();
            Assert.False(device.IsConnected);
            SimulatedWorld.InRange.Clear();
            // With nothing left in range, a new Connect must finish with false; WaitAsync throws
            // if it is still pending after Timeout.
            Assert.False(await device.Connect().WaitAsync(Timeout));
        }

        [Fact]
        public void BluetoothIsNotEnabledWhileTheAdapterIsOff()
        {
            PutOcigoInRange(State.Off);

            Assert.False(new BreathalyzerScanner().IsBluetoothEnabled);
        }
    }
}
