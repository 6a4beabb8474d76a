/*
 * Error codes a breathalyzer device reports through its Error property, from None through
 * hardware, calibration and measurement failures.
 */
namespace ObviVik.Devices
{
    public enum Errors
    {
        None,
        BlowTimeOut,
        BlowError,
        OutOfTemperature,
        LowBattery,
        CalibrationFail,
        NotCalibrated,
        ComError,
        InFlowError,
        SolenoidError,
        SensorError,
        BacUpperLimit,
        UnknownError,
        CalculusError,
        FanError,
        HeatingError
    }
}
