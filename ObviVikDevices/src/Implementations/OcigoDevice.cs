/*
 * Drives an OCIGO breathalyzer over Bluetooth by polling. Each poll writes a fixed request frame
 * to one characteristic of the FFF0 service and reads an 11-byte reply from another.
 * SendAndReceiveFrame decodes that reply into error, state, battery and measure, and ProcessFrame
 * applies the result to the inherited public properties. CheckBatteryLevel runs a single poll,
 * while StartBreathalyzerProcess repeats polls every 100 ms in the background until an error state
 * arrives or a disconnect clears the shared _started flag. The two characteristics are looked up
 * once and then cached, and the serial number comes from the device information service.
 */
using System;
using System.Threading.Tasks;
using ObviVik.Devices.Internals;

namespace ObviVik.Devices.Implementations
{
    class OcigoDevice : BreathalyzerDevice
    {
        public const string NAME = "ocigo";
        private const string DEVICE_INFORMATION_SERVICE_ID = "180A";
        private const string DEVICE_INFORMATION_SERVICE_SERIAL_NUMBER_CHARACTERISTIC_ID = "2A23";
        private const string OCIGO_SERVICE_ID = "FFF0";
        private const string OCIGO_SERVICE_REQUEST_CHARACTERISTIC_ID = "FFF1";
        private const string OCIGO_SERVICE_DATA_CHARACTERISTIC_ID = "FFF2";
        /// <summary>
        /// Written unchanged before every read of the data characteristic.
        /// </summary>
        private static readonly byte[] FRAME_REQUEST = new byte[] {0x04, 0x4B, 0x6B, 0xC0, 0xC1};
        private IDeviceCharacteristic _requestCharacteristic = null;
        private IDeviceCharacteristic _responseCharacteristic = null;
        /// <summary>
        /// Shared between the polling loop and OnConnectionStateChanged; clearing it ends the loop
        /// at its next check.
        /// </summary>
        private bool _started;
        public override bool WithApiCalibration => false;
        public override string Brand => "OCIGO";
        
        public OcigoDevice(IDevice device) : base(device)
        {
            // Tells clients not to expect a preheating percentage from this device.
            HasPreheatingProgress = false;
        }
        
        public override async Task<string> GetSerialNumber()
        {
            var serialNumberBytes = await (await Characteristic(DEVICE_INFORMATION_SERVICE_ID,
                    DEVICE_INFORMATION_SERVICE_SERIAL_NUMBER_CHARACTERISTIC_ID))
                .Read();
            // Gives hex text without separators; for example, bytes 01 AB give "01AB".
            SerialNumber = BitConverter.ToString(serialNumberBytes)
                .ToUpperInvariant()
                .Replace("-", "");

            return SerialNumber;
        }

        public override Task<int?> ReadUseCount()
        {
            // No use count is read from this device, so the result is always null.
            return Task.FromResult<int?>(null);
        }
        
        public override async Task<bool> CheckBatteryLevel()
        {            
            var frame = await SendAndReceiveFrame();
            // A rejected frame tells nothing of the battery, so the check does not pass.
            if (frame == null)
                return false;

            ProcessFrame(frame);
            // Battery step 0 maps to 0 %, below the 10 % limit, so the check fails; step 1 arrives
            // as a LowBattery error and fails too.
            return !IsBatteryTooLow;
        }

