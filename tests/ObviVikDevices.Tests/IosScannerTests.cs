/*
 * Checks the iOS BreathalyzerScanner one behavior per test against CBPeripheral objects in
 * SimulatedWorld: discovery, the powered-off central, connecting, serial number, battery steps, a
 * breath test, polling without write response, and error frames. Each test builds the world afresh
 * through PutOcigoInRange or ConnectedOcigo before it creates a scanner.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CoreBluetooth;
using ObviVik.Devices.Example;
using ObviVik.Devices.iOS;
using Xunit;
using static ObviVik.Devices.Tests.Ocigo;

namespace ObviVik.Devices.Tests
{
    public class IosScannerTests
    {
        /// <summary>
        /// Puts a keyboard and then the simulated Ocigo in range of a powered-on central.
        /// </summary>
        static CBPeripheral PutOcigoInRange(byte[] serial, params byte[][] frames)
        {
            var ocigo = SimulatedOcigo.PutInRangeOfIos(serial, frames);
            SimulatedWorld.State = CBCentralManagerState.PoweredOn;
            // The keyboard goes ahead of the Ocigo, so discovery has to pass over a peripheral
            // that is not the breathalyzer.
            SimulatedWorld.Peripherals.Insert(0, new CBPeripheral("Keyboard", -40));
            return ocigo;
        }

        static async Task<IBreathalyzerDevice> ConnectedOcigo(params byte[][] frames)
        {
            PutOcigoInRange(new byte[] { 0x01 }, frames);
            var device = await new BreathalyzerScanner().StartAndGetDevice();
            await device.Connect();
            return device;
        }

        [Fact]
        public async Task FindsTheOcigoAmongOtherPeripherals()
        {
            var ocigo = PutOcigoInRange(new byte[] { 0x01 });
            var scanner = new BreathalyzerScanner();

            var device = await scanner.StartAndGetDevice();

            Assert.True(scanner.IsBluetoothEnabled);
            Assert.Same(device, scanner.Device);
            Assert.Equal("OCIGO", device.Brand);
            await device.Connect();
            // The peripheral returned by PutOcigoInRange is the one the scanner found, so its
            // State shows the central really connected it.
            Assert.Equal(CBPeripheralState.Connected, ocigo.State);
        }

        [Fact]
        public void BluetoothIsNotEnabledWhileTheCentralIsPoweredOff()
        {
            PutOcigoInRange(new byte[] { 0x01 });
            // This runs after PutOcigoInRange has set PoweredOn, so it overrides that state.
            SimulatedWorld.State = CBCentralManagerState.PoweredOff;

            Assert.False(new BreathalyzerScanner().IsBluetoothEnabled);
        }

        [Fact]
        public async Task ConnectsAndDisconnects()
        {
            var device = await ConnectedOcigo();
            Assert.True(device.IsConnected);
            Assert.True(await device.Connect().WaitAsync(Timeout));

            await device.Disconnect();
            Assert.False(device.IsConnected);
            SimulatedWorld.Peripherals.Clear();
            Assert.False(await device.Connect().WaitAsync(Timeout));
        }

        [Fact]
        public async Task ReadsTheSerialNumberAsHexAndNoUseCount()
        {
            PutOcigoInRange(new byte[] { 0x1A, 0x2B });
            var device = await new BreathalyzerScanner().StartAndGetDevice();
            await device.Connect();

            Assert.Equal("1A2B", await device.GetSerialNumber());
            Assert.Equal("1A2B", device.SerialNumber);
            // Serial bytes 0x1A 0x2B are expected as two uppercase hex digits each, "1A2B", also
            // kept in SerialNumber; ReadUseCount is expected to give null for this device.
            Assert.Null(await device.ReadUseCount());
        }

        [Fact]
        public async Task ChecksTheBatteryLevelStepByStep()
        {
            // Status bits 4-6 give battery steps 2, 3 and 6, expected as 33, 66 and 100. The test
            // expects the one-byte frame to be treated as malformed, and steps 1 and 0 to make
            // CheckBatteryLevel return false with IsBatteryTooLow set.
            var device = await ConnectedOcigo(Frame(0x00, 0x20), Frame(0x00, 0x30), Frame(0x00, 0x60), new byte[] { 0x0A }, Frame(0x00, 0x10), Frame(0x00, 0x00));

            var levels = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                Assert.True(await device.CheckBatteryLevel());
                levels.Add(device.BatteryLevel);
            }

            Assert.Equal(new[] { 33, 66, 100 }, levels);
            Assert.False(await device.CheckBatteryLevel());
            Assert.False(await device.CheckBatteryLevel());
            Assert.True(device.IsBatteryTooLow);
            Assert.False(await device.CheckBatteryLevel());
            Assert.True(device.IsBatteryTooLow);
        }

        [Fact]
        public async Task RunsABreathTestToItsResultSkippingAMalformedFrame()
        {
            // Status 0x42 has no mouthpiece bit and state 2, and 0xC3 adds the mouthpiece with
            // state 3. The three-byte frame is shorter than a status frame and must be skipped.
            // The last frame's measure 0x0100 = 256 thousandths gives the 0.256 asserted.
            var device = await ConnectedOcigo(
                Frame(0x00, 0x42),
                Frame(0x00, MouthpieceIn | 0x43),
                new byte[] { 0x0A, 0x00, 0x00 },
                Frame(0x00, MouthpieceIn | 0x44, 0x00, 0x01));
            var states = new List<States>();
            device.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(device.State))
                    states.Add(device.State);
            };

            await device.StartBreathalyzerProcess();
            await Until(device, () => device.Measure.HasValue);
            await device.Disconnect();

            Assert.Equal(new[] { States.WaitingMouthPiece, States.Blowing, States.Result }, states);
            Assert.Equal(0.256f, device.Measure);
        }

        [Fact]
        public async Task PollsThroughARequestCharacteristicWrittenWithoutResponse()
        {
            // Only WriteWithoutResponse is set on the request characteristic, so a poll that
            // waited for a write acknowledgement would hang; WaitAsync turns that into a failure
            // after Timeout.
            SimulatedOcigo.PutInRangeOfIos(new byte[] { 0x01 }, new[] { Frame(0x00, 0x30) }, CBCharacteristicProperties.WriteWithoutResponse);
            var device = await new BreathalyzerScanner().StartAndGetDevice();
            await device.Connect();

            Assert.True(await device.CheckBatteryLevel().WaitAsync(Timeout));
        }

        [Theory]
        [InlineData(0x10, 0x40, Errors.SensorError)]
        [InlineData(0x00, 0x10, Errors.LowBattery)]
        public async Task AnErrorFrameStopsThePolling(byte errors, byte status, Errors expected)
        {
            // The following mouthpiece-in frame shows whether polling halted: had it been read,
            // State would have moved on from Error.
            var device = await ConnectedOcigo(Frame(errors, status), Frame(0x00, MouthpieceIn | 0x43));

            await device.StartBreathalyzerProcess();
            await Until(device, () => device.State == States.Error);
            // The pause leaves time for any further poll to run before State is checked again.
            await Task.Delay(500);

            Assert.Equal(States.Error, device.State);
            Assert.Equal(expected, device.Error);
        }

        [Theory]
        [InlineData(0x08, 0x40, Errors.ComError)]
        [InlineData(0x10, 0x40, Errors.SensorError)]
        [InlineData(0x18, 0x40, Errors.HeatingError)]
        [InlineData(0x20, 0x40, Errors.FanError)]
        [InlineData(0x28, 0x40, Errors.CalculusError)]
        [InlineData(0x30, 0x40, Errors.UnknownError)]
        [InlineData(0x38, 0x40, Errors.OutOfTemperature)]
        [InlineData(0x11, 0x40, Errors.CalculusError)]
        [InlineData(0x00, 0x10, Errors.LowBattery)]
        public async Task ErrorFramesSetTheirError(byte errors, byte status, Errors expected)
        {
            // Error bytes 0x08 to 0x38, in steps of 8, map to ComError through OutOfTemperature.
            // 0x11 is expected as CalculusError, not SensorError. A zero error byte with battery
            // step 1 (status 0x10) gives LowBattery.
            var device = await ConnectedOcigo(Frame(errors, status));

            await device.CheckBatteryLevel();

            Assert.Equal(States.Error, device.State);
            Assert.Equal(expected, device.Error);
        }
    }
}
