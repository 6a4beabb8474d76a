/*
 * Adapter power states with fixed int values, both steady and transitional.
 */
namespace ObviVik.Devices.Internals
{
    public enum BluetoothAdapterState : int
    {
        Off = 0,
        On = 1,
        PoweringOff = 2,
        PoweringOn = 3
    }
}