        public override Task StartBreathalyzerProcess()
        {
            _started = true;

            // The loop is not awaited, so the returned task completes at once while polling
            // continues in the background.
            Task.Run(async () =>
            {
                while (_started)
                {

                    // A reply that fails validation yields a null frame, which throws inside
                    // ProcessFrame. The catch swallows that and any other failure, and polling
                    // resumes after the delay.
                    try
                    {
                        var result = await SendAndReceiveFrame();
                        ProcessFrame(result);
                        // An error state ends polling; this covers decoded errors as well as state
                        // codes 5 and 7.
                        if (result.State == States.Error)
                        {
                            _started = false;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    await Task.Delay(100);
                }
            }).ConfigureAwait(false);

            return Task.CompletedTask;
        }

        private async Task<FrameResult> SendAndReceiveFrame()
        {
            var (request, response) = await LoadCharacteristics();
            await request.Write(FRAME_REQUEST);
            var data = await response.Read();

            // A valid reply has exactly 11 bytes, header byte 0x0A, and 0xC2 0xC1 at bytes 3 and
            // 4; anything else gives null.
            if (data.Length != 11 || data[0] != 0x0A || data[3] != 0xC2 || data[4] != 0xC1)
            {
                return null;
            }
            
            var errorByte = data[5];
            var statusByte = data[6];
            var measureLow = data[7];
            var measureHigh = data[8];
            
            var frameResult = new FrameResult()
            {
                Error = Errors.None,
                State = null,
                Measure = null,
                BatteryPercentage = 0
            };
            
            // Error control
            var errorCode = (errorByte & 0x38) >> 3;
            // Bit 0 of the error byte takes priority over the code held in bits 3 to 5.
            if ((errorByte & 0x01) > 0)
            {
                frameResult.State = States.Error;
                frameResult.Error = Errors.CalculusError;
                return frameResult;                
            }
            // For example, errorByte 0x10 gives (0x10 & 0x38) >> 3 = 2, which maps to SensorError;
            // code 6 falls through to UnknownError.
            if (errorCode > 0)
            {
                frameResult.State = States.Error;
                
                switch (errorCode)
                {
                    case 0x1:
                        frameResult.Error = Errors.ComError;
                        break;
                    case 0x2:
                        frameResult.Error = Errors.SensorError;
                        break;
                    case 0x3:
                        frameResult.Error = Errors.HeatingError;
                        break;
                    case 0x4:
                        frameResult.Error = Errors.FanError;
                        break;
                    case 0x5:
                        frameResult.Error = Errors.CalculusError;
                        break;
                    case 0x07:
                        frameResult.Error = Errors.OutOfTemperature;
                        break;
                    default:
                        frameResult.Error = Errors.UnknownError;
                        break;
                }

                return frameResult;
            }

            // Battery Level
            var batteryStep = (statusByte & 0x70) >> 4;
            // Step 1 is reported as a LowBattery error, so ProcessFrame marks the battery too low
            // without updating BatteryLevel.
            if (batteryStep == 0x01)
            {
                frameResult.State = States.Error;
                frameResult.Error = Errors.LowBattery;
                frameResult.BatteryPercentage = 0;
                return frameResult;
            }
                
            // Steps 2 and 3 map to 33 and 66; every step 4 or above maps to 100. Step 0 maps to 0.
            frameResult.BatteryPercentage = batteryStep switch
            {
                0x2 => 33,
                0x3 => 66,
                0x4 => 100,
                0x5 => 100,
                0x6 => 100,
                0x7 => 100,
                _ => 0
            };

            // State switch
            var stateCode = statusByte & 0x0F;
            // The low four bits select the state. Codes 6 and 8 to 15 give null, which leaves the
            // current State unchanged in ProcessFrame; codes 5 and 7 mean Error while Error stays
            // None.
            frameResult.State = stateCode switch
            {
                0x0 => States.Started,
                0x1 => States.PreHeating,
                0x2 => States.ReadyToBlow,
                0x3 => States.Blowing,
                0x04 => States.Result,
                0x05 => States.Error,
                0x06 => null,
                0x07 => States.Error,
                _ => null
            };
            
            // When bit 7 is clear, the first three states become WaitingMouthPiece and no measure
            // is decoded.
            if ((statusByte & 0x80) == 0)
            {
                if (frameResult.State == States.Started ||
                    frameResult.State == States.PreHeating ||
                    frameResult.State == States.ReadyToBlow)
                {
                    frameResult.State = States.WaitingMouthPiece;
                }

                return frameResult;
            }
            
            if (frameResult.State == States.Result)
            {
                // The value is little-endian in bytes 7 and 8, divided by 1000. For example,
                // status 0xB4 (bit 7 set, step 3 so 66 %, state 4) with bytes F4 01 gives 500 /
                // 1000 = 0.5.
                frameResult.Measure = ((measureHigh << 8) | measureLow) / 1000f;
            }
            
            return frameResult;
        }

        /// <summary>
        /// Applies a decoded frame to the public state. Any error sets State to Error and leaves
        /// battery and measure unchanged; a low-battery error marks the battery as too low.
        /// </summary>
        private void ProcessFrame(FrameResult frame)
        {
            Console.WriteLine($"\tFRAME {frame.Error} / {frame.State} / {frame.BatteryPercentage} / {frame.Measure}");
            Error = frame.Error;

            if (frame.Error != Errors.None)
            {
                State = States.Error;
                if (frame.Error == Errors.LowBattery)
                    IsBatteryTooLow = true;
                return;
            }
            
            BatteryLevel = frame.BatteryPercentage;
            // With the step mapping, only step 0 (0 %) falls below this 10 % limit.
            IsBatteryTooLow = BatteryLevel < 10;

            if (frame.State.HasValue)
            {
                State = frame.State.Value;
            }

            if (frame.Measure.HasValue)
            {
                // Only Result frames with bit 7 set carry a measure.
                OnMeasureReceived(frame.Measure.Value);
            }
        }

        protected override void OnConnectionStateChanged(bool isConnected)
        {
            base.OnConnectionStateChanged(isConnected);

            if (!isConnected)
            {
                // Stops the polling loop at its next check of the flag; a poll already in progress
                // still finishes.
                _started = false;
            }
        }

        /// <summary>
        /// The tuple names Output and Input correspond to the request and response characteristics,
        /// in that order.
        /// </summary>
        private async Task<(IDeviceCharacteristic Output, IDeviceCharacteristic Input)> LoadCharacteristics()
        {
            // The pair is cached once both are set, so later polls skip the lookup.
            if (_requestCharacteristic != null && _responseCharacteristic != null)
            {
                return (_requestCharacteristic, _responseCharacteristic);
            }
            
            _requestCharacteristic = await Characteristic(OCIGO_SERVICE_ID, OCIGO_SERVICE_REQUEST_CHARACTERISTIC_ID);
            _responseCharacteristic = await Characteristic(OCIGO_SERVICE_ID, OCIGO_SERVICE_DATA_CHARACTERISTIC_ID);
            return (_requestCharacteristic, _responseCharacteristic);
        }
        
        /// <summary>
        /// Decoded content of one reply; a null State means the state code gave no state.
        /// </summary>
        private class FrameResult
        {
            public Errors Error { get; set; }
            public States? State { get; set; }
            public int BatteryPercentage { get; set; }
            public float? Measure { get; set; }
        }
    }
}
